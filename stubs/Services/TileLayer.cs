// Stand-in for the host application's tile layer and its tiles (ITileLayer, ITile).
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;

namespace HostStandIns
{
    // A grid of Rows x Columns tiles at Origin. Overlaps are fractions of a tile (0.1 = 10 %).
    public class HostTileLayer : ITileLayer
    {
        private readonly List<IChannelDefinition> channels = new List<IChannelDefinition>();
        private List<HostTile> tiles = new List<HostTile>();
        private uint rows;
        private uint columns;

        public HostTileLayer(string displayName, Guid pluginGuid, Position origin, uint rows, uint columns, Length tileHfw)
        {
            DisplayName = displayName;
            PluginGuid = pluginGuid;
            Origin = origin;
            this.rows = rows;
            this.columns = columns;
            BuildTiles();
            TileHfw = tileHfw;
        }

        public Guid Guid { get; } = Guid.NewGuid();

        public string DisplayName { get; set; }

        public Guid PluginGuid { get; set; }

        public Position Origin { get; set; }

        // Changing the grid makes a new set of tiles, all queued.
        public uint Rows
        {
            get { return rows; }
            set { rows = value; BuildTiles(); }
        }

        public uint Columns
        {
            get { return columns; }
            set { columns = value; BuildTiles(); }
        }

        public uint Planes { get; set; } = 1;

        public uint TimeFrames { get; set; } = 1;

        public double HorizontalOverlap { get; set; }

        public double VerticalOverlap { get; set; }

        public Length TileHfw { get; set; }

        // The tile's height follows its pixel aspect ratio; a square tile until the pixel size is known.
        public Length TileVfw
        {
            get { return TilePixelWidth > 0 ? Length.FromMicrometers(TileHfw.Micrometers * TilePixelHeight / TilePixelWidth) : TileHfw; }
        }

        // Width of the whole grid; setting it keeps the tile size and changes the number of columns to cover it.
        public Length TotalHfw
        {
            get { return Length.FromMicrometers(TileHfw.Micrometers * (1 + (Columns - 1) * (1 - HorizontalOverlap))); }
            set
            {
                double step = TileHfw.Micrometers * (1 - HorizontalOverlap);
                if (step > 0)
                {
                    Columns = (uint)Math.Max(1, 1 + Math.Ceiling((value.Micrometers - TileHfw.Micrometers) / step - 1e-9));
                }
            }
        }

        public int TilePixelWidth { get; set; }

        public int TilePixelHeight { get; set; }

        public Length FirstPlaneDistance { get; set; }

        public Length PlaneSpacing { get; set; }

        public object PixelFormat { get; set; }

        public LayerPermission Permissions { get; set; } = LayerPermission.MoveOnCanvas | LayerPermission.Move | LayerPermission.Delete;

        // Set by the selection service.
        public bool IsSelected { get; internal set; }

        // Sparse: the host took some tiles that are not acquired off the queue.
        public bool IsSparse
        {
            get { return tiles.Any(t => !t.Queued && !t.Acquired); }
        }

        public bool HasAcquiredTiles
        {
            get { return tiles.Any(t => t.Acquired); }
        }

        public bool AllTilesAreAcquired
        {
            get { return tiles.All(t => t.Acquired); }
        }

        public bool AutoHistogramEqualization { get; set; }

        public IEnumerable<ITile> Tiles
        {
            get { return tiles; }
        }

        public IList<IChannelDefinition> ChannelDefinitions
        {
            get { return channels; }
        }

        public int ReferenceChannelIndex { get; set; }

        // Name and z distance per plane index, as SetPlaneInfo gave them.
        public IDictionary<int, Tuple<string, Length>> PlaneInfo { get; } = new Dictionary<int, Tuple<string, Length>>();

        public HostTile GetTile(int row, int column)
        {
            return tiles.FirstOrDefault(t => t.Row == row && t.Column == column);
        }

        public void ClearChannels()
        {
            channels.Clear();
        }

        // A new definition, not yet in the layer: AddChannel adds it.
        public IChannelDefinition CreateChannel()
        {
            return new ChannelDefinition();
        }

        public void AddChannel(IChannelDefinition channelDefinition)
        {
            channels.Add(channelDefinition);
        }

        public void SetPlaneInfo(int planeIndex, string name, Length distance)
        {
            PlaneInfo[planeIndex] = Tuple.Create(name, distance);
        }

        private void BuildTiles()
        {
            tiles = (from row in Enumerable.Range(0, (int)rows)
                     from column in Enumerable.Range(0, (int)columns)
                     select new HostTile(row, column)).ToList();
        }
    }

    // Queued: waiting to be acquired. The image data service marks progress on it.
    public class HostTile : ITile
    {
        public HostTile(int row, int column)
        {
            Row = row;
            Column = column;
        }

        public int Row { get; }

        public int Column { get; }

        public bool Queued { get; set; } = true;

        public bool Acquiring { get; set; }

        public int ImageCount { get; set; }

        public bool Acquired
        {
            get { return ImageCount > 0; }
        }
    }
}
