/*
 * Provides the shared base for job engines that run a tile acquisition task on the LA microscope
 * and report its lifecycle to the host. CanStart is recomputed whenever the system lock or the
 * microscope connection changes. Start resets counters, moves the engine to Started and hands off
 * to the derived StartInternal. The derived code assigns Task, whose tile and progress events are
 * forwarded to the image data service and mirrored onto the engine's Progress and activity text. A
 * run ends through OnStopped, OnCompleted or OnError, each of which calls Cleanup and then sets
 * the state to Inactive; State and Progress are also copied onto the current job.
 */
using System;
using System.Threading;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public abstract class LaAcquisitionEngineBase : IJobEngine
    {
        protected readonly ILaMicroscopeManager LaMicroscopeManager;

        protected readonly IImageDataService ImageDataService;
        protected readonly ISystemLockService SystemLockService;
        protected readonly ILayerLockService LayerLockService;
        protected readonly IServiceFactory ServiceFactory;

        /// <summary>
        /// Lock held for the running job; the State setter disposes and clears it when the state
        /// turns Inactive.
        /// </summary>
        private IDisposable currentJobLock;
        /// <summary>
        /// Backing field for Task; assign through the property so the tile and progress handlers
        /// are attached and detached along with it.
        /// </summary>
        private ITileAcquisitionTask task;
        /// <summary>
        /// Set by Start; State, Progress and OnCompleted write through it, so it must be non-null
        /// before any of them run.
        /// </summary>
        protected LaAcquisitionJob currentJob;

        private bool canStart;
        private JobState jobState;
        private double progress;
        /// <summary>
        /// Number of tiles successfully handed to the image data service since the last Start;
        /// Start resets it to 0.
        /// </summary>
        private int completedTiles;
        private string currentActivityDescription = string.Empty;

        public abstract Guid EngineGuid { get; }
        
        /// <summary>
        /// The three services are fetched once here and kept, so the factory must already provide
        /// them when the engine is built.
        /// </summary>
        public LaAcquisitionEngineBase(ILaMicroscopeManager laMicroscopeManager, IServiceFactory serviceFactory, IPluginDescriptor desc)
        {
            this.LaMicroscopeManager = laMicroscopeManager;
            ImageDataService = serviceFactory.GetService<IImageDataService>();
            SystemLockService = serviceFactory.GetService<ISystemLockService>();
            LayerLockService = serviceFactory.GetService<ILayerLockService>();
            ServiceFactory = serviceFactory;

            // Either event re-runs UpdateCanStart, so CanStart tracks both conditions without
            // polling.
            SystemLockService.IsLockedChanged += (d, e) => UpdateCanStart();
            laMicroscopeManager.IsConnectedChanged += (d, e) => UpdateCanStart();

            // Sets the initial value, because the events above only fire on later changes.
            UpdateCanStart();
        }

        private void UpdateCanStart()
        {
            // Both conditions are required: unlocked and connected gives true, while a lock or a
            // disconnect gives false and raises CanStartChanged once.
            CanStart = !SystemLockService.IsLocked && LaMicroscopeManager.IsConnected;
        }

        public abstract bool CanServeJob(IJob job);
        public abstract bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple);

        /// <summary>
        /// The setter moves all four handlers from the old task to the new one, so a replaced or
        /// cleared task stops feeding this engine.
        /// </summary>
        protected ITileAcquisitionTask Task
        {
            get { return task; }
            set
            {
                // Re-assigning the same task does nothing, which keeps handlers from being
                // attached twice.
                if (task != value)
                {
                    if (task != null)
                    {
                        task.TileStart -= task_TileStart;
                        task.TileFinish -= task_TileFinish;
                        task.TileAcquired -= task_TileAcquired;
                        task.ProgressChanged -= task_ProgressChanged;
                    }
                    task = value;
                    if (task != null)
                    {
                        task.TileStart += task_TileStart;
                        task.TileFinish += task_TileFinish;
                        task.TileAcquired += task_TileAcquired;
                        task.ProgressChanged += task_ProgressChanged;
                    }
                }
            }
        }

        public IJob CurrentJob
        {
            get { return currentJob; }
        }

        public bool CanStart
        {
            get { return canStart; }
            set
            {
                // CanStartChanged is raised only on an actual change, so repeated lock or
                // connection events with the same result stay silent.
                if (canStart != value)
                {
                    canStart = value;
                    OnCanStartChanged();
                }
            }
        }

        public event EventHandler CanStartChanged;

        private void OnCanStartChanged()
        {
            if (CanStartChanged != null) CanStartChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rejects jobs the derived engine cannot serve, then resets the per-run values and calls
        /// StartInternal.
        /// </summary>
        public virtual void Start(IJob job)
        {
            if (!CanServeJob(job)) throw new ArgumentException("Wrong job type.");
            completedTiles = 0;
            // "as" yields null for a job that is not an LaAcquisitionJob, and the State setter on
            // the next line writes to this field.
            currentJob = job as LaAcquisitionJob;
            // State, description and Progress are reset before StartInternal runs, so listeners
            // see a clean run before any tile events arrive.
            State = JobState.Started;
            CurrentActivityDescription = "Starting...";
            Progress = 0;
            StartInternal();
        }

        protected abstract void StartInternal();

        /// <summary>
        /// Does nothing when no task is running. Otherwise it sets the state to Stopping right away
        /// and runs the task's Stop on a thread-pool thread, so this call returns before the task
        /// has stopped.
        /// </summary>
        public void Stop()
        {
            if (task != null)
            {
                State = JobState.Stopping;
                ThreadPool.QueueUserWorkItem(InternalStop);
            }
        }

        private void InternalStop(object o)
        {
            // The task is read once here because Cleanup may clear it between queueing and
            // running, or between the check and the call.
            var current = task;
            if (current != null) current.Stop();
        }

        public JobState State
        {
            get { return jobState; }
            protected set
            {
                if (value != jobState)
                {
                    jobState = value;
                    // When the engine goes Inactive, the job lock, if any, is released before
                    // listeners are notified.
                    if (jobState == JobState.Inactive)
                    {
                        if (currentJobLock != null)
                        {
                            currentJobLock.Dispose();
                            currentJobLock = null;
                        }
                    }
                    // Every state change is mirrored onto the current job before StateChanged is
                    // raised.
                    currentJob.JobState = value;
                    OnStateChanged();
                }
            }
        }

        public event EventHandler StateChanged;

        private void OnStateChanged()
        {
            if (StateChanged != null) StateChanged(this, EventArgs.Empty);
        }

        public double Progress
        {
            get { return progress; }
            protected set
            {
                // double.Equals is used, so a repeated NaN counts as unchanged and raises no
                // event.
                if (!progress.Equals(value))
                {
                    progress = value;
                    currentJob.Progress = value;
                    OnProgressChanged();
                }
            }
        }

        public event EventHandler ProgressChanged;

        private void OnProgressChanged()
        {
            if (ProgressChanged != null) ProgressChanged(this, EventArgs.Empty);
        }

        public event EventHandler Stopped;

        /// <summary>
        /// Cleanup detaches the task first, so no further tile events arrive while Stopped
        /// listeners run; the state becomes Inactive last.
        /// </summary>
        protected void OnStopped()
        {
            Cleanup();
            CurrentActivityDescription = "Stopped.";
            var stopped = Stopped;
            if (stopped != null) stopped(this, EventArgs.Empty);
            State = JobState.Inactive;
        }

        public event EventHandler Completed;

        protected void OnCompleted()
        {
            Cleanup();
            CurrentActivityDescription = "Done.";
            State = JobState.Inactive;
            // The State setter has just written Inactive to the job; this overwrites it with Done,
            // so the job ends as Done while the engine is Inactive.
            currentJob.JobState = JobState.Done;
            var completed = Completed;
            if (completed != null) completed(this, EventArgs.Empty);
        }

        public string CurrentActivityDescription
        {
            get { return currentActivityDescription; }
            set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    OnCurrentActivityDescriptionChanged();
                }
            }
        }

        public event EventHandler CurrentActivityDescriptionChanged;

        private void OnCurrentActivityDescriptionChanged()
        {
            if (CurrentActivityDescriptionChanged != null) CurrentActivityDescriptionChanged(this, EventArgs.Empty);
        }

        public event EventHandler<WarningEventArgs> Warning;

        /// <summary>
        /// With no handler, canContinue is true. A handler receives true as the initial CanContinue
        /// and may set it to false to ask the caller to abort.
        /// </summary>
        protected void OnWarning(string warningMessage, out bool canContinue)
        {
            var warning = Warning;
            if (warning != null)
            {
                var args = new WarningEventArgs(warningMessage, true);
                warning(this, args);
                canContinue = args.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        public event EventHandler<JobErrorEventArgs> Error;

        /// <summary>
        /// Same order as OnStopped: the task is detached, the Error event is raised with the
        /// exception, and then the state becomes Inactive.
        /// </summary>
        protected void OnError(Exception ex)
        {
            Cleanup();
            CurrentActivityDescription = "Error encountered.";
            var err = Error;
            if (err != null) err(this, new JobErrorEventArgs(ex));
            State = JobState.Inactive;
        }

        /// <summary>
        /// Clearing Task detaches the tile and progress handlers; derived overrides add their own
        /// teardown.
        /// </summary>
        protected virtual void Cleanup()
        {
            Task = null;
        }

        /// <summary>
        /// Returns the first available channel whose Name equals the argument, compared
        /// case-sensitively, and throws ArgumentException when none matches.
        /// </summary>
        protected LaAcquisitionChannel GetAcquisitionChannel(string name)
        {
            foreach (var c in LaMicroscopeManager.AvailableAcquisitionChannels) if (c.Name.Equals(name)) return (LaAcquisitionChannel)c;
            throw new ArgumentException();
        }

        private void task_TileStart(object sender, TileStartEventArgs e)
        {
            ImageDataService.TileStarted(e.TileLayerGuid, e.Row, e.Column);
        }

        private void task_TileFinish(object sender, TileFinishEventArgs e)
        {
            ImageDataService.TileFinished(e.TileLayerGuid, e.Row, e.Column);
        }

        private void task_TileAcquired(object sender, TileAcquiredEventArgs e)
        {
            try
            {
                // Only after this call succeeds is the tile counted; an exception from the service
                // is turned into OnError, which ends the run.
                ImageDataService.TileAcquired(e.FilePath, e.TileLayerGuid, e.Row, e.Column, e.Plane, e.Channel, e.TimeFrame, null, (ushort) e.PixelMin, (ushort) e.PixelMax, false, null);
                completedTiles++;
                // For example, after the third tile of a task with twelve images the text reads
                // "Running protocol... 3 of 12".
                CurrentActivityDescription = $"Running protocol... {completedTiles} of {task.TotalImages}";
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        private void task_ProgressChanged(object sender, EventArgs e)
        {
            // Reads progress from the sender and relays it through the Progress setter, so an
            // unchanged value raises no event.
            Progress = (sender as ITileAcquisitionTask).Progress;
        }

        public abstract bool SupportsStop { get; }
    }
}
