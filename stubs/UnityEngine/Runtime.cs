// Stand-in for the Unity engine's time, input, logging, device and coroutine types (UnityEngine),
// written for this project.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Time
    {
        public static float timeScale = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Returns the sum of the frame deltas, so it stands still within a frame, unlike Unity,
        /// where it reads the real clock and moves on between two calls.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float fixedDeltaTime = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            frameCount++;
        }
    }

    public class Input
    {
        internal static Vector3 mouse;
        internal static bool button;
        public static Vector3 mousePosition => mouse;
        /// <summary>
        /// Only button 0 can read as pressed here, whereas Unity also reports buttons 1 and 2.
        /// </summary>
        public static bool GetMouseButton(int index) => index == 0 && button;
        /// <summary>
        /// Always 0, with no touches, unlike Unity on a touch screen.
        /// </summary>
        public static int touchCount => 0;
        public static Touch[] touches => Array.Empty<Touch>();
    }

    public class Debug
    {
        /// <summary>Where the log goes; the console by default.</summary>
        public static Action<string> Output = Console.WriteLine;
        /// <summary>
        /// Color tags are stripped from the message here, whereas Unity's console keeps them as
        /// rich text.
        /// </summary>
        public static void Log(object message) => Output(System.Text.RegularExpressions.Regex.Replace($"{message}", "</?color[^>]*>", ""));
        public static void LogWarning(object message) => Output($"Warning: {message}");
        public static void LogError(object message) => Output($"Error: {message}");
        public static void LogException(Exception e) => Output($"Exception: {e.GetType().Name}: {e.Message} {FirstFrame(e)}");
        static string FirstFrame(Exception e) => e.StackTrace?.Split('\n')[0].Trim() ?? "";
    }

    public class Application
    {
        public static int targetFrameRate = -1;
        /// <summary>
        /// A fixed string, unlike Unity, which returns the version set in the project.
        /// </summary>
        public static string version => "1.0";
    }

    /// <summary>The device's vibration: told on the output, as there is no device here.</summary>
    public class Handheld
    {
        public static void Vibrate() => Debug.Output("(the device vibrates)");
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal bool done;
        object waitFor;
        float resumeAt;
        int yieldedFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal void Wait(object instruction)
        {
            waitFor = instruction;
            yieldedFrame = Time.frameCount;
            if (instruction is WaitForSeconds w) resumeAt = Time.time + w.seconds;
        }

        internal bool Ready() => waitFor switch
        {
            WaitForSeconds => Time.time >= resumeAt,
            CustomYieldInstruction c => !c.keepWaiting,
            Coroutine c => c.done,
            AsyncOperation a => a.isDone,
            _ => Time.frameCount > yieldedFrame,
        };
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal float progressValue;
        internal bool done;
        public bool allowSceneActivation = true;
        public float progress => progressValue;
        public bool isDone => done;
    }
}
