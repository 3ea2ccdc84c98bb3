// Stand-in for the Unity engine, the host the plug-in runs in (not rebuilt here): the types src/ uses,
// and a plain loop that creates behaviours and calls their Awake, FixedUpdate, Update and OnDestroy.
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Takes a behaviour out of the loop and calls its OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is MonoBehaviour behaviour && Engine.s_live.Remove(behaviour))
                Engine.Send(behaviour, "OnDestroy");
        }
    }

    public class GameObject : Object
    {
        public readonly string name;
        public readonly Transform transform = new();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Creates the behaviour on this object, puts it in the loop and calls its Awake.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var behaviour = new T { gameObject = this };
            Engine.s_live.Add(behaviour);
            Engine.Send(behaviour, "Awake");
            return behaviour;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public class Rigidbody
    {
        public Quaternion rotation;
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Max(0f, Min(1f, t));
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        public const float fixedDeltaTime = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    /// <summary>The stand-in's player loop, driven by the host (the example or a test).</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> s_live = new();

        /// <summary>One physics step: advances Time.fixedTime by 0.02 s and calls every FixedUpdate.</summary>
        public static void FixedStep()
        {
            Time.fixedTime += Time.fixedDeltaTime;
            foreach (var behaviour in s_live.ToArray())
                Send(behaviour, "FixedUpdate");
        }

        /// <summary>One frame: calls every Update.</summary>
        public static void Frame()
        {
            foreach (var behaviour in s_live.ToArray())
                Send(behaviour, "Update");
        }

        // The engine finds these methods by name, private ones too.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);
        }
    }
}
