// Stand-in for Unity's engine (UnityEngine.CoreModule): nothing renders, components are property bags, and
// Engine runs the player loop that the real engine runs (Awake, Start, Update, OnDestroy and coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            // Only a GameObject is destroyed here, together with its children, and it happens at
            // once. Unity also destroys components and other objects, and delays destruction to
            // the end of the frame.
            if (obj is GameObject go) go.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object obj) { } // one scene only: nothing is unloaded
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        internal bool Destroyed;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.Attach(this);
            _components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            _components.Add(c);
            // Awake runs here even on an inactive object. Unity holds Awake back until the object
            // first becomes active.
            if (c is MonoBehaviour b) Engine.Added(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t) return t;
            return default;
        }

        internal void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            Destroyed = true;
            foreach (Component c in _components)
                if (c is MonoBehaviour b) Engine.Removed(b);
            transform.SetParent(null);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Attach(GameObject go)
        {
            gameObject = go;
            name = go.name;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Transform parent => _parent;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Min(index, _parent.children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine doesn't run until the next Engine.Frame. Unity's StartCoroutine runs it
            // up to its first yield at once.
            var c = new Coroutine { Owner = this, Routine = routine };
            Engine.Routines.Add(c);
            return c;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal Func<bool> Ready;
    }

    public class YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime { get; set; }
    }

    /// <summary>The player loop: one call of Frame is one frame of the game.</summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Added(MonoBehaviour b)
        {
            Behaviours.Add(b);
            Send(b, "Awake");
        }

        internal static void Removed(MonoBehaviour b)
        {
            Behaviours.Remove(b);
            Routines.RemoveAll(c => c.Owner == b);
            Send(b, "OnDestroy");
        }

        /// <summary>Every active object of the scene, roots in creation order and children in sibling order.</summary>
        public static IEnumerable<GameObject> Scene()
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.transform.parent == null)
                    foreach (GameObject o in Walk(go)) yield return o;
        }

        private static IEnumerable<GameObject> Walk(GameObject go)
        {
            if (!go.activeInHierarchy) yield break;
            yield return go;
            foreach (Transform child in go.transform.children.ToArray())
                foreach (GameObject o in Walk(child.gameObject)) yield return o;
        }

        public static void Frame()
        {
            float now = Time.realtimeSinceStartup;
            Time.unscaledDeltaTime = now - Time.unscaledTime;
            Time.unscaledTime = now;
            Input.BeginFrame();
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (b.gameObject.Destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.Started)
                {
                    b.Started = true;
                    Send(b, "Start");
                }
                Send(b, "Update");
            }
            // Coroutines keep running while their GameObject is inactive. Unity stops them when
            // the GameObject is deactivated.
            foreach (Coroutine c in Routines.ToArray())
            {
                if (c.Ready != null && !c.Ready()) continue;
                bool more;
                try { more = c.Routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; }
                if (!more) { Routines.Remove(c); continue; }
                object y = c.Routine.Current;
                // Only these two yields wait. Any other value, including a yielded Coroutine,
                // resumes on the next frame, whereas Unity waits for a yielded Coroutine to
                // finish.
                if (y is WaitForSecondsRealtime w)
                {
                    float until = Time.realtimeSinceStartup + w.waitTime;
                    c.Ready = () => Time.realtimeSinceStartup >= until;
                }
                else if (y is AsyncOperation op) c.Ready = () => op.isDone;
                else c.Ready = null;
            }
        }

        private static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo m))
                Messages[key] = m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Next = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Presses the key for the next frame.</summary>
        public static void Press(KeyCode key) => Next.Add(key);

        internal static void BeginFrame()
        {
            Down.Clear();
            Down.UnionWith(Next);
            Next.Clear();
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Log(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString(), "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString(), "", LogType.Error);
        public static void LogException(Exception e) => Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        public static int Max(params int[] values)
        {
            // An empty array throws here. Unity's Mathf.Max returns 0 when given no values.
            int m = values[0];
            foreach (int v in values) if (v > m) m = v;
            return m;
        }

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b);
        private static string Hex(float v) => ((int)Math.Round(Mathf.Clamp(v, 0f, 1f) * 255f)).ToString("X2", CultureInfo.InvariantCulture);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public int width { get; }
        public int height { get; }
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void Apply() { } // nothing is uploaded: there is no GPU
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are ignored and the sprite keeps the whole texture. Unity cuts the
        /// sprite from the given rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Font : Object { }

    public static class Resources
    {
        /// <summary>
        /// Any path gives a new empty object named after it. Unity returns null for a built-in
        /// resource that doesn't exist.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };

        /// <summary>There are no assets to unload, so the operation is done at once.</summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };
    }
}
