// Stand-in for Unity's UnitySynchronizationContext (UnityEngine): the main thread's context, so that the game's `await`
// continuations (e.g. `await Task.Yield()`) run on the frame loop, once a frame after the coroutines, as in Unity.
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        internal static readonly UnitySynchronizationContext Main = new UnitySynchronizationContext();
        readonly Queue<(SendOrPostCallback callback, object state)> _pending = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) { lock (_pending) _pending.Enqueue((d, state)); }
        public override void Send(SendOrPostCallback d, object state) => d(state);
        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Makes this the calling thread's context (the thread that runs the frames).</summary>
        internal static void Install() { if (Current != Main) SetSynchronizationContext(Main); }

        internal static void Clear() { lock (Main._pending) Main._pending.Clear(); }

        /// <summary>Runs the continuations posted before this call; those they post run next frame.</summary>
        internal static void ExecuteTasks()
        {
            int count;
            lock (Main._pending) count = Main._pending.Count;
            for (int i = 0; i < count; i++)
            {
                (SendOrPostCallback callback, object state) task;
                lock (Main._pending) task = Main._pending.Dequeue();
                try { task.callback(task.state); } catch (System.Exception e) { StandIn.Engine.ReportException(e, null); }
            }
        }
    }
}
