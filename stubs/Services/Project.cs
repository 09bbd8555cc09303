// Stand-in for the host application's project classes (Rendario.Applications.Perseus.Project): legacy tile layer, channel.
using System;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    // A tile layer as an older project file holds it, before a plug-in imports it.
    public class TileLayer
    {
        public Guid PluginGuid { get; set; }

        public object CompatibilityAcquisitionParameters { get; set; }

        public Rendario.Types.Length PlaneSpacing { get; set; }

        public Rendario.Types.Length FirstPlaneDistance { get; set; }
    }

    // Colours hold System.Windows.Media.Color values (see IChannelDefinition).
    public class ChannelDefinition : IChannelDefinition
    {
        public Guid Guid { get; } = Guid.NewGuid();

        public string DisplayName { get; set; }

        public object DisplayColor { get; set; }

        public object IntensityColor { get; set; }

        public bool IsAdditive { get; set; }

        public double Gamma { get; set; } = 1;

        public ushort UserMinPixelIntensity { get; set; }

        public ushort UserMaxPixelIntensity { get; set; } = ushort.MaxValue;

        public bool ZeroIsTransparent { get; set; }
    }
}
