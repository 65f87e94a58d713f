// A plain stand-in for the Unity engine, not Unity's code: the frame loop, coroutines and what they wait on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Waiting;
        internal float m_WakeTime;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour aOwner, IEnumerator aRoutine)
        {
            m_Owner = aOwner;
            m_Routine = aRoutine;
            m_Stack.Push(aRoutine);
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float aSeconds)
        {
            m_Seconds = aSeconds;
        }
    }

    /// <summary>
    /// A web request in flight, or an operation already done when it has no fetch.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        readonly Fetch m_Fetch;

        internal AsyncOperation(Fetch aFetch)
        {
            m_Fetch = aFetch;
        }

        public bool isDone
        {
            get { return m_Fetch == null || m_Fetch.m_Done; }
        }

        public float progress
        {
            get { return isDone ? 1 : m_Fetch.m_Progress; }
        }
    }

    public static class Time
    {
        static readonly Stopwatch m_Clock = Stopwatch.StartNew();
        static float m_LastFrame;

        public static float deltaTime { get; private set; }

        public static float realtimeSinceStartup
        {
            get { return (float)m_Clock.Elapsed.TotalSeconds; }
        }

        internal static void NextFrame()
        {
            float now = realtimeSinceStartup;
            deltaTime = now - m_LastFrame;
            m_LastFrame = now;
        }
    }

    /// <summary>
    /// Stand-in only: what the engine does each frame. The host (a game's start, a test) calls it.
    /// </summary>
    public static class FrameLoop
    {
        static readonly List<Coroutine> m_Running = new List<Coroutine>();

        /// <summary>
        /// Runs one frame: advances Time and resumes every routine whose wait is over.
        /// </summary>
        public static void RunFrame()
        {
            Time.NextFrame();
            foreach (Coroutine routine in m_Running.ToArray())
            {
                if (!routine.m_Done && IsReady(routine))
                {
                    Step(routine);
                }
            }
            m_Running.RemoveAll(aRoutine => aRoutine.m_Done);
        }

        /// <summary>
        /// Runs frames until the routine is done (null is done), for at most aMaxSeconds. Returns whether it is done.
        /// </summary>
        public static bool RunUntilDone(Coroutine aRoutine, float aMaxSeconds = 60)
        {
            float end = Time.realtimeSinceStartup + aMaxSeconds;
            while (aRoutine != null && !aRoutine.m_Done && Time.realtimeSinceStartup < end)
            {
                RunFrame();
                Thread.Sleep(1);
            }
            return aRoutine == null || aRoutine.m_Done;
        }

        internal static Coroutine Start(MonoBehaviour aOwner, IEnumerator aRoutine)
        {
            Coroutine routine = new Coroutine(aOwner, aRoutine);
            m_Running.Add(routine);
            Step(routine);
            return routine;
        }

        /// <summary>
        /// Stops the owner's routine given as a Coroutine or as the IEnumerator it was started with, or all of them for null.
        /// A routine that stops itself ends at its next yield.
        /// </summary>
        internal static void Stop(MonoBehaviour aOwner, object aRoutine)
        {
            foreach (Coroutine routine in m_Running)
            {
                if (routine.m_Owner == aOwner && (aRoutine == null || aRoutine == routine || aRoutine == routine.m_Routine))
                {
                    routine.m_Done = true;
                }
            }
        }

        static bool IsReady(Coroutine aRoutine)
        {
            object waiting = aRoutine.m_Waiting;
            if (waiting is WaitForSeconds)
                return Time.realtimeSinceStartup >= aRoutine.m_WakeTime;
            if (waiting is AsyncOperation)
                return ((AsyncOperation)waiting).isDone;
            if (waiting is CustomYieldInstruction)
                return !((CustomYieldInstruction)waiting).keepWaiting;
            if (waiting is Coroutine)
                return ((Coroutine)waiting).m_Done;
            return true;
        }

        /// <summary>
        /// Runs the routine up to its next wait; a yielded IEnumerator runs at once as a nested routine.
        /// </summary>
        static void Step(Coroutine aRoutine)
        {
            while (!aRoutine.m_Done)
            {
                IEnumerator top = aRoutine.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex);
                    aRoutine.m_Done = true;
                    return;
                }

                if (!moved)
                {
                    aRoutine.m_Stack.Pop();
                    aRoutine.m_Done |= aRoutine.m_Stack.Count == 0;
                }
                else if (top.Current is IEnumerator)
                {
                    aRoutine.m_Stack.Push((IEnumerator)top.Current);
                }
                else
                {
                    aRoutine.m_Waiting = top.Current;
                    WaitForSeconds wait = top.Current as WaitForSeconds;
                    aRoutine.m_WakeTime = wait == null ? 0 : Time.realtimeSinceStartup + wait.m_Seconds;
                    return;
                }
            }
        }
    }
}
