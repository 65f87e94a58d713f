using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AllalorTools
{
    /// <summary>
    /// A routine with a result: Value is the last object of type T that it yielded.
    /// </summary>
    public class Coroutine<T>
    {
        public UnityEngine.Coroutine coroutine { get; private set; }
        public T Value { get; private set; }

        internal Coroutine(MonoBehaviour aOwner, IEnumerator aRoutine)
        {
            coroutine = aOwner.StartCoroutine(Run(aRoutine));
        }

        IEnumerator Run(IEnumerator aRoutine)
        {
            while (aRoutine.MoveNext())
            {
                if (aRoutine.Current is T)
                {
                    Value = (T)aRoutine.Current;
                }
                yield return aRoutine.Current;
            }
        }
    }

    public static class CoroutineExtensions
    {
        public static Coroutine<T> StartCoroutine<T>(this MonoBehaviour aOwner, IEnumerator aRoutine)
        {
            return new Coroutine<T>(aOwner, aRoutine);
        }

        /// <summary>
        /// Runs the routine and the routines it yields as one Coroutine of aOwner, so that stopping it stops them all.
        /// </summary>
        public static UnityEngine.Coroutine StartCoroutineAdvanced(this MonoBehaviour aOwner, IEnumerator aRoutine)
        {
            return aOwner.StartCoroutine(Flatten(aRoutine));
        }

        /// <summary>
        /// The routine with the routines it yields run in place.
        /// </summary>
        internal static IEnumerator Flatten(IEnumerator aRoutine)
        {
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(aRoutine);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                    stack.Pop();
                else if (top.Current is IEnumerator)
                    stack.Push((IEnumerator)top.Current);
                else
                    yield return top.Current;
            }
        }
    }
}
