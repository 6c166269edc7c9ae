/*
 * Wraps a system mutex created unowned and hands out scoped locks. Lock returns a token that
 * blocks until it owns the mutex and releases it on Dispose, so callers hold it with a using
 * block. After the wrapper is disposed, Lock throws and ToString reports Disposed.
 */
using System;
using System.Threading;

namespace Threads
{
    internal class Mutex : IDisposable
    {
        public Mutex()
        {
            this.mutex = new System.Threading.Mutex(false);
        }

        public IDisposable Lock()
        {
            if (this.mutex == null)
            {
                throw new ObjectDisposedException("mutex");
            }

            // Dispose the token on the thread that took it, since a system mutex can only be
            // released by its owner.
            return new MutexLock(this.mutex);
        }

        public void Dispose()
        {
            if (this.mutex != null)
            {
                this.mutex.Dispose();
                // A repeated Dispose is a no-op.
                this.mutex = null;
                GC.SuppressFinalize(this);
            }
        }

        public override string ToString()
        {
            return string.Format("Mutex - {0}", ToHandleString(this.mutex));
        }

        private static string ToHandleString(System.Threading.Mutex mutex)
        {
            if (mutex == null)
            {
                return "Disposed";
            }
            var handle = mutex.SafeWaitHandle.DangerousGetHandle();
            // Pads to eight hex digits, so handle 420 prints as 0x000001A4.
            return string.Format("0x{0}", handle.ToString("X8"));
        }

        private System.Threading.Mutex mutex;

        private sealed class MutexLock : IDisposable
        {
            public MutexLock(System.Threading.Mutex mutex)
            {
                this.mutex = mutex;
                // Waits without timeout.
                this.mutex.WaitOne();
            }

            public void Dispose()
            {
                if (this.mutex != null)
                {
                    this.mutex.ReleaseMutex();
                    // Prevents a second Dispose from releasing twice.
                    this.mutex = null;
                    GC.SuppressFinalize(this);
                }
            }

            public override string ToString()
            {
                return string.Format("MutexLock - {0}", ToHandleString(this.mutex));
            }

            private System.Threading.Mutex mutex;
        }
    }
}
