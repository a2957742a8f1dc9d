// Stand-in of the engine's object model (UnityEngine): Object with its null/bool rules and Destroy,
// GameObject, Component, Behaviour, MonoBehaviour (Awake on AddComponent; Start, FixedUpdate, Update,
// LateUpdate, OnDisable and OnDestroy run by Frames), Transform with a real hierarchy, and Time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return !la && !lb;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once in this stub, with OnDisable and OnDestroy run inside the
        /// call, unlike Unity, where Destroy takes effect at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>A copy of a game object and its children: transforms, layers, names and every component
        /// (fields copied as they are). Awake runs on the copied behaviours.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(parent);
            if (original is Component c) return (T)(Object)c.gameObject.Clone(parent).GetComponent(c.GetType());
            // Anything other than a game object or a component throws here, unlike Unity, which
            // also copies other objects such as ScriptableObjects and materials.
            throw new NotSupportedException("Instantiate of " + original?.GetType().Name);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        private bool selfActive = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.Attach(this);
            components.Add(t);
            All.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            if (!value) Frames.Disabled(this);
            else if (activeInHierarchy) foreach (var mb in GetComponentsInChildren<MonoBehaviour>()) Frames.Awake(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            // As in the engine, Awake waits until the object is active.
            if (c is MonoBehaviour mb && activeInHierarchy) Frames.Awake(mb);
            return c;
        }

        internal IEnumerable<Component> Components => components.Where(c => !c.destroyed);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) Frames.Destroyed(mb);
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) if (c is MonoBehaviour mb) Frames.Destroyed(mb);
            foreach (var c in components) c.destroyed = true;
            transform.SetParent(null, false);
            destroyed = true;
            All.Remove(this);
        }

        internal GameObject Clone(Transform parent)
        {
            // A name that already ends in (Clone) is kept as it is in this stub, unlike Unity,
            // which appends (Clone) again on each copy of a copy.
            var copy = new GameObject(name.EndsWith("(Clone)") ? name : name + "(Clone)") { layer = layer, tag = tag, selfActive = selfActive };
            var woken = new List<MonoBehaviour>();
            CopyInto(copy, parent, woken);
            if (copy.activeInHierarchy) foreach (var mb in woken) Frames.Awake(mb);
            return copy;
        }

        private void CopyInto(GameObject copy, Transform parent, List<MonoBehaviour> woken)
        {
            var t = copy.transform;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            foreach (var c in components.Skip(1))
            {
                if (c.destroyed) continue;
                var cc = c.CloneComponent();
                cc.Attach(copy);
                copy.components.Add(cc);
                if (cc is MonoBehaviour mb) woken.Add(mb);
            }
            foreach (Transform child in transform.Children)
            {
                var childCopy = new GameObject(child.gameObject.name) { layer = child.gameObject.layer, tag = child.gameObject.tag, selfActive = child.gameObject.selfActive };
                child.gameObject.CopyInto(childCopy, t, woken);
            }
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go) => owner = go;
        internal virtual Component CloneComponent() => (Component)MemberwiseClone();

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag => owner.tag;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                // OnDisable is called here even on a behaviour whose object is inactive or that
                // never woke, unlike Unity, which calls it only on an awoken behaviour that was
                // active and enabled; setting true calls nothing here, where Unity calls OnEnable.
                if (!value && this is MonoBehaviour mb) Frames.Call(mb, "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledSelf && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal override Component CloneComponent()
        {
            var copy = (MonoBehaviour)base.CloneComponent();
            copy.awoken = copy.started = false;
            return copy;
        }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        private Transform parentT;
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal IReadOnlyList<Transform> Children => children;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public System.Collections.IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Transform parent
        {
            get => parentT;
            set => SetParent(value);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentT == null ? local : parentT.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            rotation = r;
            position = p;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public bool IsChildOf(Transform t)
        {
            for (var p = this; p != null; p = p.parentT) if (p == t) return true;
            return false;
        }

        /// <summary>A child by name, or by a path of names such as "a/b".</summary>
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (var part in n.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in children.ToArray())
                foreach (var d in c.SelfAndDescendants(includeInactive)) yield return d;
        }

        public new T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var t in SelfAndDescendants(includeInactive))
                foreach (var c in t.gameObject.Components) if (c is T found) return found;
            return default;
        }

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.Components).OfType<T>().ToArray();

        public new T GetComponentInParent<T>()
        {
            // Components on inactive game objects are found here, unlike Unity's
            // GetComponentInParent, which by default skips inactive game objects.
            for (var p = this; p != null; p = p.parentT)
                foreach (var c in p.gameObject.Components) if (c is T found) return found;
            return default;
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
    }

    /// <summary>Stand-in only: the engine's player loop. Step runs one frame: Start on new behaviours, then
    /// FixedUpdate, Update, the animators (with their animation events and playable graphs) and LateUpdate.</summary>
    public static class Frames
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            behaviours.Add(mb);
            // Only Awake is called here, and this stub never calls OnEnable, whether on
            // AddComponent, SetActive(true), enabling or Instantiate, unlike Unity, which calls
            // OnEnable right after Awake and on each later enable.
            Call(mb, "Awake");
        }

        internal static void Destroyed(MonoBehaviour mb)
        {
            if (mb.destroyed || !mb.awoken) return;
            if (mb.isActiveAndEnabled) Call(mb, "OnDisable");
            Call(mb, "OnDestroy");
            behaviours.Remove(mb);
        }

        internal static void Disabled(GameObject go)
        {
            // Every enabled behaviour below gets OnDisable, including ones already under an
            // inactive child and ones never awoken, unlike Unity, which calls it only on
            // behaviours that were active and enabled.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) if (mb.enabled) Call(mb, "OnDisable");
        }

        internal static void Call(object target, string method, params object[] args)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, method), out var mi))
            {
                for (var t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                          .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
                methods[(type, method)] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(target, args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        private static IEnumerable<MonoBehaviour> Live() => behaviours.ToArray().Where(b => b.isActiveAndEnabled);

        /// <summary>Runs frames of dt seconds (one fixed step each) until seconds have passed.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            foreach (var b in Live()) if (!b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in Live()) Call(b, "FixedUpdate");
            foreach (var b in Live()) Call(b, "Update");
            foreach (var a in GameObject.All.ToArray().SelectMany(g => g.GetComponents<Animator>()).Where(a => a.isActiveAndEnabled))
                a.Update(dt);
            Playables.PlayableGraph.EvaluateAll();
            foreach (var b in Live()) Call(b, "LateUpdate");
        }
    }
}
