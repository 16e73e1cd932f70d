// Stand-in for the Unity engine (UnityEngine): the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Transform). Not Unity; plain holder/logic for this program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }

    public partial class Object
    {
        internal bool dead;
        string objName = "";
        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        internal Object Copy() => (Object)MemberwiseClone();

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.dead;
        // A destroyed object equals null; two live references compare by identity.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || ReferenceEquals(b, null) ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";

        // Destroy is carried out at the end of the frame (after t seconds when given).
        public static void Destroy(Object obj, float t = 0f) { if (obj) EngineHost.doomed.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) { if (obj) EngineHost.Kill(obj); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the target alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Cloner.Clone(go, parent);
            if (original is Component c)
            {
                Cloner.Clone(c.gameObject, parent, out var map);
                return (T)map[c];
            }
            var copy = (T)original.Copy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T FindAnyObjectByType<T>() where T : Object => Live<T>().FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>().ToArray();
        static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (var go in EngineHost.objects.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (go is T g) yield return g;
                foreach (var c in go.comps) if (c is T t && c) yield return t;
            }
        }
    }

    // Instantiate of a GameObject: the hierarchy and its components, a memberwise copy re-pointed to the clones.
    static class Cloner
    {
        internal static bool building;   // no Awake while the copy is put together
        internal static GameObject Clone(GameObject src, Transform parent) => Clone(src, parent, out _);
        internal static GameObject Clone(GameObject src, Transform parent, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            building = true;
            GameObject root;
            try
            {
                root = Copy(src, map);
                root.name = src.name + "(Clone)";
                root.transform.SetParent(parent, false);
                foreach (var kv in map)
                    if (kv.Value is Component c && !(c is Transform)) Repoint(c, map);
            }
            finally { building = false; }
            if (root.activeInHierarchy) root.Wake();
            return root;
        }
        static GameObject Copy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, hideFlags = src.hideFlags };
            go.activeSelf = src.activeSelf;
            map[src] = go; map[src.transform] = go.transform;
            var t = go.transform; t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            foreach (var c in src.comps)
            {
                if (c is Transform || !c) continue;
                var k = (Component)c.Copy();
                k.dead = false; k.gameObject = go;
                if (k is MonoBehaviour mb) { mb.awoken = mb.started = false; EngineHost.behaviours.Add(mb); }
                go.comps.Add(k); map[c] = k;
            }
            foreach (var ch in src.transform.children.ToArray())
                Copy(ch.gameObject, map).transform.SetParent(t, false);
            return go;
        }
        static void Repoint(Component c, Dictionary<Object, Object> map)
        {
            for (var ty = c.GetType(); ty != null && ty != typeof(Object); ty = ty.BaseType)
                foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "<gameObject>k__BackingField") continue;
                    var v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        var b = (Array)a.Clone();
                        for (int i = 0; i < b.Length; i++) if (b.GetValue(i) is Object e && map.TryGetValue(e, out var n)) b.SetValue(n, i);
                        f.SetValue(c, b);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                    {
                        var b = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) b.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e);
                        f.SetValue(c, b);
                    }
                }
            c.Cloned();
        }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            comps.Add(transform);
            EngineHost.objects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            // Only Awake is sent on activation, and turning an object off sends nothing. Unity
            // also calls OnEnable on activation and OnDisable on deactivation.
            if (activeInHierarchy) Wake();
        }
        // Awake for behaviours of this (now active) subtree that have not had it yet.
        internal void Wake()
        {
            foreach (var c in comps.ToArray()) if (c is MonoBehaviour mb && !mb.awoken && mb) { mb.awoken = true; EngineHost.Send(mb, "Awake"); }
            foreach (var ch in transform.children.ToArray()) if (ch.gameObject.activeSelf) ch.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // RequireComponent attributes are not honored here, so no required components are
            // added. Unity adds them along with the requested one.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            comps.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineHost.behaviours.Add(mb);
                if (activeInHierarchy) { mb.awoken = true; EngineHost.Send(mb, "Awake"); }
            }
            return c;
        }
        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault(c => (c as Object));
        public Component GetComponent(Type type) => comps.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T[] GetComponents<T>() => comps.OfType<T>().Where(c => (c as Object)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.GetComponents<T>());
                foreach (var ch in g.transform.children) Walk(ch.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        // after Instantiate copied this component: stand-in components give themselves their own collections here
        internal virtual void Cloned() { }
    }

    public partial class Behaviour : Component
    {
        /// <summary>
        /// A plain stored flag in this stub. In Unity, changing enabled calls OnEnable or OnDisable
        /// on the behaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineHost.routines) if (c.owner == this) c.done = true; }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            // Only Awake is sent here. Unity also calls OnEnable on a newly created
            // ScriptableObject.
            EngineHost.Send(so, "Awake");
            return so;
        }
    }

    public partial class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform par;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => par; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position, ls = lossyScale; Quaternion rot = rotation;
            if (p != par) { par?.children.Remove(this); par = p; p?.children.Add(this); }
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? ls.x / ps.x : ls.x, ps.y != 0 ? ls.y / ps.y : ls.y, ps.z != 0 ? ls.z / ps.z : ls.z);
            }
            if (!Cloner.building && p && p.gameObject.activeInHierarchy && gameObject.activeSelf) gameObject.Wake();
        }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => par ? par.children.IndexOf(this) : EngineHost.objects.Where(g => g && !g.transform.par).Select(g => g.transform).ToList().IndexOf(this);
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c && c.name == part);
                if (!t) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => par ? par.TransformPoint(localPosition) : localPosition;
            set => localPosition = par ? par.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => par ? par.rotation * localRotation : localRotation;
            set => localRotation = par ? Quaternion.Inverse(par.rotation) * value : value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => par ? Vector3.Scale(par.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => par ? par.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (par) p = par.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            var s = localScale;
            return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
        }
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d); }
    }

    // ---- attributes (markers only) ----
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute { public RequireComponent(Type requiredComponent) { } }
}
