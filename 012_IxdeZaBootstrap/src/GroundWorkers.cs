/*
 * Splits a counted batch of work items between the calling thread and a set of long-lived
 * background threads that read from one shared queue. Run starts helper threads lazily under a
 * lock, enqueues the same job once per helper, works on the job itself, then blocks until every
 * item has finished. Items are claimed through an atomic counter, so each index runs exactly once,
 * whichever thread takes it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Persistent named background threads that share bounded jobs with the
    /// calling thread. Each worker keeps its own scratch buffer between jobs.
    /// </summary>
    internal static class GroundWorkers
    {
        private static readonly object Gate = new object();
        private static BlockingCollection<Job> _queue;
        private static int _started;

        /// <summary>
        /// True for a foreground thread outside the thread pool; the ground threads are background
        /// threads, so they read false.
        /// </summary>
        public static bool OnMainThread
        {
            get
            {
                Thread t = Thread.CurrentThread;
                return !t.IsThreadPoolThread && !t.IsBackground;
            }
        }

        public static void Run(int helpers, int count, int scratchLength,
                               Action<int, float[]> body)
        {
            if (count <= 0) return;
            lock (Gate)
            {
                if (_queue == null) _queue = new BlockingCollection<Job>();
                // The thread count only grows: a later call asking for fewer helpers enqueues
                // fewer copies of the job, and the extra threads stay blocked on the queue.
                while (_started < helpers)
                {
                    _started++;
                    BlockingCollection<Job> queue = _queue;
                    new Thread(delegate ()
                    {
                        float[] scratch = null;
                        foreach (Job j in queue.GetConsumingEnumerable())
                        {
                            // A thread keeps its buffer across jobs and reallocates only when a
                            // job asks for a different length.
                            if (scratch == null || scratch.Length != j.ScratchLength)
                                scratch = new float[j.ScratchLength];
                            Work(j, scratch);
                        }
                    })
                    { IsBackground = true, Name = "IxdeZa ground " + _started }.Start();
                }
            }
            var job = new Job { Count = count, Remaining = count,
                                ScratchLength = scratchLength, Body = body };
            for (int i = 0; i < helpers; i++) _queue.Add(job);
            Work(job, new float[scratchLength]);
            job.Done.Wait();
            if (job.Error != null) throw new AggregateException(job.Error);
        }

        private static void Work(Job job, float[] scratch)
        {
            int item;
            // Worked example: with count 3, the increments return 1, 2 and 3, so items 0, 1 and 2
            // run; any later claim sees 3 and stops. The claim that drops Remaining to 0 releases
            // the caller.
            while ((item = Interlocked.Increment(ref job.Next) - 1) < job.Count)
            {
                try { job.Body(item, scratch); }
                catch (Exception e) { job.Error = e; }
                if (Interlocked.Decrement(ref job.Remaining) == 0) job.Done.Set();
            }
        }

        private sealed class Job
        {
            public int Count, Next, Remaining, ScratchLength;
            public Action<int, float[]> Body;
            public Exception Error;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }
    }
}
