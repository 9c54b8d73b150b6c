// Stand-in for the Unity engine's object model, scene, input, time, camera and physics, written
// from what the plugin and the host example call. It keeps a scene of GameObjects, answers
// FindObjectsOfType from it, treats destroyed objects as null, and projects and raycasts for real;
// StandIn.Engine (Loop.cs) runs its frames. It renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool _destroyed;

        public string name { get; set; }

        public int GetInstanceID() => _id;

        // As in Unity, a destroyed object compares equal to null.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => _id;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        /// <summary>
        /// Destruction takes effect at once and no OnDestroy is called. Unity delays destruction
        /// until after the current Update loop and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component c && !(c is Transform))
            {
                c._destroyed = true;
                c.gameObject.Components.Remove(c);
                return;
            }
            // A Transform passed here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform component and logs an error.
            var go = obj as GameObject ?? (obj as Transform)?.gameObject;
            if (go == null) return;
            go.transform.SetParent(null, true);
            foreach (var g in go.transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList())
            {
                g._destroyed = true;
                foreach (var comp in g.Components) comp._destroyed = true;
                GameObject.Scene.Remove(g);
            }
        }

        /// <summary>
        /// The cloned components get no Awake here. Unity runs Awake on the scripts of an active
        /// clone.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = Copy(original);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return copy;
        }

        private static GameObject Copy(GameObject original)
        {
            var copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.transform.CopyFrom(original.transform);
            copy.SetActive(original.activeSelf);
            foreach (var c in original.Components.Where(c => !(c is Transform)))
            {
                var clone = (Component)c.MemberwiseClone();
                clone._id = ++_nextId;
                clone.gameObject = copy;
                clone.OnCloned();
                copy.Components.Add(clone);
            }
            for (int i = 0; i < original.transform.childCount; i++)
                Copy(original.transform.GetChild(i).gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, in creation order.</summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            Components.Add(t);
            Scene.Add(this);
            foreach (var type in components.Where(c => c != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only a flag is set here. Unlike Unity, activating an object runs neither Awake nor
        /// OnEnable, so a script added while its object was inactive never gets its Awake.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            // As in Unity, Awake runs as soon as the component is added to an active object.
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void OnCloned() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls one of Unity's message methods (Awake, Update, OnGUI) when the script declares it.</summary>
        internal void Call(string message)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var m = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(this, null);
                return;
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            // Parent scale is ignored here. Unity's world position also applies each parent's
            // scale.
            get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Transform GetChild(int index) => Children[index];

        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        internal virtual void CopyFrom(Transform other)
        {
            _localPosition = other._localPosition;
            _localRotation = other._localRotation;
            localScale = other.localScale;
        }
    }

    /// <summary>A UI rectangle laid out from its anchors, pivot, size and position inside its
    /// parent's rectangle; the root's parent is the screen, as on a screen-space overlay canvas.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Rect rect
        {
            get
            {
                var w = ScreenRect();
                return new Rect(-pivot.x * w.width, -pivot.y * w.height, w.width, w.height);
            }
        }

        /// <summary>The rectangle in screen pixels, y up.</summary>
        private Rect ScreenRect()
        {
            var p = parent is RectTransform rt ? rt.ScreenRect() : new Rect(0f, 0f, Screen.width, Screen.height);
            float minX = p.x + p.width * anchorMin.x, maxX = p.x + p.width * anchorMax.x;
            float minY = p.y + p.height * anchorMin.y, maxY = p.y + p.height * anchorMax.y;
            float w = maxX - minX + sizeDelta.x, h = maxY - minY + sizeDelta.y;
            float px = minX + (maxX - minX) * pivot.x + anchoredPosition.x;
            float py = minY + (maxY - minY) * pivot.y + anchoredPosition.y;
            return new Rect(px - w * pivot.x, py - h * pivot.y, w, h);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, as Unity orders them.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = ScreenRect();
            corners[0] = new Vector3(r.x, r.y, 0f);
            corners[1] = new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = new Vector3(r.x + r.width, r.y, 0f);
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (!(other is RectTransform o)) return;
            anchorMin = o.anchorMin;
            anchorMax = o.anchorMax;
            pivot = o.pivot;
            sizeDelta = o.sizeDelta;
            anchoredPosition = o.anchoredPosition;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>With no camera (a screen-space overlay) world corners already are screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// Any active camera counts here, whereas Unity returns the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();

        /// <summary>A perspective projection: x and y in pixels from the bottom left, z the depth
        /// along the view, below 0 when the point is behind the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float z = Math.Abs(local.z) < 1e-4f ? 1e-4f : local.z;
            float f = Screen.height / 2f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector3(Screen.width / 2f + local.x * f / z, Screen.height / 2f + local.y * f / z, local.z);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>The scripted world has one collider: the ground plane y = 0.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask and queryTriggerInteraction are ignored in this stub.
            hit = default(RaycastHit);
            var dir = direction.normalized;
            if (dir.y >= 0f || origin.y < 0f) return false;
            float t = -origin.y / dir.y;
            if (t > maxDistance) return false;
            hit.point = origin + dir * t;
            hit.distance = t;
            return true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>True in the frame the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Keys are pressed for one frame at a time, so a key is held in the frame it was pressed.</summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values are kept in memory only. Unity writes PlayerPrefs to persistent storage.
        /// </summary>
        internal static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) =>
            Values.TryGetValue(key, out var v) ? v : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value;
    }

    public class Sprite : Object { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// Does nothing here. Unity's Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }
}
