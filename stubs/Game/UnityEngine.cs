// Stand-in for the host's engine (UnityEngine), not the engine itself: objects and their
// (delayed) destruction, components, behaviours with Invoke/InvokeRepeating, and time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<(Object Target, double Due)> pendingDestroys = new();
        private bool destroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        /// <summary>
        /// Destroys now, or once `t` seconds of real time have passed (see DestroyDue).
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is null)
            {
                return;
            }
            if (t <= 0f)
            {
                // A zero or negative delay destroys at once here, unlike Unity, which always
                // delays destruction until after the current Update loop.
                obj.DestroyNow();
                return;
            }
            pendingDestroys.Add((obj, Time.Now + t));
        }

        /// <summary>
        /// Carries out the delayed destroys that are due; the frame's physics phase calls it.
        /// </summary>
        internal static void DestroyDue()
        {
            double now = Time.Now;
            foreach ((Object Target, double Due) due in pendingDestroys.Where(d => d.Due <= now).ToList())
            {
                pendingDestroys.Remove(due);
                due.Target.DestroyNow();
            }
        }

        private void DestroyNow()
        {
            if (!destroyed)
            {
                destroyed = true;
                OnDestroyed();
            }
        }

        internal virtual void OnDestroyed()
        {
        }

        /// <summary>
        /// A destroyed object equals null, as in the engine.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// This compares references only, so a destroyed object is not Equals(null), unlike Unity,
        /// whose Equals treats a destroyed object like null as == does.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                // No Awake, OnEnable or Start is ever called in this stub, unlike Unity, which
                // calls Awake when a behaviour is added.
                MonoBehaviour.Live.Add(behaviour);
            }
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        internal override void OnDestroyed()
        {
            foreach (Component component in components)
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Every behaviour not yet destroyed, in the order they were added.
        /// </summary>
        internal static readonly List<MonoBehaviour> Live = new();
        private static readonly List<(MonoBehaviour Target, string Method, double Due, float Repeat)> invokes = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        public void Invoke(string methodName, float time)
        {
            InvokeRepeating(methodName, time, 0f);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            invokes.Add((this, methodName, Time.Now + time, repeatRate));
        }

        public void CancelInvoke(string methodName)
        {
            invokes.RemoveAll(i => ReferenceEquals(i.Target, this) && i.Method == methodName);
        }

        internal override void OnDestroyed()
        {
            Live.Remove(this);
            invokes.RemoveAll(i => ReferenceEquals(i.Target, this));
            Call(this, "OnDestroy");
        }

        /// <summary>
        /// Calls the method of that name on every live behaviour that declares one.
        /// </summary>
        internal static void CallAll(string methodName)
        {
            foreach (MonoBehaviour behaviour in Live.ToList())
            {
                if (behaviour != null)
                {
                    Call(behaviour, methodName);
                }
            }
        }

        /// <summary>
        /// Runs the Invoke/InvokeRepeating calls that are due.
        /// </summary>
        internal static void RunDueInvokes()
        {
            double now = Time.Now;
            foreach ((MonoBehaviour Target, string Method, double Due, float Repeat) call in invokes.Where(i => i.Due <= now).ToList())
            {
                // A call cancelled by one that ran before it in this pass is gone from the list.
                if (!invokes.Remove(call))
                {
                    continue;
                }
                if (call.Repeat > 0f)
                {
                    invokes.Add((call.Target, call.Method, now + call.Repeat, call.Repeat));
                }
                Call(call.Target, call.Method);
            }
        }

        /// <summary>
        /// A parameterless method of that name at any visibility, declared on the type or a base.
        /// </summary>
        private static void Call(MonoBehaviour target, string methodName)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, methodName), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[(type, methodName)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine($"Exception in {type.Name}.{methodName}: {ex.InnerException}");
            }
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        internal static double Now => clock.Elapsed.TotalSeconds;

        public static float realtimeSinceStartup => (float)Now;

        /// <summary>
        /// Real seconds between the start of the previous frame and of this one.
        /// </summary>
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }
    }
}
