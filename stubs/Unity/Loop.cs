// Stand-in for Unity's player loop, Time and coroutines; EngineLoop is the stand-in's own call to advance a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float timeSinceLevelLoad => time - EngineLoop.levelLoadTime;
    }

    /// <summary>Stand-in only: runs frames of the engine loop by hand.</summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> endOfFrame = new List<Object>();
        private static readonly List<(Object obj, float at)> timed = new List<(Object, float)>();
        private static readonly List<(MonoBehaviour mb, string method, float at, float repeat)> invokes = new List<(MonoBehaviour, string, float, float)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static float levelLoadTime;
        internal static bool inEndOfFrame;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        internal static IEnumerable<GameObject> GameObjects => objects.Where(g => !g.destroyed).ToList();
        internal static void DestroyAtEndOfFrame(Object obj) => endOfFrame.Add(obj);
        internal static void DestroyLater(Object obj, float at) => timed.Add((obj, at));
        internal static void Schedule(MonoBehaviour mb, string method, float at, float repeat) => invokes.Add((mb, method, at, repeat));
        internal static void CancelInvokes(MonoBehaviour mb, string method) => invokes.RemoveAll(i => i.mb == mb && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => invokes.Any(i => i.mb == mb && i.method == method);

        internal static IEnumerable<Object> LiveObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObjects)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
                    foreach (Component c in go.components.ToList())
                        if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        private static List<MonoBehaviour> Live() => GameObjects.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        /// <summary>Runs one frame: time, input, pending scene loads, Start, Update, coroutines, LateUpdate, OnGUI, destroys.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.time += Time.deltaTime;
            InputSystem.InputSystem.Advance();
            SceneManager.ProcessPending();

            foreach (MonoBehaviour mb in Live())
                if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; mb.RunMessage("Start"); }
            foreach ((Object obj, float at) t in timed.Where(t => t.at <= Time.time).ToList()) { timed.Remove(t); Object.DestroyImmediate(t.obj); }
            foreach (var inv in invokes.Where(i => i.at <= Time.time).ToList())
            {
                invokes.Remove(inv);
                if (inv.mb == null) continue;
                if (inv.repeat > 0f) invokes.Add((inv.mb, inv.method, inv.at + inv.repeat, inv.repeat));
                inv.mb.RunMessage(inv.method);
            }
            Run("Update", true);
            foreach (AI.NavMeshAgent agent in Object.FindObjectsByType<AI.NavMeshAgent>(FindObjectsSortMode.None)) agent.Advance(Time.deltaTime);
            foreach (Coroutine c in coroutines.ToList()) c.Tick(false);
            Run("LateUpdate", true);
            GUI.BeginFrame();
            Run("OnGUI", true);
            inEndOfFrame = true;
            foreach (Coroutine c in coroutines.ToList()) c.Tick(true);
            inEndOfFrame = false;
            foreach (Object obj in endOfFrame.ToList()) { endOfFrame.Remove(obj); Object.DestroyImmediate(obj); }
        }

        private static void Run(string message, bool startedOnly)
        {
            foreach (MonoBehaviour mb in Live())
                if (mb.isActiveAndEnabled && (!startedOnly || mb.started)) mb.Send(message);
        }

        /// <summary>Destroys every object and clears the engine's static state (time, scenes, input, GUI record).</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.Where(g => g.transform.parent == null).ToList()) Object.DestroyImmediate(go);
            objects.Clear(); endOfFrame.Clear(); timed.Clear(); invokes.Clear(); coroutines.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0f;
            Time.frameCount = 0; Time.timeScale = 1f; levelLoadTime = 0f;
            SceneManager.ResetScenes();
            InputSystem.InputSystem.ResetDevices();
            GUI.ResetAll();
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            Resources.Clear();
            Application.QuitRequested = false;
            Screen.width = 1920; Screen.height = 1080;
            AI.NavMesh.ClearWalkableAreas();
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waiting;
        private float waitUntil;
        private int resumeFrame;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner; Routine = routine;
            stack.Push(routine);
            EngineLoop.coroutines.Add(this);
        }

        internal void Stop()
        {
            Done = true;
            EngineLoop.coroutines.Remove(this);
        }

        private bool Ready(bool endOfFrame)
        {
            switch (waiting)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= waitUntil;
                case WaitForSecondsRealtime _: return !endOfFrame && Time.unscaledTime >= waitUntil;
                case CustomYieldInstruction c: return !endOfFrame && !c.keepWaiting;
                case Coroutine c: return !endOfFrame && c.Done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame && Time.frameCount >= resumeFrame;
            }
        }

        internal void Tick(bool endOfFrame)
        {
            if (Done) return;
            if (Owner == null || !Owner.gameObject.activeInHierarchy) { Stop(); return; }
            if (Ready(endOfFrame)) Advance();
        }

        internal void Advance()
        {
            while (!Done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, Owner); Stop(); owner_cleanup(); return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); owner_cleanup(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = y;
                resumeFrame = Time.frameCount + 1;
                if (y is WaitForSeconds ws) waitUntil = Time.time + ws.Seconds;
                if (y is WaitForSecondsRealtime wr) waitUntil = Time.unscaledTime + wr.waitTime;
                if (y is CustomYieldInstruction c && !c.keepWaiting) continue;
                if (y is Coroutine co && co.Done) continue;
                return;
            }
        }
        private void owner_cleanup() => Owner?.coroutines.Remove(this);
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < until) return true;
                until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }
}
