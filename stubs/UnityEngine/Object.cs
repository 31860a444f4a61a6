// Stand-in for the Unity engine: objects, game objects, components and Unity's messages to them.
// Only what the plug-in, the game stand-in, the example and the tests call; no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        static int lastId;
        // Every live object in creation order, for FindObjectsOfType and Resources.FindObjectsOfTypeAll.
        internal static readonly LinkedList<Object> Live = new LinkedList<Object>();
        [NonSerialized] readonly int id;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] LinkedListNode<Object> node;
        [NonSerialized] string objectName = "";

        public Object()
        {
            id = ++lastId;
            node = Live.AddLast(this);
        }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;
        /// <summary>
        /// Only the same reference is equal here, so a destroyed object's Equals(null) is false;
        /// Unity's Equals treats a destroyed object as null, just as its == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        internal void MarkDestroyed()
        {
            if (destroyed) return;
            destroyed = true;
            Live.Remove(node);
        }

        // ---- creation and destruction ----

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only a GameObject or a component is supported here, because for any other object,
            // such as a ScriptableObject, source stays null; Unity copies such an object itself.
            // worldPositionStays is ignored.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Cloner.Clone(source, parent);
            if (original is GameObject) return copy as T;
            // When the source object holds several components of the original's type, this gives
            // the first of them on the copy, which need not be the original's counterpart as it
            // would be in Unity.
            return copy.GetComponent(original.GetType()) as T;
        }

        // Removed at the end of the current frame.
        public static void Destroy(Object obj)
        {
            if (obj) EngineLoop.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.MarkDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // A child's whole tree is moved by way of its root here, whereas Unity accepts only
            // root objects or components on them and warns for any other.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        // Objects of T on active game objects (components) or every live one (assets).
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live)
            {
                if (!(o is T t)) continue;
                if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                found.Add(t);
            }
            return found.ToArray();
        }
    }

    public static class Resources
    {
        // Every live object of T, inactive ones and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.Live) if (o is T t) found.Add(t);
            return found.ToArray();
        }

        // The stand-in has no Resources folders: everything the game uses is already loaded.
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity also calls Awake and OnEnable on a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        [NonSerialized] internal bool awoken, started;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (destroyed || !owner.activeInHierarchy) return;
                Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledSelf && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal int sceneHandle;
        bool activeSelfFlag = true;
        Transform ownTransform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            SceneManager.Roots.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        // A bare object with its transform, outside any scene list; Instantiate attaches it.
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            ownTransform = rect ? new RectTransform() : new Transform();
            ownTransform.owner = this;
            this.components.Add(ownTransform);
        }

        public Transform transform => ownTransform;
        public int layer { get; set; }
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (ownTransform.parent == null || ownTransform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool before = activeInHierarchy;
            activeSelfFlag = value;
            Messages.HierarchyChanged(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent and DisallowMultipleComponent are not honoured here: no required
        /// component is added first and a second copy is never refused, as Unity would do.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(ownTransform is RectTransform))
            {
                // Adding a RectTransform replaces the plain Transform, keeping the hierarchy.
                var rt = new RectTransform { owner = this };
                rt.TakeHierarchyFrom(ownTransform);
                components[components.IndexOf(ownTransform)] = rt;
                ownTransform.MarkDestroyed();
                ownTransform = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (activeInHierarchy) Messages.Activate(c);
            return c;
        }

        internal void AttachClonedComponent(Component c)
        {
            c.owner = this;
            components.Add(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components) if (c is T t && !c.destroyed) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        // Depth first, this object first; inactive objects only when asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform) throw new UnityException("Can't destroy Transform component of '" + name + "'.");
            if (c is Behaviour b && b.enabled && activeInHierarchy) Messages.Send(c, "OnDisable");
            if (c.awoken) Messages.Send(c, "OnDestroy");
            components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            if (activeInHierarchy) Messages.Deactivate(this);
            DestroyRecursive();
            ownTransform.parent?.children.Remove(ownTransform);
            SceneManager.Roots.Remove(this);
        }

        void DestroyRecursive()
        {
            foreach (Transform child in ownTransform.children.ToArray()) child.gameObject.DestroyRecursive();
            foreach (Component c in components.ToArray())
            {
                if (c.awoken && !c.destroyed) Messages.Send(c, "OnDestroy");
                c.MarkDestroyed();
            }
            MarkDestroyed();
        }

        internal bool ActiveSelfFlag { set => activeSelfFlag = value; }
    }

    // Unity's messages (Awake, OnEnable, Start, ...), found by name on the component's type and its
    // base types whatever their access, and the activation rules that trigger them.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, Flags, null, Type.EmptyTypes, null);
            return Cache[(type, message)] = m;
        }

        internal static void Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null || c.destroyed) return;
            // The return value is dropped, so a Start written to return IEnumerator, which Unity
            // runs as a coroutine, would not run its body here.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in one script is logged and the others go on.
                Console.Error.WriteLine($"Exception in {c.GetType().Name}.{message} on '{c.name}': {e.InnerException}");
            }
        }

        // A component on an object that is active: Awake once, then OnEnable when enabled.
        internal static void Activate(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        internal static void HierarchyChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            if (now) ActivateTree(go);
            else Deactivate(go);
        }

        static void ActivateTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (!c.destroyed) Activate(c);
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf && !child.destroyed) ActivateTree(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is Behaviour b && b.enabled && !c.destroyed) Send(c, "OnDisable");
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }
    }

    // Instantiate: copies an object, its children and their components. Field values are copied,
    // references into the copied tree point at the copies, lists and [Serializable] classes are copied,
    // events start empty (listeners added at run time are not copied), and non-serialized state is
    // the copy's own.
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, pair.Value, map, typeof(Component));
            if (parent != null) root.transform.Attach(parent);
            else SceneManager.Roots.Add(root);
            if (root.activeInHierarchy) Messages.HierarchyChanged(root, false);
            return root;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform) { layer = source.layer, hideFlags = source.hideFlags };
            copy.ActiveSelfFlag = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AttachClonedComponent(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type stopAt)
        {
            for (Type t = from.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field that is neither [NonSerialized] nor readonly is copied,
                    // private ones and auto-property backing fields included, while Unity's
                    // Instantiate copies only public fields and those marked [SerializeField].
                    if ((f.Attributes & (FieldAttributes.NotSerialized | FieldAttributes.InitOnly)) != 0) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), f.GetValue(to), map));
                }
            }
        }

        static object CopyValue(object value, object fresh, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is UnityEventBase || value is Delegate) return fresh;
            Type t = value.GetType();
            if (t.IsValueType || value is string) return value;
            // An array is not a generic type and its namespace is System, so an array field gets
            // the fresh copy's own value here, while Unity copies arrays of serializable elements.
            if (value is IList list && t.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list) copy.Add(CopyValue(item, null, map));
                return copy;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && !(t.Namespace ?? "").StartsWith("System"))
            {
                object copy = Activator.CreateInstance(t, true);
                CopyFields(value, copy, map, typeof(object));
                return copy;
            }
            return fresh;
        }
    }
}
