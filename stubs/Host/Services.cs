// Stand-in for the host application's service contracts (Maps.Plugins.Interfaces.Services) and its service registry interface.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Maps.Common.Services.ServiceContainer
{
    public interface IServiceFactory
    {
        T GetService<T>();
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface ISystemLockService
    {
        IDisposable Lock(object key);

        bool IsLocked { get; }

        event EventHandler IsLockedChanged;
    }

    // Acquisition parameters that a plug-in keeps per tile layer.
    public interface ILayerDataCache<T>
    {
        // null when the layer has none yet.
        T GetParameters(ITileLayer tileLayer);

        T GetOrCreateParameters(ITileLayer tileLayer);
    }

    public interface IImageDataService
    {
        void TileStarted(Guid tileLayerGuid, int row, int column);

        void TileFinished(Guid tileLayerGuid, int row, int column);

        void TileAcquired(string filePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame,
            object metadata, ushort pixelMin, ushort pixelMax, bool isReacquisition, object histogram);

        void AddSnapshotToProject(string filePath, ImageGroupDescriptor group, Position position, Length hfw);

        void AddPreviewImageToProject(string filePath, PreviewGroupDescriptor group, Position position, Length hfw);

        void AddNavigationImageToProject(string filePath, string displayName, Position center, Length hfw, Length vfw);
    }

    public class ImageGroupDescriptor
    {
        public ImageGroupDescriptor(string name)
        {
        }
    }

    public interface ILayersManagerService
    {
        ILayer FindLayer(Guid layerGuid);

        ITileLayer CreateNewTileLayer(TileLayerCreationParameters parameters);

        IEnumerable<ILayer> GetAllLayers();

        // Reports the size through size's ValueChanged.
        void CalculateLayerDataSize(ITileLayer layer, AsyncValue<LayerDataSize> size);

        Task<DataSize> EstimateLayerCoreDataSizeAsync(ITileLayer layer);

        Task<DataSize> EstimatePyramidDataSizeAsync(ITileLayer layer);
    }

    public interface IConfigurationProvider
    {
        void StoreLayerData(Guid pluginGuid, string fileSystemLocation, object layerAdapter, object layerData);
    }

    public interface IHolderService
    {
        IHolderInfo CurrentHolder { get; }

        event EventHandler CurrentHolderChanged;
    }

    public interface IViewerService
    {
        bool ViewerIsInitialized { get; }

        event EventHandler<EventArgs<bool>> ViewerIsInitializedChanged;

        void SetFovLabel(string text, System.Drawing.Color textColor, System.Drawing.Color backgroundColor);
    }

    public interface IHistogramService
    {
        void SetMaxPixelIntensity(Guid channelGuid, ushort maxPixelIntensity);
    }

    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(IJob job)
        {
            Job = job;
        }

        public IJob Job { get; }
    }

    public interface IJobDirector
    {
        IList<IJob> QueuedJobs { get; }

        event EventHandler<JobEventArgs> JobScheduled;

        T FindJob<T>(Func<T, bool> predicate);

        JobState State { get; }

        void ClearQueue();

        bool QueueJob(IJob job);

        void TryStart();
    }

    public interface ILayerLock
    {
        IDisposable WaitForLock(TimeSpan timeout);
    }

    public interface ILayerLockService
    {
        ILayerLock this[Guid layerGuid] { get; }
    }

    public interface ISelectionService
    {
        void SelectLayer(ILayer layer);
    }

    public interface IDispatcherService
    {
        void Invoke(Action action);
    }

    public interface IApplicationService
    {
        event EventHandler CurrentProjectChanging;

        long GetAvailableDiskSpace();
    }
}
