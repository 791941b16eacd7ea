// Stands in for the engine's frame loop, time, coroutines, logging, application paths, player prefs, input, cursor and
// screen, plus UnityEngine.SceneManagement's Scene and UnityEngine.UI's Graphic, kept empty for the plug-in's using lines.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>The host's clock: each Tick is one frame of the engine.</summary>
    public static class FrameLoop
    {
        private static readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();

        /// <summary>Thread-safe; the action runs on the frame loop at the start of the next frame.</summary>
        public static void Post(Action action) => Posted.Enqueue(action);

        public static void Tick(float deltaSeconds)
        {
            Time.Advance(deltaSeconds);
            Input.BeginFrame();
            while (Posted.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            Engine.ForEachLive(behaviour =>
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Engine.Send(behaviour, "Start");
                }
                Engine.Send(behaviour, "Update");
            });
            Coroutines.StepAll();
            Engine.ForEachLive(behaviour => Engine.Send(behaviour, "LateUpdate"));
            GuiRecorder.BeginFrame();
            try
            {
                // Calls each OnGUI once a frame. Unity calls it several times a frame, once per
                // IMGUI event, such as Layout, Repaint and any input events.
                Engine.ForEachLive(behaviour => Engine.Send(behaviour, "OnGUI"));
            }
            finally
            {
                GuiRecorder.EndFrame();
            }
            Engine.FinishDestroys();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// Every clock moves by the delta the host passes to Tick. There is no timeScale or
        /// maximumDeltaTime, so deltaTime always equals unscaledDeltaTime. realtimeSinceStartup
        /// counts the fed frame time, not wall-clock time as in Unity.
        /// </summary>
        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            deltaTime = delta;
            time += deltaTime;
            unscaledTime += delta;
            realtimeSinceStartup += delta;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int lastFrame = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>Runs coroutines: to the first yield at start, then one step a frame until their wait is over.</summary>
    internal static class Coroutines
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            // Does not check the owner's state. Unity refuses, with an error, to start a coroutine
            // on a MonoBehaviour whose GameObject is inactive, while here the routine runs to its
            // first yield at once.
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            Coroutine coroutine = new Coroutine(owner, routine);
            lock (Running) Running.Add(coroutine);
            coroutine.lastFrame = Time.frameCount;
            Step(coroutine);
            return coroutine;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            lock (Running)
            {
                foreach (Coroutine c in Running.Where(c => c.owner == (object)owner && c == routine).ToArray()) Finish(c);
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            lock (Running)
            {
                foreach (Coroutine c in Running.Where(c => c.owner == (object)owner).ToArray()) Finish(c);
            }
        }

        private static void Finish(Coroutine coroutine)
        {
            coroutine.done = true;
            lock (Running) Running.Remove(coroutine);
        }

        internal static void StepAll()
        {
            Coroutine[] running;
            lock (Running) running = Running.ToArray();
            foreach (Coroutine coroutine in running)
            {
                if (coroutine.done || coroutine.lastFrame == Time.frameCount) continue;
                coroutine.lastFrame = Time.frameCount;
                if (!Waiting(coroutine.waitingOn)) Step(coroutine);
            }
        }

        private static bool Waiting(object instruction)
        {
            switch (instruction)
            {
                case CustomYieldInstruction custom:
                    return custom.keepWaiting;
                case AsyncOperation operation:
                    return !operation.isDone;
                case Coroutine nested:
                    return !nested.done;
                default:
                    return false;
            }
        }

        /// <summary>Advances the innermost routine; a nested IEnumerator starts at once and its caller resumes when it ends.</summary>
        private static void Step(Coroutine coroutine)
        {
            coroutine.waitingOn = null;
            while (!coroutine.done)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(coroutine);
                    return;
                }
                if (!more)
                {
                    coroutine.stack.Pop();
                    if (coroutine.stack.Count == 0) Finish(coroutine);
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested and not CustomYieldInstruction)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                if (current is CustomYieldInstruction custom && !custom.keepWaiting) continue;
                if (current is AsyncOperation { isDone: true }) continue;
                coroutine.waitingOn = current;
                return;
            }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }

    public static class Application
    {
        private static string _persistentDataPath = Directory.GetCurrentDirectory();

        /// <summary>Set by the host to its root; PlayerPrefs live there.</summary>
        public static string persistentDataPath
        {
            get => _persistentDataPath;
            set
            {
                _persistentDataPath = value;
                PlayerPrefs.Unload();
            }
        }
    }

    /// <summary>Kept as JSON in persistentDataPath/PlayerPrefs.json; Save writes the file.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> _values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                    : new Dictionary<string, string>();
                return _values;
            }
        }

        internal static void Unload() => _values = null;

        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    public enum KeyCode
    {
        Escape
    }

    public static class Input
    {
        private static readonly ConcurrentQueue<KeyCode> Pending = new ConcurrentQueue<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        /// <summary>GetKeyDown answers true for the key during the next frame.</summary>
        public static void SimulateKeyDown(KeyCode key) => Pending.Enqueue(key);

        internal static void BeginFrame()
        {
            Down.Clear();
            while (Pending.TryDequeue(out KeyCode key)) Down.Add(key);
        }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        /// <summary>
        /// Only stores the values. Unity's setters show, hide or lock the system cursor.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Returns a fixed size. Unity reports the current window or display resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}

namespace UnityEngine.UI
{
    /// <summary>Base of the UI components; the plug-in draws with IMGUI and only imports this namespace.</summary>
    public partial class Graphic : Behaviour
    {
    }
}
