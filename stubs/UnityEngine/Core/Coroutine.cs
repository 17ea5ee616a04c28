// Stand-in for the Unity engine: a running coroutine; Engine steps it once a frame after Update.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal bool finished;

        internal Coroutine(IEnumerator routine)
        {
            stack.Push(routine);
        }
    }
}
