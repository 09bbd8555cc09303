using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Job acquires LA images
    /// </summary>

    public class LaTilesetAcqusitionJobManager : JobManagerBase<LaTileSetAcquistionJob>
    {
        /// <summary>
        /// Check if the manager can serve a given IJob object.
        /// </summary>
        /// <param name="job">The IJob  object in question</param>
        /// <returns>Return true if the manager can server the IJob object.</returns>
        public override bool CanServe(Maps.Common.PerseusBase.IJob job)
        {
            // Only LaTileSetAcquistionJob instances are accepted.
            return job is LaTileSetAcquistionJob;
        }

        public override LaTileSetAcquistionJob InitializeJob(LaTileSetAcquistionJob job)
        {
            // A missing layer or one that is not an ITileLayer gives null, meaning the job is not
            // initialized.
            var layer = this.layersManagerService.FindLayer(job.TileLayerGuid) as ITileLayer;
            if (layer == null)
            {
                return null;
            }

            // Delegate job initialization to the job.
            job.Initialize(layer, this.tileLayerDataCache, this.laMicroscopeManager, this.tileLayerManager);

            return job;
        }

        #region Private data and construction

        private readonly ILayersManagerService layersManagerService;
        private readonly ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache;
        private readonly ILaMicroscopeManager laMicroscopeManager;
        private readonly ITileLayerManager tileLayerManager;

        public LaTilesetAcqusitionJobManager(IConfigurationProvider configurationProvider, ILayersManagerService layersManagerService, ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache, ILaMicroscopeManager laMicroscopeManager, ITileLayerManager tileLayerManager)
            : base(LaPluginGuidHolder.Guid, configurationProvider)
        {
            this.layersManagerService = layersManagerService;
            this.tileLayerDataCache = tileLayerDataCache;
            this.laMicroscopeManager = laMicroscopeManager;
            this.tileLayerManager = tileLayerManager;
        }

        #endregion
    }
}
