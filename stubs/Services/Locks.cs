// Stand-in for the host application's system lock and layer lock services (ISystemLockService, ILayerLockService).
using System;
using System.Collections.Generic;
using System.Threading;
using Maps.Plugins.Interfaces.Services;

namespace HostStandIns
{
    // The system lock counts holders: it never blocks, and IsLocked is true while any lock taken is undisposed.
    public class SystemLockService : ISystemLockService
    {
        private int holders;

        public event EventHandler IsLockedChanged;

        public bool IsLocked
        {
            get { return Volatile.Read(ref holders) > 0; }
        }

        public IDisposable Lock(object key)
        {
            Change(1);
            return new Releaser(() => Change(-1));
        }

        // IsLockedChanged is raised only when the count moves between 0 and 1.
        private void Change(int delta)
        {
            if (Interlocked.Add(ref holders, delta) == (delta > 0 ? 1 : 0))
            {
                IsLockedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    // One exclusive lock per layer; a second taker waits until the first disposes or the timeout ends.
    public class LayerLockService : ILayerLockService
    {
        private readonly Dictionary<Guid, LayerLock> locks = new Dictionary<Guid, LayerLock>();

        public ILayerLock this[Guid layerGuid]
        {
            get
            {
                lock (locks)
                {
                    LayerLock layerLock;
                    if (!locks.TryGetValue(layerGuid, out layerLock))
                    {
                        locks[layerGuid] = layerLock = new LayerLock();
                    }
                    return layerLock;
                }
            }
        }

        private class LayerLock : ILayerLock
        {
            private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

            public IDisposable WaitForLock(TimeSpan timeout)
            {
                if (!semaphore.Wait(timeout))
                {
                    throw new TimeoutException("The layer is locked.");
                }
                return new Releaser(() => semaphore.Release());
            }
        }
    }

    // Runs its release action on the first Dispose only.
    internal sealed class Releaser : IDisposable
    {
        private Action release;

        public Releaser(Action release)
        {
            this.release = release;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref release, null)?.Invoke();
        }
    }
}
