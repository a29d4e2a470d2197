// Stand-in for the Unity engine: only the members that Sun Chase, the other stand-ins and the start program
// call, with Time.Step in place of the engine's player loop. Not the engine: nothing is drawn or simulated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).scene = SceneManager.Kept;
        /// <summary>Destroys at once; the engine waits for the end of the frame.</summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            o.destroyed = true;
            if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                return;
            }
            var g = (GameObject)o;
            foreach (var t in g.transform.children.ToList()) DestroyImmediate(t.gameObject);
            g.transform.Attach(null);
            foreach (var k in g.components) k.destroyed = true;
            GameObject.all.Remove(g);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.Runs && g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        /// <summary>Copies the hierarchy with each object's active state and each component's fields; references
        /// into the copied hierarchy point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>();
            var copy = Clone(original, map);
            copy.transform.Attach(parent);
            foreach (var p in map.Where(p => p.Key is Behaviour).ToList()) CopyFields(p.Key, p.Value, map);
            GameObject.Wake(copy);
            return copy;
        }
        static GameObject Clone(GameObject g, Dictionary<object, object> map)
        {
            // Unity names the copy after the original with "(Clone)" appended; this stub gives the
            // copy the original's name unchanged.
            var c = new GameObject(g.name) { active = g.active };
            map[g] = c;
            map[g.transform] = c.transform;
            c.transform.localPosition = g.transform.localPosition;
            c.transform.rotation = g.transform.rotation;
            foreach (var k in g.components.Skip(1)) map[k] = c.Add(k.GetType());
            foreach (var t in g.transform.children) Clone(t.gameObject, map).transform.Attach(c.transform);
            return c;
        }
        // The engine's own fields on Object and Component are not copied.
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(to, Copy(f.GetValue(from), map));
        }
        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out var done) || v is Object) return done ?? v;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            var n = RuntimeHelpers.GetUninitializedObject(v.GetType());
            map[v] = n;
            CopyFields(v, n, map);
            return n;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        /// <summary>The scene a root object belongs to: null for an asset, which never runs.</summary>
        internal string scene = SceneManager.current;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            Add(typeof(Transform));
        }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool Runs
        {
            get
            {
                var t = transform;
                while (t.parent != null) t = t.parent;
                return t.gameObject.scene != null;
            }
        }

        public void SetActive(bool value)
        {
            active = value;
            if (value) Wake(this);
        }
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Add(typeof(T));
            Wake(this);
            return c;
        }
        internal Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => includeInactive || activeInHierarchy
            ? GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
            : new T[0];

        /// <summary>Awake, once, for each behaviour that has come to run in an active hierarchy.</summary>
        internal static void Wake(GameObject g)
        {
            if (!g.Runs) return;
            foreach (var m in g.GetComponentsInChildren<MonoBehaviour>().Where(m => !m.awake))
            {
                m.awake = true;
                m.Send("Awake");
            }
        }
    }

    public class Component : Object
    {
        internal bool awake, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponents<T>().FirstOrDefault();
        public Component GetComponent(Type type) => gameObject.components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPosition;
        public Transform parent { get; private set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parent != null ? parent.children.IndexOf(this) : 0;
        public bool IsChildOf(Transform t) => this == t || parent != null && parent.IsChildOf(t);
        /// <summary>World position, through the parents.</summary>
        public Vector3 position
        {
            // Position and rotation here ignore the parents' rotation and scale: world position is
            // only the sum of local positions up the chain, and rotation is stored as given. In
            // Unity, both are composed through each parent's rotation and scale.
            get => parent != null ? parent.position + localPosition : localPosition;
            set => localPosition = parent != null ? value - parent.position : value;
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
        /// <summary>Keeps the world position, as the engine does.</summary>
        public void SetParent(Transform p)
        {
            var w = position;
            Attach(p);
            position = w;
        }
        internal void Attach(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                // OnEnable runs here only when enabled goes from false to true. Unity also calls
                // it right after Awake and whenever the GameObject becomes active.
                if (value && !on) OnEnable();
                on = value;
            }
        }
        protected virtual void OnEnable() { }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Plays on awake, and again when enabled.</summary>
        public bool isPlaying = true;
        public void Stop() => isPlaying = false;
        protected override void OnEnable() => isPlaying = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();
        bool Live => this != null && enabled && gameObject.activeInHierarchy && gameObject.Runs;

        /// <summary>Runs to the first yield now, then one step a frame; each yield waits a frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever the routine yields is ignored, so a yielded WaitForSeconds or nested
            // IEnumerator still waits exactly one frame. In Unity, these wait for the given time
            // or for the nested routine to finish. This stub returns nothing, where Unity returns
            // a Coroutine.
            if (routine.MoveNext()) coroutines.Add((this, routine));
        }

        /// <summary>Calls a message such as Start or Update by name, private ones too, as the engine does.</summary>
        internal object Send(string message)
        {
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { return m.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"{GetType().Name}.{message}: {e.InnerException}"); return null; }
            }
            return null;
        }

        /// <summary>One frame: Start once, then Update, for each live behaviour, then a step of each coroutine
        /// that was running before the frame.</summary>
        internal static void Frame()
        {
            var running = coroutines.ToList();
            var live = GameObject.all.SelectMany(g => g.GetComponents<MonoBehaviour>()).ToList();
            foreach (var m in live.Where(m => !m.started))
                if (m.Live)
                {
                    m.started = true;
                    if (m.Send("Start") is IEnumerator e) m.StartCoroutine(e);
                }
            foreach (var m in live)
                if (m.Live) m.Send("Update");
            foreach (var c in running)
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy || !c.routine.MoveNext()) coroutines.Remove(c);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        internal static int frameCount;

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt)
        {
            deltaTime = dt;
            time += dt;
            frameCount++;
            MonoBehaviour.Frame();
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        internal const string Kept = "DontDestroyOnLoad";
        internal static string current = "";
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Destroys the old scene's objects but those kept by DontDestroyOnLoad, then raises sceneLoaded.</summary>
        public static void LoadScene(string name)
        {
            // Only root objects whose scene equals the current name are destroyed, and nothing is
            // loaded for the new scene. Everything happens before LoadScene returns, whereas Unity
            // completes the load in the next frame.
            foreach (var g in GameObject.all.Where(g => g.transform.parent == null && g.scene == current).ToList()) Object.Destroy(g);
            current = name;
            sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        /// <summary>The Inspector's listeners, under the names the engine gives them.</summary>
        internal PersistentCallGroup m_PersistentCalls = new PersistentCallGroup();

        internal void AddCall(Object target, string method, object argument) =>
            m_PersistentCalls.m_Calls.Add(new PersistentCall { m_Target = target, m_MethodName = method, m_Argument = argument });
    }

    internal class PersistentCallGroup
    {
        public List<PersistentCall> m_Calls = new List<PersistentCall>();
    }

    internal class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;
        public object m_Argument;
    }

    public class UnityEvent : UnityEventBase
    {
        /// <summary>Calls each listener's method by name on its target; a destroyed target is skipped.</summary>
        public void Invoke()
        {
            foreach (var c in m_PersistentCalls.m_Calls.Where(c => c.m_Target != null).ToList())
                c.m_Target.GetType().GetMethods().First(m => m.Name == c.m_MethodName && m.GetParameters().Length == (c.m_Argument == null ? 0 : 1))
                    .Invoke(c.m_Target, c.m_Argument == null ? null : new[] { c.m_Argument });
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference(string guid) => RuntimeKey = guid;
        public object RuntimeKey { get; }
    }

    public static class Addressables
    {
        static readonly Dictionary<object, GameObject> assets = new Dictionary<object, GameObject>();
        static readonly Dictionary<object, int> handles = new Dictionary<object, int>();

        /// <summary>Makes a prefab an asset under key: it never runs.</summary>
        internal static void Register(object key, GameObject prefab)
        {
            prefab.scene = null;
            assets[key] = prefab;
        }

        /// <summary>Done on the next frame: Succeeded with the prefab under key, else Failed.</summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            handles[key] = handles.TryGetValue(key, out var n) ? n + 1 : 1;
            var found = assets.TryGetValue(key, out var g) && g is T;
            return new AsyncOperationHandle<T>(key, Time.frameCount, found ? (T)(object)g : default, found ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed);
        }

        /// <summary>One handle fewer on the asset.</summary>
        public static void Release<T>(AsyncOperationHandle<T> handle) => handles[handle.key]--;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<T>
    {
        internal readonly object key;
        readonly int frame;
        readonly T result;
        readonly AsyncOperationStatus status;

        internal AsyncOperationHandle(object key, int frame, T result, AsyncOperationStatus status)
        {
            this.key = key;
            this.frame = frame;
            this.result = result;
            this.status = status;
        }
        public bool IsDone => Time.frameCount > frame;
        public AsyncOperationStatus Status => IsDone ? status : AsyncOperationStatus.None;
        public T Result => IsDone ? result : default;
    }
}
