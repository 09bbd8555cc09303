/*
 * Builds every part of the plug-in in its constructor from services it takes out of the factory. A
 * single LaMicroscopeManager is made first and handed to almost every later part, in some of them
 * in two argument positions. One settings object and one tile layer data cache are shared the same
 * way. Each part is built after the parts it takes, so the order of the assignments matters. Only
 * the live imaging source waits until its first read. The host then takes the parts through the
 * read-only properties.
 */
using System;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.LA.Manager.Import;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// The plug-in's start. The host creates it with its service factory; it builds the plug-in's
    /// parts, joins them, and hands them out for the host to take.
    /// </summary>
    public sealed class LaPlugin
    {
        /// <summary>
        /// The default Lazy constructor uses ExecutionAndPublication mode, so concurrent first
        /// reads still build a single source.
        /// </summary>
        private readonly Lazy<LaLiveImagingSource> liveImagingSource;

        /// <summary>
        /// The factory must already hold every service asked for here and in the parts'
        /// constructors, so the host registers them all before it creates the plug-in.
        /// </summary>
        public LaPlugin(IServiceFactory serviceFactory)
        {
            var tileLayerDataCache = serviceFactory.GetService<ILayerDataCache<LaAcquisitionParameters>>();
            var experimentDataCache = serviceFactory.GetService<ILayerDataCache<ExperimentData>>();
            var layersManagerService = serviceFactory.GetService<ILayersManagerService>();
            var jobDirector = serviceFactory.GetService<IJobDirector>();
            var configurationProvider = serviceFactory.GetService<IConfigurationProvider>();

            Settings = new LaMicroscopeSettings();
            // Built first because every later part is given this manager.
            MicroscopeManager = new LaMicroscopeManager(LaPluginGuidHolder.Guid, serviceFactory, Settings, tileLayerDataCache);
            // The manager goes in both as the manager and as the last argument, which has a
            // separate parameter.
            TileLayerManager = new LaTileLayerManager(MicroscopeManager, serviceFactory, Settings, tileLayerDataCache, MicroscopeManager);
            ExperimentTileLayerManager = new ExperimentTileLayerManager(MicroscopeManager, layersManagerService, experimentDataCache, MicroscopeManager);
            TileLayerJobCreator = new LaTileLayerJobCreator(jobDirector, layersManagerService, tileLayerDataCache, MicroscopeManager, TileLayerManager);
            // The host hands this manager to its job director; the plug-in itself does not
            // register it.
            TilesetJobManager = new LaTilesetAcqusitionJobManager(configurationProvider, layersManagerService, tileLayerDataCache, MicroscopeManager, TileLayerManager);
            JobRequestHandler = new LaJobRequestHandler(serviceFactory.GetService<IAcquisitionRequestService>(), jobDirector, layersManagerService,
                serviceFactory.GetService<IMessageService>(), serviceFactory.GetService<IApplicationService>());
            // Gets the same manager, tile layer manager and data cache as the job manager, so both
            // see the same layer parameters.
            TileAcquisitionEngine = new LaTileAcquisitionEngine(MicroscopeManager, TileLayerManager, serviceFactory, tileLayerDataCache, MicroscopeManager);
            ExperimentAcquisitionEngine = new LaExperimentAcquisitionEngine(MicroscopeManager, serviceFactory, ExperimentTileLayerManager, MicroscopeManager);
            SnapshotJobEngine = new LaSnapshotJobEngine(MicroscopeManager, serviceFactory);
            PreviewJobEngine = new LaPreviewJobEngine(MicroscopeManager, serviceFactory);
            NavCamAcquisition = new NavCamAcquisition(serviceFactory.GetService<IImageDataService>(), serviceFactory.GetService<ISystemLockService>(), MicroscopeManager);
            // Wraps the NavCamAcquisition built just above; the engine has no other dependency.
            ChamberOverviewJobEngine = new LaChamberOverviewJobEngine(NavCamAcquisition);
            // The lambda captures MicroscopeManager and Settings, and both are already set when it
            // first runs.
            liveImagingSource = new Lazy<LaLiveImagingSource>(() => new LaLiveImagingSource(MicroscopeManager, Settings));
            HolderProvider = new LaHolderProvider(MicroscopeManager);
            // Must follow HolderProvider, which it takes.
            HolderAlignService = new LaHolderAlignService(MicroscopeManager, HolderProvider, serviceFactory, MicroscopeManager);
            ProjectImporter = new LaProjectImporter(configurationProvider, MicroscopeManager);
        }

        /// <summary>
        /// The same instance is given to the manager, the tile layer manager and the live imaging
        /// source, so a change made through one is seen by the others.
        /// </summary>
        public LaMicroscopeSettings Settings { get; }

        /// <summary>
        /// The microscope manager, also the plug-in's descriptor.
        /// </summary>
        public LaMicroscopeManager MicroscopeManager { get; }

        public LaTileLayerManager TileLayerManager { get; }

        public ExperimentTileLayerManager ExperimentTileLayerManager { get; }

        public LaTileLayerJobCreator TileLayerJobCreator { get; }

        public LaTilesetAcqusitionJobManager TilesetJobManager { get; }

        public LaJobRequestHandler JobRequestHandler { get; }

        public LaTileAcquisitionEngine TileAcquisitionEngine { get; }

        public LaExperimentAcquisitionEngine ExperimentAcquisitionEngine { get; }

        public LaSnapshotJobEngine SnapshotJobEngine { get; }

        public LaPreviewJobEngine PreviewJobEngine { get; }

        public NavCamAcquisition NavCamAcquisition { get; }

        public LaChamberOverviewJobEngine ChamberOverviewJobEngine { get; }

        /// <summary>
        /// Made when the host first takes it: it reads the current objective, a WPF-dependent type.
        /// </summary>
        public LaLiveImagingSource LiveImagingSource => liveImagingSource.Value;

        public LaHolderProvider HolderProvider { get; }

        public LaHolderAlignService HolderAlignService { get; }

        public LaProjectImporter ProjectImporter { get; }
    }
}
