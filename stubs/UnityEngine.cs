// Stand-in for the host: the few parts of the Unity engine that BelviNo uses, with the plainest
// bodies that let the plug-in run outside the game. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;

        public string name { get; set; } = "";

        /// <summary>As in the engine, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys at once: a component gets OnDestroy, a game object takes its components with it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.m_destroyed = true;
            if (obj is GameObject go)
                foreach (var c in go.GetComponents<Component>()) Destroy(c);
            else if (obj is Component c)
                GameObject.Invoke(c, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T? GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
        }

        public Transform transform { get; }

        /// <summary>Creates the component and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true)!;
            c.gameObject = this;
            c.name = name;
            m_components.Add(c);
            Invoke(c, "Awake");
            return c;
        }

        public T? GetComponent<T>() where T : class => GetComponents<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : class =>
            m_components.Where(c => c != null).OfType<T>().ToArray();

        public T? GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>Calls the named method on every component that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var c in GetComponents<Component>()) Invoke(c, methodName);
        }

        internal static void Invoke(Component c, string methodName)
        {
            var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
        }
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform? m_parent;

        internal Transform()
        {
        }

        /// <summary>World position, kept as set; a parent does not move it.</summary>
        public Vector3 position { get; set; }

        public Transform? parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
            }
        }

        /// <summary>The direct child with that name, or null.</summary>
        public Transform? Find(string n) => m_children.FirstOrDefault(t => t.gameObject.name == n);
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

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>The host's step: one more frame, deltaTime seconds later.</summary>
        public static void NextFrame(float deltaTime)
        {
            frameCount++;
            time += deltaTime;
        }
    }

    public enum KeyCode
    {
        None = 0,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> s_pressedInFrame = new Dictionary<KeyCode, int>();

        /// <summary>The host's side: the key goes down in the current frame.</summary>
        public static void PressKey(KeyCode key) => s_pressedInFrame[key] = Time.frameCount;

        public static bool GetKeyDown(KeyCode key) =>
            s_pressedInFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
