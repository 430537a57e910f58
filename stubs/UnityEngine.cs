/*
 * Stand-in for the Unity engine (namespace UnityEngine), which cannot be had here. It holds only
 * the engine members that src/ calls, plus the one loop call with which the host (example/ and
 * the tests) plays the engine's frame: Awake on activation, Start before the first Update, then
 * Update and LateUpdate for enabled components on active objects, OnDisable and OnDestroy. The
 * transform hierarchy keeps world and local position and rotation (no scale). Nothing renders,
 * plays or simulates physics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Immediate rather than deferred to the end of the frame, which is all the scripts need.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.DestroyObject();
                return;
            }
            Component component = obj as Component;
            if (component != null && component.gameObject != null)
            {
                // A Transform passed here is removed like any other component, whereas Unity
                // refuses to destroy a Transform and logs an error instead.
                component.gameObject.DestroyComponent(component);
            }
        }

        /// <summary>
        /// Gives the bare name, whereas Unity's Object.ToString adds the type in parentheses after
        /// the name.
        /// </summary>
        public override string ToString()
        {
            return name;
        }
    }

    public sealed class GameObject : Object
    {
        // Every live object, in creation order, so the frame loop can visit them.
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;
        private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.gameObject = this;
            m_components.Add(m_transform);
            s_all.Add(this);
        }

        public Transform transform { get { return m_transform; } }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;

            // Only the objects whose hierarchy state flips get the messages.
            List<GameObject> subtree = new List<GameObject>();
            transform.CollectObjects(subtree);
            List<bool> before = subtree.ConvertAll(g => g.activeInHierarchy);
            // Read before the flag flips: afterwards no behaviour below this object reads as live.
            List<Component> wasLive = new List<Component>();
            foreach (GameObject g in subtree) wasLive.AddRange(g.m_components.FindAll(c => c.IsLiveBehaviour()));
            m_activeSelf = value;
            for (int i = 0; i < subtree.Count; i++)
            {
                if (before[i] == subtree[i].activeInHierarchy) continue;
                foreach (Component c in subtree[i].m_components.ToArray())
                {
                    // Activation only sends Awake, and only to a component that has not yet woken;
                    // Unity also sends OnEnable to each enabled behaviour, which this stub never
                    // sends anywhere.
                    if (value) c.WakeIfNeeded();
                    else if (wasLive.Contains(c)) c.SendMessageToSelf("OnDisable");
                }
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            m_components.Add(component);
            // A prefab's components wake on activation, so wiring done before it is seen in Awake.
            if (activeInHierarchy) component.WakeIfNeeded();
            return component;
        }

        internal void DestroyObject()
        {
            if (!s_all.Contains(this)) return;
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.DestroyObject();
            }
            // The transform goes last: the other components still stand in the hierarchy as they go.
            foreach (Component c in m_components.ToArray())
            {
                if (c != m_transform) DestroyComponent(c);
            }
            transform.SetParent(null);
            m_components.Clear();
            s_all.Remove(this);
        }

        internal void DestroyComponent(Component c)
        {
            if (!m_components.Remove(c)) return;
            if (c.IsLiveBehaviour()) c.SendMessageToSelf("OnDisable");
            if (c.m_awoken) c.SendMessageToSelf("OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        internal bool m_awoken;
        internal bool m_started;

        public T GetComponent<T>() where T : class
        {
            T[] all = GetComponents<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponents<T>() where T : class
        {
            List<T> found = new List<T>();
            foreach (Component c in gameObject.m_components)
            {
                if (c is T) found.Add(c as T);
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<GameObject> subtree = new List<GameObject>();
            transform.CollectObjects(subtree);
            List<T> found = new List<T>();
            foreach (GameObject go in subtree)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                found.AddRange(go.transform.GetComponents<T>());
            }
            return found.ToArray();
        }

        internal bool IsLiveBehaviour()
        {
            Behaviour b = this as Behaviour;
            return m_awoken && b != null && b.enabled && gameObject.activeInHierarchy;
        }

        internal void WakeIfNeeded()
        {
            if (m_awoken) return;
            m_awoken = true;
            SendMessageToSelf("Awake");
        }

        private static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// The engine finds a message by name on the class or any base, private ones included.
        /// </summary>
        internal void SendMessageToSelf(string message)
        {
            Type type = GetType();
            string key = type.FullName + "." + message;
            MethodInfo method;
            if (!s_messages.TryGetValue(key, out method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[key] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception from a script and carries on with the frame.
                Debug.LogError(e.InnerException.ToString());
            }
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                // Turning a behaviour on sends nothing here, whereas Unity sends OnEnable when the
                // object is active; turning off a live one sends OnDisable, as Unity does.
                if (m_enabled == value) return;
                bool wasLive = IsLiveBehaviour();
                m_enabled = value;
                if (wasLive) SendMessageToSelf("OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// The host's side of the engine: one call plays one frame.
    /// </summary>
    public static class EngineLoop
    {
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Start runs once, before a component's first Update.
            ForEachLive(c =>
            {
                if (c.m_started) return;
                c.m_started = true;
                c.SendMessageToSelf("Start");
            });
            ForEachLive(c => { if (c.m_started) c.SendMessageToSelf("Update"); });
            ForEachLive(c => { if (c.m_started) c.SendMessageToSelf("LateUpdate"); });
        }

        /// <summary>
        /// Visits enabled components of active objects; one destroyed earlier in the pass is skipped.
        /// </summary>
        private static void ForEachLive(Action<Component> action)
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c.IsLiveBehaviour() && go.m_components.Contains(c)) action(c);
                }
            }
        }

        /// <summary>
        /// Unloads the scene: every object is destroyed, as when the game loads another level.
        /// </summary>
        public static void Clear()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.transform.parent == null) Object.Destroy(go);
            }
        }
    }

    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get { return m_parent; } }

        public Transform root { get { return m_parent == null ? this : m_parent.root; } }

        /// <summary>
        /// Keeps the world pose, as the engine's default does.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (m_parent != null) m_parent.m_children.Add(this);
            position = worldPos;
            rotation = worldRot;
        }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.rotation * localPosition + m_parent.position; }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 localEulerAngles
        {
            get { return localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 InverseTransformPoint(Vector3 worldPoint)
        {
            return Quaternion.Inverse(rotation) * (worldPoint - position);
        }

        internal void CollectObjects(List<GameObject> into)
        {
            into.Add(gameObject);
            foreach (Transform child in m_children) child.CollectObjects(into);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 left { get { return new Vector3(-1f, 0f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 back { get { return new Vector3(0f, 0f, -1f); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(Dot(d, d));
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * Mathf.Clamp01(t);
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqrMag = Dot(planeNormal, planeNormal);
            if (sqrMag < 1e-15f) return vector;
            return vector - planeNormal * (Dot(vector, planeNormal) / sqrMag);
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        private static Quaternion AxisAngle(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// <summary>
        /// The engine's order: about Z first, then X, then Y.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AxisAngle(Vector3.up, y) * AxisAngle(Vector3.right, x) * AxisAngle(Vector3.forward, z);
        }

        public static Quaternion Euler(Vector3 euler)
        {
            return Euler(euler.x, euler.y, euler.z);
        }

        /// <summary>
        /// Each angle in 0..360, read back in the same Z, X, Y order that Euler builds.
        /// </summary>
        public Vector3 eulerAngles
        {
            get
            {
                double m12 = 2.0 * (y * z - w * x);
                double ex, ey, ez;
                if (Math.Abs(m12) > 0.99999)
                {
                    ex = m12 < 0 ? 90.0 : -90.0;
                    double m00 = 1.0 - 2.0 * (y * y + z * z);
                    double m20 = 2.0 * (x * z - w * y);
                    ey = Math.Atan2(-m20, m00) * 180.0 / Math.PI;
                    ez = 0.0;
                }
                else
                {
                    ex = Math.Asin(-m12) * 180.0 / Math.PI;
                    ey = Math.Atan2(2.0 * (x * z + w * y), 1.0 - 2.0 * (x * x + y * y)) * 180.0 / Math.PI;
                    ez = Math.Atan2(2.0 * (x * y + w * z), 1.0 - 2.0 * (x * x + z * z)) * 180.0 / Math.PI;
                }
                return new Vector3(Wrap360(ex), Wrap360(ey), Wrap360(ez));
            }
        }

        private static float Wrap360(double degrees)
        {
            double wrapped = degrees % 360.0;
            if (wrapped < 0) wrapped += 360.0;
            // Rounding noise just under a full turn, and -0, read as 0, as they do in the engine.
            return wrapped > 359.9999 || wrapped == 0.0 ? 0f : (float)wrapped;
        }

        public static Quaternion Inverse(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        /// <summary>
        /// Spherical interpolation along the shorter arc, with t clamped to 0..1.
        /// </summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            double dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0)
            {
                dot = -dot;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            double wa, wb;
            if (dot > 0.9995)
            {
                wa = 1.0 - t;
                wb = t;
            }
            else
            {
                double theta = Math.Acos(dot);
                double sin = Math.Sin(theta);
                wa = Math.Sin((1.0 - t) * theta) / sin;
                wb = Math.Sin(t * theta) / sin;
            }
            Quaternion r = new Quaternion((float)(wa * a.x + wb * b.x), (float)(wa * a.y + wb * b.y), (float)(wa * a.z + wb * b.z), (float)(wa * a.w + wb * b.w));
            float len = (float)Math.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
            return new Quaternion(r.x / len, r.y / len, r.z / len, r.w / len);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }

        public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float f) { return Math.Abs(f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
        public static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }

        public static float InverseLerp(float a, float b, float value)
        {
            return a == b ? 0f : Clamp01((value - a) / (b - a));
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Math.Sign(target - current) * maxDelta;
        }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }

        /// <summary>
        /// 2-D gradient noise: a pseudo-random unit gradient at each lattice corner, blended with a
        /// smooth fade, scaled from about -0.7..0.7 into 0..1.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            float fx = x - x0;
            float fy = y - y0;
            float n00 = Corner(x0, y0, fx, fy);
            float n10 = Corner(x0 + 1, y0, fx - 1f, fy);
            float n01 = Corner(x0, y0 + 1, fx, fy - 1f);
            float n11 = Corner(x0 + 1, y0 + 1, fx - 1f, fy - 1f);
            float u = Fade(fx);
            float v = Fade(fy);
            float n = n00 + (n10 - n00) * u + ((n01 + (n11 - n01) * u) - (n00 + (n10 - n00) * u)) * v;
            return Clamp01(0.5f + n * 0.7071f);
        }

        private static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }

        private static float Corner(int ix, int iy, float dx, float dy)
        {
            uint h = (uint)ix * 0x8DA6B343u ^ (uint)iy * 0xD8163841u;
            h = (h ^ (h >> 13)) * 0x85EBCA6Bu;
            h ^= h >> 16;
            double angle = (h & 0xFFFF) / 65536.0 * 2.0 * Math.PI;
            return (float)(Math.Cos(angle) * dx + Math.Sin(angle) * dy);
        }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// max is exclusive, as in the engine.
        /// </summary>
        public static int Range(int min, int max)
        {
            return max <= min ? min : s_random.Next(min, max);
        }

        /// <summary>
        /// Both ends inclusive.
        /// </summary>
        public static float Range(float min, float max)
        {
            return min + (max - min) * (float)(s_random.Next(0, (1 << 24) + 1) / (double)(1 << 24));
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// These write to standard output behind a level tag and ignore context, whereas Unity
        /// sends them to its console and log file; the tests match on these tags in the captured
        /// output.
        /// </summary>
        public static void Log(object message, Object context = null) { Console.WriteLine("[Log] " + message); }
        public static void LogWarning(object message, Object context = null) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message, Object context = null) { Console.WriteLine("[Error] " + message); }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// Play and Stop only flip isPlaying, with no clip needed, and isPlaying stays true until
        /// Stop rather than ending with the clip; playOnAwake is never acted on, whereas Unity
        /// starts such a source when it wakes.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public class Light : Behaviour
    {
    }

    public class LineRenderer : Behaviour
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace = true;

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, value); }
        }

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        }

        public Vector3 GetPosition(int index)
        {
            return m_positions[index];
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenuAttribute : Attribute
    {
        public ContextMenuAttribute(string itemName) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }
}
