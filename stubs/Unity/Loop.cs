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
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Derived from the float unscaledTime, so it has only float precision, unlike Unity's
        /// double clock.
        /// </summary>
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Stand-in only: runs frames of the engine loop by hand.</summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> endOfFrame = new List<Object>();
        private static readonly List<(Object obj, float at)> timed = new List<(Object, float)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static float levelLoadTime;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        internal static IEnumerable<GameObject> GameObjects => objects.Where(g => !g.destroyed).ToList();
        internal static void DestroyAtEndOfFrame(Object obj) => endOfFrame.Add(obj);
        internal static void DestroyLater(Object obj, float at) => timed.Add((obj, at));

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
            // Sends Start, Update, LateUpdate and OnGUI by name but never FixedUpdate, and unlike
            // Unity the scaled deltaTime is not capped at a maximum.
            Time.frameCount++;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTime += deltaTime;
            Time.time += Time.deltaTime;
            InputSystem.InputSystem.Advance();
            SceneManager.ProcessPending();

            foreach (MonoBehaviour mb in Live())
                if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; mb.RunMessage("Start"); }
            foreach ((Object obj, float at) t in timed.Where(t => t.at <= Time.time).ToList()) { timed.Remove(t); Object.DestroyImmediate(t.obj); }
            Run("Update", true);
            foreach (AI.NavMeshAgent agent in Object.FindObjectsByType<AI.NavMeshAgent>(FindObjectsSortMode.None)) agent.Advance(Time.deltaTime);
            foreach (Coroutine c in coroutines.ToList()) c.Tick();
            Run("LateUpdate", true);
            GUI.BeginFrame();
            Run("OnGUI", true);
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
            objects.Clear(); endOfFrame.Clear(); timed.Clear(); coroutines.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = 0f;
            Time.frameCount = 0; Time.timeScale = 1f; levelLoadTime = 0f;
            SceneManager.ResetScenes();
            InputSystem.InputSystem.ResetDevices();
            GUI.ResetAll();
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            Resources.Clear();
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

        private bool Ready()
        {
            switch (waiting)
            {
                case WaitForSeconds _: return Time.time >= waitUntil;
                case WaitForSecondsRealtime _: return Time.unscaledTime >= waitUntil;
                case Coroutine c: return c.Done;
                case AsyncOperation op: return op.isDone;
                // Any other value, null included, resumes on the next frame's Tick.
                default: return Time.frameCount >= resumeFrame;
            }
        }

        internal void Tick()
        {
            if (Done) return;
            if (Owner == null || !Owner.gameObject.activeInHierarchy) { Stop(); return; }
            if (Ready()) Advance();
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
                if (y is WaitForSecondsRealtime wr) waitUntil = Time.unscaledTime + wr.Seconds;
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
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        internal void Complete() => isDone = true;
    }
}
