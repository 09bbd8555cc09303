using System;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    // provides a way to trigger and retrieve an image from a connected NavCam device
    public interface INavCamAcquisition
    {
        /// <summary>
        /// Callers should check IsAvailable before asking for an image; the result comes later
        /// through the event.
        /// </summary>
        bool IsAvailable { get; }
        void AcquireNavCamImage();
        event EventHandler<NavCamAcquisitionCompleteEventArgs> NavCamAcquisitionComplete;
    }
}
