// Stand-in for Unity's player loop, driven by the host: each frame runs posted calls, a pending scene
// load, Start and Update of the live behaviours, then the coroutines. Also Time, coroutines, yield
// instructions, scenes and Application.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class FrameLoop
    {
        public const float FrameSeconds = 1f / 30f;
        private static readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();

        /// <summary>Runs the action at the start of the next frame; safe from any thread.</summary>
        public static void Post(Action action) => Posted.Enqueue(action);

        public static void Step(float seconds = FrameSeconds)
        {
            Time.Advance(seconds);
            while (Posted.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            SceneManager.LoadPending();
            // Each frame sends only Start and Update, unlike Unity, which also calls FixedUpdate
            // and LateUpdate.
            MonoBehaviour[] live = GameObject.All.ToArray()
                .SelectMany(go => go.Components.OfType<MonoBehaviour>())
                .ToArray();
            foreach (MonoBehaviour b in live)
            {
                if (!b.Started && b && b.isActiveAndEnabled)
                {
                    b.Started = true;
                    Lifecycle.Send(b, "Start");
                }
            }

            foreach (MonoBehaviour b in live)
            {
                if (b.Started && b && b.isActiveAndEnabled)
                {
                    Lifecycle.Send(b, "Update");
                }
            }

            Coroutine.StepAll();
        }

        /// <summary>Lets the given time pass, frame by frame.</summary>
        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 0.0001f; t += FrameSeconds)
            {
                Step();
            }
        }

        /// <summary>Destroys every object and forgets every scene, for a new start in the same process.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go && go.transform.parent == null)
                {
                    Object.Destroy(go);
                }
            }

            while (Posted.TryDequeue(out _))
            {
            }

            Coroutine.StopAll(null);
            SceneManager.Reset();
        }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// deltaTime here is the unscaled step with no Time.timeScale, unlike Unity, where
        /// deltaTime is scaled by timeScale.
        /// </summary>
        public static float deltaTime => unscaledDeltaTime;

        /// <summary>
        /// This grows only by the simulated seconds passed to each Step, unlike Unity, where
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }

        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public class YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private float _until = -1f;

        public WaitForSecondsRealtime(float time)
        {
            _seconds = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f)
                {
                    _until = Time.realtimeSinceStartup + _seconds;
                }

                return Time.realtimeSinceStartup < _until - 0.0001f;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour _owner;
        private object _waitOn;
        private int _resumeFrame;
        internal bool Done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal static Coroutine Begin(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogWarning("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                c.Done = true;
                return c;
            }

            Running.Add(c);
            c.Advance();
            return c;
        }

        internal static void StopAll(object owner)
        {
            foreach (Coroutine c in Running)
            {
                if (owner == null || ReferenceEquals(c._owner, owner) || ReferenceEquals(c._owner.gameObject, owner))
                {
                    c.Done = true;
                }
            }
        }

        internal static void StepAll()
        {
            foreach (Coroutine c in Running.ToArray())
            {
                if (!c.Done && c.Ready())
                {
                    c.Advance();
                }
            }

            Running.RemoveAll(c => c.Done);
        }

        private bool Ready()
        {
            if (Time.frameCount < _resumeFrame)
            {
                return false;
            }

            switch (_waitOn)
            {
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                case AsyncOperation op:
                    return op.isDone;
                case Coroutine inner:
                    return inner.Done;
                default:
                    return true;
            }
        }

        private void Advance()
        {
            try
            {
                while (_stack.Count > 0 && !Done)
                {
                    IEnumerator top = _stack.Peek();
                    if (!top.MoveNext())
                    {
                        _stack.Pop();
                        continue;
                    }

                    if (top.Current is IEnumerator nested)
                    {
                        _stack.Push(nested);
                        continue;
                    }

                    _waitOn = top.Current;
                    _resumeFrame = Time.frameCount + 1;
                    if (_waitOn is CustomYieldInstruction custom)
                    {
                        _ = custom.keepWaiting;
                    }

                    return;
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }

            Done = true;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Only writes the URL to the console, unlike Unity, which opens it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }
}

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal readonly string Name;
        internal readonly List<GameObject> Roots = new List<GameObject>();

        internal SceneData(string name)
        {
            Name = name;
        }
    }

    public readonly struct Scene
    {
        private readonly SceneData _data;

        internal Scene(SceneData data)
        {
            _data = data;
        }

        public string name => _data?.Name;

        public GameObject[] GetRootGameObjects() => _data?.Roots.Where(go => go).ToArray() ?? new GameObject[0];

        public static bool operator ==(Scene a, Scene b) => a._data == b._data;

        public static bool operator !=(Scene a, Scene b) => a._data != b._data;

        public override bool Equals(object obj) => obj is Scene s && s == this;

        public override int GetHashCode() => _data?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        internal static SceneData ActiveData = new SceneData("empty");
        internal static SceneData DontDestroyScene = new SceneData("DontDestroyOnLoad");
        private static string _pending;

        /// <summary>Builds a scene's objects by name; the game stand-in sets it, as its scene files would.</summary>
        public static Action<string> SceneBuilder;

        /// <summary>All loaded scenes: the active one, then the one that DontDestroyOnLoad keeps.</summary>
        public static Scene[] GetLoadedScenes() => new[] { new Scene(ActiveData), new Scene(DontDestroyScene) };

        /// <summary>Loads the scene at the start of the next frame, as Unity does.</summary>
        public static void LoadScene(string sceneName) => _pending = sceneName;

        internal static void LoadPending()
        {
            string name = _pending;
            if (name == null)
            {
                return;
            }

            _pending = null;
            foreach (GameObject go in ActiveData.Roots.ToArray())
            {
                Object.Destroy(go);
            }

            ActiveData = new SceneData(name);
            SceneBuilder?.Invoke(name);
        }

        internal static void Reset()
        {
            _pending = null;
            ActiveData = new SceneData("empty");
            DontDestroyScene = new SceneData("DontDestroyOnLoad");
        }
    }
}
