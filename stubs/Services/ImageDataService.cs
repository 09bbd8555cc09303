// Stand-in for the host application's image data service (IImageDataService): records every image it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace HostStandIns
{
    public class ImageDataService : IImageDataService
    {
        private readonly LayersManagerService layersManagerService;
        private readonly List<AddedImage> images = new List<AddedImage>();

        // Tile progress is marked on the tiles of the layers this service holds.
        public ImageDataService(LayersManagerService layersManagerService)
        {
            this.layersManagerService = layersManagerService;
        }

        // In the order they came.
        public IList<AddedImage> Images
        {
            get { lock (images) return images.ToList(); }
        }

        public void TileStarted(Guid tileLayerGuid, int row, int column)
        {
            var tile = FindTile(tileLayerGuid, row, column);
            if (tile != null)
            {
                tile.Acquiring = true;
            }
        }

        public void TileFinished(Guid tileLayerGuid, int row, int column)
        {
            var tile = FindTile(tileLayerGuid, row, column);
            if (tile != null)
            {
                tile.Acquiring = false;
                tile.Queued = false;
            }
        }

        public void TileAcquired(string filePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame,
            object metadata, ushort pixelMin, ushort pixelMax, bool isReacquisition, object histogram)
        {
            var tile = FindTile(tileLayerGuid, row, column);
            if (tile != null)
            {
                tile.ImageCount++;
            }
            Add("Tile", filePath, $"layer {tileLayerGuid} row {row} column {column} plane {plane} channel {channel} time frame {timeFrame}, pixels {pixelMin}-{pixelMax}");
        }

        public void AddSnapshotToProject(string filePath, ImageGroupDescriptor group, Position position, Length hfw)
        {
            Add("Snapshot", filePath, $"at ({position.X}, {position.Y}), HFW {hfw}");
        }

        public void AddPreviewImageToProject(string filePath, PreviewGroupDescriptor group, Position position, Length hfw)
        {
            Add("Preview", filePath, $"at ({position.X}, {position.Y}), HFW {hfw}");
        }

        public void AddNavigationImageToProject(string filePath, string displayName, Position center, Length hfw, Length vfw)
        {
            Add("Navigation", filePath, $"'{displayName}' at ({center.X}, {center.Y}), {hfw} x {vfw}");
        }

        private HostTile FindTile(Guid tileLayerGuid, int row, int column)
        {
            return (layersManagerService.FindLayer(tileLayerGuid) as HostTileLayer)?.GetTile(row, column);
        }

        private void Add(string kind, string filePath, string description)
        {
            lock (images) images.Add(new AddedImage(kind, filePath, description));
        }
    }

    // Kind is Tile, Snapshot, Preview or Navigation.
    public class AddedImage
    {
        public AddedImage(string kind, string filePath, string description)
        {
            Kind = kind;
            FilePath = filePath;
            Description = description;
        }

        public string Kind { get; }

        public string FilePath { get; }

        public string Description { get; }

        public override string ToString() => $"{Kind} {FilePath} {Description}";
    }
}
