using System;

namespace Universal.Common
{
    /// <summary>
    /// Base class for disposable objects: disposes exactly once and lets subclasses release managed resources.
    /// </summary>
    public abstract class DisposableBase : IDisposable
    {
        private readonly object _disposeMutex = new object();
        private bool _disposed;

        public void Dispose()
        {
            // The flag is claimed under the lock, so concurrent Dispose calls run DisposeManaged
            // only once.
            lock (_disposeMutex)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
            }
            // This runs outside the lock. If it throws, the object still stays marked as disposed.
            DisposeManaged();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose any managed resources (called once).
        /// </summary>
        protected virtual void DisposeManaged()
        {
        }

        protected void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
