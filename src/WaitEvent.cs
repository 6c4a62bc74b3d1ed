using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PELDATIX
{
    /// <summary>
    /// 等待事件: a wait that ends when its condition holds. The condition is checked at entry, on
    /// every Set and every few milliseconds, so a Set left from an earlier run ends no later wait.
    /// </summary>
    internal sealed class WaitEvent
    {
        private const int PollIntervalMs = 5;
        private readonly AutoResetEvent _event = new AutoResetEvent(false);

        public WaitEvent(Func<bool> conditionHandler)
        {
            ConditionHandler = conditionHandler;
        }

        public Func<bool> ConditionHandler { get; }

        /// <summary>
        /// True while a caller waits on it from a queue; the writer thread drops disabled events.
        /// </summary>
        public bool IsEnabled { get; private set; }

        public void Set()
        {
            _event.Set();
        }

        /// <summary>
        /// Returns true once the condition holds, false when timeoutMs (-1: forever) runs out first.
        /// </summary>
        public bool Wait(int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (!ConditionHandler())
            {
                long left = timeoutMs < 0 ? PollIntervalMs : timeoutMs - watch.ElapsedMilliseconds;
                if (left <= 0)
                    return false;
                _event.WaitOne((int)Math.Min(left, PollIntervalMs));
            }
            return true;
        }

        /// <summary>
        /// Puts the event on the queue for the writer thread to set, under the queue's own lock, which
        /// the writer thread takes too, then waits as Wait does.
        /// </summary>
        public bool EnqueueWait(Queue<WaitEvent> queue, int timeoutMs)
        {
            IsEnabled = true;
            lock (queue)
                queue.Enqueue(this);
            bool done = Wait(timeoutMs);
            IsEnabled = false;
            return done;
        }
    }
}
