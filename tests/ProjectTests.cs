/*
 * Each test gets a fresh host, since xUnit makes a new instance of the class per test, so stored
 * layer data and queues start empty. The tests cover five areas: predefined experiments while
 * disconnected; the experiment task's image count and its lock watcher; the experiment tile layer
 * manager; holder definitions read from XML into fiducial parameters, and how those parameters
 * merge and copy; and the import of older LA tile layers with their old data contract type name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HostStandIns;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;
using Xunit;
using LegacyTileLayer = Rendario.Applications.Perseus.Project.TileLayer;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;

namespace LaManager.Tests
{
    // Predefined experiments, holder definitions and their fiducial parameters, and the import of older LA tile layers.
    public class ProjectTests
    {
        private readonly LaExample.Host host = new LaExample.Host();

        [Fact]
        public void ExperimentWaitsInTheQueueAndCannotBeStartedWhileDisconnected()
        {
            // The same experiment name goes to the queued job and to the direct
            // ExecutePredefinedExperiment call below, so both paths are tested for one experiment.
            var job = new LaExperimentAcquisitionJob { ExperimentName = "Overview 3x3" };
            host.Director.QueueJob(job);
            // With no microscope connected, TryStart does not take the job: it stays the single
            // queued job and the engine reports it cannot start.
            host.Director.TryStart();

            Assert.Same(job, host.Director.QueuedJobs.Single());
            Assert.False(host.Plugin.ExperimentAcquisitionEngine.CanStart);
            // The direct request checks the connection as well, instead of waiting like the queued
            // job does.
            Assert.Throws<MicroscopeNotConnectedException>(() => host.Plugin.MicroscopeManager.ExecutePredefinedExperiment("Overview 3x3"));
        }

        // The experiment engine holds the system lock through this watcher until LA releases its acquisition lock.
        [Fact]
        public void ExperimentTaskCountsEveryImageOfEveryLayerAndLaEndsItsLock()
        {
            var simulator = new LaServiceSimulator(typeof(LaPlugin).Assembly.Location);
            // Lock takes the host's system lock at once, as the assertion after building the task
            // shows, and keeps it until the watcher raises LockReleased.
            var watcher = AcquisitionLockWatcher.Lock(simulator, host.SystemLock);
            var released = new ManualResetEventSlim();
            watcher.LockReleased += (o, e) => released.Set();
            // The Layer arguments are columns, rows, channels, planes and time frames. 3 × 2 × 2 ×
            // 5 × 1 gives 60 images and 1 × 1 × 1 × 1 × 3 gives 3, so the expected total of 63 is
            // the product of all five values for each layer, summed over the layers.
            var task = new LaExperimentTask(Guid.NewGuid(), new List<ITileLayer> { Layer(3, 2, 2, 5, 1), Layer(1, 1, 1, 1, 3) },
                host.Plugin.MicroscopeManager, watcher);

            Assert.Equal(3 * 2 * 2 * 5 + 3, task.TotalImages);
            Assert.True(host.SystemLock.IsLocked);
            // The test relies on a single simulated image taking and then freeing LA's acquisition
            // lock. That release should raise LockReleased within five seconds and free the system
            // lock.
            simulator.AcquireSingleImage(Guid.NewGuid());
            Assert.True(released.Wait(TimeSpan.FromSeconds(5)));
            Assert.False(host.SystemLock.IsLocked);
        }

        [Fact]
        public void ExperimentLayerIsServedWithExperimentDataButNeverAcquired()
        {
            var manager = host.Plugin.ExperimentTileLayerManager;
            var layer = Layer(1, 1, 1, 1, 1);
            // A layer counts as served only once the ExperimentData cache has an entry for it.
            // GetOrCreateParameters on the next line creates that entry.
            Assert.False(manager.CanServe(layer));
            host.Services.GetService<ILayerDataCache<ExperimentData>>().GetOrCreateParameters(layer);
            Assert.True(manager.CanServe(layer));
            // Even a served experiment layer can never be acquired; the reason comes back as fixed
            // text.
            Assert.False(manager.CanBeAcquired(layer, out string reason));
            Assert.Equal("This tile set is from a Predefined Experiment", reason);

            // Without stage rotation, the stage angle moves into the proposed scan rotation.
            var um = Rendario.Applications.Perseus.Base.Types.Length.FromMicrometers(100);
            // The two angles in the creation parameters, 10 and 30 degrees, add up to the 40
            // degrees expected as layer rotation, and the stage rotation is left at zero.
            var valid = manager.GetValidTileLayerCreationParameters(new PreviewTileLayerCreationParameters(um, um, Angle.FromDegrees(10), um, um, Angle.FromDegrees(30)));
            Assert.Equal(40, valid.LayerRotation.Degrees, 6);
            Assert.Equal(0, valid.StageRotation.Degrees);
        }

        /// <summary>
        /// Builds a layer at the default position that the experiment tile layer manager owns. Each
        /// channel comes from the layer's CreateChannel and is added one at a time, so the channels
        /// argument is the exact channel count.
        /// </summary>
        private ITileLayer Layer(uint columns, uint rows, int channels, uint planes, uint timeFrames)
        {
            var layer = host.Layers.CreateNewTileLayer(new TileLayerCreationParameters(new Position(), false)
            {
                Columns = columns, Rows = rows, TileLayerManager = host.Plugin.ExperimentTileLayerManager
            });
            layer.Planes = planes;
            layer.TimeFrames = timeFrames;
            for (int i = 0; i < channels; i++)
            {
                layer.AddChannel(layer.CreateChannel());
            }
            return layer;
        }

        // The shipped definition: holder-level parameters reach every fiducial; a fiducial's Focus overrides and fixes it.
        [Fact]
        public void ShippedHolderIsReadWithItsFiducialParameters()
        {
            // The plug-in ships exactly one holder definition. Single throws if there are none or
            // several.
            LaHolderDefinition holder = host.Plugin.HolderProvider.GetHolderDefinitions().Single();
            // ToDictionary keys the fiducials by name and throws if two share one, so the lookups
            // by name below are unique.
            var fiducials = holder.FiducialDefinitions.Values.Cast<LaFiducialDefinition>().ToDictionary(f => f.Name, f => f.AcquisitionParameters);

            Assert.Equal("Cryo holder", holder.Name);
            Assert.Equal(2, fiducials.Count);
            // These values are the same for both fiducials, so they come from the holder-level
            // parameters rather than from either fiducial.
            foreach (LaFiducialParameters f in fiducials.Values)
            {
                Assert.True(f.UseAutoFocus);
                Assert.Equal("10", f.AcquisitionParameters.ObjectiveMagnification);
                Assert.Equal(5, f.AcquisitionParameters.AutoFocusStepSize.GetValue(LinearUnit.Micrometers));
                ChannelParameters channel = f.AcquisitionParameters.Channels.Single();
                Assert.Equal("Brightfield cryo", channel.Name);
                Assert.Equal(20, channel.Exposure.GetValue(TimeUnit.MilliSeconds));
                Assert.Equal(40, channel.Intensity.RawValue);
            }
            // GetValue converts through the base unit when the stored unit differs. For example, a
            // focus kept as 4 mm gives 4 / 1e3 × 1e6 = 4000 µm.
            Assert.Equal(4000, fiducials["Fiducial 1"].AcquisitionParameters.Focus.GetValue(LinearUnit.Micrometers));
            Assert.Equal(LaFocusOption.Fixed, fiducials["Fiducial 1"].AcquisitionParameters.FocusOption);
            // A fiducial with no Focus of its own keeps null and FocusOption None, so the holder
            // level sets no focus.
            Assert.Null(fiducials["Fiducial 2"].AcquisitionParameters.Focus);
            Assert.Equal(LaFocusOption.None, fiducials["Fiducial 2"].AcquisitionParameters.FocusOption);
        }

        /// <summary>
        /// Each row puts one bad parameter into a minimal holder with one fiducial. Only the
        /// message is compared, so the plug-in's wording is the contract.
        /// </summary>
        [Theory]
        [InlineData("<Parameter Name='Focus' Value='far' />", "Invalid specification 'far' of parameter Focus.")]
        [InlineData("<Parameter Name='Zoom' Value='2' />", "Unknown or unsupported parameter 'Zoom'.")]
        [InlineData("<Parameter Name='Focus' />", "Missing Value attribute of parameter Focus.")]
        [InlineData("<ChannelParameters ChannelName='GFP'><Parameter Name='Exposure' Value='fast' /></ChannelParameters>",
            "Invalid specification 'fast' of channel parameter Exposure.")]
        public void BadHolderParameterGivesThePluginsError(string parameter, string message)
        {
            // A fresh GUID in the file name keeps runs from writing over each other's file in the
            // shared temp folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, "<HolderDefinition Guid='" + Guid.NewGuid() + "' Name='Bad'><Fiducials><Fiducial Guid='" + Guid.NewGuid()
                + "' Name='F'><AcquisitionParameters>" + parameter + "</AcquisitionParameters></Fiducial></Fiducials></HolderDefinition>");
            try
            {
                // ThrowsAny leaves the exception type open; only its message must match.
                Assert.Equal(message, Assert.ThrowsAny<Exception>(() => new LaHolderDefinition(path)).Message);
            }
            finally
            {
                // Runs even when the assertion fails, so no temp file is left behind.
                File.Delete(path);
            }
        }

        [Fact]
        public void FiducialParametersCopyOnlySetValues()
        {
            // The target has magnification, focus, focus option and a full GFP channel set. The
            // source, from CreateEmpty, sets only the step size and one channel intensity.
            var target = new LaFiducialParameters { UseAutoFocus = true };
            target.AcquisitionParameters.ObjectiveMagnification = "20";
            target.AcquisitionParameters.Focus = new Length(100, LinearUnit.Micrometers);
            target.AcquisitionParameters.FocusOption = LaFocusOption.Fixed;
            target.AcquisitionParameters.Channels.Add(new ChannelParameters { Name = "GFP", Exposure = new Dwell(10, TimeUnit.MilliSeconds), Intensity = new Percentage(50) });
            var source = LaFiducialParameters.CreateEmpty();
            source.AcquisitionParameters.AutoFocusStepSize = new Length(2, LinearUnit.Micrometers);
            source.AcquisitionParameters.Channels.Add(new ChannelParameters { Intensity = new Percentage(70) });

            // Only the values set in the source arrive: step size 2 µm and intensity 70. The
            // source's single nameless channel updates the target's one channel instead of adding
            // a second, and the channel's name and exposure stay.
            target.CopyFrom(source);
            // A null source is expected to change nothing and throw nothing.
            target.CopyFrom(null);
            // The copy is taken before the second CopyFrom, so it keeps UseAutoFocus true while
            // the target takes the source's false.
            LaFiducialParameters copy = target.CreateCopy();
            source.UseAutoFocus = false;
            target.CopyFrom(source);

            Assert.False(target.UseAutoFocus);
            foreach (LaFiducialParameters p in new[] { target, copy })
            {
                Assert.Equal("20", p.AcquisitionParameters.ObjectiveMagnification);
                Assert.Equal(100, p.AcquisitionParameters.Focus.GetValue(LinearUnit.Micrometers));
                Assert.Equal(LaFocusOption.Fixed, p.AcquisitionParameters.FocusOption);
                Assert.Equal(2, p.AcquisitionParameters.AutoFocusStepSize.GetValue(LinearUnit.Micrometers));
                ChannelParameters channel = p.AcquisitionParameters.Channels.Single();
                Assert.Equal("GFP", channel.Name);
                Assert.Equal(10, channel.Exposure.GetValue(TimeUnit.MilliSeconds));
                Assert.Equal(70, channel.Intensity.RawValue);
            }
            Assert.True(copy.UseAutoFocus);
            // The copy's channel is a separate object, so later changes to the target's channels
            // do not reach the copy.
            Assert.NotSame(target.AcquisitionParameters.Channels[0], copy.AcquisitionParameters.Channels[0]);
        }

        // Z-stack spacing and start move to the layer; once stamped with the plug-in's guid the layer is refused.
        [Theory]
        [InlineData(ZStackOption.Relative, true)]
        [InlineData(ZStackOption.None, false)]
        public void OlderLaTileLayerIsImportedOnce(ZStackOption zStack, bool planesMoved)
        {
            // Older parameters carry the Z-stack spacing of 2 µm and the start of 3995 µm. The
            // import moves them to the layer only when ZStackOption is Relative.
            var parameters = new LaAcquisitionParameters
            {
                ObjectiveMagnification = "20", ZStackOption = zStack, NumberOfPlanes = 5,
                Spacing = new Length(2, LinearUnit.Micrometers), FocusStart = new Length(3995, LinearUnit.Micrometers)
            };
            var layer = new LegacyTileLayer { CompatibilityAcquisitionParameters = parameters };
            var importer = host.Plugin.ProjectImporter;

            // The first import succeeds. The second is refused because the import stamps the layer
            // with the plug-in's guid, as asserted below.
            Assert.True(importer.Import(layer, "project"));
            Assert.False(importer.Import(layer, "project"));

            // The stored tuple holds the plug-in guid in Item1, the project name in Item2 and the
            // parameters in Item4; Item3 is not checked here.
            var stored = host.Configuration.StoredLayerData.Single();
            var data = (LaAcquisitionParameters)stored.Item4;
            Assert.Equal(host.Plugin.MicroscopeManager.PluginGuid, stored.Item1);
            Assert.Equal("project", stored.Item2);
            // The stored parameters are a different instance with the same values, so the layer's
            // old object is not shared.
            Assert.NotSame(parameters, data);
            Assert.Equal("20", data.ObjectiveMagnification);
            Assert.Equal(5, data.NumberOfPlanes);
            Assert.Equal(host.Plugin.MicroscopeManager.PluginGuid, layer.PluginGuid);
            // The import clears the compatibility parameters from the layer, and the stored copy
            // replaces them.
            Assert.Null(layer.CompatibilityAcquisitionParameters);
            // With Relative, spacing 2 and first-plane distance 3995 µm land on the layer. With
            // None, both stay null.
            Assert.Equal(planesMoved ? 2 : (double?)null, layer.PlaneSpacing?.GetValue(LinearUnit.Micrometers));
            Assert.Equal(planesMoved ? 3995 : (double?)null, layer.FirstPlaneDistance?.GetValue(LinearUnit.Micrometers));
        }

        /// <summary>
        /// One row is a layer that some plug-in already owns, with LA parameters; the other is an
        /// unowned layer whose parameters are not LA's. Either one is enough to refuse the import.
        /// </summary>
        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void LayerOfAPluginOrWithoutLaParametersIsNotImported(bool owned, bool laParameters)
        {
            var layer = new LegacyTileLayer
            {
                PluginGuid = owned ? Guid.NewGuid() : Guid.Empty,
                CompatibilityAcquisitionParameters = laParameters ? new LaAcquisitionParameters() : (object)"other parameters"
            };
            Assert.False(host.Plugin.ProjectImporter.Import(layer, "project"));
            // An object that is not a tile layer is refused instead of throwing.
            Assert.False(host.Plugin.ProjectImporter.Import("not a layer", "project"));
            Assert.Empty(host.Configuration.StoredLayerData);
        }

        /// <summary>
        /// Only LaAcquisitionParameters under its old data contract namespace maps to the current
        /// type. Another namespace, or another type name in the old namespace, resolves to null.
        /// </summary>
        [Theory]
        [InlineData("LaAcquisitionParameters", "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.MicroscopeManager.La", true)]
        [InlineData("LaAcquisitionParameters", "http://schemas.datacontract.org/2004/07/Other", false)]
        [InlineData("ChannelParameters", "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.MicroscopeManager.La", false)]
        public void OlderParameterTypeNameResolves(string typeName, string typeNamespace, bool resolved)
        {
            Type type = host.Plugin.ProjectImporter.GetResolvedType(typeName, typeNamespace, typeof(object));
            Assert.Equal(resolved ? typeof(LaAcquisitionParameters) : null, type);
        }
    }
}
