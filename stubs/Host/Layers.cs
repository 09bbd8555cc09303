// Stand-in for the host application's layer contracts (Maps.Plugins.Interfaces): tile layers, channels, templates, sizes.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    public interface ILayer
    {
        Guid Guid { get; }

        string DisplayName { get; }
    }

    public interface ITile
    {
        bool Queued { get; }

        int Row { get; }

        int Column { get; }
    }

    // Colours are System.Windows.Media.Color in the host; object keeps PresentationCore out of the stand-ins.
    public interface IChannelDefinition
    {
        Guid Guid { get; }

        string DisplayName { get; set; }

        object DisplayColor { get; set; }

        object IntensityColor { get; set; }

        bool IsAdditive { get; set; }

        double Gamma { get; set; }

        ushort UserMinPixelIntensity { get; set; }

        ushort UserMaxPixelIntensity { get; set; }

        bool ZeroIsTransparent { get; set; }
    }

    public interface ITileLayer : ILayer
    {
        Guid PluginGuid { get; }

        uint Rows { get; }

        uint Columns { get; }

        uint Planes { get; set; }

        uint TimeFrames { get; set; }

        double HorizontalOverlap { get; set; }

        double VerticalOverlap { get; set; }

        Length TileHfw { get; set; }

        Length TileVfw { get; }

        Length TotalHfw { get; set; }

        int TilePixelWidth { get; set; }

        int TilePixelHeight { get; set; }

        Position Origin { get; }

        Length FirstPlaneDistance { get; set; }

        Length PlaneSpacing { get; set; }

        // System.Windows.Media.PixelFormat in the host (see IChannelDefinition).
        object PixelFormat { get; set; }

        LayerPermission Permissions { get; set; }

        bool IsSelected { get; }

        bool IsSparse { get; }

        bool HasAcquiredTiles { get; }

        bool AllTilesAreAcquired { get; }

        bool AutoHistogramEqualization { get; set; }

        IEnumerable<ITile> Tiles { get; }

        IList<IChannelDefinition> ChannelDefinitions { get; }

        int ReferenceChannelIndex { get; set; }

        void ClearChannels();

        IChannelDefinition CreateChannel();

        void AddChannel(IChannelDefinition channelDefinition);

        void SetPlaneInfo(int planeIndex, string name, Length distance);
    }

    [Flags]
    public enum LayerPermission
    {
        None = 0,
        MoveOnCanvas = 1,
        Move = 2,
        Delete = 4
    }

    public interface ITileLayerManager
    {
    }

    public interface ITileLayerLimits
    {
    }

    public interface ITileSetTemplate
    {
        ITileLayer TileLayer { get; }

        string Mode { get; }

        object PluginParametersObject { get; set; }

        string SerializedPluginParameters { get; set; }
    }

    public interface ITileSetTemplateManager
    {
    }

    public enum AlignmentType
    {
        Fastalign,
        DriftCorrection
    }

    public class OutlineEventArgs : EventArgs
    {
        public OutlineEventArgs(ITileLayer layer, System.Drawing.Color color)
        {
        }
    }

    // Estimated disk use: bytes and number of files, summed part by part.
    public class DataSize
    {
        public DataSize(long bytes, long files)
        {
            Bytes = bytes;
            Files = files;
        }

        public long Bytes { get; }

        public long Files { get; }

        public static DataSize operator +(DataSize a, DataSize b) => new DataSize(a.Bytes + b.Bytes, a.Files + b.Files);
    }

    public class PreviewTileLayerCreationParameters
    {
        public PreviewTileLayerCreationParameters(Length x, Length y, Angle layerRotation, Length width, Length height, Angle stageRotation)
        {
            X = x;
            Y = y;
            LayerRotation = layerRotation;
            Width = width;
            Height = height;
            StageRotation = stageRotation;
        }

        public Length X { get; }

        public Length Y { get; }

        public Angle LayerRotation { get; }

        public Length Width { get; }

        public Length Height { get; }

        public Angle StageRotation { get; }
    }

    // What ILayersManagerService.CreateNewTileLayer builds a layer from.
    public class TileLayerCreationParameters
    {
        public TileLayerCreationParameters(Position position, bool isOrigin)
        {
            Position = position;
        }

        public Position Position { get; }

        public string Name { get; set; }

        public object TargetGroup { get; set; }

        public Angle AreaRotation { get; set; }

        public uint Rows { get; set; }

        public uint Columns { get; set; }

        public Length TileHfw { get; set; }

        public ITileLayerManager TileLayerManager { get; set; }
    }
}
