// Stand-in for the Unity engine's core (namespace UnityEngine): objects, components, the life
// cycle, coroutines and frames, logging, paths, maths and audio clips. No engine runs here; the
// host builds the objects and calls EngineLoop.RunFrame. The README names it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type type)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName;
        public string menuName;
        public int order;
    }

    public class Object
    {
        public string name { get; set; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original is Component component ? component.gameObject : (GameObject) (Object) original;
            var clones = new Dictionary<Object, Object>();
            var root = source.CloneTree(clones);
            foreach (var pair in clones.Where(p => p.Key is Component).ToList())
            {
                CopySerializedFields(pair.Key, pair.Value, clones);
            }

            root.transform.SetParent(parent);
            root.Activate(true);
            return (T) clones[original];
        }

        private static void CopySerializedFields(Object from, Object to, Dictionary<Object, Object> clones)
        {
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                     BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    var value = field.GetValue(from);
                    field.SetValue(to, value is Object o && clones.TryGetValue(o, out var clone) ? clone : value);
                }
            }
        }

        public static void Destroy(Object obj)
        {
            var gameObject = obj as GameObject ?? ((Component) obj).gameObject;
            gameObject.transform.SetParent(null);
            gameObject.Activate(false);
            gameObject.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        public Transform transform { get; }
        public bool activeSelf { get; private set; }
        public bool activeInHierarchy =>
            activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal bool destroyed;
        private readonly List<Component> _components = new List<Component>();

        /// <summary>
        /// As in the engine, a RectTransform among the types becomes the object's transform.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            activeSelf = true;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public T AddComponent<T>() where T : Component => (T) AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component) Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) component.Enable();
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        internal IEnumerable<T> ComponentsInTree<T>() => Tree().SelectMany(o => o._components.OfType<T>());

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var wasActive = activeInHierarchy;
            activeSelf = value;
            if (wasActive != activeInHierarchy) Activate(value);
        }

        /// <summary>
        /// Runs Awake and OnEnable (or OnDisable, stopping coroutines) on every behaviour of the
        /// tree whose state in the hierarchy changed.
        /// </summary>
        internal void Activate(bool value)
        {
            foreach (var behaviour in ComponentsInTree<MonoBehaviour>().ToList())
            {
                if (value && behaviour.gameObject.activeInHierarchy) behaviour.Enable();
                else if (!value && behaviour.enabledInEngine) behaviour.Disable();
            }
        }

        internal GameObject CloneTree(Dictionary<Object, Object> clones)
        {
            var clone = new GameObject(name, transform.GetType()) { activeSelf = activeSelf };
            clones[this] = clone;
            clones[transform] = clone.transform;
            foreach (var component in _components.Where(c => !(c is Transform)))
            {
                var copy = (Component) Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                clones[component] = copy;
            }

            foreach (var child in transform.children)
            {
                child.gameObject.CloneTree(clones).transform.SetParent(clone.transform);
            }

            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>() => gameObject.ComponentsInTree<T>().ToArray();

        internal virtual void Enable()
        {
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
    }

    public class Behaviour : Component
    {
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal Coroutine waitFor;
        internal float waitSeconds;
        internal bool done;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            stack.Push(routine);
            this.owner = owner;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool enabledInEngine;
        private bool _awoken;
        private bool _started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(routine, this);

        public void StopCoroutine(Coroutine routine)
        {
            routine.done = true;
        }

        internal override void Enable()
        {
            if (enabledInEngine) return;
            enabledInEngine = true;
            if (!_awoken)
            {
                _awoken = true;
                Call("Awake");
            }

            Call("OnEnable");
            if (!_started) EngineLoop.PendingStarts.Add(this);
        }

        internal void Disable()
        {
            enabledInEngine = false;
            Call("OnDisable");
            EngineLoop.StopAll(this);
        }

        internal void RunStart()
        {
            if (_started || !enabledInEngine) return;
            _started = true;
            if (Call("Start") is IEnumerator routine) StartCoroutine(routine);
        }

        private object Call(string method)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public |
                                                  BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (info == null) continue;
                try
                {
                    return info.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                    return null;
                }
            }

            return null;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>
    /// The engine's player loop, driven by the host: one RunFrame call is one frame.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> PendingStarts = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var starts = PendingStarts.ToList();
            PendingStarts.Clear();
            starts.ForEach(b => b.RunStart());

            foreach (var routine in Running.ToList())
            {
                if (routine.done || routine.waitFor != null && !routine.waitFor.done) continue;
                if (routine.waitSeconds > 0 && (routine.waitSeconds -= deltaTime) > 0) continue;
                Resume(routine);
            }

            Running.RemoveAll(r => r.done);
        }

        internal static Coroutine Start(IEnumerator routine, MonoBehaviour owner)
        {
            var coroutine = new Coroutine(routine, owner);
            Running.Add(coroutine);
            Resume(coroutine);
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner) => Running.Where(r => r.owner == owner).ToList().ForEach(r => r.done = true);

        private static void Resume(Coroutine routine)
        {
            routine.waitFor = null;
            while (!routine.done)
            {
                if (routine.stack.Count == 0)
                {
                    routine.done = true;
                    return;
                }

                var top = routine.stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        routine.stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    routine.done = true;
                    Debug.LogException(e);
                    return;
                }

                switch (top.Current)
                {
                    case IEnumerator nested:
                        routine.stack.Push(nested);
                        continue;
                    case Coroutine other when !other.done:
                        routine.waitFor = other;
                        return;
                    case Coroutine _:
                        continue;
                    case WaitForSeconds wait:
                        routine.waitSeconds = wait.seconds;
                        return;
                    default:
                        return;
                }
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));

        /// <summary>
        /// A development build here is a stand-in built in the Debug configuration.
        /// </summary>
#if DEBUG
        public static bool isDebugBuild => true;
#else
        public static bool isDebugBuild => false;
#endif

        private static void Write(string mark, object message) => Console.Error.WriteLine(mark + message);
    }

    public static class Application
    {
        public static string temporaryCachePath => Folder(Path.GetTempPath(), "DialogueSystem");
        public static string persistentDataPath =>
            Folder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DialogueSystem");
        public static string streamingAssetsPath => Folder(AppContext.BaseDirectory, "StreamingAssets");

        private static string Folder(string root, string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
    }

    public static class Random
    {
        private static readonly System.Random Generator = new System.Random();

        public static float value => (float) Generator.NextDouble();

        public static int Range(int minInclusive, int maxExclusive) => Generator.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);

        public static int FloorToInt(float f) => (int) Math.Floor(f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";

        private static int Byte(float channel) => (int) Math.Round(Math.Clamp(channel, 0f, 1f) * 255);
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    /// <summary>
    /// A device stand-in: it records what it was told to play.
    /// </summary>
    public class AudioSource : MonoBehaviour
    {
        public AudioClip clip;
        public float pitch = 1f;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;
    }

    /// <summary>
    /// Loads WAV files from the Resources folder beside the running program.
    /// </summary>
    public static class Resources
    {
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (!Directory.Exists(folder)) return new T[0];
            return Directory.GetFiles(folder, "*.wav").OrderBy(f => f)
                .Select(f => new AudioClip { name = Path.GetFileNameWithoutExtension(f), length = WavLength(f) })
                .OfType<T>().ToArray();
        }

        /// <summary>
        /// The data chunk's size over the byte rate of the fmt chunk.
        /// </summary>
        private static float WavLength(string file)
        {
            using var reader = new BinaryReader(File.OpenRead(file));
            reader.ReadBytes(12);
            var byteRate = 0;
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                var chunk = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
                var size = reader.ReadInt32();
                if (chunk == "data") return byteRate > 0 ? (float) size / byteRate : 0f;
                var body = reader.ReadBytes(size + size % 2);
                if (chunk == "fmt ") byteRate = BitConverter.ToInt32(body, 8);
            }

            return 0f;
        }
    }
}
