using System;
using System.Configuration;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Extension to general Tile layer limits
    /// </summary>
    public class LaTileLayerLimits : ITileLayerLimits
    {
        private readonly ITileLayer layer;
        private readonly ILaMicroscopeManager microscopeManager;

        // setting it to 10000 by default
        private uint tilesMax;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="layer">Layer that controls the tile/map parameters</param>
        /// <param name="microscopeManager">Microscope manager</param>
        public LaTileLayerLimits(ITileLayer layer, ILaMicroscopeManager microscopeManager)
        {
            this.layer = layer;
            this.microscopeManager = microscopeManager;
            // Default of 10000 tiles, replaced by the MaxTilesInTileSet app setting when it is
            // present and non-empty.
            tilesMax = 10000;

            if (!String.IsNullOrEmpty (ConfigurationManager.AppSettings ["MaxTilesInTileSet"])) 
                tilesMax = UInt32.Parse (ConfigurationManager.AppSettings ["MaxTilesInTileSet"]);
        }
        
        /// <summary>
        /// Maximum allowable number of tiles in single set
        /// </summary>
        public uint TilesMax
        {
            get { return tilesMax; }
        }

        /// <summary>
        /// Maximum allowable number of columns in single set
        /// </summary>
        public uint ColumnsMax
        {
            get
            {
                // Keeps Rows times Columns at or below TilesMax; 10000 tiles with 40 rows allows
                // 250 columns. Zero rows would throw DivideByZeroException.
                return TilesMax / layer.Rows;
            }
        }
        /// <summary>
        /// Minimum allowable number of columns in single set
        /// </summary>
        public uint ColumnsMin
        {
            get { return 1; }
        }

        /// <summary>
        /// Maximum allowable number of rows in single set
        /// </summary>
        public uint RowsMax
        {
            get
            {
                // Same rule as ColumnsMax with the axes swapped; 10000 tiles with 25 columns
                // allows 400 rows.
                return TilesMax / layer.Columns;
            }
        }
        /// <summary>
        /// Minimum allowable number of rows in single set
        /// </summary>
        public uint RowsMin
        {
            get { return 1; }
        }

        /// <summary>
        /// Maximum allowable value of Overlap between tiles in one tile Set
        /// </summary>
        public double OverlapMax
        {
            // Overlap is a fraction of the tile, so 0.8 means 80 percent.
            get { return 0.8; }
        }
        /// <summary>
        /// Minimum allowable value of Overlap between tiles in one tile Set
        /// </summary>
        public double OverlapMin
        {
            get { return 0; }
        }

        /// <summary>
        /// Maximum allowable value of tile HFW
        /// </summary>
        public Length TileHfwMax
        {
            get { return Length.FromMeters(1); }
        }
        /// <summary>
        /// Minimum allowable value of tile HFW
        /// </summary>
        public Length TileHfwMin
        {
            get { return Length.FromMeters(0); }
        }

        /// <summary>
        /// Maximum allowable value of XY anchor of tile set
        /// </summary>
        public Length OriginMax
        {
            // XY origin is bounded to plus or minus 90 mm.
            get { return Length.FromMeters(90e-3); }
        }
        /// <summary>
        /// Minimum allowable value of XY anchor of tile set
        /// </summary>
        public Length OriginMin
        {
            get { return Length.FromMeters(-90e-3); }
        }

        /// <summary>
        /// Maximum allowable value of R anchor of tile set
        /// </summary>
        public Angle OriginRMax
        {
            get
            {
                // The R range of plus or minus 600 degrees exceeds one full turn.
                return Angle.FromDegrees(600);
            }
        }
        /// <summary>
        /// Minimum allowable value of R anchor of tile set
        /// </summary>

        public Angle OriginRMin
        {
            get
            {
                return Angle.FromDegrees(-600);
            }
        }

        /// <summary>
        /// Maximum allowable value of Tilt anchor of tile set
        /// </summary>
        public Angle OriginTiltMax
        {
            get { return Angle.FromDegrees(60); }
        }
        /// <summary>
        /// Minimum allowable value of Tilt anchor of tile set
        /// </summary>
        public Angle OriginTiltMin
        {
            // Tilt range is asymmetric: from -10 to 60 degrees.
            get { return Angle.FromDegrees(-10); }
        }

        /// <summary>
        /// Maximum allowable value of Z anchor of tile set
        /// </summary>
        public Length OriginZMax
        {
            // Z origin is bounded from 0 to 20 mm.
            get { return Length.FromMeters(20e-3); }
        }
        /// <summary>
        /// Minimum allowable value of Z anchor of tile set
        /// </summary>

        public Length OriginZMin
        {
            get { return Length.FromMeters(0); }
        }

        /// <summary>
        /// Occurs when limits for the Tile HFW have been changed
        /// </summary>
        public event EventHandler TileHfwLimitsChanged;

        /// <summary>
        /// Occurs when limits for the Tile Set Columns number have been changed
        /// </summary>
        public event EventHandler ColumnsLimitsChanged;

        /// <summary>
        /// Occurs when limits for Tile set Origin anchor are changed
        /// </summary>
        public event EventHandler OriginLimitsChanged;

        /// <summary>
        /// Occurs when limits for Tile set Origin R anchor are changed
        /// </summary>
        public event EventHandler OriginRLimitsChanged;

        /// <summary>
        /// Occurs when limits for Tile set Origin Tilt anchor are changed
        /// </summary>
        public event EventHandler OriginTiltLimitsChanged;

        /// <summary>
        /// Occurs when limits for Tile set Origin Z anchor are changed
        /// </summary>
        public event EventHandler OriginZLimitsChanged;

        /// <summary>
        /// Occurs when limits for the Tile Set Rows number have been changed
        /// </summary>
        public event EventHandler RowsLimitsChanged;

        private void OnTileHfwLimitsChanged()
        {
            // The handler is copied first so an unsubscribe on another thread between the check
            // and the call cannot cause a null call.
            var handler = TileHfwLimitsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnColumnsLimitsChanged()
        {
            var handler = ColumnsLimitsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnRowsLimitsChanged()
        {
            var handler = RowsLimitsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnOriginLimitsChanged()
        {
            var handler = OriginLimitsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnOriginZLimitsChanged()
        {
            var handler = OriginZLimitsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnOriginRLimitsChanged()
        {
            var handler = OriginRLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnOriginTiltLimitsChanged()
        {
            var handler = OriginTiltLimitsChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
