/*
 * Checks that events queued from another thread are held until InvokeAll. InvokeAll raises them on
 * the calling thread, in the order they were added, and then empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using implement.Framework;
using Xunit;

namespace implement.Tests
{
    public class ProgressEventControllerTests
    {
        private class NumberArgs : EventArgs
        {
            public int Number;
        }

        [Fact]
        public void EventsFromAnotherThreadRaiseInOrderOnInvokeAll()
        {
            var controller = new ProgressEventController();
            var raised = new List<int>();
            int thread = Thread.CurrentThread.ManagedThreadId;
            controller.OnEvent += (sender, args) =>
            {
                // The handler asserts that it runs on the test thread, not on the producer thread.
                Assert.Equal(thread, Thread.CurrentThread.ManagedThreadId);
                raised.Add(((NumberArgs)args).Number);
            };

            var producer = new Thread(() =>
            {
                for (int i = 1; i <= 3; i++)
                    controller.AddEvent(this, new NumberArgs { Number = i });
            });
            producer.Start();
            producer.Join();
            // AddEvent only queues, so nothing has been raised yet.
            Assert.Empty(raised);

            controller.InvokeAll();
            Assert.Equal(new[] { 1, 2, 3 }, raised);
            // A second InvokeAll raises nothing, so the first one emptied the queue.
            controller.InvokeAll();
            Assert.Equal(3, raised.Count);
        }
    }
}
