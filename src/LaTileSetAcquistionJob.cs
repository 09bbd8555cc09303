using System;
using System.Runtime.Serialization;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// The message body of a tile set acquisition job. Only the tile layer's GUID is saved; the
    /// layer itself is set again by Initialize when a saved job is loaded.
    /// </summary>
    [DataContract(IsReference = true)]
    public class LaTileSetAcquistionJob : LaAcquisitionJob, IAcquisitionJob
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public LaTileSetAcquistionJob()
        {
            this.UsesMicroscope = true;
        }

        /// <summary>
        /// Creates a job for the given tile layer.
        /// </summary>
        public LaTileSetAcquistionJob(ITileLayer tileLayer, ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache, ILaMicroscopeManager laMicroscopeManager, ITileLayerManager tileLayerManager)
            : this()
        {
            Initialize(tileLayer, tileLayerDataCache, laMicroscopeManager, tileLayerManager);
            this.DisplayName = string.Format("Acquire {0}", tileLayer.DisplayName);
        }

        /// <summary>
        /// GUID of the tile layer to acquire.
        /// </summary>
        [DataMember]
        public Guid TileLayerGuid { get; set; }

        /// <summary>
        /// The tile layer to acquire; null until the job is initialized.
        /// </summary>
        public ITileLayer TileLayer { get; private set; }

        /// <summary>
        /// Disk space the remaining tiles need.
        /// </summary>
        [DataMember]
        public long DataSpaceNeeded { get; set; }

        /// <summary>
        /// Binds the job to its tile layer.
        /// </summary>
        public void Initialize(ITileLayer tileLayer, ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache, ILaMicroscopeManager laMicroscopeManager, ITileLayerManager tileLayerManager)
        {
            this.TileLayer = tileLayer;
            this.TileLayerGuid = tileLayer.Guid;
        }
    }
}
