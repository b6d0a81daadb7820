/*
 * Stand-in for the engine's object model and frame loop: objects that compare equal to null once
 * destroyed, GameObjects with components, transforms with parents, behaviours, Time, and the loop
 * that a host drives with Engine.Step. Adding a behaviour calls its Awake; each step advances Time,
 * then calls Update on every enabled behaviour and then LateUpdate, in DefaultExecutionOrder
 * order; destroying calls OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;
        /// <summary>A destroyed object equals null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && this == null;
        public override int GetHashCode() => base.GetHashCode();
        public static void Destroy(Object obj)
        {
            if (obj is GameObject g) g.Destroy();
            else if (obj is Component c && !(c is Transform) && !c.destroyed) { c.gameObject.components.Remove(c); Engine.Remove(c); }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;
        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this, name = name }; components.Add(transform); }
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this; c.name = name; components.Add(c); Engine.Add(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        internal void Destroy()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Destroy();
            foreach (Component c in components.ToArray()) Engine.Remove(c);
            transform.parent?.children.Remove(transform);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => transform.Walk().SelectMany((t) => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) if (t.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed;
    }

    public class MonoBehaviour : Behaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
    }

    /// <summary>
    /// Position and rotation are kept local to the parent and the world values derived from them;
    /// a new parent keeps the world pose. Scale is not modelled.
    /// </summary>
    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent
        {
            get => parentTransform;
            set { Vector3 p = position; Quaternion r = rotation; parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); position = p; rotation = r; }
        }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : parent.rotation.inverse * value;
        }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => rotation.inverse * (p - position);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => rotation.inverse * d;
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }
        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(children.ToArray().SelectMany((c) => c.Walk()));
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>
    /// The engine's own part. The host calls Step once a frame; it calls each behaviour's private
    /// Awake, Update, LateUpdate and OnDestroy by name, as the engine does.
    /// </summary>
    public static class Engine
    {
        /// <summary>Kept in execution order, and in order of creation within one order.</summary>
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Collider> colliders = new List<Collider>();
        internal static IEnumerable<Collider> Colliders => colliders.Where((c) => c.enabled && !c.destroyed);

        internal static void Add(Component c)
        {
            if (c is Collider collider) colliders.Add(collider);
            if (!(c is Behaviour b)) return;
            behaviours.Insert(behaviours.FindLastIndex((x) => Order(x) <= Order(b)) + 1, b);
            Call(b, "Awake");
        }

        internal static void Remove(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && behaviours.Remove(b)) Call(b, "OnDestroy");
            if (c is Collider collider) colliders.Remove(collider);
            c.destroyed = true;
        }

        /// <summary>Advances Time by delta, runs input (the host's callbacks), then Update and LateUpdate.</summary>
        public static void Step(float delta, Action input = null)
        {
            Time.deltaTime = delta; Time.time += delta; Time.unscaledTime += delta;
            input?.Invoke();
            Behaviour[] order = behaviours.ToArray();
            foreach (Behaviour b in order) if (b.isActiveAndEnabled) Call(b, "Update");
            foreach (Behaviour b in order) if (b.isActiveAndEnabled) Call(b, "LateUpdate");
        }

        private static int Order(Behaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0;

        private static void Call(Behaviour b, string message)
        {
            for (Type t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { try { m.Invoke(b, null); } catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); } return; }
            }
        }
    }
}
