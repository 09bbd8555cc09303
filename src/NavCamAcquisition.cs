/*
 * Starts a NavCam overview acquisition on the LA microscope and adds the returned image to the
 * project as a navigation image. Setup waits until the microscope manager reports a connection. If
 * NavCam is supported, it then caches the proxy and subscribes once to overview results.
 * AcquireNavCamImage takes the system lock and attaches error and lock-change handlers, then
 * starts the request. An overview result, an error, or release of the Maps lock each end the
 * request through OnNavCamAcquisitionComplete, which detaches those handlers, frees the lock and
 * raises NavCamAcquisitionComplete.
 */
using System;
using System.IO;
using System.Linq;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.La.Interfaces;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using ErrorEventArgs = Rendario.Applications.Perseus.La.Interfaces.ErrorEventArgs;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class NavCamAcquisition : INavCamAcquisition
    {
        private readonly ILaMicroscopeManager microscopeManager;
        private readonly IImageDataService imageDataService;
        /// <summary>
        /// Stays null when NavCam is unsupported; it is set only by Initialize.
        /// </summary>
        private ILaServiceProxy microscopeProxy;
        private readonly ISystemLockService systemLockService;
        /// <summary>
        /// Held only between a started request and its completion, and null otherwise.
        /// </summary>
        private IDisposable systemLock;
        private string navCamDisplayName;

        public NavCamAcquisition(IImageDataService imageDataService, ISystemLockService systemLockService, ILaMicroscopeManager microscopeManager)
        {
            this.imageDataService = imageDataService;
            this.systemLockService = systemLockService;
            this.microscopeManager = microscopeManager;
            // When not yet connected, setup is deferred to the first IsConnectedChanged that
            // reports a connection.
            if (microscopeManager.IsConnected)
                Initialize();
            else
                microscopeManager.IsConnectedChanged += MicroscopeManager_IsConnectedChanged;
        }

        private void MicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            if (microscopeManager.IsConnected)
            {
                // Unsubscribing before Initialize means a later reconnect does not run setup again
                // and subscribe to overview results a second time.
                microscopeManager.IsConnectedChanged -= MicroscopeManager_IsConnectedChanged;
                Initialize();
            }
        }

        private void Initialize()
        {
            // When unsupported, IsAvailable stays false, so AcquireNavCamImage throws
            // NotSupportedException.
            if (microscopeManager.IsNavCamSupported)
            {
                microscopeProxy = microscopeManager.MicroscopeProxy;
                IsAvailable = microscopeProxy.IsNavCamPresent();
                // This subscription lasts for the object's lifetime, while the error and lock
                // handlers are tied to a single request.
                microscopeProxy.NavCamOverviewAcquired += proxy_NavCamOverviewAcquired;
                navCamDisplayName = microscopeManager.MicroscopeModel + " NavCam";
            }
        }

        #region INavCamAcquisition Members

        public bool IsAvailable
        {
            get;
            private set;
        }

        public event EventHandler<NavCamAcquisitionCompleteEventArgs> NavCamAcquisitionComplete;

        public void AcquireNavCamImage()
        {
            if (!microscopeManager.IsConnected)
                throw new MicroscopeNotConnectedException();
            if (!IsAvailable)
                throw new NotSupportedException("There is no NavCam on this system.");
            // The lock is released by OnNavCamAcquisitionComplete rather than here, because the
            // result arrives later by event.
            systemLock = systemLockService.Lock(this);
            try
            {
                microscopeProxy.ErrorHappened += proxy_ErrorHappened;
                microscopeProxy.MicroscopeLockedChanged += proxy_MicroscopeLockedChanged;
                microscopeProxy.AcquireNavCamOverview();
                return;
            }
            catch (Exception)
            {
                // The request never started, so no completion event will arrive to free the lock
                // and detach the handlers; do both here before rethrowing.
                microscopeProxy.ErrorHappened -= proxy_ErrorHappened;
                microscopeProxy.MicroscopeLockedChanged -= proxy_MicroscopeLockedChanged;
                systemLock.Dispose();
                systemLock = null;
                throw;
            }
        }

        private void proxy_NavCamOverviewAcquired(object sender, NavCamOverviewAcquiredEventArgs e)
        {
            try
            {
                // Corners arrive in micrometres in LA coordinates and are converted to Maps
                // coordinates one axis at a time before the centre and widths are derived.
                Length tlx = LaMicroscopeManager.LaToMapsX(Length.FromMicrometers(e.TopLeftX_um));
                Length tly = LaMicroscopeManager.LaToMapsY(Length.FromMicrometers(e.TopLeftY_um));
                Length brx = LaMicroscopeManager.LaToMapsX(Length.FromMicrometers(e.BottomRightX_um));
                Length bry = LaMicroscopeManager.LaToMapsY(Length.FromMicrometers(e.BottomRightY_um));
                // The centre is the midpoint of the converted corners, e.g. tlx 100 µm and brx 500
                // µm give x 300 µm.
                Position pos = new Position((tlx + brx) / 2, (tly + bry) / 2, null, default(Angle?), default(Angle?), default(Angle?));
                Length hfw = brx - tlx;
                // Top minus bottom, since the top edge is expected at the larger Y, e.g. tly 400
                // µm and bry 100 µm give 300 µm.
                Length vfw = tly - bry;
                // A negative width is logged and its magnitude is used instead of failing the
                // import.
                if (hfw < Length.FromMeters(0))
                {
                    Log.Write($"Negative HFW from LA for NavCam: {hfw}", LogSeverity.Warning, "InternalError", nameof(NavCamAcquisition));
                    hfw = -hfw;
                }
                if (vfw < Length.FromMeters(0))
                {
                    Log.Write($"Negative VFW from LA for NavCam: {vfw}", LogSeverity.Warning, "InternalError", nameof(NavCamAcquisition));
                    vfw = -vfw;
                }
                imageDataService.AddNavigationImageToProject(e.FilePath, navCamDisplayName, pos, hfw, vfw);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the finally block still signals completion with no
                // error message.
                Log.WriteException("NavCamAcquisition.proxy_NavCamOverviewAcquired Internal Exception" + ex.Message, "InternalError", nameof(NavCamAcquisition), ex);
            }
            finally
            {
                // The file is deleted whether or not it was added to the project.
                File.Delete(e.FilePath);
                OnNavCamAcquisitionComplete();
            }
        }

        #endregion

        private void OnNavCamAcquisitionComplete(string errMessage = null)
        {
            microscopeProxy.ErrorHappened -= proxy_ErrorHappened;
            microscopeProxy.MicroscopeLockedChanged -= proxy_MicroscopeLockedChanged;
            // The null check lets completion run more than once, e.g. an overview result after an
            // error, without disposing the lock twice.
            if (systemLock != null)
            {
                systemLock.Dispose();
                systemLock = null;
            }
            // errMessage is null for a successful overview and holds the error text otherwise.
            NavCamAcquisitionComplete?.Invoke(this, new NavCamAcquisitionCompleteEventArgs(errMessage));
        }
        private void proxy_ErrorHappened(object sender, ErrorEventArgs e)
        {
            Log.Write("NavCamAcquisition: ErrorHappened: " + e.ErrorDescr, LogSeverity.Error, "InternalError", nameof(NavCamAcquisition));
            OnNavCamAcquisitionComplete(e.ErrorDescr);
        }

        private void proxy_MicroscopeLockedChanged(object sender, MicroscopeLockedEventArgs e)
        {
            // Only a release of the lock owned by Maps counts here: it means LA dropped the
            // request without sending an overview, so it is reported as an error.
            if (e.MicroscopeLockInfo.Owner == LaMicroscopeManager.MapsLockName && !e.MicroscopeLockInfo.IsLocked)
            {
                OnNavCamAcquisitionComplete("No result from LA");
            }
        }
    }
}
