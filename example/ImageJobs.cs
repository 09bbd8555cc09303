// The example's jobs: live, snapshot, preview, navcam.
using System;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Manager;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.LA.Manager;

namespace LaExample
{
    public static partial class Program
    {
        // live [seconds]: starts the live imaging source, counts its frames, then stops the stream and waits for it.
        private static void Live(string[] args)
        {
            // Defaults to 2 seconds. Number parses with the invariant culture, so "1.5" means one
            // and a half seconds on any system.
            double seconds = args.Length > 0 ? Number(args[0]) : 2;
            // The first read of this property builds the source.
            LaLiveImagingSource source = host.Plugin.LiveImagingSource;
            // The frame handler may run on another thread, so it counts with Interlocked. size
            // keeps the last frame's pixel size and stays 0 x 0 if no frame arrived.
            int frames = 0;
            System.Drawing.Size size = default;
            // Handlers are attached before Start so the first frames and the state change are not
            // missed.
            source.IsRunningChanged += (o, e) => Console.WriteLine("Live stream running: " + e.Data);
            source.NewFrameAvailable += (o, e) =>
            {
                size = e.PixelSize;
                Interlocked.Increment(ref frames);
            };
            source.Start();
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            // The stream is stopped through the manager, not the source, and the call blocks until
            // it has ended.
            Manager.StopLiveStreamAndWait();
            Console.WriteLine($"{frames} frames of {size.Width} x {size.Height} pixels in {seconds} s; running: {source.IsRunning}");
        }

        // snapshot [x_um y_um]
        private static void Snapshot(string[] args)
        {
            RunImageJob(new LaSnapshotJob { StagePosition = ReadPosition(args), AcquisitionParameters = new LaAcquisitionParameters() },
                host.Plugin.SnapshotJobEngine);
        }

        // preview [x_um y_um]
        private static void Preview(string[] args)
        {
            RunImageJob(new LaPreviewJob { StagePosition = ReadPosition(args), AcquisitionParameters = new LaAcquisitionParameters() },
                host.Plugin.PreviewJobEngine);
        }

        private static void NavCam(string[] args)
        {
            Console.WriteLine("NavCam available: " + host.Plugin.NavCamAcquisition.IsAvailable);
            RunImageJob(new ChamberOverviewJob(), host.Plugin.ChamberOverviewJobEngine);
        }

        /// <summary>
        /// With fewer than two arguments the job gets no stage position. For example, "snapshot 100
        /// -50" gives 100 µm and -50 µm.
        /// </summary>
        private static Position? ReadPosition(string[] args)
        {
            if (args.Length < 2)
            {
                return null;
            }
            return new Position(Length.FromMicrometers(Number(args[0])), Length.FromMicrometers(Number(args[1])));
        }

        // Queues the job on the director and lets the engine run it; waits at most 40 s, then prints the images the
        // project got, or throws the engine's error.
        private static void RunImageJob(IJob job, JobEngineBase engine)
        {
            Exception error = null;
            // Attached before queueing so an error raised while the job runs is kept.
            engine.Error += (o, e) => error = e.Exception;
            host.Director.QueueJob(job);
            host.Director.TryStart();
            if (!Started(job))
            {
                Console.WriteLine("Not started: no engine serves the job now; it stays queued.");
                return;
            }
            // Returns false if the director still holds the job after 40 s.
            bool ended = WaitForJob(job, TimeSpan.FromSeconds(40));
            // Lists every image the image service holds, including those from earlier jobs.
            foreach (var image in host.Images.Images)
            {
                Console.WriteLine(image);
            }
            if (error != null)
            {
                // Thrown only after the images are listed; Main catches it and prints its message.
                throw error;
            }
            Console.WriteLine(ended ? "Done: " + engine.CurrentActivityDescription : "Still running after 40 s.");
        }
    }
}
