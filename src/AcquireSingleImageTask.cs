/*
 * Requests one image from the LA service proxy and blocks the caller until that image arrives, the
 * Maps acquisition lock is released, Stop is called, or Timeout passes. Execute subscribes to two
 * proxy events, asks for the image (at a stage position mapped by LaMicroscopeManager.MapsToLa
 * when one was given, otherwise with no position), waits on one shared ManualResetEvent, then
 * unsubscribes. Stop and both event handlers set that same event, but only a matching
 * ImageAcquired stores a result. With no result Execute throws, and Done is raised either way.
 */
using System;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.La.Interfaces;
using Maps.Common.Utils.Logging;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    internal class AcquireSingleImageTask : ITask, IDisposable
    {
        /// <summary>
        /// Per-task id sent with the request; proxy_ImageAcquired uses it to ignore images that
        /// belong to other requests.
        /// </summary>
        private readonly Guid guid = Guid.NewGuid();
        /// <summary>
        /// Starts unset; Stop, the unlock handler and the matching-image handler all set it to
        /// release the wait in Execute.
        /// </summary>
        private readonly ManualResetEvent signal = new ManualResetEvent(false);
        private readonly ILaServiceProxy proxy;
        /// <summary>
        /// Written only by proxy_ImageAcquired; still null after the wait means no matching image
        /// arrived.
        /// </summary>
        private ImageAcquiredEventArgs result;
        /// <summary>
        /// Nullable: when null, Execute calls AcquireSingleImage instead of
        /// AcquireSingleImageAtPosition.
        /// </summary>
        private readonly Position? stagePosition;
        private LaAcquisitionParameters acquisitionParameters;

        // ReSharper disable once UnusedMember.Global
        public AcquireSingleImageTask(ILaServiceProxy proxy, Position stagePosition, Object acquisitionParameters): this(proxy, acquisitionParameters)
        {
            // Runs after the chained two-argument constructor has set proxy, parameters and
            // Timeout.
            this.stagePosition = stagePosition;
        }

        public AcquireSingleImageTask(ILaServiceProxy proxy, Object acquisitionParameters)
        {
            this.proxy = proxy;
            // The cast throws InvalidCastException for any other type; null passes through.
            this.acquisitionParameters = ((LaAcquisitionParameters)acquisitionParameters);
            // Default wait of 60 seconds; set Timeout before calling Execute to change it.
            this.Timeout = TimeSpan.FromSeconds(60);
        }

        public Guid Guid
        {
            get { return guid; }
        }

        public event EventHandler Done;

        public void Stop()
        {
            // Ends the wait early; unless an image already arrived, Execute then throws.
            signal.Set();
        }

        public TimeSpan Timeout { get; set; }

        public ImageAcquiredEventArgs Execute()
        {
            try
            {
                // Handlers are attached before the request so an image reported straight away is
                // not missed.
                proxy.ImageAcquired += proxy_ImageAcquired;
                proxy.AcquisitionLockedChanged += proxy_AcquisitionLockedChanged;
                try
                {
                    if (stagePosition != null)
                    {
                        var point = LaMicroscopeManager.MapsToLa(stagePosition.Value);
                        Log.Write(string.Format("Invoking ILaServiceProxy.AcquireSingleImageAtPosition({0}, {1}, {2}",
                            guid, point.X, point.Y));
                        proxy.AcquireSingleImageAtPosition(guid, point.X, point.Y);
                    }
                    else
                    {
                        Log.Write(string.Format("Invoking ILaServiceProxy.AcquireSingleImage({0}", guid));
                        proxy.AcquireSingleImage(guid);
                    }

                    // The return value is ignored; whether result was set decides success or
                    // failure.
                    signal.WaitOne(Timeout);
                }
                finally
                {
                    // The inner finally detaches both handlers even when the proxy call throws.
                    proxy.AcquisitionLockedChanged -= proxy_AcquisitionLockedChanged;
                    proxy.ImageAcquired -= proxy_ImageAcquired;
                }
                if (result != null)
                {
                    return result;
                }
                
                // Reached on timeout, on Stop, or on an unlock that came before the image.
                throw new Exception("Failed to acquire image.");
            }
            finally
            {
                // Done fires on success, on failure and on exceptions from the proxy calls.
                if (Done != null)
                {
                    Done(this, EventArgs.Empty);
                }
            }
        }

        void proxy_AcquisitionLockedChanged(object sender, AcquisitionLockedEventArgs e)
        {
            // Only an unlock of the lock owned under MapsLockName ends the wait; other owners or
            // lock events are ignored.
            if (e.AcquisitionLockInfo.Owner == LaMicroscopeManager.MapsLockName && e.AcquisitionLockInfo.IsLocked == false)
            {
                Log.Trace("AcquireSingleImageTask: unlocked: " + guid);
                signal.Set();
            }
        }

        private void proxy_ImageAcquired(object sender, ImageAcquiredEventArgs e)
        {
            if (guid.Equals(e.Guid))
            {
                Log.Trace("AcquireSingleImageTask: ImageAcquired: " + guid);
                // Stored before Set so Execute sees it once it wakes.
                result = e;
                signal.Set();
            }
        }

        private bool disposed;

        /// <summary>
        /// Repeated calls do nothing after the first.
        /// </summary>
        public void Dispose()
        {
            if (disposed == false)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // The wait handle is released only on the Dispose path, not from the finalizer.
                signal.Dispose();
            }
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method 
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~AcquireSingleImageTask()
        {
            OnDispose(false);
        }
    }
}
