// Stand-in for the host application's layers manager service (ILayersManagerService): the project's layers and their sizes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base;

namespace HostStandIns
{
    public class LayersManagerService : ILayersManagerService
    {
        private readonly List<ILayer> layers = new List<ILayer>();

        public void AddLayer(ILayer layer)
        {
            lock (layers) layers.Add(layer);
        }

        public ILayer FindLayer(Guid layerGuid)
        {
            lock (layers) return layers.FirstOrDefault(l => l.Guid == layerGuid);
        }

        public IEnumerable<ILayer> GetAllLayers()
        {
            lock (layers) return layers.ToList();
        }

        // The new layer belongs to the plug-in whose tile layer manager the parameters name.
        public ITileLayer CreateNewTileLayer(TileLayerCreationParameters parameters)
        {
            var pluginGuid = parameters.TileLayerManager is IPluginDescriptor plugin ? plugin.PluginGuid : Guid.Empty;
            var layer = new HostTileLayer(parameters.Name, pluginGuid, parameters.Position, parameters.Rows, parameters.Columns, parameters.TileHfw);
            AddLayer(layer);
            return layer;
        }

        // Answers at once: size's ValueChanged is raised before this returns.
        public void CalculateLayerDataSize(ITileLayer layer, AsyncValue<LayerDataSize> size)
        {
            var acquiredTiles = layer.Tiles.OfType<HostTile>().Count(t => t.Acquired);
            size.SetValue(new LayerDataSize(Estimate(layer, layer.Rows * layer.Columns).Bytes, Estimate(layer, acquiredTiles).Bytes));
        }

        public Task<DataSize> EstimateLayerCoreDataSizeAsync(ITileLayer layer)
        {
            return Task.FromResult(Estimate(layer, layer.Rows * layer.Columns));
        }

        // Each pyramid level halves the grid (rounding up) until one tile is left.
        public Task<DataSize> EstimatePyramidDataSizeAsync(ITileLayer layer)
        {
            long tiles = 0, rows = layer.Rows, columns = layer.Columns;
            while (rows > 1 || columns > 1)
            {
                rows = (rows + 1) / 2;
                columns = (columns + 1) / 2;
                tiles += rows * columns;
            }
            return Task.FromResult(Estimate(layer, tiles));
        }

        // One 16-bit image file per tile, channel, plane and time frame.
        private static DataSize Estimate(ITileLayer layer, long tiles)
        {
            long files = tiles * Math.Max(1, layer.ChannelDefinitions.Count) * layer.Planes * layer.TimeFrames;
            return new DataSize(files * layer.TilePixelWidth * layer.TilePixelHeight * 2, files);
        }
    }
}
