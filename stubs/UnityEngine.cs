/*
 * Stand-in for the game engine (UnityEngine), which cannot be had here. It holds only what the
 * plug-in and the host example call: objects with the engine's null rule, game objects with
 * components and children, Awake on activation, one frame of Update calls, transforms, a point
 * physics query, held keys and the few value types. Written from those callers alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Cube = 3 }
    public enum FindObjectsSortMode { None }
    public enum KeyCode { LeftShift = 304 }

    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_keepOnLoad;
        public HideFlags hideFlags;

        public virtual string name { get => m_name; set => m_name = value; }

        // The engine's rule: a destroyed object equals null and is false as a bool.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => base.GetHashCode();

        internal Object CopyFields() => (Object)MemberwiseClone();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = GameObject.Copy(original);
            copy.transform.SetParent(parent);
            copy.AwakeIfActive();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = GameObject.Copy(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AwakeIfActive();
            return copy;
        }

        /// <summary>
        /// Destruction happens at once here, unlike Unity, which destroys the object after the
        /// current Update loop; a destroyed object equals null immediately.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.gameObject.m_components.Remove(c); c.m_destroyed = true; }
            else obj.m_destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.m_keepOnLoad = true;
        }

        /// <summary>Components of type T on objects that are active in the hierarchy.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.s_live.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(new Transform { gameObject = this });
            s_live.Add(this);
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            AwakeIfActive();
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            if (activeInHierarchy) component.RunAwake();
            return component;
        }

        /// <summary>
        /// A primitive gets a plain Renderer and Collider here, unlike Unity, which adds a
        /// MeshFilter, a MeshRenderer and a collider shaped for the primitive, such as a
        /// BoxCollider for a cube.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<Collider>();
            return go;
        }

        internal void AwakeIfActive()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToList()) c.RunAwake();
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.AwakeIfActive();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyTree();
            transform.SetParent(null);
            foreach (Component c in m_components) c.m_destroyed = true;
            m_destroyed = true;
            s_live.Remove(this);
        }

        /// <summary>
        /// Copies the object with its components and children, then points every field of the
        /// copied components that referred into the original tree at the matching copy.
        /// </summary>
        internal static GameObject Copy(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(original, map);
            root.name = original.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object copy)) f.SetValue(c, copy);
            return root;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { hideFlags = source.hideFlags, m_active = source.m_active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components.Skip(1))
            {
                Component cc = (Component)c.CopyFields();
                cc.gameObject = copy;
                cc.m_awoken = false;
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.m_children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool m_awoken;

        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        internal void RunAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            FindMessage(GetType(), "Awake")?.Invoke(this, null);
        }

        internal static MethodInfo FindMessage(Type type, string message)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    /// <summary>
    /// Unlike Unity's Behaviour, this one has no enabled flag, so RunFrame calls Update on every
    /// behaviour of an active object.
    /// </summary>
    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>The host's frame: Update on every behaviour of an active object.</summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour b in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (b != null) FindMessage(b.GetType(), "Update")?.Invoke(b, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : parent.rotation.Inverse() * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : parent.rotation.Inverse() * value;
        }

        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }
    }

    public class Renderer : Component
    {
        private Material m_material;
        private bool m_ownCopy;

        /// <summary>Reading gives this renderer its own copy of the assigned material.</summary>
        public Material material
        {
            get
            {
                if (!m_ownCopy && m_material != null) { m_material = new Material(m_material); m_ownCopy = true; }
                return m_material;
            }
            set { m_material = value; m_ownCopy = false; }
        }
    }

    public class Collider : Component { }

    public class Sprite : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// This always gives a new shader with that name, unlike Unity, which gives null when no
        /// shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = new Color(1f, 1f, 1f, 1f);

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
    }

    public static class Physics
    {
        /// <summary>Colliders of active objects whose position lies within the radius.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => Vector3.Distance(position, c.transform.position) <= radius).ToArray();
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        /// <summary>
        /// Held keys come only from SetKey, unlike Unity, which reads the keyboard.
        /// </summary>
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        /// <summary>The host presses (true) or releases (false) a key.</summary>
        public static void SetKey(KeyCode key, bool held) { if (held) s_held.Add(key); else s_held.Remove(key); }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3((float)s_random.NextDouble() * 2f - 1f, (float)s_random.NextDouble() * 2f - 1f, (float)s_random.NextDouble() * 2f - 1f);
                    if (v.x * v.x + v.y * v.y + v.z * v.z <= 1f) return v;
                }
            }
        }
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws when min is greater than max, unlike Unity's Mathf.Clamp, which does
        /// not throw.
        /// </summary>
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static float Distance(Vector3 a, Vector3 b) { Vector3 d = a - b; return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>A turn of yaw degrees about the up axis, the only one the host needs.</summary>
        public static Quaternion Euler(float pitch, float yaw, float roll)
        {
            // Pitch and roll are ignored, unlike Unity, which turns about all three axes.
            double half = yaw * Math.PI / 360.0;
            return new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
        }

        public Quaternion Inverse() => new Quaternion(-x, -y, -z, w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * q.Inverse();
            return new Vector3(r.x, r.y, r.z);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Ends the running scene: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene(string sceneName)
        {
            // sceneName is ignored and no scene is loaded, unlike Unity, which loads the named
            // scene; the objects are also destroyed at once rather than when the load completes.
            foreach (GameObject go in GameObject.s_live.ToList())
                if (go.transform.parent == null && !go.m_keepOnLoad) Object.Destroy(go);
        }
    }
}
