using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// This interface extends ITask to include the events and methods necessary
    /// to support a progress dialog for a task that acquires images of tiles
    /// </summary>
    public interface ITileAcquisitionTask : ITask
    {
        event EventHandler<TileStartEventArgs> TileStart;
        event EventHandler<TileFinishEventArgs> TileFinish;
        event EventHandler<TileAcquiredEventArgs> TileAcquired;
        event EventHandler ProgressChanged;

        /// <summary>
        /// Returns a bool; the reason for a failure is read from ErrorString.
        /// </summary>
        bool Execute();

        void Stop();

        int Planes { get; }
        int TimeFrames { get; }

        /// <summary>
        /// The count of images the task is expected to take in total, which progress is measured
        /// against.
        /// </summary>
        int TotalImages { get; }

        double Progress { get; }
        string ErrorString { get; }
    }
}
