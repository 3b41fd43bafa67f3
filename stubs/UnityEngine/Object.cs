// Stand-in for UnityEngine (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject), written from this plugin's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain managed memory. A static list holds the live game
    /// objects, and each game object holds its components. Activation, destruction and the Awake,
    /// OnEnable, OnDisable and OnDestroy messages are run by reflection through Messages. Null
    /// checks go through the overloaded == and bool conversion, so a destroyed object compares
    /// equal to null. Activating, deactivating or destroying a game object walks its transform's
    /// children, and component lookups walk the same hierarchy.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Object
    {
        private static int nextInstanceId;
        internal int instanceId = NewId();
        internal static int NewId() => Interlocked.Increment(ref nextInstanceId);
        internal bool destroyed;
        private string objectName = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        // ---- Destroy ----
        public static void Destroy(Object obj) => DestroyNow(obj);
        /// <summary>
        /// Destroy acts at once in this stub, while Unity waits until the end of the frame. With a
        /// positive delay this overload does nothing, unlike Unity, which destroys the object after
        /// t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) { if (t <= 0f) DestroyNow(obj); }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);
        /// <summary>
        /// Empty in this stub, unlike Unity, which moves the root object into a scene that is not
        /// unloaded when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                case Transform t: break; // Unity refuses to destroy a Transform
                case Component c: c.DestroyComponent(); break;
                default: obj.destroyed = true; break;
            }
        }

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type, false).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (GameObject go in GameObject.live.ToArray())
            {
                if (IsNull(go)) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c) && !IsNull(c)) result.Add(c);
            }
            return result.ToArray();
        }
    }

    // Runs the message methods (Awake, OnEnable, ...) that Unity calls by name, public or not, most derived first.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
                    if (m != null) break;
                }
                cache[(type, name)] = m;
                return m;
            }
        }

        internal static bool Send(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
            return true;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        // A prefab root: an asset outside the scene, kept inactive; Instantiate gives an active copy.
        internal bool prefab;
        internal int sceneHandle = SceneManager.ActiveHandle;
        private Transform transformField;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            transformField = rect ? new RectTransform() : new Transform();
            Attach(transformField);
            lock (live) live.Add(this);
            if (components != null)
                foreach (Type t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        internal void Attach(Component c)
        {
            c.gameObjectField = this;
            components.Add(c);
        }

        public Transform transform => transformField;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
        public bool activeSelf => selfActive;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformField; t != null; t = t.parentField)
                    if (!t.gameObject.selfActive) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (destroyed || value == selfActive) return;
            bool wasActive = activeInHierarchy;
            selfActive = value;
            bool nowActive = activeInHierarchy;
            if (!wasActive && nowActive) Activate();
            else if (wasActive && !nowActive) Deactivate();
        }

        // The hierarchy below just became active: Awake (once) and OnEnable for each component, then the children.
        internal void Activate()
        {
            foreach (Component c in components.ToArray())
                if (c is Behaviour b && !IsNull(b)) b.OnBecameActive();
            foreach (Transform child in transformField.children.ToArray())
                if (child.gameObject.selfActive) child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (Transform child in transformField.children.ToArray())
                if (child.gameObject.selfActive) child.gameObject.Deactivate();
            foreach (Component c in components.ToArray())
                if (c is Behaviour b && !IsNull(b)) b.OnBecameInactive();
        }

        internal void DestroyGameObject()
        {
            if (destroyed) return;
            foreach (Transform child in transformField.children.ToArray()) child.gameObject.DestroyGameObject();
            foreach (Component c in components.ToArray())
                if (c is Behaviour b) b.OnDestroying();
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            transformField.parentField?.children.Remove(transformField);
            transformField.parentField = null;
            lock (live) live.Remove(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (componentType == typeof(Transform)) return null;
            if (componentType == typeof(RectTransform))
            {
                if (transformField is RectTransform existing) return existing;
                var rt = new RectTransform();
                rt.TakeOver(transformField);
                components[components.IndexOf(transformField)] = rt;
                transformField.destroyed = true;
                rt.gameObjectField = this;
                transformField = rt;
                return rt;
            }
            if (componentType.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0 && GetComponent(componentType))
                return null;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && !GetComponent(r)) AddComponent(r);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) b.OnBecameActive();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            if (destroyed) return null;
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !IsNull(c)) return c;
            return null;
        }
        public Component GetComponent(string type) => components.FirstOrDefault(c => !IsNull(c) && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }

        public T[] GetComponents<T>() => Collect(typeof(T), false, true, false).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => Collect(type, false, true, false).ToArray();

        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Collect(type, true, includeInactive, false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => Collect(typeof(T), true, false, false).Cast<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect(typeof(T), true, includeInactive, false).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) => Collect(type, true, false, false).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Collect(type, true, includeInactive, false).ToArray();

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => Collect(type, false, includeInactive, true).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => Collect(typeof(T), false, false, true).Cast<T>().ToArray();
        public T[] GetComponentsInParent<T>(bool includeInactive) => Collect(typeof(T), false, includeInactive, true).Cast<T>().ToArray();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => Collect(type, false, includeInactive, true).ToArray();

        // Unity: the "in children/parent" lookups skip inactive objects unless includeInactive.
        private List<Component> Collect(Type type, bool children, bool includeInactive, bool parents)
        {
            var result = new List<Component>();
            if (destroyed) return result;
            if (!children && !parents) { AddMatches(this, type, result); return result; }
            if (children) Walk(this, type, includeInactive, result);
            else
                for (Transform t = transformField; t != null; t = t.parentField)
                    if (includeInactive || t.gameObject.activeInHierarchy) AddMatches(t.gameObject, type, result);
            return result;
        }

        private static void Walk(GameObject go, Type type, bool includeInactive, List<Component> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            AddMatches(go, type, result);
            foreach (Transform child in go.transformField.children)
                if (!IsNull(child)) Walk(child.gameObject, type, includeInactive, result);
        }

        private static void AddMatches(GameObject go, Type type, List<Component> result)
        {
            foreach (Component c in go.components)
                if (type.IsInstanceOfType(c) && !IsNull(c)) result.Add(c);
        }

        /// <summary>
        /// Only whole names are compared here, while Unity also accepts a path with '/' separators
        /// and matches it through the hierarchy. Root objects come first, then any active object
        /// with that name.
        /// </summary>
        public static GameObject Find(string name) =>
            live.FirstOrDefault(g => !IsNull(g) && g.activeInHierarchy && g.name == name && g.transform.parentField == null)
            ?? live.FirstOrDefault(g => !IsNull(g) && g.activeInHierarchy && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
    }

    public class Component : Object
    {
        internal GameObject gameObjectField;
        // A component destroyed during the current step still answers gameObject and transform:
        // Unity's Destroy takes effect only after the frame, while == null already tells it is gone.
        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObject.transform;
        internal override string GetName() => gameObjectField != null ? gameObjectField.name : base.GetName();
        internal override void SetName(string value) { if (gameObjectField != null) gameObjectField.name = value; else base.SetName(value); }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is Behaviour b) b.OnDestroying();
            destroyed = true;
            gameObjectField?.components.Remove(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => gameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type) => gameObject.GetComponentsInChildren(type);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
        public Component GetComponentInParent(Type type, bool includeInactive) => gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => gameObject.GetComponentsInParent(type, includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        internal bool awoken;
        internal bool enableCalled;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (destroyed || gameObjectField == null || !gameObjectField.activeInHierarchy) return;
                if (value && !enableCalled) { enableCalled = true; Messages.Send(this, "OnEnable"); }
                else if (!value && enableCalled) { enableCalled = false; Messages.Send(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledField && gameObjectField != null && gameObjectField.activeInHierarchy;

        internal void OnBecameActive()
        {
            if (!awoken) { awoken = true; Messages.Send(this, "Awake"); }
            if (destroyed || !enabledField || enableCalled || !gameObjectField.activeInHierarchy) return;
            enableCalled = true;
            Messages.Send(this, "OnEnable");
        }

        internal void OnBecameInactive()
        {
            if (!enableCalled) return;
            enableCalled = false;
            Messages.Send(this, "OnDisable");
        }

        internal void OnDestroying()
        {
            if (destroyed) return;
            OnBecameInactive();
            if (awoken) Messages.Send(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !gameObjectField.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(routine, this);
            coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine == null) return; routine.Stop(); coroutines.Remove(routine); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.Where(c => c.routine == routine).ToArray()) StopCoroutine(c);
        }

        /// <summary>
        /// A positive delay does nothing in this stub, unlike Unity, which calls the method after
        /// that many seconds.
        /// </summary>
        public void Invoke(string methodName, float time) { if (time <= 0f) Messages.Send(this, methodName); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            Type t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className, false)).FirstOrDefault(x => x != null)
                ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } })
                    .FirstOrDefault(x => x.Name == className && typeof(ScriptableObject).IsAssignableFrom(x));
            return t == null ? null : CreateInstance(t);
        }
    }

    // ---- coroutines and yield instructions ----
    public class YieldInstruction { }

    public class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal readonly MonoBehaviour owner;
        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { this.routine = routine; this.owner = owner; }
        public bool isDone { get; private set; }
        public object Current => routine.Current;

        // Advances the iterator by one step; returns false when it has finished. A driver may call this per frame.
        internal bool Step()
        {
            if (isDone) return false;
            if (owner == null || owner.destroyed) { isDone = true; return false; }
            bool more;
            try { more = routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { isDone = true; owner?.coroutines.Remove(this); }
            return more;
        }
        internal void Stop() => isDone = true;
    }

    public class WaitForSeconds : YieldInstruction
    {
        public float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        private readonly float until;
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    // ---- attributes ----
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, Inherited = false)] public class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
}
