// Stand-in for the phone's UI thread: a SynchronizationContext that runs posted work in order, on the thread of the
// host that installed it and runs it. .NET's WebClient raises its completed events through it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows
{
    internal sealed class UIThread : SynchronizationContext
    {
        readonly Queue<KeyValuePair<SendOrPostCallback, object>> queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();

        // The asynchronous operations started and not yet completed
        int pending;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue)
            {
                queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
                Monitor.PulseAll(queue);
            }
        }

        public override void OperationStarted()
        {
            lock (queue)
            {
                pending++;
            }
        }

        public override void OperationCompleted()
        {
            lock (queue)
            {
                pending--;
                Monitor.PulseAll(queue);
            }
        }

        // Runs until nothing is queued and no operation is pending, or until the cap has passed
        internal void RunUntilIdle(TimeSpan cap)
        {
            DateTime end = DateTime.UtcNow + cap;
            while (DateTime.UtcNow < end)
            {
                KeyValuePair<SendOrPostCallback, object> work;
                lock (queue)
                {
                    if (queue.Count == 0)
                    {
                        if (pending == 0)
                        {
                            return;
                        }
                        TimeSpan left = end - DateTime.UtcNow;
                        if (left > TimeSpan.Zero)
                        {
                            Monitor.Wait(queue, left);
                        }
                        continue;
                    }
                    work = queue.Dequeue();
                }
                work.Key(work.Value);
            }
        }
    }
}
