/*
 * Acquisition requests sent to the AcquisitionRequestService reach an LaJobRequestHandler, which
 * queues LaTileSetAcquistionJob objects on a local JobDirector. That director carries the
 * plug-in's tileset job manager and tile acquisition engine. Layers come from the host and are
 * built by Layer, and JobOf finds the queued job of a layer. The tests check which layers get
 * jobs, what a prompt answer does to an existing queue, how the job creator reuses a queued job,
 * the job manager's initialization, and the engine's failure while disconnected.
 */
using System;
using System.Linq;
using System.Threading;
using HostStandIns;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Xunit;

namespace LaManager.Tests
{
    // Tile-set jobs: requests become queued jobs, the job creator and job manager, and the tile engine while disconnected.
    // The request handler gets a director of its own: the host's director also runs the manager's immersion check,
    // which needs WPF.
    public class QueueTests
    {
        private readonly LaExample.Host host = new LaExample.Host();
        private readonly JobDirector director = new JobDirector();
        private readonly AcquisitionRequestService requests = new AcquisitionRequestService();
        private readonly LaJobRequestHandler handler;

        public QueueTests()
        {
            // The plug-in's job manager and tile engine are added to the local director before the
            // handler is built on it.
            director.AddJobManager(host.Plugin.TilesetJobManager);
            director.AddEngine(host.Plugin.TileAcquisitionEngine);
            // The handler takes the request service, so each RequestAcquisition call in these
            // tests ends up in this handler's queue.
            handler = new LaJobRequestHandler(requests, director, host.Layers, host.Messages, host.Services.GetService<IApplicationService>());
        }

        /// <summary>
        /// Tiles are 100 µm wide and 10 × 10 pixels, and the grid defaults to 2 × 2. The plug-in's
        /// TileLayerManager owns the layer, so the handler treats it as its own.
        /// </summary>
        private ITileLayer Layer(string name, uint columns = 2, uint rows = 2)
        {
            var layer = host.Layers.CreateNewTileLayer(new TileLayerCreationParameters(new Position(Length.FromMicrometers(0), Length.FromMicrometers(0)), false)
            {
                Name = name, Columns = columns, Rows = rows, TileHfw = Length.FromMicrometers(100), TileLayerManager = host.Plugin.TileLayerManager
            });
            layer.TilePixelWidth = layer.TilePixelHeight = 10;
            return layer;
        }

        /// <summary>
        /// SingleOrDefault gives null when the layer has no job and throws when it has two, so each
        /// call also checks for duplicates.
        /// </summary>
        private LaTileSetAcquistionJob JobOf(ITileLayer layer)
        {
            return director.QueuedJobs.OfType<LaTileSetAcquistionJob>().SingleOrDefault(j => j.TileLayerGuid == layer.Guid);
        }

        [Fact]
        public void RequestQueuesOneInitializedJobPerOwnLayerNotYetAcquired()
        {
            ITileLayer a = Layer("A"), b = Layer("B"), done = Layer("Done", 1, 1);
            var foreign = new HostTileLayer("Foreign", Guid.NewGuid(), new Position(), 1, 1, Length.FromMicrometers(100));
            host.Layers.AddLayer(foreign);
            // The "Done" layer has a single tile, so recording this one tile marks the whole layer
            // as acquired.
            host.Images.TileAcquired("tile.tif", done.Guid, 0, 0, 0, 0, 0, null, 0, 1, false, null);

            // Of the five guids, only A and B get jobs. The foreign layer belongs to another
            // plug-in, "Done" is already acquired, and the new guid names no layer.
            requests.RequestAcquisition(a.Guid, b.Guid, foreign.Guid, done.Guid, Guid.NewGuid());

            Assert.Equal(2, director.QueuedJobs.Count);
            var job = JobOf(a);
            Assert.Same(a, job.TileLayer);
            Assert.Equal("Acquire A", job.DisplayName);
            // 2 × 2 tiles × 10 × 10 pixels × 2 per pixel = 800.
            Assert.Equal(2 * 2 * 10 * 10 * 2, job.DataSpaceNeeded);
            Assert.True(job.IsScheduled);
            Assert.NotNull(JobOf(b));
            // With the queue still empty, no prompt is shown.
            Assert.Empty(host.Messages.Shown);

            // Asked again, with the queue kept: the queued layer gets no second job.
            host.Messages.Answer = ShowMessageResult.No;
            requests.RequestAcquisition(a.Guid);
            Assert.Equal(2, director.QueuedJobs.Count);
            Assert.Same(job, JobOf(a));
        }

        // A is queued; then A (renamed) and B are to be acquired, and the user answers the prompt about the waiting queue.
        [Theory]
        [InlineData(ShowMessageResult.Yes, 2, false, "Acquire A2")]
        [InlineData(ShowMessageResult.No, 2, true, "Acquire A2")]
        [InlineData(ShowMessageResult.Cancel, 1, true, "Acquire A")]
        public void WaitingQueueIsClearedKeptOrLeft(ShowMessageResult answer, int jobs, bool sameJobForA, string nameOfA)
        {
            ITileLayer a = Layer("A"), b = Layer("B");
            requests.RequestAcquisition(a.Guid);
            var first = JobOf(a);
            host.Messages.Answer = answer;
            ((HostTileLayer)a).DisplayName = "A2";

            // Yes replaces A's job with a new one named A2. No keeps A's job but renames it A2. In
            // both cases B is added, giving 2 jobs. Cancel adds nothing and leaves A's job as it
            // was.
            handler.AcquireTiles(new[] { a, b }.ToList());

            Assert.Single(host.Messages.Shown);
            Assert.Equal(jobs, director.QueuedJobs.Count);
            Assert.Equal(sameJobForA, ReferenceEquals(first, JobOf(a)));
            Assert.Equal(nameOfA, JobOf(a).DisplayName);
        }

        [Fact]
        public void JobCreatorReusesTheQueuedJobAndStartsItOver()
        {
            var creator = new LaTileLayerJobCreator(director, host.Layers, host.TileLayerData, host.Plugin.MicroscopeManager, host.Plugin.TileLayerManager);
            ITileLayer a = Layer("A"), b = Layer("B");
            requests.RequestAcquisition(a.Guid);
            var queued = JobOf(a);
            // Marks the queued job as done at full progress, so the reuse below can be seen to
            // reset it.
            queued.JobState = JobState.Done;
            queued.Progress = 1;

            // The creator returns the job already queued for A, back in Scheduled with progress 0.
            Assert.Same(queued, creator.CreateJobForTileLayer(a));
            Assert.Equal(JobState.Scheduled, queued.JobState);
            Assert.Equal(0, queued.Progress);

            var created = (LaTileSetAcquistionJob)creator.CreateJobForTileLayer(b);
            Assert.Same(b, created.TileLayer);
            Assert.Equal("Acquire B", created.DisplayName);
            Assert.True(created.IsScheduled);
            // The job for B is created and scheduled but not queued by the creator, so only A's
            // job remains queued.
            Assert.Single(director.QueuedJobs);
        }

        [Fact]
        public void JobManagerInitializesOnlyTileSetJobsOfKnownLayers()
        {
            var manager = host.Plugin.TilesetJobManager;
            var a = Layer("A");

            Assert.False(manager.CanServe(new LaSnapshotJob()));
            // A job whose guid names no known layer is not initialized and comes back null.
            Assert.Null(manager.InitializeJob(new LaTileSetAcquistionJob { TileLayerGuid = Guid.NewGuid() }));
            var job = new LaTileSetAcquistionJob { TileLayerGuid = a.Guid };
            // The same job instance comes back, with TileLayer filled in from the guid.
            Assert.Same(job, manager.InitializeJob(job));
            Assert.Same(a, job.TileLayer);
        }

        [Fact]
        public void DisconnectedTileEngineCannotStartAndFailsAJobWithoutHoldingTheLayer()
        {
            var engine = host.Plugin.TileAcquisitionEngine;
            var a = Layer("A");
            requests.RequestAcquisition(a.Guid);
            var job = JobOf(a);
            Assert.False(engine.CanStart);
            Assert.False(engine.CanServeJob(new LaSnapshotJob()));

            Exception error = null;
            var failed = new ManualResetEventSlim();
            engine.Error += (o, e) => { error = e.Exception; failed.Set(); };
            // Start returns before the failure, which is reported through Error, so the test waits
            // on the event.
            engine.Start(job);

            Assert.True(failed.Wait(TimeSpan.FromSeconds(10)));
            Assert.IsType<MicroscopeNotConnectedException>(error);
            // The engine may take a moment to return to Inactive after raising Error; the test
            // waits up to one second. The job ends Inactive, not Done.
            SpinWait.SpinUntil(() => engine.State == JobState.Inactive, 1000);
            Assert.Equal(JobState.Inactive, job.JobState);
            // With a zero timeout, the lock can only be taken if the failed job let go of the
            // layer. Disposing the lock gives it back.
            host.Services.GetService<ILayerLockService>()[a.Guid].WaitForLock(TimeSpan.Zero).Dispose();
        }
    }
}
