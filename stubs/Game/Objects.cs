// Stand-in for UnityEngine's object model (not Unity): objects with fake null, game objects, components, transforms, messages by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponentAttribute : Attribute { }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        // Every game object and component in creation order; destroyed ones are dropped at the end of a frame.
        internal static List<Object> all = new List<Object>();
        // Assets (meshes, materials, ...) are held weakly, so one that nothing uses goes, as with UnloadUnusedAssets.
        internal static List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        internal static List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        internal bool destroyed;
        string objectName;

        public Object()
        {
            if (this is GameObject || this is Component) all.Add(this);
            else assets.Add(new WeakReference<Object>(this));
        }
        public virtual string name { get => objectName; set => objectName = value; }

        internal static IEnumerable<T> Live<T>() where T : class
        {
            for (int i = 0; i < all.Count; i++)
                if (!all[i].destroyed && all[i] is T t) yield return t;
            for (int i = 0; i < assets.Count; i++)
                if (assets[i].TryGetTarget(out Object o) && !o.destroyed && o is T t) yield return t;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object x ? this == x : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (o) pendingDestroy.Add((o, Time.time + t)); }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o is Component c ? c.gameObject : o as GameObject;
            if (!go) return;
            go = go.transform.root.gameObject;
            go.MoveTo(SceneManager.Persistent);
        }
        /// <summary>
        /// Unlike Unity, which returns no assets and no inactive objects, this stub also returns
        /// live assets and game objects whose hierarchy is inactive; only components on inactive
        /// game objects are left out.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live<T>().Where(x => !(x is Component c) || c.gameObject.activeInHierarchy).ToArray();

        // Really destroys: components get OnDisable and OnDestroy, then compare equal to null.
        internal virtual void DestroyNow() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => Instantiate(original, null, true, pos, rot);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object => Instantiate(original, parent, true, pos, rot);

        static T Instantiate<T>(T original, Transform parent, bool place, Vector3 pos, Quaternion rot) where T : Object
        {
            GameObject src = original is Component oc ? oc.gameObject : original as GameObject;
            var map = new Dictionary<Object, Object>();
            if (src == null)
            {
                var copy = (T)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, typeof(Object), map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject.building++;
            GameObject root;
            try { root = CloneTree(src, parent, map); }
            finally { GameObject.building--; }
            foreach (var pair in map)
                if (pair.Key is Component a) CopyFields(a, pair.Value, a is Transform ? typeof(Transform) : typeof(Component), map);
            root.name = src.name + "(Clone)";
            if (place) { root.transform.position = pos; root.transform.rotation = rot; }
            root.Activate();
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, activeSelfField = src.activeSelf };
            map[src] = go;
            if (src.transform.GetType() != typeof(Transform)) go.AddComponent(src.transform.GetType());
            Transform s = src.transform, d = go.transform;
            map[s] = d;
            if (parent) d.SetParent(parent, false);
            d.localPosition = s.localPosition; d.localRotation = s.localRotation; d.localScale = s.localScale;
            foreach (Component c in src.comps)
                if (!(c is Transform)) map[c] = go.AddComponent(c.GetType());
            foreach (Transform child in s.children.ToArray()) CloneTree(child.gameObject, d, map);
            return go;
        }

        // Copies each field declared below 'stop', mapping references into the copied tree.
        static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != stop && t != typeof(Behaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(to, Remap(f.GetValue(from), map));
            if (from is Behaviour b) ((Behaviour)to).enabledField = b.enabledField;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                if (!arr.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list) copy.Add(Remap(e, map));
                return copy;
            }
            return v;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity's CreateInstance, which sends Awake and OnEnable to the new object, this
        /// stub only constructs it and calls no message.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class GameObject : Object
    {
        internal static int building;
        internal List<Component> comps = new List<Component>();
        internal bool activeSelfField = true;
        internal Scene sceneField;
        public Transform transform { get; private set; }
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { owner = this };
            comps.Add(transform);
            sceneField = SceneManager.GetActiveScene();
            sceneField.data?.roots.Add(this);
        }

        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject.sceneField;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            if (was && !value) Deactivate();
            else if (!was && activeInHierarchy) Activate();
        }

        // Sends Awake (once) and OnEnable through the subtree now active.
        internal void Activate()
        {
            if (building > 0 || !activeInHierarchy) return;
            foreach (Component c in comps.ToArray()) c.Wake();
            foreach (Transform t in transform.children.ToArray()) t.gameObject.Activate();
        }
        void Deactivate()
        {
            foreach (Component c in comps.ToArray())
                if (c is Behaviour b && b.enabledField && b.awoken) Component.Send(c, "OnDisable");
            foreach (Transform t in transform.children.ToArray())
                if (t.gameObject.activeSelfField) t.gameObject.Deactivate();
        }

        internal void MoveTo(Scene s)
        {
            sceneField.data?.roots.Remove(this);
            sceneField = s;
            s.data?.roots.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            if (c is Transform nt)
            {
                // A RectTransform takes the place of the plain Transform.
                Transform old = transform;
                nt.localPosition = old.localPosition; nt.localRotation = old.localRotation; nt.localScale = old.localScale;
                nt.parentField = old.parentField;
                nt.children = old.children;
                foreach (Transform ch in nt.children) ch.parentField = nt;
                if (old.parentField) old.parentField.children[old.parentField.children.IndexOf(old)] = nt;
                comps[0] = nt;
                transform = nt;
                old.destroyed = true;
                return nt;
            }
            comps.Add(c);
            if (c is ParticleSystem && !GetComponent<ParticleSystemRenderer>()) AddComponent<ParticleSystemRenderer>();
            if (activeInHierarchy && building == 0) c.Wake();
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault(c => (c as Component));
        public T[] GetComponents<T>() => comps.OfType<T>().Where(c => (c as Component)).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform t in go.transform.children) Collect(t.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // The mesh here is an empty Mesh that only carries the type's name, not the built-in
            // shape Unity supplies, so its vertices and bounds are not those of a sphere, cube and
            // so on.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivate();
            activeSelfField = false;
            foreach (Transform t in transform.children.ToArray()) t.gameObject.DestroyNow();
            destroyed = true;
            foreach (Component c in comps.ToArray()) c.DestroyNow();
            transform.parentField?.children.Remove(transform);
            sceneField.data?.roots.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);

        internal void Wake()
        {
            if (destroyed) return;
            if (!awoken) { awoken = true; Send(this, "Awake"); }
            if (this is Behaviour b && b.enabledField && !destroyed) Send(this, "OnEnable");
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform while its game object lives is silently ignored here, whereas
            // Unity logs an error that a Transform component can't be destroyed.
            if (destroyed || this is Transform && !owner.destroyed) return;
            if (this is Behaviour b && b.enabledField && awoken && owner.activeInHierarchy) Send(this, "OnDisable");
            if (awoken) Send(this, "OnDestroy");
            owner.comps.Remove(this);
            destroyed = true;
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Calls the Unity message 'msg' on c when its class (or a base) declares it; an exception is logged, as Unity does.
        internal static void Send(Component c, string msg, params object[] args)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, msg), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == msg && x.GetParameters().Length == args.Length);
                messages[(type, msg)] = m;
            }
            if (m == null) return;
            try
            {
                object r = m.Invoke(c, args);
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Console.Error.WriteLine(ex.InnerException); }
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (value == enabledField) return;
                enabledField = value;
                if (awoken && owner.activeInHierarchy) Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledField && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            if (co.Step()) Coroutine.running.Add(co);
            return co;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal List<Transform> children = new List<Transform>();
        internal static int moves; // bumped on each change of a local pose or parent, so physics knows its world boxes may be stale
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        public Vector3 localPosition { get => lp; set { lp = value; moves++; } }
        public Quaternion localRotation { get => lr; set { lr = value; moves++; } }
        public Vector3 localScale { get => ls; set { ls = value; moves++; } }

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root => parentField ? parentField.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => parentField ? parentField.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentField ? parentField.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentField ? parentField.rotation * localRotation : localRotation;
            set => localRotation = parentField ? Quaternion.Inverse(parentField.rotation) * value : value;
        }
        public Vector3 lossyScale => parentField ? Vector3.Scale(parentField.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentField ? parentField.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentField) p = parentField.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = owner.activeInHierarchy;
            Scene scene = owner.scene;
            if (parentField) parentField.children.Remove(this);
            else scene.data?.roots.Remove(owner);
            parentField = p;
            moves++;
            if (p) p.children.Add(this);
            else { owner.sceneField = scene; scene.data?.roots.Add(owner); }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (!wasActive && owner.activeInHierarchy) owner.Activate();
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (!t) return null;
            }
            return t;
        }
        public int GetSiblingIndex() => parentField ? parentField.children.IndexOf(this) : owner.sceneField.data?.roots.IndexOf(owner) ?? 0;
        public void SetSiblingIndex(int i)
        {
            // On a root object this stub does nothing, while Unity reorders the root among the
            // scene's root objects.
            if (!parentField) return;
            parentField.children.Remove(this);
            parentField.children.Insert(Mathf.Clamp(i, 0, parentField.children.Count), this);
        }
        public void Rotate(float x, float y, float z, Space space = Space.Self)
        {
            Quaternion q = Quaternion.Euler(x, y, z);
            if (space == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
        /// <summary>
        /// Unlike Unity, this stub unloads nothing and returns a new operation at once; an asset
        /// here goes only when the garbage collector clears its weak reference.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}
