/*
 * Runs tile-set acquisition jobs for optical tile layers on a worker thread. Start checks the job
 * type, finds the job's tile layer and takes an exclusive lock on it. StartInternal then queues
 * the acquisition, which builds a task from the layer's cached acquisition parameters, writes
 * plane and time-frame counts back to the layer, runs the task and reports completion, error or
 * stop. Cleanup drops the layer reference and releases the lock. CanStart follows the system lock
 * and the microscope connection through event handlers.
 */
using System;
using System.Threading;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Engine class for running Tile acquisition
    /// </summary>
    public class LaTileAcquisitionEngine : LaAcquisitionEngineBase
    {
        private static readonly Guid engineGuid = new Guid ("{735B3BD4-5D11-4AB1-BE04-4EF76AA10E3F}");
        private readonly ILayersManagerService layerManagerService;
        private readonly ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache;
        private readonly ISystemLockService systemLockService;
        private readonly ILayerLockService layerLockService;
        private readonly LaTileLayerManager tileLayerManager;
        
        /// <summary>
        /// Holds the layer lock taken in Start until Cleanup disposes it; it is null whenever no
        /// job holds a lock.
        /// </summary>
        private System.IDisposable currentJobLock;
        
        /// <inheritdoc/>
        public override Guid EngineGuid
        {
            get { return engineGuid; }
        }

        /// <summary>
        /// Instance of current TileLayer
        /// </summary>
        private ITileLayer JobTileLayer { get; set; }

        /// <summary>
        /// Creates new instance of LaTileAcquisitionEngine with
        /// some plugin related services.
        /// </summary>
        public LaTileAcquisitionEngine(
            ILaMicroscopeManager laMicroscopeManager,
            LaTileLayerManager tileLayerManager,
            IServiceFactory serviceFactory,
            ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache,
            IPluginDescriptor desc) : base(laMicroscopeManager, serviceFactory, desc)
        {
            layerManagerService = serviceFactory.GetService<ILayersManagerService>();
            layerLockService = serviceFactory.GetService<ILayerLockService>();
            this.tileLayerDataCache = tileLayerDataCache;
            systemLockService = serviceFactory.GetService<ISystemLockService>();
            this.tileLayerManager = tileLayerManager;
            // The two handlers keep CanStart current, and the direct call sets it once, because no
            // event may fire before the first job.
            systemLockService.IsLockedChanged += (d, e) => UpdateCanStart();
            laMicroscopeManager.IsConnectedChanged += (d, e) => UpdateCanStart();
            UpdateCanStart();
        }

        private void UpdateCanStart()
        {
            // CanStart is true only when the system is not locked and the microscope is connected.
            CanStart = !systemLockService.IsLocked && LaMicroscopeManager.IsConnected;
        }

        /// <inheritdoc/>
        public override bool CanServeJob(IJob job)
        {
            return job is LaTileSetAcquistionJob;
        }

        /// <inheritdoc/>
        public override bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            errorTuple = null;
            // No error tuple is ever produced here; the only prerequisite is the job type.
            return CanServeJob(job);
        }

        /// <summary>
        /// Type helper property for getting Job as LaTileSetAcquisitionJob
        /// </summary>
        private LaTileSetAcquistionJob AcquistionJob
        {
            // Gives null when the current job is of another type, so it is only used after Start
            // has accepted the job.
            get { return CurrentJob as LaTileSetAcquistionJob; }
        }

        /// <inheritdoc/>
        public override bool SupportsStop
        {
            get
            {
                return true;
            }
        }

        /// <inheritdoc/>
        public override void Start(IJob job)
        {
            if (!CanServeJob(job))
            {
                throw new ArgumentException("Wrong job type.");
            }
            // The cast throws if the found layer is not a tile layer; a missing layer makes the
            // next line fail on null, which is reported as a timeout below.
            JobTileLayer = (ITileLayer)layerManagerService.FindLayer(((LaTileSetAcquistionJob)job).TileLayerGuid);
            try
            {
                // Waits up to five seconds for the lock. Any failure, whether a timeout or a null
                // layer, is turned into a TimeoutException and the original exception is dropped.
                currentJobLock = LayerLockService[JobTileLayer.Guid].WaitForLock(TimeSpan.FromSeconds(5));
            }
            catch
            {
                throw new System.TimeoutException("Cannot obtain exclusive lock for layer " + JobTileLayer?.DisplayName);
            }
            // base.Start runs only after the lock is held, so a job never starts on a layer that
            // another party has locked.
            base.Start(job);
        }

        /// <inheritdoc/>
        protected override void StartInternal()
        {
            // Queuing on the thread pool lets Start return at once; the acquisition and its
            // outcome events run on a pool thread.
            ThreadPool.QueueUserWorkItem(AcquireCurrentJob);
        }
        
        private void AcquireCurrentJob(object o)
        {
            try
            {
                // The live stream is stopped before acquiring and is not restarted here when the
                // job ends.
                if (LaMicroscopeManager.LiveStreamIsRunning)
                {
                    LaMicroscopeManager.StopLiveStreamAndWait();
                }
           
                var laAcquisitionParameters = tileLayerDataCache.GetParameters(JobTileLayer);
                
                Task = LaMicroscopeManager.CreateTileAcquisitionTask(this, laAcquisitionParameters, JobTileLayer);
                // store calculated values
                if (laAcquisitionParameters.ZStackOption != ZStackOption.None)
                {
                    // Plane data is written to the layer only for focus stacks; jobs without a Z-stack
                    // always record a single plane.
                    JobTileLayer.Planes = (uint)laAcquisitionParameters.NumberOfPlanes;
                    JobTileLayer.FirstPlaneDistance = laAcquisitionParameters.FocusStart.ToBase();
                    JobTileLayer.PlaneSpacing = laAcquisitionParameters.Spacing.ToBase();
                }
                else
                {
                    JobTileLayer.Planes = 1;
                }
                // Time frames come from the created task, so they are written for every job, with
                // or without a Z-stack.
                JobTileLayer.TimeFrames = (uint)Task.TimeFrames;
                
                State = JobState.Running;
                CurrentActivityDescription = "Running protocol...";
                // Execute blocks until the protocol ends. A true result counts as completion, a
                // false result with an error string counts as an error, and a false result with no
                // error string counts as a stop.
                var status = Task.Execute();
                var error = Task.ErrorString;
                if (status)
                {
                    OnCompleted();
                }
                else if (!string.IsNullOrEmpty(error))
                {
                    OnError(new Exception(error));
                }
                else 
                {
                    OnStopped();
                }
            }
            catch (Exception e)
            {
                // Any exception thrown in this method is logged and turned into an error outcome,
                // so it does not escape onto the pool thread.
                Log.WriteException(@"Exception while acquiring tile set", "InternalError",
                                   @"LaTileAcquisitionEngine", e);
                OnError(e);
            }
        }
        
        /// <inheritdoc/>
        protected override void Cleanup()
        {
            base.Cleanup();
            JobTileLayer = null;
            // The null check lets Cleanup run more than once, or after a Start that failed to take
            // the lock, without disposing twice.
            if (currentJobLock != null)
            {
                currentJobLock.Dispose();
                currentJobLock = null;
            }
        }
    }
}
