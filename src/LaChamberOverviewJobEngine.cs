/*
 * Job engine that serves ChamberOverviewJob by starting a nav cam acquisition and blocking until
 * NavCamAcquisitionComplete is raised or 30 seconds pass. AcquireCurrentJob resets the shared
 * jobCompleted, failure and wait handle, attaches the completion handler, starts the acquisition
 * and waits. The handler records either success or a failure message and signals. If no success
 * was recorded, AcquireCurrentJob throws with the failure text or a timeout message.
 */
using System;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Manager;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class LaChamberOverviewJobEngine : JobEngineBase, IDisposable
    {
        private readonly NavCamAcquisition navCamAcquisition;

        /// <summary>
        /// A new Guid is parsed on each call, but it always has the same value.
        /// </summary>
        public override Guid EngineGuid { get { return new Guid("{9b7318c7-3d01-4916-9f41-d9240c269adc}"); } }

        /// <summary>
        /// Stop is not offered, so a running acquisition ends only on completion or after the 30
        /// second wait.
        /// </summary>
        public override bool SupportsStop { get { return false; } }

        /// <summary>
        /// Auto-reset: each Set releases one wait and then clears itself.
        /// </summary>
        AutoResetEvent jobCompleteHandle = new AutoResetEvent(false);

        bool jobCompleted;

        string failure;

        public LaChamberOverviewJobEngine(NavCamAcquisition navCamAcquisition)
        {
            this.navCamAcquisition = navCamAcquisition;
        }

        protected override void AcquireCurrentJob()
        {
            // Cleared before the request so the outcome or a late signal of an earlier run is not
            // counted.
            jobCompleted = false;
            failure = null;
            jobCompleteHandle.Reset();
            // Unsubscribed first, so that a completion calls this handler once however many runs
            // there were.
            navCamAcquisition.NavCamAcquisitionComplete -= NavCamAcquisitionOnNavCamAcquisitionComplete;
            navCamAcquisition.NavCamAcquisitionComplete += NavCamAcquisitionOnNavCamAcquisitionComplete;

            CurrentActivityDescription = "Acquiring Nav Cam Image";

            navCamAcquisition.AcquireNavCamImage();
            // The return value is ignored; jobCompleted alone decides success.
            jobCompleteHandle.WaitOne(TimeSpan.FromSeconds(30));
            if (!jobCompleted)
            {
                // Example: a failure with ErrorMessage "x" gives "Nav cam acquisition failed. x",
                // and no event within 30 seconds gives the timeout text.
                throw new Exception(failure ?? "Nav cam acquisition timed out.");
            }
        }

        private void NavCamAcquisitionOnNavCamAcquisitionComplete(object sender, NavCamAcquisitionCompleteEventArgs e)
        {
            if (e.Success)
            {
                jobCompleted = true;
                jobCompleteHandle.Set();
            }
            else
            {
                // The failure ends the wait at once and is reported by AcquireCurrentJob.
                failure = "Nav cam acquisition failed. " + e.ErrorMessage;
                jobCompleteHandle.Set();
            }
        }

        public override bool CanServeJob(IJob job)
        {
            // Requires both the job type and an available nav cam.
            return job is ChamberOverviewJob && navCamAcquisition.IsAvailable;
        }

        public override bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            errorTuple = null;
            // errorTuple is always null here, so the prerequisite check is exactly CanServeJob.
            return CanServeJob(job);
        }

        bool disposed;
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
                jobCompleteHandle.Dispose();
                jobCompleteHandle = null;
            }
        }

        ~LaChamberOverviewJobEngine()
        {
            OnDispose(false);
        }
    }
}
