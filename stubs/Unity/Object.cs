// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private readonly int id = --nextId;
        private string objectName = "";
        internal bool destroyed, destroyPending;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (t > 0f) { EngineLoop.DestroyLater(obj, Time.time + t); return; }
            obj.destroyPending = true;
            EngineLoop.DestroyAtEndOfFrame(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (Dead(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() => destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyScene;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Instantiate(original, null, false);
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Instantiate(original, parent, false, t => { t.position = position; t.rotation = rotation; });
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) => Instantiate(original, parent, worldPositionStays, null);
        private static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Action<Transform> place)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Any Object that is neither a GameObject nor a Component is copied field by field
                // without any deeper copy, so a list or array field ends up shared by the original
                // and the clone. Unity instead gives the clone its own copy of the serialized
                // data.
                Object clone = (Object)original.MemberwiseClone();
                clone.ReId();
                clone.name = original.name + "(Clone)";
                return clone;
            }
            GameObject copy = GameObject.Clone(source, parent, worldPositionStays, place);
            if (original is Component c)
                return copy.GetComponents(c.GetType())[Array.IndexOf(source.GetComponents(c.GetType()), c)];
            return copy;
        }
        internal void ReId()
        {
            typeof(Object).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, --nextId);
            destroyed = destroyPending = false;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType(typeof(T), findObjectsInactive, sortMode).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            IEnumerable<Object> found = EngineLoop.LiveObjects(type, inactive);
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.GetInstanceID());
            return found.ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None).FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformField;
        internal int sceneHandle;
        private bool activeSelfField = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            transformField = new Transform();
            Attach(transformField);
            EngineLoop.Register(this);
            foreach (Type type in components ?? new Type[0]) AddComponent(type);
        }

        public Transform transform => transformField;
        public GameObject gameObject => this;
        public Scene scene => destroyed ? default : SceneManager.SceneByHandle(transform.root.gameObject.sceneHandle);
        public int layer { get; set; }
        /// <summary>
        /// The tag setter and CompareTag accept and compare any string here. Unity rejects a tag
        /// that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transformField.parent == null || transformField.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfField != value) ChangeActivation(() => activeSelfField = value);
        }
        internal void ChangeActivation(Action change)
        {
            List<(Behaviour, bool)> before = Behaviours(true).Select(b => (b, b.isActiveAndEnabled)).ToList();
            bool wasActive = activeInHierarchy;
            change();
            if (activeInHierarchy) foreach (MonoBehaviour mb in Behaviours(true).OfType<MonoBehaviour>().ToList()) mb.EnsureAwake();
            foreach ((Behaviour b, bool was) in before)
            {
                bool now = b.isActiveAndEnabled;
                if (was && !now) b.Disabled(wasActive != activeInHierarchy);
                else if (!was && now) b.Enabled();
            }
        }

        private IEnumerable<Behaviour> Behaviours(bool children) => (children ? transformField.SelfAndDescendants() : new[] { transformField })
            .SelectMany(t => t.gameObject.components.OfType<Behaviour>()).ToList();

        private void Attach(Component c)
        {
            c.gameObjectField = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new InvalidOperationException("The object of type 'GameObject' has been destroyed.");
            if (componentType == typeof(Transform)) return transformField;
            if (componentType == typeof(RectTransform) && transformField is RectTransform) return transformField;
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.name = name;
            if (c is Transform t)
            {
                Transform old = transformField;
                components[components.IndexOf(old)] = t;
                t.gameObjectField = this;
                t.TakeOver(old);
                transformField = t;
                return t;
            }
            Attach(c);
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
                foreach (Type need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.EnsureAwake();
                if (!c.destroyed && mb.isActiveAndEnabled) mb.Enabled();
            }
            return c;
        }
        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => destroyed ? null : components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => destroyed ? new Component[0] : components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => destroyed ? new Component[0] : transformField.SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents(type)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type, bool includeInactive = false) => GetComponentsInParent(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            if (destroyed) return found.ToArray();
            for (Transform t = transformField; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents(type));
            return found.ToArray();
        }


        /// <summary>A primitive with its renderer and collider; every shape's mesh is a box of its size.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size, type.ToString());
            go.AddComponent<MeshRenderer>();
            // Plane, Quad and Cylinder all fall through to a MeshCollider here. Unity's cylinder
            // primitive comes with a CapsuleCollider instead.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            return go;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineLoop.LiveObjects(typeof(GameObject), false).Cast<GameObject>())
                if (name.StartsWith("/") ? go.transform.Path() == name.Substring(1) : go.transform.Path() == name || go.transform.Path().EndsWith("/" + name)) return go;
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transformField.Children().ToList()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToList())
                if (c is Behaviour b && wasActive && b.enabled) b.Disabled(false);
            foreach (Component c in components.ToList())
                if (c is MonoBehaviour mb) mb.Destroyed();
            foreach (Component c in components) c.destroyed = true;
            transformField.DetachFromParent();
            destroyed = true;
            EngineLoop.Unregister(this);
        }

        internal static GameObject Clone(GameObject source, Transform parent, bool worldPositionStays, Action<Transform> place)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneShell(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            copy.activeSelfField = false;
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            place?.Invoke(copy.transform);
            copy.SetActive(source.activeSelfField);
            return copy;
        }
        private static GameObject CloneShell(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(true);
            map[source] = copy;
            foreach (Component c in source.components)
            {
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObjectField = copy;
                copy.components.Add(cc);
                map[c] = cc;
                if (c is Transform) copy.transformField = (Transform)cc;
            }
            copy.name = source.name;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.activeSelfField = source.activeSelfField;
            copy.sceneHandle = SceneManager.GetActiveScene().handle;
            EngineLoop.Register(copy);
            foreach (Transform child in source.transform.Children())
                CloneShell(child.gameObject, map).transform.parentField = copy.transformField;
            copy.transformField.childList.AddRange(source.transform.Children().Select(ch => ((GameObject)map[ch.gameObject]).transformField));
            return copy;
        }
        private GameObject(bool shell) { }
        /// <summary>
        /// Every instance field is copied, public or private and serialized or not, up the type
        /// chain, except the listed hierarchy fields and most Behaviour and MonoBehaviour fields.
        /// References to objects inside the cloned tree are swapped for their copies, while other
        /// reference values are shared with the source. Unity copies only serialized fields, so a
        /// private field without SerializeField starts at its default in a Unity clone, and
        /// serialized lists are not shared.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "gameObjectField" || f.Name == "parentField" || f.Name == "childList" || f.IsInitOnly && f.DeclaringType == typeof(Transform)) continue;
                    if (f.DeclaringType == typeof(MonoBehaviour) || f.DeclaringType == typeof(Behaviour) && f.Name != "enabledField") continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    f.SetValue(to, value);
                }
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectField;
        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField?.transform;
        public override string name { get => gameObjectField?.name ?? base.name; set { if (gameObjectField != null) gameObjectField.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { gameObjectField.DestroyNow(); return; }
            if (this is Behaviour b && b.isActiveAndEnabled) b.Disabled(false);
            if (this is MonoBehaviour mb) mb.Destroyed();
            gameObjectField?.RemoveComponent(this);
            destroyed = true;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                bool was = isActiveAndEnabled;
                enabledField = value;
                if (was && !isActiveAndEnabled) Disabled(false);
                else if (!was && isActiveAndEnabled) Enabled();
            }
        }
        public bool isActiveAndEnabled => enabledField && !destroyed && gameObject != null && gameObject.activeInHierarchy && (!(this is MonoBehaviour mb) || mb.awoken);
        internal virtual void Enabled() { }
        internal virtual void Disabled(bool deactivated) { }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static MethodInfo FindMessage(Type type, string name, int args = 0)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name, args), out MethodInfo m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethodDefinition);
                return messages[(type, name, args)] = m;
            }
        }

        internal object Send(string message)
        {
            MethodInfo m = FindMessage(GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
            catch (Exception e) { Debug.LogException(e, this); }
            return null;
        }
        internal void RunMessage(string message)
        {
            object result = Send(message);
            if (result is IEnumerator routine) StartCoroutine(routine);
        }

        internal void EnsureAwake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Send("Awake");
        }
        internal override void Enabled() => Send("OnEnable");
        internal override void Disabled(bool deactivated)
        {
            if (deactivated || !gameObject.activeInHierarchy) StopAllCoroutines();
            Send("OnDisable");
        }
        internal void Destroyed()
        {
            StopAllCoroutines();
            if (awoken) Send("OnDestroy");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled && !(awoken && gameObject.activeInHierarchy))
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Advance();
            return c;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = FindMessage(GetType(), methodName);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Stop(); coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.Where(c => c.Routine == routine).ToList()) StopCoroutine(c);
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToList()) c.Stop();
            coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject o = (ScriptableObject)Activator.CreateInstance(type, true);
            MonoBehaviour.FindMessage(type, "Awake")?.Invoke(o, null);
            MonoBehaviour.FindMessage(type, "OnEnable")?.Invoke(o, null);
            return o;
        }
    }
}
