// The manager while disconnected (here WPF is absent, so the connect to the simulator fails and it stays so).
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Xunit;
using MicroscopeNotConnectedException = Maps.Plugins.Interfaces.MicroscopeNotConnectedException;

namespace LaManager.Tests
{
    public class ConnectionTests
    {
        private static readonly LaMicroscopeManager Manager = new LaExample.Host().Plugin.MicroscopeManager;

        private static readonly object Key = new object();

        private static readonly Position Origin = new Position(Length.FromMicrometers(0), Length.FromMicrometers(0));

        private static readonly Dictionary<string, Action> Calls = new Dictionary<string, Action>
        {
            ["MoveTo"] = () => Manager.MoveTo(Key, Origin),
            ["MoveToAsync"] = () => Manager.MoveToAsync(Key, Origin),
            ["SetCurrentFocus"] = () => Manager.SetCurrentFocus(Key, Length.FromMicrometers(10)),
            ["FocusStepUp"] = () => Manager.FocusStepUp(),
            ["StartAutofocus"] = () => Manager.StartAutofocus(Key),
            ["RunAutofocus"] = () => Manager.RunAutofocus(Key, Length.FromMicrometers(1)),
            ["GetExposure"] = () => Manager.GetExposure(),
            ["GetIntensity"] = () => Manager.GetIntensity(),
            ["StartLiveStream"] = () => Manager.StartLiveStream(),
            ["StopLiveStreamAndWait"] = () => Manager.StopLiveStreamAndWait(),
            ["GetNyquistZStep"] = () => Manager.GetNyquistZStep(),
            ["ExecutePredefinedExperiment"] = () => Manager.ExecutePredefinedExperiment("any"),
            ["GrabImageToDisk"] = () => Manager.GrabImageToDisk(Key, null),
            ["CreateTileAcquisitionTask"] = () => Manager.CreateTileAcquisitionTask(Key, null, null)
        };

        [Theory]
        [InlineData("MoveTo")]
        [InlineData("MoveToAsync")]
        [InlineData("SetCurrentFocus")]
        [InlineData("FocusStepUp")]
        [InlineData("StartAutofocus")]
        [InlineData("RunAutofocus")]
        [InlineData("GetExposure")]
        [InlineData("GetIntensity")]
        [InlineData("StartLiveStream")]
        [InlineData("StopLiveStreamAndWait")]
        [InlineData("GetNyquistZStep")]
        [InlineData("ExecutePredefinedExperiment")]
        [InlineData("GrabImageToDisk")]
        [InlineData("CreateTileAcquisitionTask")]
        public void MembersThatNeedTheMicroscopeThrowNotConnected(string member)
        {
            Assert.False(Manager.IsConnected);
            Assert.Throws<MicroscopeNotConnectedException>(Calls[member]);
        }

        [Fact]
        public void DisconnectedManagerOffersNothingAndKeepsItsShadingChoice()
        {
            Assert.False(Manager.CheckChannelAvailability(new LaAcquisitionParameters(), out List<string> missing));
            Assert.Empty(missing);
            Assert.False(Manager.IsNavCamSupported);
            Assert.False(Manager.IsTimeSeriesSupported);

            // The interlock and info boards need the microscope: without it they do nothing.
            Manager.ResetInterlock();
            Manager.ActivateInfoBoards(true);

            // The microscope is set first; when that fails the stored choice stays as it was.
            ShadingCorrectionSaveChoice before = Manager.CurrentShadingCorrection;
            Exception error = Assert.ThrowsAny<Exception>(() => Manager.CurrentShadingCorrection = ShadingCorrectionSaveChoice.Apply);
            Assert.IsType<MicroscopeNotConnectedException>(error.InnerException);
            Assert.Equal(before, Manager.CurrentShadingCorrection);
        }
    }
}
