// Stand-in for Unity's object model: objects, game objects, components, transforms,
// behaviours, the frame loop and the engine's messages. EngineHost is the host-facing side.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        internal bool destroyed, destroyPending, keepOnLoad;
        private string objectName = "";
        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public int GetInstanceID() => instanceId;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Takes effect at the end of the current frame.</summary>
        public static void Destroy(Object target)
        {
            if ((object)target == null || target.destroyed || target.destroyPending) return;
            target.destroyPending = true;
            EngineHost.pendingDestroys.Add(target);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }
        /// <summary>Copies a game object, the only kind the mod instantiates.</summary>
        public static T Instantiate<T>(T original) where T : Object =>
            original is GameObject go ? (T)(Object)go.Clone(null) : throw new NotSupportedException("Instantiate " + original.GetType());
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        /// <summary>Components of the type on active game objects, as Unity returns them.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in EngineHost.objects.ToArray())
                if (go != null && go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (type.IsInstanceOfType(c) && c != null) found.Add(c);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineHost.objects.Add(this);
        }
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag, unlike Unity, where activating or deactivating a game object also
        /// sends OnEnable or OnDisable to its behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // TextMesh requires a MeshRenderer, as in Unity.
            if (component is TextMesh && GetComponent<MeshRenderer>() == null) AddComponent<MeshRenderer>();
            // Awake runs at once even when the game object is inactive, whereas Unity holds Awake
            // back until the object is first activated.
            if (component is MonoBehaviour behaviour) EngineHost.Awake(behaviour);
            return component;
        }
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault(c => !((Component)(object)c).destroyed);
        public T[] GetComponents<T>() where T : class => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return null;
        }
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, includeInactive, found);
        }
        /// <summary>Copies the hierarchy with its components' public and private fields.</summary>
        internal GameObject Clone(Transform parent)
        {
            // The copy keeps the original's name, whereas Unity's Instantiate adds " (Clone)" to
            // the name of the copied root.
            var copy = new GameObject(name) { layer = layer, active = active };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components)
            {
                if (c is Transform || c.destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = copy; copy.components.Add(clone);
                // Every instance field is copied, serialized or not, and references to objects
                // inside the copied hierarchy still point at the originals; Unity's Instantiate
                // copies only serialized fields and remaps such references to the new copies.
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.Name != "<gameObject>k__BackingField") f.SetValue(clone, f.GetValue(c));
                // As in AddComponent, the copy is awoken even if it is inactive, unlike Unity.
                if (clone is MonoBehaviour behaviour) { behaviour.awoken = behaviour.started = false; EngineHost.Awake(behaviour); }
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject == null ? base.name : gameObject.name; } set { if (gameObject == null) base.name = value; else gameObject.name = value; } }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform() { }
        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }
        /// <summary>
        /// Matches only direct children by their exact name, while Unity's Transform.Find also
        /// takes a slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition; rotation = worldRotation;
            Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
        }
        private static float Divide(float a, float b) => Math.Abs(b) < 1e-12f ? 0 : a / b;
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = localRotation * Vector3.Scale(localScale, v);
            return parentTransform == null ? local : parentTransform.TransformVector(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = parentTransform == null ? v : parentTransform.InverseTransformVector(v);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * inParent;
            return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
        }
        internal void Detach() { if (parentTransform != null) parentTransform.children.Remove(this); parentTransform = null; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field, so changing it sends no OnEnable or OnDisable, as setting Unity's enabled
        /// property does.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => !destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public static class Time
    {
        /// <summary>
        /// Advances only by the seconds handed to EngineHost.RunFrame, not by wall-clock time as in
        /// Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float time { get; internal set; }
        /// <summary>Game time's speed; 0 stops it, as the game does while paused.</summary>
        public static float timeScale { get; set; } = 1;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, settable fields here, whereas Unity reports the real window size through
        /// read-only properties.
        /// </summary>
        public static int width = 1280, height = 720;
    }

    public static class Debug
    {
        public static void Log(object message) => EngineHost.Write("LOG", message);
        public static void LogWarning(object message) => EngineHost.Write("WARN", message);
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Only the Arial font resolves, and any other type or path gives null here, though
            // Unity ships other built-in resources.
            if (typeof(T) == typeof(Font) && path == "Arial.ttf") return (T)(Object)Font.Builtin;
            return null;
        }
    }

    /// <summary>
    /// The host's side of the engine stand-in: the frame loop, the log, the scene reset and the
    /// GUI input for the next frame.
    /// </summary>
    public static partial class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Receives every Debug line as (level, text).</summary>
        public static Action<string, string> LogSink = (level, text) => Console.WriteLine("[" + level + "] " + text);
        internal static void Write(string level, object message) => LogSink(level, message?.ToString() ?? "Null");
        public static IEnumerable<GameObject> SceneObjects => objects.Where(o => o != null).ToArray();

        internal static void Awake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken) return;
            behaviour.awoken = true;
            Send(behaviour, "Awake");
        }
        /// <summary>Calls a message method that takes no arguments, searching base classes too.</summary>
        public static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            MethodInfo method;
            if (!messages.TryGetValue((type, message), out method))
            {
                for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Write("EXCEPTION", behaviour.GetType().Name + "." + message + ": " + e.InnerException); }
        }
        private static List<MonoBehaviour> Behaviours() =>
            objects.ToArray().Where(o => o != null).SelectMany(o => o.components.ToArray()).OfType<MonoBehaviour>().ToList();

        /// <summary>One frame: Start, Update, LateUpdate, canvases, the GUI passes, then destroys.</summary>
        public static void RunFrame(float seconds)
        {
            // The loop has no FixedUpdate, coroutine or OnEnable step, all of which Unity's frame
            // loop also runs.
            Time.realtimeSinceStartup += seconds;
            Time.time += seconds * Time.timeScale;
            foreach (MonoBehaviour b in Behaviours())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Behaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (MonoBehaviour b in Behaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            Canvas.RenderCanvases();
            GUI.RunPasses(() => { foreach (MonoBehaviour b in Behaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "OnGUI"); });
            FlushDestroys();
        }
        public static void FlushDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                Object[] batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }
        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.transform.Detach();
                go.destroyed = go.transform.destroyed = true;
                objects.Remove(go);
                return;
            }
            if (target is Transform) { DestroyNow(((Transform)target).gameObject); return; }
            if (target is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken) Send(behaviour, "OnDestroy");
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                return;
            }
            target.destroyed = true;
        }
        /// <summary>Destroys every root object not kept with DontDestroyOnLoad, as a scene change does.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in objects.ToArray())
                if (go != null && go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
            FlushDestroys();
        }
    }
}
