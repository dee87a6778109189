/*
 * Shows a shared pixel drawing on a board in the world and gives the local player a full-screen
 * editor for changing it. DrawingBoard reads the pixels from its networked object, or from the
 * newest reply it has received, and repaints its texture when the revision number changes.
 * DrawingEditor keeps a PixelDraft copy of those pixels and paints strokes into it. It sends
 * changed pixels through the board to BoardNetwork. Replies come back through Acknowledge and
 * PixelAcknowledged, which update the board's reply snapshot and then report to the open editor.
 * Only one editor can be open at a time, held in a static instance.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;
namespace ValheimWhiteboard {
public sealed class DrawingBoard : MonoBehaviour, Hoverable, Interactable {
 /// <summary>
 /// Pixel values index this array, so a stored byte must be below its length; index 0 is the colour
 /// the editor's eraser selects.
 /// </summary>
 public static readonly Color32[] Palette={new Color32(29,42,36,255),new Color32(235,231,211,255),new Color32(219,133,121,255),new Color32(139,180,203,255),new Color32(160,191,139,255),new Color32(229,210,138,255),new Color32(188,161,200,255),new Color32(225,176,125,255)};
 public string DisplayName="Chalkboard"; Transform surface; Material surfaceMaterial,material; ZNetView view; Texture2D texture; Mesh drawingMesh;
 /// <summary>
 /// awaiting holds the id of the last whole-board submit, so replies to older requests are ignored.
 /// replyRevision and replyPixels keep the newest snapshot from a reply, which may be ahead of the
 /// networked object.
 /// </summary>
 int awaiting,seenRevision=-1,replyRevision=-1; string replyPixels; float nextPoll; ZDOID id;
 void Awake(){view=GetComponent<ZNetView>();}
 public void Configure(Transform target,Material template,string name){surface=target;surfaceMaterial=template;DisplayName=name;}
 /// <summary>
 /// Does nothing without a valid network view, so id, the network attachment and the texture are
 /// only set up for a live object. The material is copied from the template with its own texture,
 /// so each board shows its own drawing. The drawing quad spans 2 by 1.15 local units and sits at
 /// the centre of the surface transform.
 /// </summary>
 void Start(){if(view==null||!view.IsValid())return;id=view.GetZDO().m_uid;BoardNetwork.Attach(this,id);if(surface!=null&&surfaceMaterial!=null){texture=NewTexture();material=new Material(surfaceMaterial){mainTexture=texture};var drawing=new GameObject("Drawing");drawing.layer=gameObject.layer;drawing.transform.SetParent(surface,false);drawing.transform.localPosition=Vector3.zero;drawingMesh=new Mesh();drawingMesh.vertices=new[]{new Vector3(-1,-0.575f,0),new Vector3(1,-0.575f,0),new Vector3(1,0.575f,0),new Vector3(-1,0.575f,0)};drawingMesh.uv=new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(1,1),new Vector2(0,1)};drawingMesh.colors=new[]{Color.white,Color.white,Color.white,Color.white};drawingMesh.triangles=new[]{0,2,1,0,3,2};drawingMesh.RecalculateNormals();drawing.AddComponent<MeshFilter>().sharedMesh=drawingMesh;drawing.AddComponent<MeshRenderer>().sharedMaterial=material;}Refresh();}
 /// <summary>
 /// Checks for a new revision every 0.1 seconds of unscaled time rather than every frame.
 /// </summary>
 void Update(){if(Time.unscaledTime>=nextPoll){nextPoll=Time.unscaledTime+0.1f;Refresh();}}
 /// <summary>
 /// Repaints only when the revision differs from the one last painted; seenRevision starts at -1,
 /// so the first valid call always paints.
 /// </summary>
 void Refresh(){if(view==null||!view.IsValid())return;int revision=Revision;if(revision==seenRevision)return;seenRevision=revision;if(texture!=null)PaintTexture(texture,ReadPixels());}
 /// <summary>
 /// Takes the larger of the reply revision and the stored one, so a reply that is ahead of the
 /// network state counts at once.
 /// </summary>
 public int Revision=>view==null||!view.IsValid()?0:Math.Max(replyRevision,view.GetZDO().GetInt(BoardSchema.RevisionKey,0));
 /// <summary>
 /// Uses the reply snapshot while its revision is at least the stored one, otherwise the stored
 /// string. A string that fails to decode, or an invalid view, gives a blank array of
 /// BoardData.ByteCount bytes.
 /// </summary>
 public byte[] ReadPixels(){if(view==null||!view.IsValid())return new byte[BoardData.ByteCount];var z=view.GetZDO();return BoardData.TryDecode(replyRevision>=z.GetInt(BoardSchema.RevisionKey,0)?replyPixels:z.GetString(BoardSchema.DataKey,""),out var p)?p:new byte[BoardData.ByteCount];}
 /// <summary>
 /// Editing needs all of these: the network ready, a living local player within 5 units, a valid
 /// view with a non-zero Kind, and access under any private area at the board's position.
 /// </summary>
 public bool CanEdit(){var p=Player.m_localPlayer;return BoardNetwork.Ready && p!=null&&!p.IsDead()&&view!=null&&view.IsValid()&&BoardSchema.Kind(view.GetZDO())!=0&&Vector3.Distance(p.transform.position,transform.position)<=5f&&PrivateArea.CheckAccess(transform.position,0f,true,false);}
 public float GetHoverOffset()=>0f;public string GetHoverName()=>DisplayName;public string GetHoverText()=>Localization.instance.Localize(DisplayName+(BoardNetwork.Ready?"\n[<color=yellow><b>$KEY_Use</b></color>] Draw":"\nConnecting to chalkboard host…"));
 /// <summary>
 /// A held interaction does nothing, so one press opens the editor once.
 /// </summary>
 public bool Interact(Humanoid user,bool hold,bool alt){if(hold||!CanEdit())return false;DrawingEditor.Open(this);return true;}
 public bool UseItem(Humanoid user,ItemDrop.ItemData item)=>false;
 /// <summary>
 /// If editing is no longer allowed, the editor gets a failure with the current revision straight
 /// away and nothing is sent. Otherwise a new request id is stored before sending, which lets
 /// Acknowledge match the reply.
 /// </summary>
 public void Submit(int baseRevision,byte[] pixels){if(!CanEdit()){DrawingEditor.Report(this,false,Revision);return;}awaiting=BoardNetwork.NextRequest();BoardNetwork.Submit(id,awaiting,baseRevision,Convert.ToBase64String(pixels));}
 /// <summary>
 /// Drops a reply if it is for another request, if its snapshot does not decode, or if it is older
 /// than a snapshot already held. This way a late reply cannot roll the picture back.
 /// </summary>
 public void Acknowledge(int request,bool accepted,int revision,string snapshot){if(request!=awaiting)return;if(!BoardData.TryDecode(snapshot,out _)||revision<replyRevision)return;replyRevision=revision;replyPixels=snapshot;Refresh();DrawingEditor.Report(this,accepted,revision);}
 /// <summary>
 /// Same permission check as Submit, but per pixel edit, and the failure carries the edit's own
 /// request id.
 /// </summary>
 public void SubmitPixel(PixelDraft.Edit edit){if(!CanEdit()){DrawingEditor.ReportPixel(this,edit.Request,false);return;}BoardNetwork.SubmitPixel(id,edit.Request,edit.Index,edit.Color);}
 public void PixelAcknowledged(int request,bool accepted,int revision,int index,byte color)
 {
  // Applies the pixel here only when the new revision is exactly one past the shown one, so it
  // builds on the exact state displayed. Otherwise it waits for the networked data. Index 650 on a
  // board 320 wide is x 10, y 2.
  if(accepted && revision==Revision+1) {var next=ReadPixels();BoardData.SetPixel(next,index%BoardData.Width,index/BoardData.Width,color);replyRevision=revision;replyPixels=Convert.ToBase64String(next);Refresh();}
  // The editor is told about every reply, whether or not it was applied above.
  DrawingEditor.ReportPixel(this,request,accepted);
 }
 /// <summary>
 /// Point filtering and clamping keep each board pixel as a sharp square with no bleed at the
 /// edges.
 /// </summary>
 public static Texture2D NewTexture(){var t=new Texture2D(BoardData.Width,BoardData.Height,TextureFormat.RGBA32,false);t.filterMode=FilterMode.Point;t.wrapMode=TextureWrapMode.Clamp;return t;}
 /// <summary>
 /// Row y of the board data goes to texture row Height-1-y because texture rows count from the
 /// bottom, so row 0 of the data shows at the top.
 /// </summary>
 public static void PaintTexture(Texture2D target,byte[] pixels){var colors=new Color32[BoardData.Width*BoardData.Height];for(int y=0;y<BoardData.Height;y++)for(int x=0;x<BoardData.Width;x++)colors[(BoardData.Height-1-y)*BoardData.Width+x]=Palette[BoardData.Pixel(pixels,x,y)];target.SetPixels32(colors);target.Apply(false);}
 /// <summary>
 /// Releases the texture, material and mesh that Start created, and closes the editor if it is open
 /// for this board.
 /// </summary>
 void OnDestroy(){BoardNetwork.Detach(this,id);DrawingEditor.BoardDestroyed(this);if(texture!=null)Destroy(texture);if(material!=null)Destroy(material);if(drawingMesh!=null)Destroy(drawingMesh);}
}
public sealed class DrawingEditor : MonoBehaviour {
 static readonly Color Parchment=new Color(.88f,.84f,.72f,1),Gold=new Color(.91f,.72f,.34f,1);
 /// <summary>
 /// undo holds whole-pixel copies taken before each stroke or wipe; radius and color are the
 /// current brush settings.
 /// </summary>
 static DrawingEditor instance;DrawingBoard board;bool drawing,inputBlocked;Texture2D preview;Vector2Int previous;CursorLockMode oldLock;bool oldVisible;GameObject uiRoot;RectTransform panel,slate,tools,frame;Text statusText,toolHint;Button retry;Stack<byte[]> undo=new Stack<byte[]>();int radius=1;byte color=1;string status="Your marks are kept automatically.";
 List<Button>editingButtons=new List<Button>();List<Outline>chalkSelection=new List<Outline>(),sizeSelection=new List<Outline>();
 PixelDraft draft;
 /// <summary>
 /// These shorthands read the draft, so the editor's state lives in PixelDraft and not in its own
 /// fields.
 /// </summary>
 byte[] pixels=>draft.Pixels;bool pending=>draft.PendingCount!=0;bool dirty=>draft.Dirty;bool closing=>draft.Closing;
 /// <summary>
 /// Returns at once if an editor is already open. The cursor state is saved before the UI is built
 /// so OnDestroy can restore it. If CreateUI throws, the object is destroyed before input is
 /// blocked, so inputBlocked stays false and OnDestroy does not unblock input.
 /// </summary>
 public static void Open(DrawingBoard target){if(instance!=null)return;instance=new GameObject("ChalkboardEditor").AddComponent<DrawingEditor>();instance.board=target;instance.draft=new PixelDraft(target.ReadPixels());instance.preview=DrawingBoard.NewTexture();instance.Refresh();instance.oldLock=Cursor.lockState;instance.oldVisible=Cursor.visible;try{instance.CreateUI();}catch{Destroy(instance.gameObject);throw;}Jotunn.Managers.GUIManager.BlockInput(true);instance.inputBlocked=true;Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
 RectTransform Rect(GameObject obj,Vector2 min,Vector2 max,Vector2 position,Vector2 size){var r=obj.GetComponent<RectTransform>();r.anchorMin=min;r.anchorMax=max;r.pivot=new Vector2(.5f,.5f);r.anchoredPosition=position;r.sizeDelta=size;return r;}
 GameObject Fill(string name,Transform parent,Color tint){var obj=new GameObject(name,typeof(RectTransform),typeof(Image));obj.transform.SetParent(parent,false);var r=Rect(obj,Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);r.offsetMin=r.offsetMax=Vector2.zero;obj.GetComponent<Image>().color=tint;return obj;}
 Text TextAt(string value,Transform parent,float x,float y,float width,float height,int fontSize=20,bool heading=false){var gui=Jotunn.Managers.GUIManager.Instance;var text=gui.CreateText(value,parent,new Vector2(0,1),new Vector2(0,1),new Vector2(x,-y),heading?gui.NorseBold:gui.AveriaSerif,fontSize,heading?Gold:Parchment,false,Color.black,width,height,false).GetComponent<Text>();text.alignment=TextAnchor.MiddleLeft;text.raycastTarget=false;text.horizontalOverflow=HorizontalWrapMode.Wrap;return text;}
 Button ButtonAt(string name,Transform parent,float x,float y,float width,float height,Action action,bool editing=true){var obj=Jotunn.Managers.GUIManager.Instance.CreateButton(name,parent,new Vector2(0,1),new Vector2(0,1),new Vector2(x,-y),width,height);var button=obj.GetComponent<Button>();button.onClick.AddListener(()=>action());var text=obj.GetComponentInChildren<Text>();if(text!=null){text.font=Jotunn.Managers.GUIManager.Instance.AveriaSerifBold;text.fontSize=19;text.color=Parchment;}if(editing)editingButtons.Add(button);return button;}
 Outline Selection(Button button){var outline=button.gameObject.AddComponent<Outline>();outline.effectColor=Gold;outline.effectDistance=new Vector2(2,-2);return outline;}
 void CreateUI(){
  // A screen-space overlay sorted near the top of the short range draws over the game's other
  // canvases.
  uiRoot=new GameObject("ChalkboardCanvas",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));var canvas=uiRoot.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.overrideSorting=true;canvas.sortingOrder=short.MaxValue-7;uiRoot.GetComponent<CanvasScaler>().uiScaleMode=CanvasScaler.ScaleMode.ConstantPixelSize;uiRoot.AddComponent<GuiScaler>();
  Fill("DimmedWorld",uiRoot.transform,new Color(.025f,.032f,.028f,.97f));
  var panelObj=Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(uiRoot.transform,new Vector2(.025f,.025f),new Vector2(.975f,.975f),Vector2.zero,0f,0f,false);panel=panelObj.GetComponent<RectTransform>();panel.offsetMin=panel.offsetMax=Vector2.zero;
  // The Done button is created top-left and then re-anchored to the panel's top-right corner.
  TextAt("CHALKBOARD",panel,180,42,290,52,38,true);TextAt(board.DisplayName+"  /  Sketches & plans",panel,490,42,300,40,18);var done=ButtonAt("Done  [Esc]",panel,0,42,154,42,RequestClose,false).GetComponent<RectTransform>();done.anchorMin=done.anchorMax=new Vector2(1,1);done.anchoredPosition=new Vector2(-112,-42);
  var headerRule=Fill("HeaderRule",panel,new Color(.61f,.43f,.20f,.7f));Rect(headerRule,new Vector2(0,1),new Vector2(1,1),new Vector2(0,-79),new Vector2(-56,2));
  tools=new GameObject("ChalkTools",typeof(RectTransform)).GetComponent<RectTransform>();tools.SetParent(panel,false);Rect(tools.gameObject,new Vector2(1,1),new Vector2(1,1),new Vector2(-125,-96),new Vector2(190,360));tools.pivot=new Vector2(.5f,1);TextAt("CHALK",tools,94,20,174,32,27,true);
  // Buttons for colours 1 to 7 fill a grid of four per row, 45 by 50 apart. Colour 5 (i=4) goes to
  // x 28, y 115.
  for(byte c=1;c<DrawingBoard.Palette.Length;c++){byte selected=c;var i=c-1;var button=ButtonAt("",tools,28+i%4*45,65+i/4*50,38,38,()=>color=selected);var stick=Fill("ChalkStick",button.transform,DrawingBoard.Palette[c]);Rect(stick,new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(23,7));stick.transform.localRotation=Quaternion.Euler(0,0,-12);stick.GetComponent<Image>().raycastTarget=false;chalkSelection.Add(Selection(button));}
  // The eraser takes the empty fourth slot of the second row and is inserted at index 0, so each
  // outline index equals its colour byte. That is what Layout compares against color.
  var eraser=ButtonAt("Eraser",tools,160,115,38,38,()=>color=0);var eraserText=eraser.GetComponentInChildren<Text>();if(eraserText!=null)eraserText.fontSize=12;chalkSelection.Insert(0,Selection(eraser));TextAt("STROKE",tools,94,169,174,32,25,true);for(int n=1;n<=6;n++){int selected=n;var button=ButtonAt(n.ToString(),tools,18+(n-1)*30,213,26,36,()=>radius=selected);var text=button.GetComponentInChildren<Text>();if(text!=null)text.fontSize=16;sizeSelection.Add(Selection(button));}
  // Wipe takes a snapshot first, so a wipe can be undone like a stroke.
  ButtonAt("Undo stroke",tools,94,273,174,42,()=>{if(undo.Count>0){draft.Replace(undo.Pop(),false);Changed();}});ButtonAt("Wipe board",tools,94,325,174,42,()=>{Snapshot();draft.Replace(new byte[BoardData.ByteCount],true);Changed();});toolHint=TextAt("Draw with the mouse.\nMarks sync as you draw.",tools,94,392,174,68,18);
  var frameObj=Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(panel,new Vector2(0,1),new Vector2(0,1),Vector2.zero,100,100,false);frame=frameObj.GetComponent<RectTransform>();var slateObj=new GameObject("Slate",typeof(RectTransform),typeof(RawImage));slateObj.transform.SetParent(frame,false);slate=slateObj.GetComponent<RectTransform>();Rect(slateObj,Vector2.zero,Vector2.one,Vector2.zero,new Vector2(-22,-22));var image=slateObj.GetComponent<RawImage>();image.texture=preview;image.raycastTarget=true;
  statusText=TextAt(status,panel,0,0,100,38,18);var textRect=statusText.rectTransform;textRect.anchorMin=new Vector2(0,0);textRect.anchorMax=new Vector2(1,0);textRect.anchoredPosition=new Vector2(-75,28);textRect.sizeDelta=new Vector2(-220,38);retry=ButtonAt("Retry",panel,0,0,100,36,()=>{draft.Retry();Flush();},false);var retryRect=retry.GetComponent<RectTransform>();retryRect.anchorMin=retryRect.anchorMax=new Vector2(1,0);retryRect.anchoredPosition=new Vector2(-85,28);retry.gameObject.SetActive(false);Layout();
 }
 void Layout(){
  // The slate frame keeps a 16:9 shape inside the space left by the tool column and header. For a
  // 1000 by 700 panel, widthBudget is 716 and heightBudget is 534. The width is then min(716, 949)
  // = 716 and the height 402.75. Selection outlines and the Retry button are refreshed here every
  // frame.
  var s=panel.rect.size;var widthBudget=Mathf.Max(32,s.x-284);var heightBudget=Mathf.Max(32,s.y-166);var width=Mathf.Min(widthBudget,heightBudget*16/9);frame.sizeDelta=new Vector2(width,width*9/16);frame.anchoredPosition=new Vector2(34+widthBudget/2,-92-heightBudget/2);statusText.text=status;toolHint.gameObject.SetActive(s.y>=620);foreach(var button in editingButtons)button.interactable=!closing;for(int i=0;i<chalkSelection.Count;i++)chalkSelection[i].enabled=i==color;for(int i=0;i<sizeSelection.Count;i++)sizeSelection[i].enabled=i+1==radius;retry.gameObject.SetActive(draft.Failed);
 }
 /// <summary>
 /// Closes once the board or player is gone, or editing is no longer allowed, such as after moving
 /// more than 5 units away.
 /// </summary>
 void Update(){if(board==null||Player.m_localPlayer==null){Close();return;}if(Player.m_localPlayer.IsDead()||!board.CanEdit()){Close();return;}
  // The cursor is forced free every frame, since the game may lock it again.
  Cursor.lockState=CursorLockMode.None;Cursor.visible=true;Layout();
  if(Input.GetKeyDown(KeyCode.Escape)){RequestClose();return;}
  if(!closing){bool inSlate=RectTransformUtility.RectangleContainsScreenPoint(slate,Input.mousePosition,null);
  // A press inside the slate starts a stroke and saves an undo copy. Dragging joins the points
  // with Line, and leaving the slate ends the stroke.
  if(Input.GetMouseButtonDown(0)&&inSlate){Snapshot();drawing=true;previous=Point();Dab(previous);Changed();}
  else if(Input.GetMouseButton(0)&&drawing){if(inSlate){var point=Point();Line(previous,point);previous=point;Changed();}else drawing=false;}
  if(Input.GetMouseButtonUp(0))drawing=false;}
  // Passes the board's current pixels to the draft each frame, so it sees changes from others and
  // from replies.
  draft.Observe(board.ReadPixels());
  Refresh();draft.CheckTimeout(Time.unscaledTime);if(draft.Failed)status="Could not sync. Your marks are still here - Retry.";
  // After Done, the editor stays open until the draft is no longer dirty, then closes.
  Flush();if(closing&&!dirty)Close();
 }
 /// <summary>
 /// Maps the mouse to a board pixel, clamped to the edges. The y axis is measured down from the top
 /// to match the data's row order.
 /// </summary>
 Vector2Int Point(){RectTransformUtility.ScreenPointToLocalPointInRectangle(slate,Input.mousePosition,null,out var local);var r=slate.rect;return new Vector2Int(Mathf.Clamp((int)((local.x-r.xMin)/r.width*BoardData.Width),0,BoardData.Width-1),Mathf.Clamp((int)((r.yMax-local.y)/r.height*BoardData.Height),0,BoardData.Height-1));}
 void Flush(){if(board!=null)draft.Flush(Time.unscaledTime,BoardNetwork.NextRequest,board.SubmitPixel);}
 /// <summary>
 /// Dab covers the offsets from -(radius-1) to radius-1 that lie within radius. Radius 1 paints one
 /// pixel; at radius 4 the corner (3,3) gives 18 &gt; 16 and is skipped.
 /// </summary>
 void RequestClose(){drawing=false;draft.Closing=true;Flush();if(!dirty)Close();}void Dab(Vector2Int point){for(int y=-radius+1;y<radius;y++)for(int x=-radius+1;x<radius;x++)if(x*x+y*y<=radius*radius)draft.Set(point.x+x,point.y+y,color);}
 /// <summary>
 /// Takes one dab per step of the larger axis distance, so the line has no gaps. From (0,0) to
 /// (3,1) it dabs (0,0), (1,0), (2,1) and (3,1). steps 0 avoids a division by zero.
 /// </summary>
 void Line(Vector2Int a,Vector2Int b){int steps=Mathf.Max(Mathf.Abs(a.x-b.x),Mathf.Abs(a.y-b.y));for(int i=0;i<=steps;i++)Dab(new Vector2Int(Mathf.RoundToInt(Mathf.Lerp(a.x,b.x,steps==0?0:(float)i/steps)),Mathf.RoundToInt(Mathf.Lerp(a.y,b.y,steps==0?0:(float)i/steps))));}
 /// <summary>
 /// At 30 saved copies the whole stack is cleared rather than trimmed.
 /// </summary>
 void Snapshot(){if(undo.Count>=30)undo.Clear();undo.Push((byte[])pixels.Clone());}
 void Changed(){status="Drawing…";Refresh();}
 void Refresh(){DrawingBoard.PaintTexture(preview,pixels);}
 public static void Report(DrawingBoard target,bool accepted,int newRevision){if(instance==null||instance.board!=target)return;instance.status=accepted?"Your marks are kept automatically.":"Could not sync. Your marks are still here - Retry.";}
 /// <summary>
 /// Request 0 is not passed to the draft; the status line is still updated from the draft's failed
 /// state.
 /// </summary>
 public static void ReportPixel(DrawingBoard target,int request,bool accepted){if(instance==null||instance.board!=target)return;if(request!=0)instance.draft.Acknowledge(request,accepted);instance.status=instance.draft.Failed?"Could not sync. Your marks are still here - Retry.":"Your marks are kept automatically.";}
 public static void BoardDestroyed(DrawingBoard target){if(instance!=null&&instance.board==target)instance.Close();}
 void Close(){Destroy(gameObject);}
 /// <summary>
 /// Makes a last flush while the board can still be edited. Input is unblocked only if Open blocked
 /// it, and the static instance is cleared only when it still points to this editor.
 /// </summary>
 void OnDestroy(){if(draft!=null&&board!=null&&board.CanEdit())Flush();if(inputBlocked)Jotunn.Managers.GUIManager.BlockInput(false);Cursor.lockState=oldLock;Cursor.visible=oldVisible;if(uiRoot!=null)Destroy(uiRoot);if(preview!=null)Destroy(preview);if(instance==this)instance=null;}
}
}
