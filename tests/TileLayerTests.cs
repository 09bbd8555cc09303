using System;
using System.Collections.Generic;
using System.Linq;
using HostStandIns;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Xunit;
using RLength = Rendario.Types.Length;
using Unit = Rendario.Types.LinearUnit;

namespace LaManager.Tests
{
    // The plug-in's tile layer manager (layers, templates, limits, validation) and its acquisition parameters.
    // OnCreateNewTileLayer sets a WPF pixel format, so layers get their parameters from the host's data cache here.
    public class TileLayerTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets a fresh host
        /// and no layers, parameters or cached limits carry over.
        /// </summary>
        private readonly LaExample.Host host = new LaExample.Host();

        private LaTileLayerManager Manager => host.Plugin.TileLayerManager;

        /// <summary>
        /// Defaults to a 2 by 2 layer under the manager's own plug-in Guid; passing another Guid
        /// makes a layer the manager must refuse. The constructor takes rows before columns, the
        /// reverse of this helper's parameters.
        /// </summary>
        private HostTileLayer Layer(uint columns = 2, uint rows = 2, Guid? plugin = null)
        {
            var layer = new HostTileLayer("L", plugin ?? Manager.PluginGuid, new Position(), rows, columns, Length.FromMicrometers(100));
            host.Layers.AddLayer(layer);
            return layer;
        }

        private LaAcquisitionParameters Parameters(ITileLayer layer, params string[] channels)
        {
            // GetOrCreateParameters makes the cache entry if the layer has none, and the channel
            // list is replaced outright, so passing no names leaves an empty list.
            var parameters = host.TileLayerData.GetOrCreateParameters(layer);
            parameters.Channels = channels.Select(c => new ChannelParameters { Name = c }).ToList();
            return parameters;
        }

        /// <summary>
        /// Plain property bag, so tests can set Mode and the serialized text directly, as if read
        /// back from storage.
        /// </summary>
        private class Template : ITileSetTemplate
        {
            public ITileLayer TileLayer { get; set; }
            public string Mode { get; set; }
            public object PluginParametersObject { get; set; }
            public string SerializedPluginParameters { get; set; }
        }

        [Fact]
        public void ServesOnlyLayersAndTemplatesOfItsPlugin()
        {
            HostTileLayer own = Layer(), foreign = Layer(plugin: Guid.NewGuid());
            var foreignTemplate = new Template { TileLayer = foreign };

            Assert.True(Manager.CanServe(own));
            Assert.False(Manager.CanServe(foreign));
            // A template is judged by the layer it points at, so one built on a foreign layer is
            // refused too.
            Assert.False(Manager.CanServe(foreignTemplate));
            Assert.False(Manager.OnImportGrid(foreign, null));
            Assert.False(Manager.OnCopyGrid(foreign, own));
            Assert.False(Manager.OnCreateTemplate(own, foreignTemplate));
            Assert.False(Manager.CanApplyTemplateOn(own, foreignTemplate));
            // Unlike the other calls, the time estimate throws for a foreign layer instead of
            // returning false.
            Assert.Throws<NotSupportedException>(() => Manager.EstimateAcquisitionTime(foreign));
        }

        [Fact]
        public void TemplateCarriesACopyOfTheParametersToANewLayer()
        {
            HostTileLayer source = Layer(), target = Layer();
            var parameters = Parameters(source, "DAPI", "GFP");
            parameters.AcquisitionMode = LaAcquisitionMode.SpinningDisk;
            parameters.FocusOption = LaFocusOption.Fixed;
            // Set to 0 here while the new layer ends with 1, so the template path raises a frame
            // count below one to one.
            parameters.TimeFrames = 0;
            var template = new Template { TileLayer = source };

            Assert.True(Manager.OnCreateTemplate(source, template));
            // Clearing the live channels after creating the template shows the template keeps its
            // own serialized copy, not a reference.
            parameters.Channels.Clear();
            // Rebuilt from only the text and mode, so OnLoadTemplate must restore the parameters
            // from the text alone.
            var saved = new Template { TileLayer = source, SerializedPluginParameters = template.SerializedPluginParameters, Mode = "SpinningDisk" };
            Assert.True(Manager.OnLoadTemplate(saved));
            Assert.True(Manager.OnCreateTileLayer(target, saved));

            var copied = host.TileLayerData.GetParameters(target);
            Assert.Equal(new[] { "DAPI", "GFP" }, copied.Channels.Select(c => c.Name));
            Assert.Equal(LaFocusOption.Fixed, copied.FocusOption);
            Assert.Equal(1, copied.TimeFrames);
            // Acceptance follows the template's Mode: "SpinningDisk" matches the copied
            // acquisition mode, "Widefield" does not.
            Assert.True(Manager.CanApplyTemplateOn(target, saved));
            saved.Mode = "Widefield";
            Assert.False(Manager.CanApplyTemplateOn(target, saved));

            // A template without a parameter object gets the layer's parameters as object and as text.
            var empty = new Template { TileLayer = target };
            Assert.True(Manager.OnApplyTileLayer(target, empty));
            Assert.Equal(new[] { "DAPI", "GFP" }, ((LaAcquisitionParameters)empty.PluginParametersObject).Channels.Select(c => c.Name));
            Assert.NotNull(empty.SerializedPluginParameters);
        }

        [Fact]
        public void LimitsAreKeptPerLayerUntilTheProjectChanges()
        {
            var layer = Layer(25, 40);
            // For 25 columns and 40 rows the maxima come out at ten times each count, 250 and 400.
            var limits = (LaTileLayerLimits)Manager.GetLimits(layer);

            Assert.Equal(250u, limits.ColumnsMax);
            Assert.Equal(400u, limits.RowsMax);
            // The same instance comes back while the project stays open; opening another project
            // through the host's application service makes the manager build new limits.
            Assert.Same(limits, Manager.GetLimits(layer));
            ((ApplicationService)host.Services.GetService<IApplicationService>()).OpenProject("other");
            Assert.NotSame(limits, Manager.GetLimits(layer));
        }

        [Fact]
        public void DisconnectedLayerIsNotAcquirableAndFocusIsNotChecked()
        {
            var layer = Layer();
            var parameters = Parameters(layer);
            parameters.FocusOption = LaFocusOption.Interpolated;

            // The host has no microscope connection, so the layer is refused with this reason, and
            // focus validation returns null instead of an error even for interpolated focus.
            Assert.False(Manager.CanBeAcquired(layer, out var reason));
            Assert.Equal("Microscope not available.", reason);
            Assert.Null(Manager.ValidateFocus(parameters));
        }

        [Fact]
        public void SplitChannelsGivesEachTargetOneChannel()
        {
            HostTileLayer source = Layer(), first = Layer(), second = Layer();
            // Index 1 points at GFP.
            Parameters(source, "DAPI", "GFP").AutoFocusChannel = 1;

            Manager.OnSplitChannels(source, new ITileLayer[] { first, second });

            Assert.Equal("GFP", host.TileLayerData.GetParameters(second).Channels.Single().Name);
            // GFP is the only channel of the second target, so its autofocus index is renumbered
            // to 0; channels go to targets in order and the source keeps both.
            Assert.Equal(0, host.TileLayerData.GetParameters(second).AutoFocusChannel);
            Assert.Equal("DAPI", host.TileLayerData.GetParameters(first).Channels.Single().Name);
            Assert.Equal(2, host.TileLayerData.GetParameters(source).Channels.Count);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CopyFromCopiesChannelsAndInterpolationPointsApart(bool ignoreFocus)
        {
            var source = new LaAcquisitionParameters
            {
                Focus = new RLength(20, Unit.Micrometers),
                NumberOfPlanes = 4,
                AutoFocusChannel = 1,
                WDInterpolationData = new LaWdInterpolationData { Point1Distance = Length.FromMicrometers(3) },
                Channels = new List<ChannelParameters> { new ChannelParameters { Name = "DAPI" } }
            };
            var copy = new LaAcquisitionParameters();

            copy.CopyFrom(source, new AcquisitionParameterCopyOptions { IgnoreFocus = ignoreFocus });
            // Changing the source after the copy shows Channels and WDInterpolationData were
            // copied apart, and CopyFrom(null) then leaves the copy as it was.
            source.Channels[0].Name = "GFP";
            source.WDInterpolationData.Point1Distance = null;
            copy.CopyFrom(null);

            // With IgnoreFocus the fresh copy's Focus stays null; the other fields copy either
            // way.
            Assert.Equal(ignoreFocus ? null : source.Focus, copy.Focus);
            Assert.Equal(4, copy.NumberOfPlanes);
            Assert.Equal(1, copy.AutoFocusChannel);
            Assert.Equal("DAPI", copy.Channels.Single().Name);
            Assert.Equal(3, copy.WDInterpolationData.Point1Distance.Value.Micrometers);
        }

        // The Z-stack a tile acquisition sends to LA (TileAcquisitionTask.GetZStackInfo, internal).
        [Theory]
        [InlineData(ZStackOption.None, 2.0, 100.0, null)]
        [InlineData(ZStackOption.Relative, null, 100.0, "Spacing not provided.")]
        [InlineData(ZStackOption.Absolute, 2.0, null, "Absolute Z-Stack requires FocusStart position.")]
        [InlineData(ZStackOption.Absolute, 2.0, 100.0, null)]
        public void ZStackNeedsSpacingAndStart(ZStackOption option, double? spacingUm, double? startUm, string error)
        {
            // FocusStart is given in millimeters (100 µm becomes 0.1 mm), so the Z-stack code has
            // to convert units.
            var parameters = new LaAcquisitionParameters
            {
                ZStackOption = option,
                NumberOfPlanes = 5,
                Spacing = spacingUm.HasValue ? new RLength(spacingUm.Value, Unit.Micrometers) : null,
                FocusStart = startUm.HasValue ? new RLength(startUm.Value / 1000, Unit.Millimeters) : null
            };
            ZStackInfo info = null;
            var exception = Record.Exception(() => info = TileAcquisitionTask.GetZStackInfo(host.Plugin.MicroscopeManager, parameters));

            if (error != null)
            {
                // Assert.IsType demands exactly ArgumentException, not a subclass.
                Assert.Equal(error, Assert.IsType<ArgumentException>(exception).Message);
                return;
            }
            Assert.Null(exception);
            // None yields no Z-stack at all and no error, even with spacing and start set.
            Assert.Equal(option == ZStackOption.None, info == null);
            if (info != null)
            {
                Assert.Equal(2, info.ZStepUm);
                // Compared to six decimals because the millimeter round trip can leave
                // floating-point error.
                Assert.Equal(100, info.ZStartPositionUm, 6);
                Assert.Equal(5, info.NbPlanes);
                // The return position is the manager's current focus, read in micrometers.
                Assert.Equal(host.Plugin.MicroscopeManager.CurrentFocus.Micrometers, info.ZReturnPositionUm);
            }
        }
    }
}
