/*
 * Starts one thread that spins forever and one that sleeps without end, then ends each through
 * ThreadKiller and prints whether the worker is still alive and whether the variable passed by ref
 * now reads null. The second kill hands the join to a list, which is then joined with a 500 ms
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Torrimex.Navsuite.Common;

namespace Example
{
    public class Program
    {
        public static void Main()
        {
            // Sends trace output, including ThreadKiller's join messages, to the console.
            Trace.Listeners.Add(new ConsoleTraceListener());

            Thread busy = new Thread(() => { while (true) { } });
            Thread blocked = new Thread(() =>
            {
                try
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                catch (ThreadInterruptedException)
                {
                }
            });
            // These copies keep the workers reachable for the IsAlive checks, because the
            // variables passed by ref are expected to come back null.
            Thread busyWorker = busy;
            Thread blockedWorker = blocked;
            busy.Start();
            blocked.Start();

            ThreadKiller.Kill(ref busy);
            Console.WriteLine("busy worker alive: {0}, reference null: {1}", busyWorker.IsAlive, busy == null);

            List<Thread> deferredJoinList = new List<Thread>();
            ThreadKiller.Kill(ref blocked, 500, ref deferredJoinList);
            ThreadKiller.Join(deferredJoinList, 500);
            Console.WriteLine("blocked worker alive: {0}, reference null: {1}", blockedWorker.IsAlive, blocked == null);
        }
    }
}
