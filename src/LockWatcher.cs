/*
 * Holds a system lock for the plugin and gives it up when the LA service reports that the lock
 * held under the Maps lock name has been cleared. Each subclass's static Lock method takes the
 * system lock first. The base constructor then subscribes that subclass's handler to the matching
 * proxy event. When a matching unlock event arrives, or Release is called directly, the handler is
 * unsubscribed, the system lock is disposed and LockReleased is raised.
 */
using System;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.La.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public abstract class LockWatcher
    {
        private readonly ILaServiceProxy proxy;
        /// <summary>
        /// The watcher owns this lock and disposes it. It is non-null while held and null once
        /// released.
        /// </summary>
        private IDisposable systemLock;
        /// <summary>
        /// Called from the base constructor, so overrides run before the subclass constructor body
        /// and should use only the proxy argument.
        /// </summary>
        protected abstract void EventRegistration(ILaServiceProxy proxy);
        protected abstract void EventUnRegistration(ILaServiceProxy proxy);
        /// <summary>
        /// Raised after the system lock has been disposed, at most once per watcher.
        /// </summary>
        public event EventHandler LockReleased;

        protected LockWatcher(ILaServiceProxy proxy, IDisposable systemLock)
        {
            this.proxy = proxy;
            this.systemLock = systemLock;
            // The lock is stored before subscribing, so a release event arriving straight away
            // still finds it set.
            EventRegistration(proxy);
        }

        /// <summary>
        /// Idempotent: after the first call systemLock is null, so repeated release events neither
        /// dispose twice nor raise LockReleased again.
        /// </summary>
        public void Release()
        {
            if (systemLock != null)
            {
                // Unregistering first stops further lock events from calling back in while the lock
                // is disposed.
                EventUnRegistration(proxy);
                systemLock.Dispose();
                systemLock = null;
                LockReleased?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class AcquisitionLockWatcher : LockWatcher
    {
        public static AcquisitionLockWatcher Lock(ILaServiceProxy proxy, ISystemLockService systemLockService)
        {
            // The system lock is taken before the watcher exists; from here on the watcher is
            // responsible for disposing it.
            var systemLock = systemLockService.Lock(new object());
            return new AcquisitionLockWatcher(proxy, systemLock);
        }

        private AcquisitionLockWatcher(ILaServiceProxy proxy, IDisposable systemLock) : base(proxy, systemLock)
        {
        }

        protected override void EventRegistration(ILaServiceProxy proxy)
        {
            proxy.AcquisitionLockedChanged += proxy_AcquisitionLockedChanged;
        }

        protected override void EventUnRegistration(ILaServiceProxy proxy)
        {
            proxy.AcquisitionLockedChanged -= proxy_AcquisitionLockedChanged;
        }

        private void proxy_AcquisitionLockedChanged(object sender, AcquisitionLockedEventArgs e)
        {
            // Events about other owners, and events reporting the lock as taken, are ignored. Only
            // an unlock of the Maps-owned acquisition lock triggers Release.
            if (e.AcquisitionLockInfo.Owner == LaMicroscopeManager.MapsLockName && !e.AcquisitionLockInfo.IsLocked)
            {
                Release();
            }
        }
    }

    public class MicroscopeLockWatcher : LockWatcher
    {
        public static MicroscopeLockWatcher Lock(ILaServiceProxy proxy, ISystemLockService systemLockService)
        {
            var systemLock = systemLockService.Lock(new object());
            return new MicroscopeLockWatcher(proxy, systemLock);
        }


        private MicroscopeLockWatcher(ILaServiceProxy proxy, IDisposable systemLock) : base(proxy, systemLock)
        {
        }

        protected override void EventRegistration(ILaServiceProxy proxy)
        {
            proxy.MicroscopeLockedChanged += proxy_MicroscopeLockedChanged;
        }

        protected override void EventUnRegistration(ILaServiceProxy proxy)
        {
            proxy.MicroscopeLockedChanged -= proxy_MicroscopeLockedChanged;
        }

        private void proxy_MicroscopeLockedChanged(object sender, MicroscopeLockedEventArgs e)
        {
            // Same owner and unlock test as the acquisition watcher, applied to the microscope
            // lock event.
            if (e.MicroscopeLockInfo.Owner == LaMicroscopeManager.MapsLockName && !e.MicroscopeLockInfo.IsLocked)
            {
                Release();
            }
        }
    }
}
