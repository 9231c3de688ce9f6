/*
 * Stops threads by first interrupting and then aborting them, and waits for them to end with a
 * timeout. Kill takes the caller's thread variable by ref and sets it to null. It then either
 * joins the thread at once or adds it to a caller-supplied list. That list can later be passed to
 * Join(List) so that several threads are aborted before any waiting starts. While they work, Kill
 * and Join raise the calling thread's priority to the target's if the target's is higher, and they
 * swallow exceptions instead of passing them on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Torrimex.Navsuite.Common
{
    public class ThreadKiller
    {
        /// <summary>
        /// Used by the two shorter Kill overloads; passing Timeout.Infinite (-1) instead makes Join
        /// wait with no limit.
        /// </summary>
        public static int DefaultMillisecondsTimeout = 3000;
        public static Logging.TraceLogFilter TraceLogFilter = TraceLoggingFilters.TraceLogFilters.ThreadKiller;

        public static void Kill(ref Thread threadToKill)
        {
            Kill(ref threadToKill, DefaultMillisecondsTimeout);
        }

        public static void Kill(ref Thread threadToKill, int millisecondsTimeout)
        {
            List<Thread> deferredJoinList = null;
            Kill(ref threadToKill, millisecondsTimeout, ref deferredJoinList);
        }

        /// <summary>
        /// Returns false only when an immediate join times out; a null or already finished thread,
        /// a deferred join, or an exception inside the outer try all give true.
        /// </summary>
        public static bool Kill(ref Thread threadToKill, int millisecondsTimeout, ref List<Thread> deferredJoinList)
        {
            if (threadToKill == null) return true;
            bool joined = true;
            try
            {
                Thread thisThread = Thread.CurrentThread;
                Thread localThread = threadToKill;
                // Cleared before the alive check, so the caller's variable is null on return even
                // when the thread had already ended.
                threadToKill = null;

                if (localThread.IsAlive == false) return true;

                ThreadPriority currPrio = thisThread.Priority;
                ThreadPriority threadPrio = localThread.Priority;

                // Example: caller at Normal and target at Highest, so the caller runs at Highest
                // until the priority is restored below.
                bool swappedPriorities = currPrio < threadPrio;
                if (swappedPriorities == true) thisThread.Priority = threadPrio;

                if (localThread == thisThread)
                {
                    try
                    {
                        localThread.Abort(); // should throw a ThreadAbortException 
                        // execution should not return from here
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        if (localThread.IsAlive == true)
                        {
                            localThread.Interrupt();
                        }
                        // The short pause gives an interrupted thread a chance to leave a blocked
                        // wait and end by itself before Abort is tried.
                        Thread.Sleep(10);
                    }
                    catch { }

                    try
                    {
                        // abort the thread if required
                        if (localThread.IsAlive == true)
                        {
                            localThread.Abort(); // if thead has just been Interrupt()'d - could throw an exception
                        }
                    }
                    catch { }

                    // A null list means wait now; a non-null list defers the wait so the caller
                    // can abort several threads first and then call Join(List) once.
                    if (deferredJoinList == null)
                    {
                        joined = Join(localThread, millisecondsTimeout);
                    }
                    else
                    {
                        // add the thread to a list to be joined later
                        deferredJoinList.Add(localThread);
                    }
                }

                if (swappedPriorities == true) thisThread.Priority = currPrio;
                return joined;
            }
            catch
            {
                return true;
            }
        }

        public static bool Join(Thread threadToJoin, int millisecondsTimeout)
        {
            if (threadToJoin == null || threadToJoin.IsAlive == false) return true;

            bool joined = true;
            Thread thisThread = Thread.CurrentThread;
            ThreadPriority currPrio = thisThread.Priority;
            bool swappedPriorities = false;
            try
            {
                ThreadPriority threadPrio = threadToJoin.Priority;

                swappedPriorities = currPrio < threadPrio;
                if (swappedPriorities == true) thisThread.Priority = threadPrio;
                
                // wait for thread to terminate
                DateTime timerStart = DateTime.Now;

                // An infinite timeout never gives up, so joined stays true.
                if(millisecondsTimeout == Timeout.Infinite)
                {
                    threadToJoin.Join(); // wait indefinitely
                }
                else
                {
                    // Join(int) returns false if the thread is still alive when the timeout
                    // expires.
                    joined = threadToJoin.Join(millisecondsTimeout);
                }

                DateTime timerEnd = DateTime.Now;
                TimeSpan timer = timerEnd - timerStart;

                // The logged time covers only the wait, measured with DateTime.Now before and
                // after the join.
                string traceString = string.Format("Joining thread (Name: {0}, ID:{1}) to (Name: {2}, ID:{3}) took {4}ms",
                    thisThread.Name, thisThread.ManagedThreadId, threadToJoin.Name, threadToJoin.ManagedThreadId, timer.TotalMilliseconds);

                TraceLogFilter.WriteLine(TraceLevel.Info, traceString);

                // now restore thread priorities
                if (swappedPriorities == true) thisThread.Priority = currPrio;
                return joined;
            }
            catch
            {
                if (swappedPriorities == true) thisThread.Priority = currPrio;
                // After an exception, success is judged by whether the target thread has ended.
                return threadToJoin.IsAlive == false;
            }
        }

        public static void Join(List<Thread> threadsToJoin, int millisecondsTimeout)
        {
            // Each thread gets its own full timeout and results are discarded; three threads at
            // 3000 ms can take up to 9000 ms in total.
            foreach (Thread t in threadsToJoin)
            {
                Join(t, millisecondsTimeout);
            }
        }
    }
}
