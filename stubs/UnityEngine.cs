// Stand-in for the Unity engine, which can't be had here: only the members that the plugin,
// the game's stand-in and the example call. Objects, components, behaviours and coroutines
// are real; Host.Frame is the engine's main loop step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // reference identity stays the hash/equality; == also knows destruction
    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) =>
            (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroys at once and runs OnDestroy during the call, so the object compares equal to
        /// null right after; Unity defers destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
                foreach (Transform child in go.transform.children.ToArray())
                    if (child != null) Destroy(child.gameObject);
            }
            else if (obj is MonoBehaviour b)
            {
                MonoBehaviour.Live.Remove(b);
                MonoBehaviour.Call(b, "OnDestroy");
            }
            obj.destroyed = true;
        }
    }
#pragma warning restore CS0660, CS0661

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // Adds the component and runs its Awake, as Unity does.
        public T AddComponent<T>() where T : Component, new()
        {
            // Only Awake runs; this stub never calls OnEnable or Start, which Unity runs on adding
            // and before the first Update.
            T c = new T { gameObject = this, name = name };
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.Live.Add(b);
                MonoBehaviour.Call(b, "Awake");
            }
            return c;
        }

        /// <summary>
        /// Only sets the flag: children keep updating, no OnDisable runs, and Host.Frame still
        /// resumes this object's coroutines, while Unity stops them when the object is deactivated.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        private GameObject owner;

        // As in Unity, a destroyed component can't be reached through.
        public GameObject gameObject
        {
            get => destroyed ? throw new InvalidOperationException($"'{name}' has been destroyed") : owner;
            internal set => owner = value;
        }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class =>
            gameObject.components.Find(c => c is T && c != null) as T;

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            if (GetComponent<T>() is T found) return found;
            foreach (Transform child in transform.children)
                if (child.GetComponentInChildren<T>() is T inChild) return inChild;
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 position;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        // Runs the coroutine up to its first yield now; Host.Frame resumes it once a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
            return new Coroutine();
        }

        internal static void Call(MonoBehaviour b, string method) =>
            b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(b, null);

        /// <summary>
        /// Each resume comes one frame later whatever was yielded; Unity waits as the yielded
        /// instruction asks.
        /// </summary>
        internal void ResumeCoroutines()
        {
            foreach (IEnumerator routine in coroutines.ToArray())
                if (!routine.MoveNext()) coroutines.Remove(routine);
        }
    }

    public class Coroutine { }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public int GetInteger(string name) => ints.TryGetValue(name, out int v) ? v : 0;

        // The animation a player sees: one line each time a parameter changes.
        public void SetInteger(string name, int value)
        {
            // Any name is stored here; Unity changes only parameters its controller defines and
            // warns on others.
            if (GetInteger(name) == value) return;
            ints[name] = value;
            Console.WriteLine($"[animator] {gameObject.name}: {name} -> {value}");
        }
    }

    // An axis-aligned box centred on its transform.
    public class Collider : Component
    {
        public Vector3 size;

        public Bounds bounds => new Bounds { size = size };

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 c = transform.position;
            return new Vector3(
                Math.Clamp(point.x, c.x - size.x / 2, c.x + size.x / 2),
                Math.Clamp(point.y, c.y - size.y / 2, c.y + size.y / 2),
                Math.Clamp(point.z, c.z - size.z / 2, c.z + size.z / 2));
        }
    }

    public struct Bounds
    {
        public Vector3 size;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float SqrMagnitude(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt(SqrMagnitude(a - b));

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public class Sprite : Object { }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
        }
    }

    // The engine's main loop, one frame per call: advance Time, run Update on every live
    // behaviour of an active object, then resume every coroutine (a `yield return null` waits a frame).
    public static class Host
    {
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour b in MonoBehaviour.Live.ToArray())
                if (b != null && b.gameObject.activeSelf) MonoBehaviour.Call(b, "Update");
            foreach (MonoBehaviour b in MonoBehaviour.Live.ToArray())
                if (b != null) b.ResumeCoroutines();
        }
    }
}
