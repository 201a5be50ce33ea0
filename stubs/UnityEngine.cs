// Stand-in for UnityEngine and UnityEngine.SceneManagement. The engine is not served and does not run here:
// this holds plain state that the host sets, plus the engine's few real duties: the frame loop (Awake on
// AddComponent, then FixedUpdate, Update, OnGUI), Time, FindObjectsByType, Instantiate, and a physics of
// boxes and a ground plane for raycasts and sphere casts. Only the members Summit Watch and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CursorLockMode { None, Locked, Confined }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow, Clip }

    public enum KeyCode
    {
        None = 0, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public class Object
    {
        internal bool destroyed;
        private string _name;
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value; }

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destruction takes effect at once in this stub: the object compares equal to null and
        /// drops out of finds straight away, while Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) { c.destroyed = true; c.gameObject?.components.Remove(c); }
        }

        /// <summary>
        /// Does nothing in this stub; Unity keeps the object through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = original.CloneTree(parent, map);
            foreach (var pair in map)
                if (pair.Value is Component c)
                    foreach (var f in Fields(c.GetType()))
                        if (f.GetValue(c) is object v && map.TryGetValue(v, out object mapped)) f.SetValue(c, mapped);
            if (copy.activeInHierarchy)
                foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>()) b.RunAwake();
            return copy;
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) yield return f;
        }

        /// <summary>
        /// The sort mode is ignored, so objects come in creation order even where Unity would sort
        /// by InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => FindObjectsByType(typeof(T), mode).Cast<T>().ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
            => Find(typeof(T), inactive == FindObjectsInactive.Include).Cast<T>().ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode) => Find(type, false).ToArray();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        internal static IEnumerable<Object> Find(Type type, bool inactive)
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.destroyed || !inactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.components.ToArray())
                    if (type.IsInstanceOfType(c)) yield return c;
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; }
        public string tag = "Untagged";
        public int layer;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            All.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy)
                foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.RunAwake();
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.RunAwake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool inactive, List<T> into)
        {
            if (!inactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t && !c.destroyed) into.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, inactive, into);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.parent?.children.Remove(transform);
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }

        internal GameObject CloneTree(Transform parent, Dictionary<object, object> map)
        {
            // The root copy gets "(Clone)" only when it goes under the original's own parent,
            // while Unity adds it to the instantiated root whatever the parent.
            var copy = new GameObject(name + (parent == transform.parent ? "(Clone)" : "")) { tag = tag, layer = layer, _active = _active };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.position = transform.position;
            copy.transform.SetParent(parent);
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                var clone = c.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public bool CompareTag(string t) => gameObject.CompareTag(t);

        internal Component Clone()
        {
            // Copies every field, private and unserialized ones included, and the copy shares
            // lists and arrays with the original; Unity's copy carries only serialized fields and
            // gives the clone its own lists.
            var c = (Component)MemberwiseClone();
            c.destroyed = false;
            if (c is MonoBehaviour b) { b.awoken = b.started = false; b.coroutines = new List<IEnumerator>(); }
            return c;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Vector3 forward = Vector3.forward;
        public Transform parent { get; private set; }

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<IEnumerator> coroutines = new List<IEnumerator>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The first step runs at once, as in Unity, but what the routine yields is ignored:
            // each later step runs one frame on, so a wait such as WaitForSeconds does not wait
            // here.
            if (routine.MoveNext()) coroutines.Add(routine);
            return new Coroutine();
        }

        internal void RunAwake()
        {
            if (awoken) return;
            awoken = true;
            Engine.Call(this, "Awake");
        }
    }

    public sealed class Coroutine { }

    /// <summary>The frame loop: what Unity's player loop does for every behaviour, a frame at a time.</summary>
    public static class Engine
    {
        public static event Action AfterFrame;
        public static event Action BeforeFrame;

        internal static void Call(MonoBehaviour b, string method)
        {
            MethodInfo m = null;
            for (Type t = b.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static IEnumerable<MonoBehaviour> Live()
            => Object.Find(typeof(MonoBehaviour), false).Cast<MonoBehaviour>().Where(b => b.enabled && !b.destroyed);

        /// <summary>One frame of 1/50 s: Start for new behaviours, FixedUpdate, Update, coroutines, OnGUI.</summary>
        public static void Frame()
        {
            BeforeFrame?.Invoke();
            Time.frameCount++;
            Time.timeAsDouble += Time.fixedDeltaTime;
            Input.BeginFrame();
            foreach (var b in Live().ToList()) if (!b.started) { b.started = true; Call(b, "Start"); }
            // Exactly one FixedUpdate runs per frame, and each frame advances time by
            // fixedDeltaTime; Unity may run none or several per frame and advances time by the
            // real frame time.
            foreach (var b in Live().ToList()) Call(b, "FixedUpdate");
            foreach (var b in Live().ToList()) Call(b, "Update");
            foreach (var b in Live().ToList())
                foreach (var routine in b.coroutines.ToList())
                    if (!routine.MoveNext()) b.coroutines.Remove(routine);
            GUI.BeginFrame();
            foreach (var b in Live().ToList()) Call(b, "OnGUI");
            GUI.EndFrame();
            AfterFrame?.Invoke();
        }
    }

    public static class Time
    {
        public static double timeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Application
    {
        public static event Action quitting;
        public static void Quit() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static event Action<string> Logged;
        public static void LogException(Exception e) => Logged?.Invoke(e?.ToString());
    }

    public static class Resources
    {
        /// <summary>
        /// Gives only scene objects, inactive ones included; Unity's version also returns loaded
        /// assets and prefabs.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Find(type, true).ToArray();
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public class AsyncOperation { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns any camera in this stub; Unity returns the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Object.FindAnyObjectByType<Camera>();
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    /// <summary>Keys come from the host: a key press lasts one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>(), Next = new HashSet<KeyCode>();

        public static void Press(params KeyCode[] keys) { foreach (var k in keys) Next.Add(k); }

        internal static void BeginFrame()
        {
            Pressed.Clear();
            Pressed.UnionWith(Next);
            Next.Clear();
        }

        public static bool GetKeyDown(KeyCode k) => Pressed.Contains(k);
        /// <summary>
        /// Same as GetKeyDown in this stub, so a held key reads false after its one frame; Unity's
        /// GetKey stays true as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode k) => Pressed.Contains(k);
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Size and pixels are dropped and nothing is stored, unlike Unity's texture.
        /// </summary>
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "Title" };
        public static Scene GetActiveScene() => _active;
        public static void SetActiveScene(string name) => _active = new Scene { name = name };
    }
}
