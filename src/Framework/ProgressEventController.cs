/*
 * Lets any thread queue events with AddEvent and fires them later, in enqueue order, on whichever
 * thread calls InvokeAll.
 */
using System;
using System.Collections.Concurrent;

namespace implement.Framework
{
    public class ProgressEventController
    {
        private readonly ConcurrentQueue<Action> _eventQueue = new ConcurrentQueue<Action>();
        private readonly object _eventQueueLock = new object(); // for atomic operation

        private EventHandler _eventHandler;

        public event EventHandler OnEvent
        {
            add => _eventHandler += value;
            remove => _eventHandler -= value;
        }

        public void InvokeAll()
        {
            lock (_eventQueueLock)
            {
                // The lock stays held while handlers run, so AddEvent on other threads waits.
                // Because the lock is reentrant, an AddEvent made by a handler on this thread is
                // drained in this same loop.
                while (_eventQueue.TryDequeue(out var queueData))
                    queueData?.Invoke();
            }
        }

        public void AddEvent<T>(object sender, T args) where T : EventArgs
        {
            lock (_eventQueueLock)
            {
                // The handler list is read when the queued action runs, not when it is enqueued.
                _eventQueue.Enqueue(() => { _eventHandler?.Invoke(sender, args); });
            }
        }
    }
}
