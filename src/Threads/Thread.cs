/*
 * Runs a subclass's work once per Start on a dedicated system thread and records the outcome in
 * three manual-reset events. doneEvent is signaled whenever no run is in progress. resultEvent is
 * set only after OnBeforeRunning, OnRunning and OnAfterRunning all return true, and abortedEvent
 * is set only while Abort tears a run down. The static WaitAny and WaitAll helpers wait on the
 * done events of many instances. Exceptions from the aborting, exception and disposing hooks are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Threads
{
    internal abstract class Thread : IDisposable
    {
        protected Thread()
        {
            this.doneEvent = new ManualResetEvent(true);
            this.resultEvent = new ManualResetEvent(false);
            this.abortedEvent = new ManualResetEvent(false);
        }

        protected virtual void OnDisposing()
        {
        }

        protected virtual void OnAborting()
        {
        }

        protected abstract bool OnRunning();

        protected virtual void OnException()
        {
        }

        protected virtual bool OnBeforeRunning()
        {
            return true;
        }

        protected virtual bool OnAfterRunning()
        {
            return true;
        }

        /// <summary>
        /// Non-blocking check. It is false before the first run, while a run is in progress (Run
        /// resets it), and after any run that failed or threw.
        /// </summary>
        public bool Result
        {
            get { return this.resultEvent.WaitOne(0); }
        }

        /// <summary>
        /// abortedEvent is set first so that Run's exception handler treats the coming exception as
        /// an abort and skips OnException. A worker that is still alive gets OnAborting, then
        /// Thread.Abort, then a blocking Join. Afterwards the instance looks done with no thread,
        /// so Wait returns at once.
        /// </summary>
        public void Abort()
        {
            if (this.thread != null)
            {
                this.abortedEvent.Set();

                if (!this.thread.Join(0))
                {
                    this.SafeOnAborting();
                    this.thread.Abort();
                    this.thread.Join();
                }

                this.thread = null;
                this.doneEvent.Set();
                this.abortedEvent.Reset();
            }
        }

        /// <summary>
        /// Does nothing while an abort is in progress. Otherwise any current run is aborted first,
        /// so one instance never has two workers. The events are reset before the new worker
        /// starts, so waiters do not see the previous outcome.
        /// </summary>
        public void Start()
        {
            if (!this.abortedEvent.WaitOne(0))
            {
                this.Abort();
                this.thread = new System.Threading.Thread(this.Run);
                this.doneEvent.Reset();
                this.resultEvent.Reset();
                this.thread.Start();
            }
        }

        /// <summary>
        /// Joins the system thread rather than waiting on doneEvent, and returns immediately if the
        /// instance was never started or has been aborted.
        /// </summary>
        public void Wait()
        {
            if (this.thread != null)
            {
                this.thread.Join();
            }
        }

        public bool Wait(int millisecondsTimeout)
        {
            return this.thread == null || this.thread.Join(millisecondsTimeout);
        }

        /// <summary>
        /// doneEvent doubles as the disposed flag, so a second call does nothing. The run is
        /// aborted before OnDisposing, and the events are released only after that.
        /// </summary>
        public void Dispose()
        {
            if (this.doneEvent != null)
            {
                this.Abort();
                this.SafeOnDisposing();
                this.doneEvent.Dispose();
                this.doneEvent = null;
                this.resultEvent.Dispose();
                this.resultEvent = null;
                this.abortedEvent.Dispose();
                this.abortedEvent = null;
                GC.SuppressFinalize(this);
            }
        }

        public override string ToString()
        {
            if (this.doneEvent == null)
            {
                return "Thread - Disposed";
            }

            try
            {
                // An unsignaled doneEvent means a run is in progress. The catch covers the events
                // being disposed concurrently.
                if (!this.doneEvent.WaitOne(0))
                {
                    return "Thread - Running";
                }

                if (this.Result)
                {
                    return "Thread - true";
                }
            }
            catch (Exception)
            {
            }

            return "Thread - false";
        }

        public static void Sleep(int millisecondsTimeout)
        {
            System.Threading.Thread.Sleep(millisecondsTimeout);
        }

        public static void WaitAny(IEnumerable<Thread> threads)
        {
            Thread.WaitAny(threads, Timeout.Infinite);
        }

        /// <summary>
        /// Waits until any thread's done event is signaled; an instance that was never started
        /// counts as done at once. Returns false on timeout or for an empty list.
        /// </summary>
        public static bool WaitAny(IEnumerable<Thread> threads, int millisecondsTimeout)
        {
            return Thread.WaitAny(Thread.ToEvents(threads), millisecondsTimeout);
        }

        public static void WaitAny(IEnumerable<Thread> threads, WaitHandle cancelEvent)
        {
            Thread.WaitAny(threads, cancelEvent, Timeout.Infinite);
        }

        /// <summary>
        /// cancelEvent is appended after the done events, so its signal also ends the wait with
        /// true.
        /// </summary>
        public static bool WaitAny(IEnumerable<Thread> threads, WaitHandle cancelEvent, int millisecondsTimeout)
        {
            return Thread.WaitAny(Thread.ToEvents(threads, cancelEvent), millisecondsTimeout);
        }

        public static void WaitAll(IEnumerable<Thread> threads)
        {
            Thread.WaitAll(threads, Timeout.Infinite);
        }

        /// <summary>
        /// A finite timeout is one shared budget: each wait gets what remains, floored at 0.
        /// Example: with 1000 ms and 400 ms already spent, the next wait gets 600 ms. An empty list
        /// succeeds immediately.
        /// </summary>
        public static bool WaitAll(IEnumerable<Thread> threads, int millisecondsTimeout)
        {
            var events = Thread.ToEvents(threads);

            if (events.Length == 0)
            {
                return true;
            }

            if (millisecondsTimeout == Timeout.Infinite)
            {
                foreach (var e in events)
                {
                    e.WaitOne();
                }
                return true;
            }

            var begin = DateTime.Now;

            for (var i = events.Length - 1; i >= 0; i--)
            {
                if (!events[i].WaitOne(Math.Max(0, millisecondsTimeout - (int)(DateTime.Now - begin).TotalMilliseconds)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The &amp;&amp; chain stops at the first hook that returns false. resultEvent is set
        /// before doneEvent, so a waiter woken by doneEvent reads the final Result.
        /// </summary>
        private void Run()
        {
            try
            {
                this.resultEvent.Reset();

                if (this.OnBeforeRunning() && this.OnRunning() && this.OnAfterRunning())
                {
                    this.resultEvent.Set();
                }

                this.doneEvent.Set();
            }
            catch (Exception)
            {
                // On any exception, including the one injected by Abort, the result is cleared and
                // done is signaled. OnException runs only when no abort is under way.
                this.resultEvent.Reset();
                this.doneEvent.Set();

                if (!this.abortedEvent.WaitOne(0))
                {
                    this.SafeOnException();
                }
            }
        }

        /// <summary>
        /// Hook exceptions are swallowed so that aborting, failure handling and disposal always
        /// complete.
        /// </summary>
        private void SafeOnAborting()
        {
            try
            {
                this.OnAborting();
            }
            catch (Exception)
            {
            }
        }

        private void SafeOnException()
        {
            try
            {
                this.OnException();
            }
            catch (Exception)
            {
            }
        }

        private void SafeOnDisposing()
        {
            try
            {
                this.OnDisposing();
            }
            catch (Exception)
            {
            }
        }

        private static WaitHandle[] ToEvents(IEnumerable<Thread> threads)
        {
            var events = new List<WaitHandle>();
            Thread.ToEvents(threads, events);
            return events.ToArray();
        }

        private static WaitHandle[] ToEvents(IEnumerable<Thread> threads, WaitHandle cancelEvent)
        {
            var events = new List<WaitHandle>();
            Thread.ToEvents(threads, events);
            events.Add(cancelEvent);
            return events.ToArray();
        }

        /// <summary>
        /// Collects each instance's doneEvent, which is what the static waits block on.
        /// </summary>
        private static void ToEvents(IEnumerable<Thread> threads, List<WaitHandle> events)
        {
            foreach (Thread thread in threads)
            {
                events.Add(thread.doneEvent);
            }
        }

        private static bool WaitAny(WaitHandle[] events, int millisecondsTimeout)
        {
            if (events.Length == 0)
            {
                return false;
            }

            return WaitHandle.WaitAny(events, millisecondsTimeout) != WaitHandle.WaitTimeout;
        }

        /// <summary>
        /// Signaled while idle, unsignaled during a run, and null once disposed.
        /// </summary>
        private ManualResetEvent doneEvent;
        private ManualResetEvent resultEvent;
        private ManualResetEvent abortedEvent;
        /// <summary>
        /// The current worker; null before Start and after Abort.
        /// </summary>
        private System.Threading.Thread thread;
    }
}
