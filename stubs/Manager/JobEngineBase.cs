// Stand-in for the host's ready-made job engine (Maps.Plugins.Manager): Start runs AcquireCurrentJob on a worker thread.
using System;
using System.Threading;
using Maps.Common.PerseusBase;

namespace Maps.Plugins.Manager
{
    public abstract class JobEngineBase : IJobEngine
    {
        private JobState state = JobState.Inactive;
        private double progress;
        private string currentActivityDescription = string.Empty;

        public abstract Guid EngineGuid { get; }

        public abstract bool SupportsStop { get; }

        public abstract bool CanServeJob(IJob job);

        // Runs on the worker thread; an exception ends the job with Error.
        protected abstract void AcquireCurrentJob();

        public virtual bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            errorTuple = null;
            return CanServeJob(job);
        }

        public IJob CurrentJob { get; private set; }

        // One job at a time: the engine can start only while it is idle.
        public bool CanStart
        {
            get { return state == JobState.Inactive; }
        }

        public event EventHandler CanStartChanged;

        public JobState State
        {
            get { return state; }
            protected set
            {
                if (state == value)
                {
                    return;
                }
                bool couldStart = CanStart;
                state = value;
                if (CurrentJob is JobBase job)
                {
                    job.JobState = value;
                }
                StateChanged?.Invoke(this, EventArgs.Empty);
                if (couldStart != CanStart)
                {
                    CanStartChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler StateChanged;

        // 0 to 1; the engine sets 0 at start and 1 on completion.
        public double Progress
        {
            get { return progress; }
            protected set
            {
                if (!progress.Equals(value))
                {
                    progress = value;
                    if (CurrentJob is JobBase job)
                    {
                        job.Progress = value;
                    }
                    ProgressChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler ProgressChanged;

        public string CurrentActivityDescription
        {
            get { return currentActivityDescription; }
            set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler CurrentActivityDescriptionChanged;

        public event EventHandler Completed;

        public event EventHandler<JobErrorEventArgs> Error;

        public void Start(IJob job)
        {
            if (!CanServeJob(job))
            {
                throw new ArgumentException("Wrong job type.", nameof(job));
            }
            if (!CanStart)
            {
                throw new InvalidOperationException("The engine is already running a job.");
            }
            CurrentJob = job;
            State = JobState.Started;
            Progress = 0;
            CurrentActivityDescription = "Starting...";
            new Thread(Run) { IsBackground = true, Name = GetType().Name }.Start();
        }

        private void Run()
        {
            try
            {
                State = JobState.Running;
                AcquireCurrentJob();
            }
            catch (Exception ex)
            {
                CurrentActivityDescription = "Error encountered.";
                Error?.Invoke(this, new JobErrorEventArgs(ex));
                State = JobState.Inactive;
                return;
            }
            Progress = 1;
            CurrentActivityDescription = "Done.";
            State = JobState.Inactive;
            if (CurrentJob is JobBase done)
            {
                done.JobState = JobState.Done;
            }
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
