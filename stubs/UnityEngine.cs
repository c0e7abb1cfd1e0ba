// Stand-in for the Unity engine's object model (objects, behaviours, coroutines, physics queries,
// rendering and audio data). The real engine is native and can't run here; nothing is drawn and
// no sound is played, but what is computed (transforms, copies, messages, queries) is real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        internal bool keepOnLoad;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Takes effect at the end of the frame, as in Unity.
        public static void Destroy(Object obj)
        {
            if (obj != null) Engine.destroyQueue.Add(obj);
        }

        /// <summary>
        /// Whatever object is passed, the root of its hierarchy is kept. Unity only accepts root
        /// objects and does not keep a child passed to it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Engine.Clone(original, parent, false, Vector3.zero, Quaternion.identity);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Engine.Clone(original, parent, true, position, rotation);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public bool isStatic;
        public string tag = "Untagged";
        public Transform transform { get; }
        public Scene scene => new Scene { handle = destroyed ? 0 : 1 };

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool before = activeInHierarchy;
            active = value;
            Engine.ActivationChanged(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy && c is Behaviour b) Engine.Wake(b);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children.ToArray())
                Collect(child.gameObject, found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T c && !(c is Object o && o == null))
                    return c;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;
        internal bool awoken;
        internal bool started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                bool before = isActiveAndEnabled;
                isEnabled = value;
                if (awoken && before != isActiveAndEnabled) Engine.EnableChanged(this, value);
            }
        }

        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogError("Coroutine couldn't be started because '" + name + "' is inactive.");
                return null;
            }
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.coroutines.Add(c);
            Engine.Advance(c);
            return c;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt, resumeAtRealtime;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform is null ? this : parentTransform.root;
        /// <summary>
        /// Only direct children are searched, for an exact name. Unity's Find also follows paths
        /// such as "a/b" down through descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentTransform)
                if (t == other) return true;
            return false;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool before = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            Engine.ActivationChanged(gameObject, before);
        }
    }

    // The stand-in's own entry for hosts and tests: runs frames and resets the world.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame: pending Starts, Updates, coroutines, then the frame's destroys.
        public static void Step(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            var behaviours = objects.ToArray().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToArray();
            foreach (var b in behaviours)
                if (b.awoken && !b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            foreach (var b in behaviours)
                if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (Time.time < c.resumeAt || Time.realtimeSinceStartup < c.resumeAtRealtime) continue;
                Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
            EndOfFrame();
        }

        // Unloads the level: destroys every object not kept with DontDestroyOnLoad.
        public static void Reset()
        {
            foreach (var go in objects.ToArray())
                if (go.transform.parent is null && !go.keepOnLoad) destroyQueue.Add(go);
            EndOfFrame();
        }

        static void EndOfFrame()
        {
            while (destroyQueue.Count > 0)
            {
                var queued = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in queued) DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                go.transform.parentTransform?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b && b.awoken)
                {
                    if (b.isActiveAndEnabled && b is MonoBehaviour) Send(b, "OnDisable");
                    if (b is MonoBehaviour) Send(b, "OnDestroy");
                    StopCoroutines(b);
                }
                if (!(c is Transform)) c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        internal static void Wake(Behaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        internal static void EnableChanged(Behaviour b, bool enabled)
        {
            if (enabled) Send(b, "OnEnable");
            else
            {
                Send(b, "OnDisable");
                StopCoroutines(b);
            }
        }

        internal static void ActivationChanged(GameObject go, bool before)
        {
            bool after = go.activeInHierarchy;
            if (before == after) return;
            foreach (var c in go.GetComponentsInChildren<Behaviour>(true))
            {
                // Children that stay inactive on their own are not touched.
                var cgo = c.gameObject;
                if (cgo != go && !ChainActive(cgo, go)) continue;
                if (after) Wake(c);
                else if (c.awoken && c.isEnabled) EnableChanged(c, false);
            }
        }

        static bool ChainActive(GameObject go, GameObject upTo)
        {
            for (var t = go.transform; t != upTo.transform; t = t.parent)
                if (!t.gameObject.active) return false;
            return true;
        }

        internal static void StopCoroutines(Behaviour b)
        {
            foreach (var c in coroutines)
                if (ReferenceEquals(c.owner, b)) c.done = true;
        }

        // Runs a coroutine to its next yield; a yielded IEnumerator runs nested until it ends.
        internal static void Advance(Coroutine c)
        {
            c.resumeAt = c.resumeAtRealtime = 0;
            while (!c.done && c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds w: c.resumeAt = Time.time + w.seconds; return;
                    case WaitForSecondsRealtime w: c.resumeAtRealtime = Time.realtimeSinceStartup + w.seconds; return;
                    // Any other yielded value, a yielded Coroutine among them, resumes on the next
                    // Step. Unity waits for a yielded Coroutine to finish before resuming.
                    default: return;
                }
            }
            c.done = true;
        }

        internal static void Send(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            // Reflection reaches the patched body, as the engine's own message calls do.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException?.ToString()); }
        }

        // Copies a hierarchy as Instantiate does: serialized fields are copied, and references
        // into the copied hierarchy are pointed at their copies.
        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            var sourceGo = original is Component oc ? oc.gameObject : original as GameObject;
            // Only GameObjects and components can be copied here. Unity also instantiates other
            // objects, such as materials or meshes.
            if (sourceGo is null) throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            var map = new Dictionary<object, object>(new ReferenceComparer());
            var copy = CopyTree(sourceGo, map);
            copy.name = sourceGo.name + "(Clone)";
            // Kept inactive until every field is in place, so Awake sees a whole copy.
            copy.active = false;
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);

            copy.transform.SetParent(parent, false);
            if (placed)
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            copy.SetActive(sourceGo.active);
            return (Object)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name)
            {
                layer = source.layer, isStatic = source.isStatic, tag = source.tag, active = source.active,
            };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = go;
                if (c is Behaviour b) ((Behaviour)cc).isEnabled = b.isEnabled;
                go.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
            {
                var cgo = CopyTree(child.gameObject, map);
                cgo.transform.parentTransform = go.transform;
                go.transform.children.Add(cgo.transform);
            }
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace == "TMPro");
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity copies public and [SerializeField] fields of scripts; engine types keep all.
                    if (f.IsNotSerialized || f.IsInitOnly && !engineType) continue;
                    if (!engineType && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v is null || v is string) return v;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var t = v.GetType();
            if (t.IsValueType) return v;
            if (v is Delegate) return null;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var arr = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = arr;
                for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                return arr;
            }
            if (v is IList list && t.IsGenericType)
            {
                var l = (IList)Activator.CreateInstance(t);
                map[v] = l;
                foreach (var item in list) l.Add(CopyValue(item, map));
                return l;
            }
            // The copy shares the original's instance of a class not marked serializable. Unity
            // does not serialize such a field, so its clone gets the field's default instead.
            if (!t.IsSerializable) return v;
            var copy = Activator.CreateInstance(t, true);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }

        sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        /// <summary>
        /// Advances only when Engine.Step adds its dt, exactly like time. Unity ties this to the
        /// real clock. There is no timeScale here, so time and deltaTime are never scaled.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble is below 1, so this never returns 1. Unity's value can be 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// The result stays below max. Unity's float Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[Error  :   Unity] " + message);
    }

    public static class Resources
    {
        // Inactive objects are found too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Engine.objects.SelectMany(o => o.components.OfType<T>()).ToArray();
    }

    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Interactable", "Player" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
                if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>()
            .FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    }

    // ---- Physics: box colliders, queried with exact ray and separating-axis tests ----

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        internal abstract void Box(out Vector3 center, out Vector3[] halfAxes);

        public Bounds bounds
        {
            get
            {
                Box(out var c, out var h);
                var extents = new Vector3(
                    Mathf.Abs(h[0].x) + Mathf.Abs(h[1].x) + Mathf.Abs(h[2].x),
                    Mathf.Abs(h[0].y) + Mathf.Abs(h[1].y) + Mathf.Abs(h[2].y),
                    Mathf.Abs(h[0].z) + Mathf.Abs(h[1].z) + Mathf.Abs(h[2].z));
                return new Bounds(c, extents * 2f);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override void Box(out Vector3 worldCenter, out Vector3[] halfAxes)
        {
            var m = transform.localToWorldMatrix;
            worldCenter = m.MultiplyPoint3x4(center);
            halfAxes = new[]
            {
                m.MultiplyVector(new Vector3(size.x * 0.5f, 0, 0)),
                m.MultiplyVector(new Vector3(0, size.y * 0.5f, 0)),
                m.MultiplyVector(new Vector3(0, 0, size.z * 0.5f)),
            };
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
    }

    public static class Physics
    {
        static readonly bool[,] ignored = new bool[32, 32];

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignored[layer1, layer2];

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            ignored[layer1, layer2] = ignore;
            ignored[layer2, layer1] = ignore;
        }

        // Transforms are read directly by every query, so there is nothing to sync.
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
            => Resources.FindObjectsOfTypeAll<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var col in Candidates(layerMask, queryTriggerInteraction))
            {
                col.Box(out var center, out var axes);
                float near = 0f, far = maxDistance;
                bool miss = false, inside = true;
                foreach (var h in axes)
                {
                    float e = h.magnitude;
                    if (e < 1e-6f) { miss = true; break; }
                    var u = h / e;
                    float o = Vector3.Dot(origin - center, u), d = Vector3.Dot(dir, u);
                    if (Mathf.Abs(o) > e) inside = false;
                    if (Mathf.Abs(d) < 1e-8f)
                    {
                        if (Mathf.Abs(o) > e) { miss = true; break; }
                        continue;
                    }
                    float t1 = (-e - o) / d, t2 = (e - o) / d;
                    near = Mathf.Max(near, Mathf.Min(t1, t2));
                    far = Mathf.Min(far, Mathf.Max(t1, t2));
                    if (near > far) { miss = true; break; }
                }
                // A ray that starts inside a collider does not hit it, as in Unity.
                if (!miss && !inside)
                    hits.Add(new RaycastHit { collider = col, distance = near, point = origin + dir * near });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var a = new[] { orientation * new Vector3(halfExtents.x, 0, 0), orientation * new Vector3(0, halfExtents.y, 0), orientation * new Vector3(0, 0, halfExtents.z) };
            return Candidates(layerMask, queryTriggerInteraction).Where(col =>
            {
                col.Box(out var c, out var b);
                var axes = a.Concat(b).ToList();
                foreach (var x in a)
                    foreach (var y in b)
                        axes.Add(Vector3.Cross(x, y));
                // Separating-axis test between the two boxes.
                foreach (var axis in axes)
                {
                    if (axis.sqrMagnitude < 1e-10f) continue;
                    var n = axis.normalized;
                    float ra = a.Sum(h => Mathf.Abs(Vector3.Dot(h, n))), rb = b.Sum(h => Mathf.Abs(Vector3.Dot(h, n)));
                    if (Mathf.Abs(Vector3.Dot(c - center, n)) > ra + rb) return false;
                }
                return true;
            }).ToArray();
        }
    }

    // ---- Rendering data ----

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    public class Shader : Object
    {
        /// <summary>
        /// Every name gives a new Shader, and an unknown one never gives null. Unity returns null
        /// when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public string[] shaderKeywords = new string[0];
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
            scales = new Dictionary<string, Vector2>(source.scales);
            offsets = new Dictionary<string, Vector2>(source.offsets);
        }

        /// <summary>
        /// True only for properties set on this material. Unity answers from the shader's property
        /// list, whether or not a value was set.
        /// </summary>
        public bool HasProperty(string property) => colors.ContainsKey(property) || textures.ContainsKey(property);
        public Color GetColor(string property) => colors.TryGetValue(property, out var c) ? c : Color.white;
        public void SetColor(string property, Color value) => colors[property] = value;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out var t) ? t : null;
        public void SetTexture(string property, Texture value) => textures[property] = value;
        public void SetTextureScale(string property, Vector2 value) => scales[property] = value;
        public void SetTextureOffset(string property, Vector2 value) => offsets[property] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply() { }

        // Reads the PNG's size from its header; the pixels themselves are not decoded here.
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is accepted here. Unity's LoadImage also reads JPG, and it fills the
            // pixels.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            pixels = new Color32[width * height];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0);
            return new Sprite { bounds = new Bounds(center, size) };
        }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector2[] uv = new Vector2[0];
        public Vector3[] normals = new Vector3[0];
        public Bounds bounds;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        Material[] mats = new Material[0];
        bool instanced;
        public int lightmapIndex = -1;
        public int realtimeLightmapIndex = -1;
        public Vector4 lightmapScaleOffset = new Vector4(1, 1, 0, 0);
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public int sortingLayerID;
        public int sortingOrder;
        public uint renderingLayerMask = 1;

        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); instanced = false; } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => sharedMaterials = new[] { value }; }

        // Hands out this renderer's own copies, made once, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    mats = mats.Select(m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray();
                    instanced = true;
                }
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }

        /// <summary>
        /// Always false, as no property block can be set on this renderer.
        /// </summary>
        public bool HasPropertyBlock() => false;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        protected Bounds WorldBounds(Bounds local)
        {
            var m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams;

        public override Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? WorldBounds(mf.sharedMesh.bounds) : base.bounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Bounds localBounds;
        public override Bounds bounds => WorldBounds(localBounds);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
        public bool flipY;
        public SpriteMaskInteraction maskInteraction;
        public override Bounds bounds => sprite != null ? WorldBounds(sprite.bounds) : base.bounds;
    }

    // ---- Audio data ----

    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            // Always reports success. Unity returns false when the data can't be written.
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        // Nothing is heard here; the stand-in says what would have played.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip != null) Console.WriteLine("[Audio] clip '" + clip.name + "' at " + position + ", volume " + volume.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public bool IsValid() => handle != 0;
    }
}

namespace UnityEngine.Events
{
    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string methodName;
    }

    [Serializable]
    public class UnityEvent
    {
        public List<PersistentCall> persistentCalls = new List<PersistentCall>();
        public int GetPersistentEventCount() => persistentCalls.Count;
        public Object GetPersistentTarget(int index) => persistentCalls[index].target;
        public string GetPersistentMethodName(int index) => persistentCalls[index].methodName;

        // The stand-in level's way to wire a listener, as the editor does in the game's scenes.
        public void AddPersistentListener(Object target, string methodName)
            => persistentCalls.Add(new PersistentCall { target = target, methodName = methodName });
    }
}

namespace TMPro
{
    // Stand-in for TextMeshPro's text component: only the text and its visibility.
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
