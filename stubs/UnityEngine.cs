// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): game objects and components with their
// messages, transforms laid out over a 1920x1080 screen, textures, meshes and the input of one frame.
// Engine.Frame runs one frame. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>A game object or component goes at the end of the frame; anything else at once.</summary>
        public static void Destroy(Object target)
        {
            // Unity defers the destruction of every kind of object to the end of the current
            // update loop, not only game objects and components.
            if (target is GameObject || target is Component) Engine.doomed.Add(target);
            else if (target is object) target.destroyed = true;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
        public static GameObject Instantiate(GameObject original, Transform parent) => Engine.Copy(original, parent);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Engine.Copy(original, null, position, rotation);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Engine.objects.Add(this);
            transform = (Transform)AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only Awake is sent on activation; Unity also sends OnEnable here and OnDisable on
        /// deactivation, and this stub never sends either.
        /// </summary>
        public void SetActive(bool value) { active = value; if (activeInHierarchy) Engine.Wake(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (transform != null && activeInHierarchy) Engine.Send(component, "Awake");
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal bool awake, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name => gameObject.name;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform node) { if (!includeInactive && !node.gameObject.activeInHierarchy) return; found.AddRange(node.gameObject.components.OfType<T>()); foreach (Transform child in node.children) Walk(child); }
            Walk(transform);
            return found.ToArray();
        }
    }
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform up;
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent => up;
        /// <summary>
        /// worldPositionStays is ignored and the local position is kept, so a reparented object
        /// moves with its new parent; Unity keeps the world position when the flag is true.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays = true) { up?.children.Remove(this); up = value; value?.children.Add(this); }
        /// <summary>
        /// Parent rotation and scale are left out of the world position here, unlike Unity, which
        /// applies the whole parent transform.
        /// </summary>
        public Vector3 position { get => up == null ? localPosition : up.position + localPosition; set => localPosition = up == null ? value : value - up.position; }
    }

    /// <summary>A root rect covers the screen; a child is placed by its anchors, pivot and offsets in its parent.</summary>
    public sealed class RectTransform : Transform
    {
        internal static readonly Vector2 Screen = new Vector2(1920, 1080);
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f), anchoredPosition, sizeDelta = new Vector2(100, 100);
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); } }
        Vector2 Size => up is RectTransform p ? Vector2.Scale(p.Size, anchorMax - anchorMin) + sizeDelta : Screen;
        public Rect rect { get { Vector2 s = Size; return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); } }
        /// <summary>Where the pivot lies on the screen.</summary>
        internal Vector2 ScreenPivot => up is RectTransform p ? p.ScreenPivot + p.rect.min + Vector2.Scale(p.Size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot)) + anchoredPosition : Vector2.Scale(Screen, pivot);
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The active check is added here; Unity tests only the rectangle, so there an inactive
        /// rect can still contain the point.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => rect.gameObject.activeInHierarchy && rect.rect.Contains(screenPoint - rect.ScreenPivot);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) { localPoint = screenPoint - rect.ScreenPivot; return true; }
    }

    /// <summary>The frame loop: Start before the first Update, Update once a frame, then what was destroyed goes.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame(float deltaTime = 1f / 60)
        {
            Time.unscaledTime += deltaTime;
            foreach (GameObject gameObject in objects.ToArray())
                foreach (Component component in gameObject.components.ToArray())
                    if (!component.destroyed && gameObject.activeInHierarchy && component is Behaviour behaviour && behaviour.enabled) {
                        // Here Start and Update alternate for each component within one frame,
                        // whereas Unity runs all pending Start calls before the frame's Update
                        // calls; LateUpdate, FixedUpdate and OnEnable are never sent here.
                        if (!component.started) { component.started = true; Send(component, "Start"); }
                        Send(component, "Update");
                    }
            while (doomed.Count > 0) { Object target = doomed[0]; doomed.RemoveAt(0); Kill(target); }
            Input.previous = new HashSet<KeyCode>(Input.held);
        }

        internal static void Send(Component component, string message)
        {
            if (message == "Awake") { if (component.awake) return; component.awake = true; }
            var key = (component.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
                for (Type type = key.Item1; method == null && type != null; type = type.BaseType)
                    messages[key] = method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try { method?.Invoke(component, null); }
            catch (TargetInvocationException exception) { Console.WriteLine($"[Error  :Unity] {component.GetType().Name}.{message}: {exception.InnerException}"); }
        }

        internal static void Wake(GameObject gameObject)
        {
            foreach (Component component in gameObject.components.ToArray()) Send(component, "Awake");
            foreach (Transform child in gameObject.transform.children.ToArray()) if (child.gameObject.active) Wake(child.gameObject);
        }

        static void Kill(Object target)
        {
            if (target.destroyed) return;
            if (target is Component component) {
                target.destroyed = true;
                component.gameObject.components.Remove(component);
                if (component.awake) Send(component, "OnDestroy");
                return;
            }
            var gameObject = (GameObject)target;
            foreach (Transform child in gameObject.transform.children.ToArray()) Kill(child.gameObject);
            foreach (Component part in gameObject.components.ToArray()) if (!(part is Transform)) Kill(part);
            gameObject.destroyed = gameObject.transform.destroyed = true;
            gameObject.transform.SetParent(null);
            objects.Remove(gameObject);
        }

        /// <summary>Clones an object with its children and components; Awake runs on the copy once it is active.</summary>
        internal static GameObject Copy(GameObject original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>();
            GameObject Clone(GameObject source, Transform into)
            {
                // The copy keeps the source's name, while Unity's Instantiate gives the new root
                // object a (Clone) suffix.
                var copy = new GameObject(source.name, source.transform.GetType()) { layer = source.layer, active = false };
                copy.transform.SetParent(into);
                map[source] = copy;
                foreach (Component component in source.components)
                    map[component] = component is Transform ? copy.transform : copy.AddComponent(component.GetType());
                foreach (Transform child in source.transform.children) Clone(child.gameObject, copy.transform);
                copy.active = source.active;
                return copy;
            }
            GameObject result = Clone(original, parent);
            // Every instance field is copied, private and non-serialized ones included, and
            // references that are not mapped objects are shared; Unity copies only serialized
            // fields and leaves the others at their defaults.
            foreach (KeyValuePair<Object, Object> pair in map)
                for (Type type = pair.Key.GetType(); type != typeof(Component) && type != typeof(GameObject); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!(pair.Key is Transform) || field.FieldType.IsValueType) {
                            object value = field.GetValue(pair.Key);
                            field.SetValue(pair.Value, value is Object o && map.TryGetValue(o, out Object mapped) ? mapped : value);
                        }
            if (position.HasValue) { result.transform.position = position.Value; result.transform.localRotation = rotation.Value; }
            if (result.activeInHierarchy) Wake(result);
            return result;
        }
    }

    public static class Time { public static float unscaledTime; }
    public static class Debug { public static void Log(object message) => Console.WriteLine(message); }
    public enum KeyCode { None = 0, Escape = 27, Mouse0 = 323, Mouse1, Mouse2 }
    /// <summary>The keys and mouse buttons held in this frame; the launcher and tests set them.</summary>
    public static class Input
    {
        public static Vector3 mousePosition;
        public static HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> previous = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !previous.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => !held.Contains(KeyCode.Mouse0 + button) && previous.Contains(KeyCode.Mouse0 + button);
    }
    public enum CursorLockMode { None, Locked, Confined }
    /// <summary>
    /// The cursor starts locked here, whereas Unity's lockState starts as CursorLockMode.None.
    /// </summary>
    public static class Cursor { public static CursorLockMode lockState = CursorLockMode.Locked; public static bool visible; }
    public class Camera : Behaviour { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    }
    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Compares exactly; Unity's Vector3 equality treats vectors that lie within a tiny
        /// distance of each other as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
    }
    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
        /// <summary>Only turns about the z axis are used, so the others are left out.</summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { z = (float)Math.Sin(z * Math.PI / 360), w = (float)Math.Cos(z * Math.PI / 360) };
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMax => y + height;
        public Vector2 min => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Abs(int value) => Math.Abs(value);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Min(Math.Max(t, 0), 1);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public class Texture : Object { public FilterMode filterMode; public TextureWrapMode wrapMode; }
    public sealed class Texture2D : Texture
    {
        readonly Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Apply does nothing here, since nothing is drawn; in Unity it uploads the pixels to the
        /// graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
    }
    public sealed class Material : Object
    {
        public Texture mainTexture;
        public Material() { }
        /// <summary>
        /// Only the texture and the name are copied; Unity's copy constructor takes the shader and
        /// every property of the source material.
        /// </summary>
        public Material(Material source) { mainTexture = source.mainTexture; name = source.name; }
    }
    public sealed class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public Color[] colors;
        public int[] triangles;
        /// <summary>
        /// Every normal is set to (0, 0, -1) whatever the triangles, whereas Unity computes each
        /// one from the faces that share the vertex.
        /// </summary>
        public void RecalculateNormals() => normals = vertices.Select(v => new Vector3(0, 0, -1)).ToArray();
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component { public Material sharedMaterial; }
    public sealed class MeshRenderer : Renderer { }
    public class Collider : Component { }
    public class Font : Object { }
    public enum RenderMode { ScreenSpaceOverlay }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; public bool overrideSorting; public int sortingOrder; }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter = 4 }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }
    public sealed class Text : Graphic { public string text; public Font font; public int fontSize = 14; public TextAnchor alignment; public HorizontalWrapMode horizontalOverflow; }
    public sealed class Image : Graphic { }
    public sealed class RawImage : Graphic { public Texture texture; }
    public class Selectable : Behaviour { public bool interactable = true; }
    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
    public sealed class Outline : Behaviour { public Color effectColor; public Vector2 effectDistance; }
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
    }
    public sealed class GraphicRaycaster : Behaviour { }
}
