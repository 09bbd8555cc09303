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
        /// <summary>
        /// One manager is shared by every test in this class; each test counts on it never having
        /// been connected.
        /// </summary>
        private static readonly LaMicroscopeManager Manager = new LaExample.Host().Plugin.MicroscopeManager;

        private static readonly object Key = new object();

        private static readonly Position Origin = new Position(Length.FromMicrometers(0), Length.FromMicrometers(0));

        /// <summary>
        /// Keyed by name because InlineData takes only constants, and a delegate cannot be an
        /// attribute argument.
        /// </summary>
        private static readonly Dictionary<string, Action> Calls = new Dictionary<string, Action>
        {
            ["MoveTo"] = () => Manager.MoveTo(Key, Origin),
            ["SetCurrentFocus"] = () => Manager.SetCurrentFocus(Key, Length.FromMicrometers(10)),
            ["RunAutofocus"] = () => Manager.RunAutofocus(Key, Length.FromMicrometers(1)),
            ["GetExposure"] = () => Manager.GetExposure(),
            ["StartLiveStream"] = () => Manager.StartLiveStream(),
        };

        [Theory]
        [InlineData("MoveTo")]
        [InlineData("SetCurrentFocus")]
        [InlineData("RunAutofocus")]
        [InlineData("GetExposure")]
        [InlineData("StartLiveStream")]
        public void MembersThatNeedTheMicroscopeThrowNotConnected(string member)
        {
            // Checked first, so that the throw below comes from the disconnected state.
            Assert.False(Manager.IsConnected);
            Assert.Throws<MicroscopeNotConnectedException>(Calls[member]);
        }

        [Fact]
        public void DisconnectedManagerOffersNothingAndKeepsItsShadingChoice()
        {
            Assert.False(Manager.CheckChannelAvailability(new LaAcquisitionParameters(), out List<string> missing));
            // Disconnected, the check fails without naming any channel as missing.
            Assert.Empty(missing);
            Assert.False(Manager.IsNavCamSupported);

            // The microscope is set first; when that fails the stored choice stays as it was.
            ShadingCorrectionSaveChoice before = Manager.CurrentShadingCorrection;
            // ThrowsAny because the not-connected exception arrives wrapped; only the inner
            // exception's type is pinned.
            Exception error = Assert.ThrowsAny<Exception>(() => Manager.CurrentShadingCorrection = ShadingCorrectionSaveChoice.Apply);
            Assert.IsType<MicroscopeNotConnectedException>(error.InnerException);
            Assert.Equal(before, Manager.CurrentShadingCorrection);
        }
    }
}
