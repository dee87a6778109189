using UnityEngine;

namespace ValheimWhiteboard
{
    /// <summary>
    /// On every sign. A sign whose record is a chalkboard is scaled by its kind and gets a
    /// DrawingBoard on its face before the board's Start runs. A plain sign stays as it is.
    /// </summary>
    public sealed class SignDecoration : MonoBehaviour
    {
        void Awake()
        {
            var view = GetComponent<ZNetView>();
            int kind = view != null && view.IsValid() ? BoardSchema.Kind(view.GetZDO()) : 0;
            if (kind == 0) return;
            transform.localScale = Vector3.one * BoardSchema.Scale(kind);
            var face = GetComponentInChildren<MeshRenderer>();
            gameObject.AddComponent<DrawingBoard>().Configure(face.transform, face.sharedMaterial, BoardSchema.Name(kind));
        }
    }
}
