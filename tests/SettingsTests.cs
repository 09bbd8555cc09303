// Settings: the dll config as the manager reads it, LaMicroscopeSettings' DataContract, and feature support by version.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using HostStandIns;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Xunit;

namespace LaManager.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void DllConfigValuesReachTheManager()
        {
            var host = new LaExample.Host();
            LaMicroscopeManager manager = host.Plugin.MicroscopeManager;

            // Sim on and Online off: the manager read the simulator (the network proxy would leave "Unknown" and 0.0).
            var simulator = new LaServiceSimulator(null);
            // Online and IsSimulation are read through the type, so they hold process-wide state
            // rather than anything tied to this manager instance.
            Assert.False(LaMicroscopeManager.Online);
            Assert.True(LaMicroscopeManager.IsSimulation);
            // The extra simulator serves only as a reference for the model and version strings;
            // the check relies on every simulator reporting the same values.
            Assert.Equal(simulator.GetMicroscopeModel(), manager.MicroscopeModel);
            Assert.Equal(simulator.GetSoftwareVersion(), manager.MicroscopeVersion);

            Assert.Equal(Length.FromMicrometers(0.5), manager.FocusStepSizeLimits.Min);
            Assert.Equal(Length.FromMicrometers(1000), manager.FocusStepSizeLimits.Max);
            // Comparing 0.5f exactly is sound because one half is exactly representable as a
            // float.
            Assert.Equal(0.5f, LaMicroscopeManager.DefaultWhiteTailPercent);
            Assert.Equal(0.5f, LaMicroscopeManager.DefaultBlackTailPercent);

            // cryoHolders: only the configured holder puts the manager in cryo mode.
            host.Holders.CurrentHolder = new HolderInfo(new Guid("5C3B2F0E-6D1A-4E8B-9A27-3F4C8D1E2B60"));
            // The mode changes right after the holder does, so the manager derives it from the
            // host's current holder; a random Guid stands for any holder not configured.
            Assert.Equal(CryoOption.Cryo, manager.CurrentCryoMode);
            host.Holders.CurrentHolder = new HolderInfo(Guid.NewGuid());
            Assert.Equal(CryoOption.NoCryo, manager.CurrentCryoMode);
        }

        [Fact]
        public void GammaDefaultsSurviveADataContractRoundTrip()
        {
            var settings = new LaMicroscopeSettings();
            settings.GammaDefaults["GFP"] = 0.7;
            settings.GammaDefaults["DAPI"] = 1.4;
            var serializer = new DataContractSerializer(typeof(LaMicroscopeSettings));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, settings);
            // Rewinding is required: after WriteObject the stream sits at its end and ReadObject
            // would find nothing to read.
            stream.Position = 0;

            var loaded = (LaMicroscopeSettings)serializer.ReadObject(stream);

            // Both sides are sorted by key because dictionary enumeration order is not guaranteed
            // after deserialization; the pairs then compare one by one, so a missing, extra or
            // changed entry fails.
            Assert.Equal(settings.GammaDefaults.OrderBy(p => p.Key), loaded.GammaDefaults.OrderBy(p => p.Key));
        }

        [Theory]
        [InlineData("2.4.0.17", "")]
        [InlineData("2.4.0.18", "ZStep TimeSeries")]
        [InlineData("2.5.0.11", "ZStep TimeSeries Interlock")]
        [InlineData("2.5.0.15", "ZStep TimeSeries Interlock CustomButtons Cryo")]
        [InlineData("2.5.0.21", "ZStep TimeSeries Interlock CustomButtons Cryo Shading")]
        [InlineData("2.5.0.22", "ZStep TimeSeries Interlock CustomButtons Cryo Shading Tilt")]
        [InlineData("2.5.0.32", "ZStep TimeSeries Interlock CustomButtons Cryo Shading Tilt Predefined")]
        [InlineData("2.5.0.33", "ZStep TimeSeries Interlock CustomButtons Cryo Shading Tilt Predefined InfoBoard")]
        [InlineData("2.6.1.0", "ZStep TimeSeries Interlock CustomButtons Cryo Shading Tilt Predefined InfoBoard NavCam TLContrast")]
        public void FeaturesFollowTheServiceVersion(string version, string expected)
        {
            var f = new LaFeatureSupport(new Version(version));
            var features = new (string Name, bool On)[]
            {
                ("ZStep", f.SupportsZStep), ("TimeSeries", f.SupportsTimeSeries), ("Interlock", f.SupportsInterlock),
                ("CustomButtons", f.SupportsCustomButtons), ("Cryo", f.SupportsCryo), ("Shading", f.SupportsShadingCorrection),
                ("Tilt", f.SupportsTiltCorrection), ("Predefined", f.PredefinedExperiments), ("InfoBoard", f.SupportsInfoBoard),
                ("NavCam", f.SupportsNavCam), ("TLContrast", f.SupportsTLContrast)
            };

            Assert.Equal(expected, string.Join(" ", features.Where(x => x.On).Select(x => x.Name)));
        }
    }
}
