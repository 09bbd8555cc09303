using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class NavCamAcquisitionCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// A null message means success; any string, including an empty one, means failure.
        /// </summary>
        public NavCamAcquisitionCompleteEventArgs(string errString = null)
        {
            Success = errString == null;
            ErrorMessage = errString;
        }
        /// <summary>
        /// Successful NavCam acquisition result. If false the data will be empty (no image).
        /// </summary>
        public bool Success { get; private set; }
        /// <summary>
        /// Contains an error message explaining why a NavCam acquisition failed, null if success.
        /// </summary>
        public string ErrorMessage { get; private set; }
    }
}
