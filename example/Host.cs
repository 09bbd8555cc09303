// The host's part: the stand-in host services, the plug-in's start created with them, and its parts handed to the
// services that use them. The example program and the tests both run the plug-in through it.
using System.IO;
using HostStandIns;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.LA.Manager;

namespace LaExample
{
    /// <summary>
    /// Registers one instance per service interface, creates the plug-in from that factory, and
    /// then gives its job manager and engines to the director.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Registered under IServiceFactory as well, so parts that only get the factory can ask it
        /// for the factory.
        /// </summary>
        public readonly ServiceFactory Services = new ServiceFactory();
        public readonly LayersManagerService Layers = new LayersManagerService();
        public readonly JobDirector Director = new JobDirector();
        /// <summary>
        /// Not set inline because it needs Layers. Field initializers run before the constructor
        /// body, so Layers is ready when the constructor sets this.
        /// </summary>
        public readonly ImageDataService Images;
        public readonly ConfigurationProvider Configuration = new ConfigurationProvider();
        public readonly AcquisitionRequestService Requests = new AcquisitionRequestService();
        public readonly HolderService Holders = new HolderService();
        public readonly SystemLockService SystemLock = new SystemLockService();
        public readonly DialogService Dialogs = new DialogService();
        public readonly MessageService Messages = new MessageService();
        /// <summary>
        /// The plug-in's parts receive this same cache through the factory, so the host and the
        /// plug-in read and write one set of tile layer parameters.
        /// </summary>
        public readonly LayerDataCache<LaAcquisitionParameters> TileLayerData = new LayerDataCache<LaAcquisitionParameters>();
        public readonly LaPlugin Plugin;

        public Host()
        {
            Images = new ImageDataService(Layers);
            Services.Register<IServiceFactory>(Services);
            Services.Register<ILayersManagerService>(Layers);
            Services.Register<IJobDirector>(Director);
            Services.Register<IImageDataService>(Images);
            Services.Register<IConfigurationProvider>(Configuration);
            Services.Register<IAcquisitionRequestService>(Requests);
            Services.Register<IHolderService>(Holders);
            Services.Register<ISystemLockService>(SystemLock);
            // This service and the others made inline are kept nowhere else, so they are reachable
            // only through the factory.
            Services.Register<ILayerLockService>(new LayerLockService());
            Services.Register<IDialogService>(Dialogs);
            Services.Register<IMessageService>(Messages);
            Services.Register<IDispatcherService>(new DispatcherService());
            // Given the system's temporary folder as its path.
            Services.Register<IApplicationService>(new ApplicationService(Path.GetTempPath()));
            Services.Register<IHistogramService>(new HistogramService());
            Services.Register<IViewerService>(new ViewerService());
            Services.Register<ISelectionService>(new SelectionService());
            Services.Register<ILayerDataCache<LaAcquisitionParameters>>(TileLayerData);
            Services.Register<ILayerDataCache<ExperimentData>>(new LayerDataCache<ExperimentData>());

            // Must come after every registration, because the plug-in's constructor takes its
            // services out of the factory right away.
            Plugin = new LaPlugin(Services);
            // Engines must be added before any job is queued, or TryStart has no engine to run it
            // on. The live imaging source is not handed over and is built on first use.
            Director.AddJobManager(Plugin.TilesetJobManager);
            Director.AddEngine(Plugin.TileAcquisitionEngine);
            Director.AddEngine(Plugin.ExperimentAcquisitionEngine);
            Director.AddEngine(Plugin.SnapshotJobEngine);
            Director.AddEngine(Plugin.PreviewJobEngine);
            Director.AddEngine(Plugin.ChamberOverviewJobEngine);
        }
    }
}
