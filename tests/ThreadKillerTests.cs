/*
 * Uses xUnit to check that Kill ends spinning and sleeping threads, clears the caller's reference,
 * leaves the caller's priority as it was, and aborts when the target is the calling thread. It
 * also checks that Kill appends to a deferred-join list when one is given. For Join, the tests
 * check the timeout result, the trace message logged at Info and the silence at Warning. Null and
 * finished threads count as joined.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Torrimex.Navsuite.Common.TraceLoggingFilters;
using Xunit;

namespace Torrimex.Navsuite.Common.Tests
{
    public class ThreadKillerTests
    {
        private static Thread StartBusy()
        {
            Thread thread = new Thread(() => { while (true) { } });
            thread.Start();
            return thread;
        }

        [Fact]
        public void KillEndsBusyAndBlockedThreadsAndRestoresPriority()
        {
            Thread caller = Thread.CurrentThread;
            ThreadPriority callerPriority = caller.Priority;
            try
            {
                // The caller runs at Lowest and the spinning victim at Highest, and after Kill the
                // caller must still be at Lowest.
                caller.Priority = ThreadPriority.Lowest;
                Thread busy = new Thread(() => { while (true) { } });
                busy.Priority = ThreadPriority.Highest;
                busy.Start();
                Thread busyWorker = busy;
                // With a null list there is no deferred join, so the worker must already have
                // ended when Kill returns.
                List<Thread> noList = null;
                Assert.True(ThreadKiller.Kill(ref busy, 500, ref noList));
                Assert.Null(busy);
                Assert.False(busyWorker.IsAlive);
                Assert.Equal(ThreadPriority.Lowest, caller.Priority);
            }
            finally
            {
                // This runs in finally so that a failed assertion cannot leave the test runner's
                // thread at Lowest.
                caller.Priority = callerPriority;
            }

            bool interrupted = false;
            Thread blocked = new Thread(() =>
            {
                try
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                catch (ThreadInterruptedException)
                {
                    // This flag is set only when Thread.Interrupt breaks the sleep, so asserting
                    // it proves the blocked thread ended that way.
                    interrupted = true;
                }
            });
            blocked.Start();
            Thread blockedWorker = blocked;
            ThreadKiller.Kill(ref blocked);
            Assert.Null(blocked);
            Assert.False(blockedWorker.IsAlive);
            Assert.True(interrupted);
        }

        [Fact]
        public void KillOfCurrentThreadEndsItByAbort()
        {
            bool aborted = false;
            bool returned = false;
            Thread self = null;
            // The thread kills itself through a copy of its own reference, and self is assigned
            // before Start so the lambda reads a thread and not null.
            self = new Thread(() =>
            {
                try
                {
                    Thread me = self;
                    ThreadKiller.Kill(ref me);
                    returned = true;
                }
                catch (ThreadAbortException)
                {
                    aborted = true;
                }
            });
            self.Start();
            Assert.True(self.Join(500));
            Assert.True(aborted);
            // Returned stays false because the abort leaves Kill before the next line can run.
            Assert.False(returned);
        }

        [Fact]
        public void KillWithListDefersJoin()
        {
            List<Thread> deferredJoinList = new List<Thread>();
            Thread first = StartBusy();
            Thread second = StartBusy();
            Thread firstWorker = first;
            Thread secondWorker = second;
            Assert.True(ThreadKiller.Kill(ref first, 500, ref deferredJoinList));
            Assert.True(ThreadKiller.Kill(ref second, 500, ref deferredJoinList));
            // Both workers must be in the list, in the order they were killed, and not yet joined.
            Assert.Equal(new[] { firstWorker, secondWorker }, deferredJoinList);

            ThreadKiller.Join(deferredJoinList, 500);
            Assert.False(firstWorker.IsAlive);
            Assert.False(secondWorker.IsAlive);
        }

        [Fact]
        public void JoinTimesOutThenWaitsAndTracesOnlyAtInfo()
        {
            StringTraceListener listener = new StringTraceListener();
            // The level is saved so that finally can restore this shared static filter, which
            // other tests also use.
            TraceLevel level = TraceLogFilters.ThreadKiller.Level;
            Trace.Listeners.Add(listener);
            bool stop = false;
            try
            {
                Thread worker = new Thread(() =>
                {
                    // Volatile.Read makes the loop see the test thread's write instead of a read
                    // hoisted out of the loop.
                    while (Volatile.Read(ref stop) == false) { }
                });
                worker.Start();
                // The worker is still spinning, so a 50 ms join must return false and trace the
                // thread name and the time in milliseconds.
                Assert.False(ThreadKiller.Join(worker, 50));
                Assert.Matches(@"Joining thread \(Name: .*\) took .*ms", listener.Text);

                listener.Text = "";
                // At Warning the Info-level join message is filtered out, so the captured text
                // must stay empty.
                TraceLogFilters.ThreadKiller.Level = TraceLevel.Warning;
                Volatile.Write(ref stop, true);
                Assert.True(ThreadKiller.Join(worker, -1));
                Assert.False(worker.IsAlive);
                Assert.Equal("", listener.Text);
            }
            finally
            {
                // This releases the worker even when an assertion failed, so no spinning thread
                // outlives the test.
                Volatile.Write(ref stop, true);
                TraceLogFilters.ThreadKiller.Level = level;
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void NullAndEndedThreadsCountAsJoined()
        {
            Thread none = null;
            List<Thread> noList = null;
            Assert.True(ThreadKiller.Kill(ref none, 500, ref noList));
            Assert.True(ThreadKiller.Join((Thread)null, 500));

            Thread ended = new Thread(() => { });
            ended.Start();
            ended.Join();
            // A thread that has already ended also counts as killed, and its reference is still
            // cleared.
            Assert.True(ThreadKiller.Kill(ref ended, 500, ref noList));
            Assert.Null(ended);
        }

        /// <summary>
        /// Gathers all trace output into one string that tests can match or clear.
        /// </summary>
        private class StringTraceListener : TraceListener
        {
            public string Text = "";

            public override void Write(string message)
            {
                Text += message;
            }

            public override void WriteLine(string message)
            {
                Text += message + "\n";
            }
        }
    }
}
