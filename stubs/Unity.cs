// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): not Unity, only the members the mod
// and its host call, with the engine rules it relies on (Awake/Start, Instantiate, Invoke, input).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => (!a && !b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;

        public static GameObject Instantiate(GameObject original) => Instantiate(original, null);
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> map = new();
            GameObject clone = Create(original, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c) CopyFields(c, pair.Value, map);
            clone.name = original.name + "(Clone)";
            clone.transform.m_parent = parent;
            parent?.m_children.Add(clone.transform);
            clone.Wake();
            return clone;
        }

        private static GameObject Create(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new(source.name);
            go.activeSelf = source.activeSelf;
            map[source] = go;
            foreach (Component c in source.m_components)
            {
                Component copy = c is Transform ? go.transform : (Component)Activator.CreateInstance(c.GetType());
                if (copy != go.transform) { copy.m_gameObject = go; go.m_components.Add(copy); }
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = Create(child.gameObject, map);
                childCopy.transform.m_parent = go.transform;
                go.transform.m_children.Add(childCopy.transform);
            }
            return go;
        }

        // Unity copies the serialized state: public fields of serializable types, deep for arrays,
        // lists and [Serializable] classes, references into the copied hierarchy remapped.
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            // Private fields marked [SerializeField] are not copied here, though Unity copies
            // them; after Instantiate such fields keep the values the new object's constructor
            // gave them.
            foreach (FieldInfo f in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!f.IsInitOnly && Serialized(f.FieldType))
                    f.SetValue(target, Copy(f.GetValue(source), f.FieldType, map));
        }

        private static bool Serialized(Type t) => typeof(Object).IsAssignableFrom(t) || t.IsValueType || t == typeof(string)
            || (t.IsArray ? Serialized(t.GetElementType()) : t.IsGenericType
                ? t.GetGenericTypeDefinition() == typeof(List<>) && Serialized(t.GetGenericArguments()[0])
                : t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t));

        private static object Copy(object value, Type type, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value == null || type.IsValueType || value is string) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), type.GetElementType(), map), i);
                return copy;
            }
            object result = Activator.CreateInstance(value.GetType());
            if (value is IList list)
                foreach (object item in list) ((IList)result).Add(Copy(item, type.GetGenericArguments()[0], map));
            else CopyFields(value, result, map);
            return result;
        }

        /// <summary>
        /// Destroy acts at once here; Unity's Destroy takes effect at the end of the frame, so
        /// until then the object still tests true.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.parent = null;
                foreach (Component c in go.GetComponentsInChildren<Component>()) c.m_destroyed = c.gameObject.m_destroyed = true;
            }
            else if (obj is Component c) c.gameObject.m_components.Remove(c);
            obj.m_destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;
        public override string name { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
        }

        public void SetActive(bool value)
        {
            // No OnDisable or OnEnable is called here on deactivating or activating; Unity calls
            // both.
            activeSelf = value;
            if (value) Wake();
        }

        // Awake for every component of an active hierarchy that has not woken yet, then Start.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            List<Component> woken = new();
            foreach (Component c in GetComponentsInChildren<Component>())
                if (!c.m_awoken && c.gameObject.activeInHierarchy) { c.m_awoken = true; woken.Add(c); Call(c, "Awake"); }
            // Start runs right after the Awake calls; Unity runs Start later, before the object's
            // first Update.
            foreach (Component c in woken) Call(c, "Start");
        }

        private static void Call(Component c, string method)
        {
            try { c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException?.ToString()); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.m_gameObject = this;
            m_components.Add(c);
            Wake();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// Inactive objects are searched too. Unity's GetComponentInChildren,
        /// GetComponentsInChildren and GetComponentInParent skip components on inactive objects
        /// unless includeInactive is passed.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            m_components.OfType<T>().Concat(transform.m_children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
        public T GetComponentInParent<T>() => GetComponent<T>() ?? (transform.parent ? transform.parent.gameObject.GetComponentInParent<T>() : default);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<(float time, MonoBehaviour target, string method)> s_invokes = new();

        public void Invoke(string methodName, float time) => s_invokes.Add((Time.time + time, this, methodName));

        // The host advancing game time: Invoke'd methods whose delay has passed run.
        internal static void RunInvokes()
        {
            foreach (var due in s_invokes.Where(i => i.time <= Time.time).ToList())
            {
                s_invokes.Remove(due);
                // A method name that does not exist throws a NullReferenceException here, while
                // Unity logs an error that the method couldn't be called.
                if (due.target) due.target.GetType().GetMethod(due.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(due.target, null);
            }
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => m_parent;
            set
            {
                Vector3 p = position, s = lossyScale;
                Quaternion r = rotation;
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
                position = p;
                rotation = r;
                localScale = value ? Vector3.Divide(s, value.lossyScale) : s;
            }
        }

        public Vector3 position
        {
            get => m_parent ? m_parent.position + m_parent.rotation * Vector3.Scale(m_parent.lossyScale, localPosition) : localPosition;
            set => localPosition = m_parent ? Vector3.Divide(Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position), m_parent.lossyScale) : value;
        }

        public Quaternion rotation
        {
            get => m_parent ? m_parent.rotation * localRotation : localRotation;
            set => localRotation = m_parent ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }

        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public void Rotate(Vector3 eulers) => localRotation *= Quaternion.Euler(eulers);

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.m_children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(Vector3 a, float d) => d * a;
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Quaternion
    {
        internal N.Quaternion q;
        public static Quaternion identity => new() { q = N.Quaternion.Identity };
        // Unity's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            new() { q = N.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180, x * MathF.PI / 180, z * MathF.PI / 180) };
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion Inverse(Quaternion r) => new() { q = N.Quaternion.Inverse(r.q) };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new() { q = a.q * b.q };
        public static Vector3 operator *(Quaternion r, Vector3 v)
        {
            N.Vector3 t = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), r.q);
            return new Vector3(t.X, t.Y, t.Z);
        }

        public Vector3 eulerAngles
        {
            get
            {
                float x = q.X, y = q.Y, z = q.Z, w = q.W;
                float ex = MathF.Asin(Math.Clamp(-2 * (y * z - w * x), -1, 1));
                float ey = MathF.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
                float ez = MathF.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        private static float Degrees(float radians) => (radians * 180 / MathF.PI % 360 + 360) % 360;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new(0, 0, 0);
        public static Color white => new(1, 1, 1);
        public static Color red => new(1, 0, 0);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, BackQuote, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, PageUp, PageDown,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    // The host sets which keys are held and which were pressed this frame.
    public static class Input
    {
        public static readonly HashSet<KeyCode> held = new(), pressed = new();
        public static bool GetKey(KeyCode key) => held.Contains(key) || pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Debug
    {
        public static readonly List<string> log = new();
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        internal static void Write(string level, object message)
        {
            lock (log) log.Add($"[{level}] {message}");
            Console.WriteLine($"[{level}] {message}");
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        // The host advancing game time.
        public static void Advance(float seconds)
        {
            time += seconds;
            MonoBehaviour.RunInvokes();
        }
    }

    public class Animator : Behaviour { }
    public class Collider : Component { }
    public class Font : Object { }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1;
        /// <summary>
        /// Velocity changes at once by force × 0.02 / mass, so a force of 50 on a mass of 2 adds
        /// 0.5; Unity applies the force during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force) => velocity += force * (0.02f / mass);
    }

    public enum TextAnchor { UpperLeft, MiddleRight, LowerCenter }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
        public TextAnchor alignment;
    }

    public class Image : MonoBehaviour { }
}
