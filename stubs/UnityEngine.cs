/*
 * Stand-in for the Unity engine: the value types and math the mod uses, objects with Unity's
 * destroyed-equals-null semantics, GameObjects with components, MonoBehaviour's lifecycle, and a
 * frame loop (Engine) that the host drives, feeding Time and Input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Degrees, applied around z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Axis(float deg, int axis)
            {
                double h = deg * Math.PI / 360d;
                float s = (float)Math.Sin(h), c = (float)Math.Cos(h);
                return new Quaternion(axis == 0 ? s : 0f, axis == 1 ? s : 0f, axis == 2 ? s : 0f, c);
            }
            return Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
        }

        public Vector3 eulerAngles
        {
            get
            {
                double m12 = 2d * (y * z - w * x), m02 = 2d * (x * z + w * y), m22 = 1d - 2d * (x * x + y * y);
                double m10 = 2d * (x * y + w * z), m11 = 1d - 2d * (x * x + z * z);
                static float Deg(double r) { double d = r * 180d / Math.PI % 360d; return (float)(d < 0d ? d + 360d : d); }
                return new Vector3(Deg(Math.Asin(Math.Clamp(-m12, -1d, 1d))), Deg(Math.Atan2(m02, m22)), Deg(Math.Atan2(m10, m11)));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
    }

    public enum KeyCode
    {
        None, Escape,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Truncate }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Pressed.Contains(key);
    }

    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object o)
        {
            if (!IsNull(o)) Engine.DestroyQueue.Add(o);
        }

        internal virtual void DestroyNow() { m_destroyed = true; }
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public class Sprite : Object { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            // The setter only subtracts the parent's position, so under a rotated parent the
            // position read back differs from the one set. Unity converts the value through the
            // parent's full inverse transform, rotation included.
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;

        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept as it is, so the world position
        /// moves with the new parent. In Unity, true (the default) recalculates localPosition so
        /// that the world position stays put.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are plain fields that never move the transform. In Unity, setting anchoredPosition
        /// or the offsets changes the element's placement.
        /// </summary>
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, anchoredPosition;
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<Type, MethodInfo[]> s_hooks = new Dictionary<Type, MethodInfo[]>();

        internal void Call(int hook)
        {
            if (!s_hooks.TryGetValue(GetType(), out MethodInfo[] methods))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Only Awake, Update and OnDestroy are looked up. Unity also calls Start,
                // OnEnable, OnDisable and other messages, and none of them ever run here.
                s_hooks[GetType()] = methods = new[] { "Awake", "Update", "OnDestroy" }
                    .Select(n => GetType().GetMethod(n, flags, null, Type.EmptyTypes, null)).ToArray();
            }
            methods[hook]?.Invoke(this, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            Engine.Objects.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        /// <summary>
        /// Only the flag changes in this stub. Unity also calls OnEnable or OnDisable on the
        /// object's behaviours when this value changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            m_components.Add(component);
            (component as MonoBehaviour)?.Call(0);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.m_components.Where(c => !c.m_destroyed).OfType<T>());
            foreach (Transform child in go.transform.m_children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        internal IEnumerable<Component> Components => m_components;

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour b && !b.m_destroyed) b.Call(2);
                c.m_destroyed = true;
            }
            m_destroyed = true;
            transform.SetParent(null);
            Engine.Objects.Remove(this);
        }
    }

    /// <summary>
    /// The host's frame loop: each frame advances Time, calls Update on every live behaviour of an
    /// active object, then carries out the frame's Destroy calls and releases the pressed keys.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static void Press(KeyCode key) => Pressed.Add(key);

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (MonoBehaviour b in Objects.ToArray().Where(o => o.activeInHierarchy).SelectMany(o => o.Components).OfType<MonoBehaviour>())
            {
                if (!b.m_destroyed && !b.gameObject.m_destroyed) b.Call(1);
            }
            foreach (Object o in DestroyQueue.ToArray())
            {
                if (o is GameObject g) g.DestroyNow();
                else if (o is Component c && !c.m_destroyed) { (c as MonoBehaviour)?.Call(2); c.m_destroyed = true; }
            }
            DestroyQueue.Clear();
            Pressed.Clear();
        }

        /// <summary>The application closes: every object is destroyed, and OnDestroy runs.</summary>
        public static void Quit()
        {
            foreach (GameObject o in Objects.ToArray()) if (o.transform.parent == null) o.DestroyNow();
            Objects.Clear();
            DestroyQueue.Clear();
            Pressed.Clear();
            Time.time = Time.realtimeSinceStartup = 0f;
        }
    }
}
