using System.Windows.Media;
using Rendario.Types;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;
using PointF=System.Drawing.PointF;

    namespace Rendario.Applications.Perseus.Plugin.LA.Manager
    {
        /// <summary>
        /// Tile layer creator for creating LA tile layers nad tile layer jobs
        /// </summary>
        public class LaTileLayerJobCreator : BaseTileLayerJobCreator
        {
            private readonly ILaMicroscopeManager laMicroscopeManager;

            private readonly ITileLayerManager tileLayerManager;

            private readonly ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache;
            
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="jobDirector">Job director</param>
            /// <param name="layersManagerService">Layers Manager</param>
            /// <param name="tileLayerDataCache">Layer</param>
            /// <param name="laMicroscopeManager">Microscope manager</param>
            /// <param name="tileLayerManager">Layer manager</param>
            public LaTileLayerJobCreator(IJobDirector jobDirector, ILayersManagerService layersManagerService,
                ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache, ILaMicroscopeManager laMicroscopeManager,
                ITileLayerManager tileLayerManager)
                : base(jobDirector, layersManagerService)
            {
                PluginGuid = LaPluginGuidHolder.Guid;
                this.tileLayerDataCache = tileLayerDataCache;
                this.laMicroscopeManager = laMicroscopeManager;
                this.tileLayerManager = tileLayerManager;
            }
            
            /// <summary>
            /// For given tile layer, this method returns a ready-to-schedule LA TileSet Layer Job
            /// </summary>
            /// <param name="tileLayer">Tile Layer to create the job for</param>
            /// <returns>Tile Layer Job</returns>
            public override IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer)
            {
                // An existing job for the same layer is reused so one layer never has two
                // scheduled jobs.
                var job = FindJob(tileLayer) ?? new LaTileSetAcquistionJob(tileLayer,
                                                                 tileLayerDataCache, laMicroscopeManager, tileLayerManager);

                // Both found and new jobs are reset to scheduled with zero progress, so
                // rescheduling a finished job starts it over.
                job.JobState = JobState.Scheduled;
                job.Progress = 0;
                job.IsScheduled = true;
                return job;
            }

            private LaTileSetAcquistionJob FindJob(ITileLayer tileLayer)
            {
                // Matches on layer GUID only; returns null when the director holds no such job.
                return jobDirector.FindJob<LaTileSetAcquistionJob>(j => (j.TileLayerGuid == tileLayer.Guid));
            }
        }
    }
