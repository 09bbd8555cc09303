// Snapshot, preview, NavCam and live imaging: the single-image task against the simulator, the engines while disconnected.
using System;
using System.IO;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Manager;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Xunit;

namespace LaManager.Tests
{
    public class ImageTests
    {
        // Each of the snapshot and preview engines serves its own job type, under its own GUID; here it fails unconnected.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SnapshotAndPreviewJobsRunOnTheirOwnEngineAndReportNotConnected(bool preview)
        {
            var host = new LaExample.Host();
            Exception snapshotError = null, previewError = null;
            host.Plugin.SnapshotJobEngine.Error += (o, e) => snapshotError = e.Exception;
            host.Plugin.PreviewJobEngine.Error += (o, e) => previewError = e.Exception;
            IJob job = preview ? new LaPreviewJob() : (IJob)new LaSnapshotJob();
            Assert.NotEqual(host.Plugin.SnapshotJobEngine.EngineGuid, host.Plugin.PreviewJobEngine.EngineGuid);

            Assert.True(host.Director.QueueJob(job));
            host.Director.TryStart();
            for (int i = 0; i < 50 && host.Director.QueuedJobs.Contains(job); i++)
            {
                Thread.Sleep(100);
            }

            Assert.Empty(host.Director.QueuedJobs);
            Assert.IsType<MicroscopeNotConnectedException>(preview ? previewError : snapshotError);
            Assert.Null(preview ? snapshotError : previewError);
            Assert.Empty(host.Images.Images);
        }

        // Without a connected NavCam the chamber overview job stays queued, and a direct request takes no system lock.
        [Fact]
        public void ChamberOverviewJobIsNotServedWithoutNavCam()
        {
            var host = new LaExample.Host();
            var job = new ChamberOverviewJob();
            LaChamberOverviewJobEngine engine = host.Plugin.ChamberOverviewJobEngine;

            Assert.True(host.Director.QueueJob(job));
            host.Director.TryStart();

            Assert.Equal(JobState.Idle, host.Director.State);
            Assert.Contains(job, host.Director.QueuedJobs);
            Assert.False(engine.CheckPrerequisites(job, out _));
            Assert.Throws<MicroscopeNotConnectedException>(() => host.Plugin.NavCamAcquisition.AcquireNavCamImage());
            Assert.False(host.SystemLock.IsLocked);
        }

        // The image with the task's guid comes back as a file, taken where asked; Done is raised.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SingleImageTaskReturnsTheSimulatorsImageFile(bool atPosition)
        {
            var simulator = new LaServiceSimulator(null);
            var position = new Position(Length.FromMicrometers(1000), Length.FromMicrometers(2000));
            double expectedX = atPosition ? LaMicroscopeManager.MapsToLa(position).X : simulator.GetStagePosition().X;
            var parameters = new LaAcquisitionParameters();
            var task = atPosition ? new AcquireSingleImageTask(simulator, position, parameters) : new AcquireSingleImageTask(simulator, parameters);
            int done = 0;
            task.Done += (o, e) => done++;

            var image = task.Execute();

            Assert.Equal(task.Guid, image.Guid);
            Assert.True(File.Exists(image.FilePath));
            Assert.Equal(expectedX, image.Position.StagePosition.X, 6);
            Assert.Equal(1, done);
            File.Delete(image.FilePath);
        }

        // A busy microscope refuses the request; no image within the timeout is a failure. Done is raised either way.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SingleImageTaskFailsWhenBusyOrWithoutImage(bool busy)
        {
            var simulator = new LaServiceSimulator(null);
            var task = new AcquireSingleImageTask(simulator, new LaAcquisitionParameters());
            int done = 0;
            task.Done += (o, e) => done++;
            if (busy)
            {
                simulator.StartLiveStream(Guid.NewGuid());
            }
            else
            {
                task.Timeout = TimeSpan.Zero;
            }

            Exception error = Record.Exception(() => task.Execute());
            simulator.StopLiveStream();

            if (busy)
            {
                Assert.IsType<LaIsBusyException>(error);
            }
            else
            {
                Assert.Equal("Failed to acquire image.", error.Message);
            }
            Assert.Equal(1, done);
        }
    }
}
