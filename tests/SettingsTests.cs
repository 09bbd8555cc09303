using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Xunit;

namespace LaManager.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void DllConfigReachesTheManager()
        {
            Assert.True(LaMicroscopeManager.IsSimulation);
        }
    }
}
