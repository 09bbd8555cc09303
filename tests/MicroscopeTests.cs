// Stage coordinates, the immersion check on scheduled tile sets, and the lock watcher that StartAutofocus uses.
using System;
using System.Threading;
using HostStandIns;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Xunit;

namespace LaManager.Tests
{
    // Not run beside other classes: every new manager sets the stage range that the static conversions read.
    [CollectionDefinition(nameof(MicroscopeTests), DisableParallelization = true)]
    [Collection(nameof(MicroscopeTests))]
    public class MicroscopeTests
    {
        private readonly LaExample.Host host = new LaExample.Host();

        // The manager has read the simulator's 100000 x 75000 um stage (here before its connect fails). Maps is centred
        // with Y up, LA has its origin in a corner with Y down; the limits run from the bottom-left to the top-right corner.
        [Fact]
        public void MapsAndLaCoordinatesConvertBothWays()
        {
            var maps = new Position(Length.FromMicrometers(-2000), Length.FromMicrometers(3000));

            System.Windows.Point la = LaMicroscopeManager.MapsToLa(maps);

            Assert.Equal(new System.Windows.Point(48000, 34500), la);
            Assert.Equal(maps, LaMicroscopeManager.LaToMaps(la));
            Assert.Equal(maps.X.Value, LaMicroscopeManager.LaToMapsX(Length.FromMicrometers(la.X)));
            Assert.Equal(maps.Y.Value, LaMicroscopeManager.LaToMapsY(Length.FromMicrometers(la.Y)));
            Limits<Position> limits = host.Plugin.MicroscopeManager.StageLimits;
            Assert.Equal(new System.Windows.Point(0, 75000), LaMicroscopeManager.MapsToLa(limits.Min));
            Assert.Equal(new System.Windows.Point(100000, 0), LaMicroscopeManager.MapsToLa(limits.Max));
        }

        // A scheduled tile set job counts with the immersion its layer asks for now; one taken off the schedule does not.
        // The queue is made before the manager, since the manager's own check of each newly scheduled job needs WPF.
        [Fact]
        public void ImmersionCheckComparesTheScheduledTileSetJobsOnly()
        {
            var director = new JobDirector();
            host.Services.Register<IJobDirector>(director);
            var layer = new HostTileLayer("A", LaPluginGuidHolder.Guid, new Position(), 1, 1, Length.FromMicrometers(100));
            host.Layers.AddLayer(layer);
            host.TileLayerData.GetOrCreateParameters(layer).ObjectiveImmersion = ObjectiveImmersion.Oil;
            var job = new LaTileSetAcquistionJob { TileLayerGuid = layer.Guid };
            Assert.True(director.QueueJob(job));

            var manager = new LaMicroscopeManager(LaPluginGuidHolder.Guid, host.Services, host.Plugin.Settings, host.TileLayerData);

            Assert.True(manager.CheckConsistentImmersionInQueue(ObjectiveImmersion.Oil));
            Assert.False(manager.CheckConsistentImmersionInQueue(ObjectiveImmersion.Water));
            job.IsScheduled = false;
            Assert.True(manager.CheckConsistentImmersionInQueue(ObjectiveImmersion.Water));
            manager.Dispose();
        }

        // StartAutofocus holds the system lock through this watcher: a lock report keeps it, the release under MAPS ends it.
        [Fact]
        public void MicroscopeLockWatcherHoldsTheSystemLockUntilTheAutofocusReleasesTheMicroscope()
        {
            var simulator = new LaServiceSimulator(typeof(LaPlugin).Assembly.Location);
            var locks = new SystemLockService();
            var watcher = MicroscopeLockWatcher.Lock(simulator, locks);
            int released = 0;
            bool heldWhileLocked = false;
            var finished = new ManualResetEventSlim();
            watcher.LockReleased += (o, e) => released++;
            // Subscribed after the watcher, so each report reaches the watcher first.
            simulator.MicroscopeLockedChanged += (o, e) => heldWhileLocked |= e.MicroscopeLockInfo.IsLocked && locks.IsLocked;
            simulator.AcquisitionLockedChanged += (o, e) =>
            {
                if (!e.AcquisitionLockInfo.IsLocked)
                {
                    finished.Set();
                }
            };

            Assert.True(locks.IsLocked);
            simulator.StartAutofocus(5);

            Assert.True(finished.Wait(TimeSpan.FromSeconds(5)));
            Assert.True(heldWhileLocked);
            Assert.Equal(1, released);
            Assert.False(locks.IsLocked);
        }
    }
}
