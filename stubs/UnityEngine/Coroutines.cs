// Stands in for Unity's coroutine types: Coroutine, the yield instructions and AsyncOperation (the engine's frame loop runs them).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal double until;
        internal bool atEnd, done;
        internal Coroutine() { }
    }

    // Scaled time, as Unity's.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Unity runs it as a nested IEnumerator: MoveNext is keepWaiting.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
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

    // Complete() may be called from a worker thread; completed handlers run on the main thread in the frame.
    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        volatile float _progress;
        Action<AsyncOperation> handlers;
        public bool isDone => done;
        public float progress { get => done ? 1f : _progress; internal set => _progress = value; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { lock (this) { if (!done) { handlers += value; return; } } value?.Invoke(this); }
            remove { lock (this) handlers -= value; }
        }
        internal void Complete()
        {
            Action<AsyncOperation> h;
            lock (this) { if (done) return; done = true; h = handlers; handlers = null; }
            if (h != null) Engine.Post(() => h(this));
        }
    }
}
