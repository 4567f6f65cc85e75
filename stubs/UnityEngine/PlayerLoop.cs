// Stand-in for the Unity player: its loop (PlayerLoop, the host's side), Time, Application,
// Debug, Input (keys), Cursor and Screen. A run builds GameObjects, then calls PlayerLoop.Frame:
// each frame Start runs before an enabled behaviour's first Update, LitMotion's motions advance,
// then Update, coroutines that yielded in an earlier frame, OnGUI and OnDrawGizmos.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(MonoBehaviour owner, IEnumerator routine, int frame)> coroutines =
            new List<(MonoBehaviour, IEnumerator, int)>();

        internal static List<Component> Components() => objects.SelectMany(o => o.components).ToList();

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            // No Awake or OnEnable is ever called in this stub, unlike Unity, which runs both
            // before Start.
            foreach (var behaviour in Behaviours().Where(b => b.enabled && !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            LitMotion.MotionRunner.Tick();
            foreach (var behaviour in Behaviours().Where(b => b.enabled && b.started))
                Call(behaviour, "Update");

            foreach (var entry in coroutines.ToList().Where(c => c.frame < Time.frameCount))
            {
                coroutines.Remove(entry);
                if (objects.Contains(entry.owner.gameObject))
                    StartCoroutine(entry.owner, entry.routine);
            }

            GUILayout.labels.Clear();
            foreach (var behaviour in Behaviours().Where(b => b.enabled && b.started))
                Call(behaviour, "OnGUI");
            Gizmos.drawn.Clear();
            foreach (var behaviour in Behaviours())
                Call(behaviour, "OnDrawGizmos");
        }

        /// <summary>Empties the scene and puts time, devices and every stand-in back to their
        /// start.</summary>
        public static void Reset()
        {
            objects.Clear();
            coroutines.Clear();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            Application.hasQuit = false;
            Cursor.visible = true;
            Input.keysDown.Clear();
            RenderTexture.active = null;
            GUILayout.labels.Clear();
            Gizmos.drawn.Clear();
            InputSystem.InputSystem.Reset();
            LitMotion.MotionRunner.running.Clear();
        }

        static List<MonoBehaviour> Behaviours() => Components().OfType<MonoBehaviour>().ToList();

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // Any yielded value, WaitForSeconds included, waits exactly one frame in this stub,
            // unlike Unity, which honours the yield instruction.
            if (routine.MoveNext())
                coroutines.Add((owner, routine, Time.frameCount));
        }

        internal static void Call(Component component, string method)
        {
            component.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, null);
        }

        internal static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.components.ToList())
                    Destroy(component);
                objects.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                Call(component, "OnDestroy");
                component.OnDestroyed();
                component.gameObject.components.Remove(component);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Unity has five types, Error, Assert, Warning, Log and Exception, so Warning and Log have
    /// other numeric values in this stub.
    /// </summary>
    public enum LogType { Error, Warning, Log }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false in the editor outside play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>Host side: true once Quit was called; a run stops there.</summary>
        public static bool hasQuit { get; internal set; }

        public static event Action<string, string, LogType> logMessageReceived;

        public static void Quit() => hasQuit = true;

        internal static void Log(object message, LogType type) =>
            logMessageReceived?.Invoke(message?.ToString(), "", type);
    }

    /// <summary>Messages reach Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void Log(object message) => Application.Log(message, LogType.Log);
        public static void LogWarning(object message) => Application.Log(message, LogType.Warning);
        public static void LogError(object message) => Application.Log(message, LogType.Error);
    }

    public enum KeyCode { None, Escape, R, T }

    public static class Input
    {
        internal static readonly Dictionary<KeyCode, int> keysDown = new Dictionary<KeyCode, int>();

        /// <summary>Host side: the key goes down in the next frame.</summary>
        public static void PressKey(KeyCode key) => keysDown[key] = Time.frameCount + 1;

        public static bool GetKeyDown(KeyCode key) => keysDown.TryGetValue(key, out var frame) && frame == Time.frameCount;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width => 1920;
    }

    /// <summary>Host side: sets a serialized field as the inspector would, private ones included.</summary>
    public static class Inspector
    {
        public static void Set(Object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(target, value);
    }
}
