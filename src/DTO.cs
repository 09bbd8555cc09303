/*
 * Event argument types for tile progress, acquired tiles and channel property changes. The three
 * tile classes are settable property bags filled in by whoever raises the event, while
 * AcquisitionChannelPropertyChangedEventArgs is fixed by its constructor.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Types;
using Maps.Common.Utils.Logging;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// TileStartEventArgs message! 
    /// </summary>
    public class TileStartEventArgs : EventArgs
    {
        /// <summary>
        /// Row, Column and TileLayerGuid are plain settable values with no range checks here.
        /// </summary>
        public int Row { get; set; }
        public int Column { get; set; }
        public Guid TileLayerGuid { get; set; }
    }


    /// <summary>
    /// TileFinishEventArgs message 
    /// </summary>
    public class TileFinishEventArgs : EventArgs
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public Guid TileLayerGuid { get; set; }
    }

    /// <summary>
    /// TileAcquiredEventArgs message.
    /// </summary>
    public class TileAcquiredEventArgs : EventArgs
    {
        public Guid TileLayerGuid { get; set; }
        public Position StagePosition { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Declared int here, whereas LaAcquisitionChannel keeps its pixel bounds as ushort (0 to
        /// 65535).
        /// </summary>
        public int PixelMin { get; set; }
        public int PixelMax { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        /// <summary>
        /// Channel, Plane and TimeFrame are stored as given, with no range checks.
        /// </summary>
        public int Channel { get; set; }
        public int Plane { get; set; }
        public int TimeFrame { get; set; }
    }

    public class AcquisitionChannelPropertyChangedEventArgs : EventArgs
    {
        public AcquisitionChannelPropertyChangedEventArgs(IAcquisitionChannel channel, string propertyName)
        {
            Channel = channel;
            PropertyName = propertyName;
        }

        /// <summary>
        /// Private setters: only the constructor assigns Channel and PropertyName.
        /// </summary>
        public IAcquisitionChannel Channel { get; private set; }
        public string PropertyName { get; private set; }
    }
}
