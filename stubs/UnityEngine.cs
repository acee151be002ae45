// Stand-in for the Unity engine, which can't be had here: objects, components, transforms, scenes,
// the frame loop, coroutines, the clock, keys, box-collider physics and a pinhole camera.
// Nothing is drawn. The host (StandIn.Host) boots it and steps its frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        private string objectName = "";

        public Object() { live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destroy acts at once in this stub, whereas Unity defers it to the end of the current
        /// frame, so the object compares equal to null straight after this call.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyImmediate(child.gameObject);
                foreach (Component c in go.components.ToArray()) Engine.Remove(c);
                go.transform.SetParent(null, false);
            }
            else if (o is Component comp) { comp.gameObject.components.Remove(comp); Engine.Remove(comp); }
            o.destroyed = true;
        }

        /// <summary>
        /// worldPositionStays is ignored here and the copy is always parented with its local layout
        /// kept, unlike Unity, which keeps the world position when the flag is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            GameObject copy = Copy(source, parent);
            copy.name = source.name + "(Clone)";
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.components[source.components.IndexOf((Component)(Object)original)];
        }

        /// <summary>
        /// The rotation argument is ignored in this stub, unlike Unity, which applies it to the
        /// copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            (copy is Component c ? c.gameObject : (GameObject)(Object)copy).transform.position = position;
            return copy;
        }

        // A deep copy: the object, its components (field by field) and its children.
        private static GameObject Copy(GameObject source, Transform parent)
        {
            GameObject copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.layer = source.layer;
            copy.SetActive(source.activeSelf);
            copy.transform.CopyLayout(source.transform);
            copy.transform.SetParent(parent, false);
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                // MemberwiseClone is shallow, so fields that refer to other objects in the copied
                // hierarchy still point at the originals, whereas Unity redirects such references
                // to the matching copies.
                Component clone = (Component)c.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            // Awake runs here even when the copy is inactive, whereas Unity waits until the object
            // becomes active.
            foreach (Component c in copy.components) Engine.Call(c, "Awake");
            foreach (Transform child in source.transform) Copy(child.gameObject, copy.transform);
            return copy;
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o is Component c ? c.gameObject : o as GameObject;
            if (go != null) go.keptOnLoad = true;
        }

        private static IEnumerable<T> SceneObjects<T>() where T : Object
        {
            foreach (Object o in live.ToArray())
            {
                if (o.destroyed || !(o is T t)) continue;
                if (o is GameObject go ? go.activeInHierarchy : o is Component c && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))
                    yield return t;
            }
        }

        /// <summary>
        /// The sort mode is ignored here, so InstanceID gives the same unsorted order as None,
        /// unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => SceneObjects<T>().ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => SceneObjects<T>().FirstOrDefault();
        public static Object FindAnyObjectByType(Type type) => type == null ? null : SceneObjects<Object>().FirstOrDefault(type.IsInstanceOfType);
        internal static GameObject[] Roots() => live.OfType<GameObject>().Where(go => !go.destroyed && go.transform.parent == null).ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        private bool active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            foreach (Type t in types)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Unity, no OnEnable or OnDisable message is sent when the state changes.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs here even on an inactive object, unlike Unity, which delays it until
            // activation.
            Engine.Call(c, "Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Object Clone()
        {
            Component clone = (Component)MemberwiseClone();
            live.Add(clone);
            return clone;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 local;

        public virtual Vector3 localPosition { get => local; set => local = value; }
        /// <summary>
        /// Only parent translation is applied here, because this stub has no rotation or scale,
        /// unlike Unity, which also applies the parent's rotation and scale.
        /// </summary>
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        /// <summary>
        /// These are fixed world axes here, whereas Unity derives them from the transform's
        /// rotation.
        /// </summary>
        public Vector3 right => Vector3.right;
        public Vector3 forward => Vector3.forward;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Only direct children are searched, by exact name, whereas Unity also accepts
        /// slash-separated paths into deeper levels.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetAsFirstSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(0, this);
        }

        internal virtual void CopyLayout(Transform source) => local = source.local;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        // A root RectTransform spans the screen.
        public Rect rect
        {
            get
            {
                Vector2 size = parent is RectTransform p
                    ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) + sizeDelta
                    : new Vector2(Screen.width, Screen.height);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorPoint()
        {
            Rect p = ((RectTransform)parent).rect;
            return p.min + Vector2.Scale(p.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
        }

        public override Vector3 localPosition
        {
            get => parent is RectTransform ? (Vector3)(AnchorPoint() + anchoredPosition) : base.localPosition;
            set { if (parent is RectTransform) anchoredPosition = (Vector2)value - AnchorPoint(); else base.localPosition = value; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin);
            corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax);
            corners[3] = new Vector3(r.xMax, r.yMin);
        }

        internal override void CopyLayout(Transform source)
        {
            base.CopyLayout(source);
            if (!(source is RectTransform s)) return;
            anchorMin = s.anchorMin; anchorMax = s.anchorMax; pivot = s.pivot;
            anchoredPosition = s.anchoredPosition; sizeDelta = s.sizeDelta;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the result is always true here, whereas Unity projects through
        /// the camera and returns false when the point cannot be mapped onto the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector2 origin = new Vector2(Screen.width / 2f, Screen.height / 2f);
            for (Transform t = rect; t.parent is RectTransform; t = t.parent) origin += (Vector2)t.localPosition;
            localPoint = screenPoint - origin;
            return true;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class ColorUtility
    {
        /// <summary>
        /// Only six or eight hex digits are accepted here, whereas Unity also accepts the three-
        /// and four-digit forms and named colours such as "red".
        /// </summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            string h = html != null && html.StartsWith("#") ? html.Substring(1) : html ?? "";
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (h.Length == 6) v = v << 8 | 0xFF;
            color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color c) =>
            ((int)Math.Round(Mathf.Clamp01(c.r) * 255f)).ToString("X2") + ((int)Math.Round(Mathf.Clamp01(c.g) * 255f)).ToString("X2")
            + ((int)Math.Round(Mathf.Clamp01(c.b) * 255f)).ToString("X2");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    // The game clock: each frame adds a fixed step, whatever the wall clock does.
    public static class Time
    {
        public const float step = 1f / 30f;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float deltaTime => step;
        /// <summary>
        /// Setting this has no effect here, because the clock always advances by the fixed step.
        /// </summary>
        public static int captureFramerate;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1
    }

    // Keys: a key pressed by the host is down for the frame after; a held key stays held.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key) || down.Contains(key);

        internal static void NextFrame()
        {
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    public static class Application
    {
        internal static bool quit;
        public static void Quit() => quit = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Resources
    {
        // The prefabs that the network layer instantiates, by path.
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.ToArray().OfType<T>().Where(o => !o.destroyed).ToArray();
        public static GameObject Load(string path) => prefabs.TryGetValue(path, out GameObject go) ? go : null;
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal Vector3 Min => transform.position + center - size * 0.5f;
        internal Vector3 Max => transform.position + center + size * 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        private static IEnumerable<BoxCollider> Colliders(int mask) =>
            Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Where(c => (mask & 1 << c.gameObject.layer) != 0);

        /// <summary>
        /// The query argument is ignored. A ray that starts inside a box hits it at distance 0
        /// here, whereas Unity reports no hit for a collider that contains the ray's origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            foreach (BoxCollider c in Colliders(layerMask))
            {
                if (!Slab(origin.x, d.x, c.Min.x, c.Max.x, out float n0, out float f0)
                    || !Slab(origin.y, d.y, c.Min.y, c.Max.y, out float n1, out float f1)
                    || !Slab(origin.z, d.z, c.Min.z, c.Max.z, out float n2, out float f2)) continue;
                float near = Math.Max(0f, Math.Max(n0, Math.Max(n1, n2))), far = Math.Min(f0, Math.Min(f1, f2));
                if (near > far || near > best) continue;
                best = near;
                hit = new RaycastHit { collider = c, distance = near, point = origin + d * near };
            }
            return hit.collider != null;
        }

        private static bool Slab(float o, float d, float min, float max, out float near, out float far)
        {
            if (Math.Abs(d) < 1e-8f)
            {
                near = float.NegativeInfinity; far = float.PositiveInfinity;
                return o >= min && o <= max;
            }
            float a = (min - o) / d, b = (max - o) / d;
            near = Math.Min(a, b); far = Math.Max(a, b);
            return true;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            Colliders(layerMask).Where(c =>
            {
                Vector3 min = c.Min, max = c.Max;
                Vector3 nearest = new Vector3(Math.Clamp(position.x, min.x, max.x), Math.Clamp(position.y, min.y, max.y), Math.Clamp(position.z, min.z, max.z));
                return (nearest - position).sqrMagnitude <= radius * radius;
            }).ToArray<Collider>();
    }

    public static class LayerMask
    {
        /// <summary>
        /// The layer names are fixed here, whereas Unity reads them from the project's layer
        /// settings.
        /// </summary>
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Terrain", "Map", "Character" };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int i = Array.IndexOf(names, n);
                if (i >= 0 && n != "") mask |= 1 << i;
            }
            return mask;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        internal static int NameToLayer(string n) => Array.IndexOf(names, n);
    }

    // A pinhole camera at its position, looking along +z; z of the result is the depth.
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// <summary>
        /// Any active camera may be returned here, whereas Unity returns the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => FindAnyObjectByType<Camera>();

        /// <summary>
        /// The camera's rotation is ignored, so it always looks along world +z, unlike Unity.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 d = world - transform.position;
            float depth = Math.Abs(d.z) < 1e-4f ? (d.z < 0 ? -1e-4f : 1e-4f) : d.z;
            float f = Screen.height / 2f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector3(Screen.width / 2f + f * d.x / depth, Screen.height / 2f + f * d.y / depth, d.z);
        }
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal object waitingFor;
        internal float resumeAt;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForEndOfFrame { }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered: the picture is a blank placeholder.
        public static void CaptureScreenshot(string path) => System.IO.File.WriteAllBytes(path, Blank.Png());
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }

    public static class ImageConversion
    {
        /// <summary>
        /// The texture and quality arguments are ignored, and the same blank image is returned
        /// every time, unlike Unity, which encodes the texture's pixels.
        /// </summary>
        public static byte[] EncodeToJPG(Texture2D texture, int quality) => Blank.Jpeg();
    }

    // Blank placeholder images: an 8x8 grey JPEG and a 16x9 grey PNG.
    internal static class Blank
    {
        internal static byte[] Jpeg()
        {
            List<byte> b = new List<byte> { 0xFF, 0xD8, 0xFF, 0xDB, 0x00, 0x43, 0x00 };
            b.AddRange(Enumerable.Repeat((byte)1, 64));
            b.AddRange(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x08, 0x00, 0x08, 0x01, 0x01, 0x11, 0x00 });
            foreach (byte table in new byte[] { 0x00, 0x10 })
            {
                b.AddRange(new byte[] { 0xFF, 0xC4, 0x00, 0x14, table, 0x01 });
                b.AddRange(new byte[16]);
            }
            b.AddRange(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x3F, 0xFF, 0xD9 });
            return b.ToArray();
        }

        internal static byte[] Png()
        {
            System.IO.MemoryStream raw = new System.IO.MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Optimal, true))
                for (int row = 0; row < 9; row++) { z.WriteByte(0); z.Write(Enumerable.Repeat((byte)128, 16).ToArray()); }
            System.IO.MemoryStream png = new System.IO.MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            Chunk(png, "IHDR", new byte[] { 0, 0, 0, 16, 0, 0, 0, 9, 8, 0, 0, 0, 0 });
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(BigEndian((uint)data.Length));
            s.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (byte x in body)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ crc >> 1 : crc >> 1;
            }
            s.Write(BigEndian(~crc));
        }

        private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }

    // The frame loop: the clock, Update, coroutines, LateUpdate, then end-of-frame coroutines.
    internal static class Engine
    {
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception in " + type.Name + "." + message + ": " + e.InnerException); }
        }

        internal static void Remove(Component c)
        {
            if (c.destroyed) return;
            Call(c, "OnDestroy");
            c.destroyed = true;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            routines.Add(co);
            Step(co, false);
            return co;
        }

        private static void Step(Coroutine co, bool endOfFrame)
        {
            if (co.done) return;
            // A coroutine stops here only when its owner is destroyed, whereas Unity also stops it
            // when the owner's GameObject is deactivated.
            if (co.owner == null) { co.done = true; return; }
            if (co.waitingFor is WaitForEndOfFrame != endOfFrame) return;
            if (co.waitingFor is WaitForSeconds && Time.time < co.resumeAt) return;
            if (co.waitingFor is Coroutine inner && !inner.done) return;
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine("Exception in coroutine: " + e); more = false; }
            if (!more) { co.done = true; return; }
            object wait = co.routine.Current;
            if (wait is IEnumerator nested) wait = Start(co.owner, nested);
            if (wait is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
            co.waitingFor = wait;
        }

        /// <summary>
        /// Only Update and LateUpdate are sent each frame. Start is never called, unlike Unity,
        /// which calls it before a behaviour's first Update.
        /// </summary>
        internal static void Frame()
        {
            Time.time += Time.step;
            Input.NextFrame();
            SceneManager.LoadPending();
            MonoBehaviour[] behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (MonoBehaviour b in behaviours) if (b) Call(b, "Update");
            foreach (Coroutine co in routines.ToArray()) Step(co, false);
            foreach (MonoBehaviour b in behaviours) if (b) Call(b, "LateUpdate");
            foreach (Coroutine co in routines.ToArray()) Step(co, true);
            routines.RemoveAll(co => co.done);
            Object.live.RemoveAll(o => o.destroyed);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    // Loading a scene takes effect at the start of the next frame: every object not kept by
    // DontDestroyOnLoad is destroyed, then sceneLoaded lets the game build the scene.
    public static class SceneManager
    {
        private static string active = "", pending;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene { name = active };
        public static void LoadScene(string sceneName) => pending = sceneName;

        internal static void LoadPending()
        {
            if (pending == null) return;
            string next = pending;
            pending = null;
            foreach (GameObject go in Object.Roots())
                if (!go.keptOnLoad) Object.Destroy(go);
            active = next;
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
    }
}
