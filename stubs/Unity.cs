// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.InputSystem, TMPro):
// objects and components, a frame loop that the host runs, RectTransform geometry under a
// screen-space overlay canvas, and the mouse and keyboard as the host sets them. No renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public class Object
    {
        internal bool destroyed;
        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags;

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject g) g.scene = new SceneManagement.Scene { name = "DontDestroyOnLoad" };
        }

        /// <summary>
        /// Destruction happens at once here, unlike Unity, where Destroy waits until the end of the
        /// current frame, so the object stays usable and non-null for the rest of that frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                g.transform.SetParent(null);
                foreach (var c in g.components) c.destroyed = true;
                g.destroyed = true;
                GameObject.all.Remove(g);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static GameObject Instantiate(GameObject original) => Instantiate(original, null, false);
        public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate(original, parent, false);

        // Copies the tree with its components; references inside the tree point at the copies.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object v && map.TryGetValue(v, out var mapped)) f.SetValue(c, mapped);
            copy.transform.SetParent(parent);
            return copy;
        }

        static GameObject CopyTree(GameObject g, Dictionary<Object, Object> map)
        {
            // The copy keeps the original's name, unlike Unity, which appends (Clone) to the root
            // copy; fields are copied shallowly, so a list field is shared between the original
            // and the copy.
            var copy = (GameObject)g.MemberwiseClone();
            copy.components = new List<Component>();
            map[g] = copy;
            foreach (var c in g.components)
            {
                // Cloned components get no Awake call, unlike Unity, which runs Awake on the
                // scripts of an instantiated object that is active.
                var cc = (Component)c.MemberwiseClone();
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            copy.transform.parentTransform = null;
            copy.transform.children = new List<Transform>();
            GameObject.all.Add(copy);
            foreach (var child in g.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        public SceneManagement.Scene scene;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components)
                if (t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; unlike Unity, no OnEnable or OnDisable is called on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs even when the object is inactive, unlike Unity, which delays Awake until
            // the object is first activated; OnEnable and Start are not called here.
            EngineLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            !includeInactive && !activeInHierarchy ? new T[0]
                : components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 position;
        /// <summary>
        /// A fixed vector with no rotation behind it, unlike Unity, where forward follows the
        /// transform's rotation.
        /// </summary>
        public Vector3 forward = new Vector3(0f, 0f, 1f);
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;

        /// <summary>
        /// worldPositionStays is ignored and position is one stored value, unlike Unity, where
        /// reparenting either keeps the world position by changing the local one or keeps the local
        /// one.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            var p = parentTransform;
            SetParent(p);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // A canvas at the top of its tree covers the screen, in units of its scale factor.
        Canvas RootCanvas => parentTransform is RectTransform ? null : GetComponent<Canvas>();

        Vector2 Size
        {
            get
            {
                var root = RootCanvas;
                if (root != null) return new Vector2(Screen.width, Screen.height) / root.scaleFactor;
                var p = parentTransform as RectTransform;
                return (p != null ? Vector2.Scale(p.Size, anchorMax - anchorMin) : Vector2.zero) + sizeDelta;
            }
        }

        public Rect rect
        {
            get
            {
                var s = Size;
                return new Rect(-s.x * pivot.x, -s.y * pivot.y, s.x, s.y);
            }
        }

        // A point relative to this pivot, in screen pixels.
        Vector2 ToScreen(Vector2 local)
        {
            var root = RootCanvas;
            if (root != null) return local * root.scaleFactor + new Vector2(Screen.width, Screen.height) * 0.5f;
            local = Vector2.Scale(local, localScale);
            if (!(parentTransform is RectTransform p)) return local + (Vector2)position;
            var pr = p.rect;
            var anchor = pr.min + Vector2.Scale(pr.size, Vector2.Lerp(anchorMin, anchorMax, pivot));
            return p.ToScreen(anchor + anchoredPosition + local);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = ToScreen(r.min);
            corners[1] = ToScreen(new Vector2(r.xMin, r.yMax));
            corners[2] = ToScreen(r.max);
            corners[3] = ToScreen(new Vector2(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        // Under a screen-space overlay canvas a world point is already in screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// Not read in this stub: every root canvas is sized and placed as a screen-space overlay
        /// whatever this holds, unlike Unity, where a camera-space canvas follows its camera.
        /// </summary>
        public RenderMode renderMode;
        public Camera worldCamera;
        public int sortingOrder;
        public float scaleFactor = 1f;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public class Camera : Behaviour { public static Camera main; }
    public class Texture : Object { }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledDeltaTime;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    // The host's frame loop: Update, then LateUpdate, on every active behaviour.
    public static class EngineLoop
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(object target, string method)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            // An exception thrown by the called method escapes, wrapped by reflection, and stops
            // the rest of the frame, unlike Unity, which logs it and goes on with the next
            // behaviour.
            m?.Invoke(target, null);
        }

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            // Only Update and LateUpdate run, unlike Unity, which also calls Start once before a
            // behaviour's first Update.
            foreach (var step in new[] { "Update", "LateUpdate" })
                foreach (var b in GameObject.all.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Behaviour>().ToArray()))
                    if (b.enabled && b.gameObject.activeInHierarchy && !b.destroyed) Call(b, step);
            InputSystem.Mouse.current.EndFrame();
            InputSystem.Keyboard.current.EndFrame();
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, Vector2 t) => new Vector2(a.x + (b.x - a.x) * t.x, a.y + (b.y - a.y) * t.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) => v - normal * (Dot(v, normal) / Dot(normal, normal));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion { public static Quaternion identity => default; }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
        public Vector2 min => new Vector2(x, y);
        public Vector2 max => new Vector2(x + width, y + height);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class RawImage : Graphic { public Texture texture; }
    public class Image : Graphic { }
    public class LayoutElement : Behaviour { public bool ignoreLayout; }
    public class HorizontalLayoutGroup : Behaviour { public float spacing; }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center }
    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.InputSystem
{
    // Pressed or let go as the host sets it between frames, seen as such for the next frame.
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        public void Set(bool down)
        {
            if (down == isPressed) return;
            isPressed = down;
            if (down) wasPressedThisFrame = true;
            else wasReleasedThisFrame = true;
        }

        internal void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        Vector2 value;
        public Vector2 ReadValue() => value;
        public void Set(Vector2 v) => value = v;
    }

    public class Mouse
    {
        public static Mouse current = new Mouse();
        public readonly Vector2Control position = new Vector2Control(), delta = new Vector2Control(), scroll = new Vector2Control();
        public readonly ButtonControl leftButton = new ButtonControl(), rightButton = new ButtonControl();

        internal void EndFrame()
        {
            leftButton.EndFrame();
            rightButton.EndFrame();
            delta.Set(Vector2.zero);
            scroll.Set(Vector2.zero);
        }
    }

    public class Keyboard
    {
        public static Keyboard current = new Keyboard();
        public readonly KeyControl digit1Key = new KeyControl(), digit2Key = new KeyControl(), digit3Key = new KeyControl(),
            digit4Key = new KeyControl(), digit5Key = new KeyControl(), escapeKey = new KeyControl(), eKey = new KeyControl();

        internal void EndFrame()
        {
            foreach (var k in new[] { digit1Key, digit2Key, digit3Key, digit4Key, digit5Key, escapeKey, eKey }) k.EndFrame();
        }
    }

    public class InputAction
    {
        readonly ButtonControl control;
        public InputAction(ButtonControl control) { this.control = control; }
        /// <summary>
        /// Works without Enable and reads one control directly, unlike Unity, where an action
        /// starts disabled and reports no press until it is enabled.
        /// </summary>
        public bool WasPressedThisFrame() => control.wasPressedThisFrame;
    }
}
