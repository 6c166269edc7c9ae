/*
 * Keeps a list of started Thread instances and lets a caller block until some or all of them
 * finish. The finished ones are removed and handed back. Push adds and starts a thread and signals
 * pushEvent, which wakes waiters so they include the newcomer. The list is touched only inside
 * mutex.Lock() blocks, and waits run on array snapshots taken under it. Abort uses abortedEvent to
 * turn concurrent pushes into immediate disposal while it aborts everything in the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Threads
{
    internal class ThreadQueue : IDisposable
    {
        public ThreadQueue()
        {
            this.mutex = new Mutex();
            this.abortedEvent = new ManualResetEvent(false);
            this.pushEvent = new AutoResetEvent(false);
            this.threads = new List<Thread>();
        }

        /// <summary>
        /// Draining pushEvent in 50 ms steps lets pushes already under way finish before the list
        /// is walked. Each thread is fetched by index with the lock taken per lookup, so
        /// Thread.Abort runs without holding the mutex. The threads are then dropped from the list,
        /// not disposed.
        /// </summary>
        public void Abort()
        {
            this.abortedEvent.Set();

            while (this.pushEvent.WaitOne(50))
            {
            }

            var index = 0;
            Thread thread;

            while (this.SafeTryGetThread(index++, out thread))
            {
                thread.Abort();
            }

            using (this.mutex.Lock())
            {
                this.threads.Clear();
                this.pushEvent.Reset();
                this.abortedEvent.Reset();
            }
        }

        /// <summary>
        /// The thread is added, started and signaled under the lock, so a snapshot never holds an
        /// unstarted thread. While an abort is in progress, the thread is disposed instead of
        /// added.
        /// </summary>
        public void Push(Thread thread)
        {
            using (this.mutex.Lock())
            {
                if (this.abortedEvent.WaitOne(0))
                {
                    thread.Dispose();
                    return;
                }
                this.threads.Add(thread);
                thread.Start();
                this.pushEvent.Set();
            }
        }

        public void WaitAny()
        {
            IEnumerable<Thread> result;
            this.WaitAny(out result);
        }

        public void WaitAny(out IEnumerable<Thread> result)
        {
            this.WaitAny(Timeout.Infinite, out result);
        }

        public bool WaitAny(int millisecondsTimeout)
        {
            IEnumerable<Thread> result;
            return this.WaitAny(millisecondsTimeout, out result);
        }

        /// <summary>
        /// The first WaitOne(0) clears a push signal left from earlier, because pushEvent
        /// auto-resets. Each pass waits on the done events plus pushEvent. If a push woke it,
        /// SafeTryPop may find nothing done, and the loop takes a new snapshot that includes the
        /// new thread. The timeout restarts on each pass, and an empty queue waits for a push.
        /// </summary>
        public bool WaitAny(int millisecondsTimeout, out IEnumerable<Thread> result)
        {
            this.pushEvent.WaitOne(0);

            while (Thread.WaitAny(this.SafeGetThreads(), this.pushEvent, millisecondsTimeout))
            {
                if (this.SafeTryPop(out result))
                {
                    return true;
                }
            }
            result = ThreadQueue.empty;
            return false;
        }

        public void WaitAll()
        {
            IEnumerable<Thread> result;
            this.WaitAll(out result);
        }

        public void WaitAll(out IEnumerable<Thread> result)
        {
            this.WaitAll(Timeout.Infinite, out result);
        }

        public bool WaitAll(int millisecondsTimeout)
        {
            IEnumerable<Thread> result;
            return this.WaitAll(millisecondsTimeout, out result);
        }

        /// <summary>
        /// After every snapshot thread finishes, it waits 50 ms for a push. If one arrived, it
        /// waits again to cover the new thread; otherwise it removes and returns the finished
        /// threads. The timeout restarts each pass. An empty queue returns true after the 50 ms
        /// check, with an empty result.
        /// </summary>
        public bool WaitAll(int millisecondsTimeout, out IEnumerable<Thread> result)
        {
            this.pushEvent.WaitOne(0);

            while (Thread.WaitAll(this.SafeGetThreads(), millisecondsTimeout))
            {
                if (this.pushEvent.WaitOne(50))
                {
                    continue;
                }
                this.SafeTryPop(out result);
                return true;
            }

            result = ThreadQueue.empty;
            return false;
        }

        /// <summary>
        /// threads doubles as the disposed flag. Abort runs first, stopping the listed workers
        /// before the events and mutex are released.
        /// </summary>
        public void Dispose()
        {
            if (this.threads != null)
            {
                this.Abort();
                this.abortedEvent.Dispose();
                this.abortedEvent = null;
                this.pushEvent.Dispose();
                this.pushEvent = null;
                this.mutex.Dispose();
                this.mutex = null;
                this.threads = null;
                GC.SuppressFinalize(this);
            }
        }

        public override string ToString()
        {
            if (this.threads == null)
            {
                return "Threads - Disposed";
            }

            try
            {
                // Read without the lock, so the count is only a momentary value.
                return string.Format("Threads - Count: {0}", this.threads.Count);
            }
            catch (Exception)
            {
            }

            return "Threads - Count: 0";
        }

        private IEnumerable<Thread> SafeGetThreads()
        {
            using (this.mutex.Lock())
            {
                return this.threads.ToArray();
            }
        }

        private bool SafeTryGetThread(int index, out Thread thread)
        {
            using (this.mutex.Lock())
            {
                if (index < this.threads.Count)
                {
                    thread = this.threads[index];
                    return true;
                }

                thread = null;
                return false;
            }
        }

        /// <summary>
        /// Under the lock, checks whether any thread has finished, using Wait(0), so a thread with
        /// no worker also counts. If so, the list is split and replaced by the still-running part,
        /// and the finished ones become result. Otherwise result is the shared empty array.
        /// </summary>
        private bool SafeTryPop(out IEnumerable<Thread> result)
        {
            using (this.mutex.Lock())
            {
                var hasAnyDone = false;

                foreach (var thread in this.threads)
                {
                    if (thread.Wait(0))
                    {
                        hasAnyDone = true;
                        break;
                    }
                }

                if (hasAnyDone)
                {
                    var workingThreads = new List<Thread>();
                    var doneThreads = new List<Thread>();

                    foreach (var thread in this.threads)
                    {
                        if (thread.Wait(0))
                        {
                            doneThreads.Add(thread);
                        }
                        else
                        {
                            workingThreads.Add(thread);
                        }
                    }

                    result = doneThreads;
                    this.threads = workingThreads;

                    return (doneThreads.Count != 0);
                }

                result = ThreadQueue.empty;
                return false;
            }
        }

        private Mutex mutex;
        private ManualResetEvent abortedEvent;
        private AutoResetEvent pushEvent;
        private List<Thread> threads;
        /// <summary>
        /// Shared zero-length result, so failed waits never return null.
        /// </summary>
        private static Thread[] empty = new Thread[0];
    }
}
