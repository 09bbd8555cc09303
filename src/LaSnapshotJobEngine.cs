using System;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Engine for creating snapshots
    /// </summary>
    public class LaSnapshotJobEngine : JobEngineBase
    {
        /// <summary>
        /// Engine GUID
        /// </summary>
        public static readonly Guid Guid = new Guid("{1AB68504-FC85-4FE0-9F9A-FC4D50B6B63C}");

        /// <summary>
        /// Descriptor for creating snapshots in Perseus Optical layer
        /// </summary>
        public static readonly ImageGroupDescriptor OpticalGroupDescriptor = new ImageGroupDescriptor("Optical");

        /// <summary>
        /// Only a false payload, meaning the lock is no longer held, wakes the waiting thread; true
        /// notifications are ignored.
        /// </summary>
        private readonly EventHandler<EventArgs<bool>> lockReleased = (o, e) =>
        {
            if (!e.Data)
            {
                LockReleasedSignal.Set();
            }
        };

        private readonly ILaMicroscopeManager laMicroscopeManager;
        private readonly IImageDataService imageDataService;

        /// <summary>
        /// Static, so one signal is shared by every engine instance; an AutoResetEvent wakes a
        /// single waiter per Set.
        /// </summary>
        private static readonly AutoResetEvent LockReleasedSignal = new AutoResetEvent(false);

        /// <summary>
        /// Creates new instance of LaSnapshotJobEngine with Microscope manager to controll
        /// image acquisition and service factory to get access to required services
        /// </summary>
        /// <param name="laMicroscopeManager"></param>
        /// <param name="serviceFactory"></param>
        public LaSnapshotJobEngine(ILaMicroscopeManager laMicroscopeManager, IServiceFactory serviceFactory)
        {
            this.laMicroscopeManager = laMicroscopeManager;
            imageDataService = serviceFactory.GetService<IImageDataService>();
        }

        /// <inheritdoc/>
        public override Guid EngineGuid
        {
            get { return Guid; }
        }

        /// <summary>
        /// Property helper for getting Snapshot job in easy CurrentJob form (not casting to object)
        /// </summary>
        private LaSnapshotJob SnapshotJob
        {
            get { return CurrentJob as LaSnapshotJob; }
        }

        /// <summary>
        /// Method which describes how the engine acquires the snapshots.
        /// If LiveStream is running, it stops the stream, grabs image with parameters
        /// stored in SnapshotJob and returns LiveStream again.
        /// Captured image is saved to disk and added to the project as a snapshot.
        /// </summary>
        protected override void AcquireCurrentJob()
        {
            // Remember the live state so the stream is restarted only if it was running before the
            // grab.
            bool wasLive = laMicroscopeManager.LiveStreamIsRunning;

            if (wasLive)
            {
                laMicroscopeManager.StopLiveStreamAndWait();
            }

            // With a stored stage position the grab moves there first; otherwise it uses the
            // current position.
            var filepath = SnapshotJob.StagePosition.HasValue
                               ? laMicroscopeManager.GrabImageToDisk(this, SnapshotJob.StagePosition.Value, SnapshotJob.AcquisitionParameters)
                               : laMicroscopeManager.GrabImageToDisk(this, SnapshotJob.AcquisitionParameters);

            // An empty or null path means nothing was written, so no snapshot is added to the
            // project.
            if (!string.IsNullOrEmpty(filepath))
                imageDataService.AddSnapshotToProject(filepath, OpticalGroupDescriptor, GetPosition(), GetHfw());
            // Restarting the stream comes after the project update, so position and HFW are read
            // before live imaging resumes.
            if (wasLive)
            {
                laMicroscopeManager.StartLiveStream ();
            }
        }
        
        /// <summary>
        /// Wrapper for Microscope manager property HFW
        /// </summary>
        protected Length GetHfw ()
        {
            return laMicroscopeManager.Hfw;
        }
        
        /// <summary>
        /// Wrapper for Microscope manager property stage position
        /// </summary>
        protected Position GetPosition ()
        {
            return laMicroscopeManager.CurrentStagePosition;
        }

        /// <summary>
        /// Checks if LaSnapshotJob is availible for serving
        /// </summary>
        /// <param name="job">LaSnaspotJob</param>
        /// <returns></returns>
        public override bool CanServeJob(IJob job)
        {
            return job is LaSnapshotJob;
        }

        /// <inheritdoc/>
        public override bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            errorTuple = null;
            // No prerequisites beyond the job type; errorTuple is always null.
            return CanServeJob(job);
        }

        /// <summary>
        /// Checks if engine supports stop.
        /// <returns> False because it does not support Stop</returns>
        /// </summary>
        public override bool SupportsStop
        {
            get
            {
                // A snapshot grab cannot be interrupted once started.
                return false;
            }
        }
    }
}
