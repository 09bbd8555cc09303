// Stand-in for the host application's job contracts (Maps.Common.PerseusBase).
using System;

namespace Maps.Common.PerseusBase
{
    public interface IJob
    {
        bool IsScheduled { get; set; }
    }

    public interface ISnapshotJob
    {
    }

    public interface IAcquisitionJob : IJob
    {
    }

    // What the job director needs to run a queued job on the engine that serves it and see it end.
    public interface IJobEngine
    {
        bool CanServeJob(IJob job);

        // False while the engine can't take a job, e.g. with the microscope disconnected.
        bool CanStart { get; }

        event EventHandler CanStartChanged;

        void Start(IJob job);

        JobState State { get; }

        event EventHandler StateChanged;
    }

    public enum JobState
    {
        Inactive,
        Idle,
        Scheduled,
        Started,
        Running,
        Stopping,
        Done
    }

    // The host's NavCam overview job.
    public class ChamberOverviewJob : IJob
    {
        public bool IsScheduled { get; set; }
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message, bool canContinue)
        {
            CanContinue = canContinue;
        }

        // A handler clears it to abort the run.
        public bool CanContinue { get; set; }
    }

    public class JobErrorEventArgs : EventArgs
    {
        public JobErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
