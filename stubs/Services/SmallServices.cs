// Stand-in for the host application's smaller services: holder, viewer, histogram, dispatcher, application, configuration, acquisition requests, selection.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace HostStandIns
{
    // The holder the user has put in the microscope; null when none.
    public class HolderService : IHolderService
    {
        private IHolderInfo currentHolder;

        public event EventHandler CurrentHolderChanged;

        public IHolderInfo CurrentHolder
        {
            get { return currentHolder; }
            set
            {
                currentHolder = value;
                CurrentHolderChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class HolderInfo : IHolderInfo
    {
        public HolderInfo(Guid holderGuid)
        {
            HolderGuid = holderGuid;
        }

        public Guid HolderGuid { get; }
    }

    // Keeps the label the plug-in puts on the live view's field of view.
    public class ViewerService : IViewerService
    {
        private bool viewerIsInitialized;

        public event EventHandler<EventArgs<bool>> ViewerIsInitializedChanged;

        public bool ViewerIsInitialized
        {
            get { return viewerIsInitialized; }
            set
            {
                viewerIsInitialized = value;
                ViewerIsInitializedChanged?.Invoke(this, new EventArgs<bool>(value));
            }
        }

        public string FovLabel { get; private set; }

        public Color FovLabelTextColor { get; private set; }

        public Color FovLabelBackgroundColor { get; private set; }

        public void SetFovLabel(string text, Color textColor, Color backgroundColor)
        {
            FovLabel = text;
            FovLabelTextColor = textColor;
            FovLabelBackgroundColor = backgroundColor;
        }
    }

    public class HistogramService : IHistogramService
    {
        private readonly Dictionary<Guid, ushort> maxPixelIntensities = new Dictionary<Guid, ushort>();

        public void SetMaxPixelIntensity(Guid channelGuid, ushort maxPixelIntensity)
        {
            lock (maxPixelIntensities) maxPixelIntensities[channelGuid] = maxPixelIntensity;
        }
    }

    // No UI thread here: the action runs on the caller's thread.
    public class DispatcherService : IDispatcherService
    {
        public void Invoke(Action action)
        {
            action();
        }
    }

    // The current project is a folder; its free disk space is that of the drive holding it.
    public class ApplicationService : IApplicationService
    {
        public ApplicationService(string projectFolder)
        {
            ProjectFolder = projectFolder;
        }

        public event EventHandler CurrentProjectChanging;

        public string ProjectFolder { get; private set; }

        public void OpenProject(string projectFolder)
        {
            CurrentProjectChanging?.Invoke(this, EventArgs.Empty);
            ProjectFolder = projectFolder;
        }

        public long GetAvailableDiskSpace()
        {
            var path = Path.GetFullPath(ProjectFolder);
            return DriveInfo.GetDrives()
                .Where(d => path.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .First().AvailableFreeSpace;
        }
    }

    // Keeps the layer data that importers store into the project.
    public class ConfigurationProvider : IConfigurationProvider
    {
        private readonly List<Tuple<Guid, string, object, object>> stored = new List<Tuple<Guid, string, object, object>>();

        // Plug-in guid, file system location, layer, layer data.
        public IList<Tuple<Guid, string, object, object>> StoredLayerData
        {
            get { lock (stored) return stored.ToList(); }
        }

        public void StoreLayerData(Guid pluginGuid, string fileSystemLocation, object layerAdapter, object layerData)
        {
            lock (stored) stored.Add(Tuple.Create(pluginGuid, fileSystemLocation, layerAdapter, layerData));
        }
    }

    // The user asks for layers to be acquired.
    public class AcquisitionRequestService : IAcquisitionRequestService
    {
        public event EventHandler<EventArgs<IEnumerable<Guid>>> AcquisitionRequested;

        public void RequestAcquisition(params Guid[] layerGuids)
        {
            AcquisitionRequested?.Invoke(this, new EventArgs<IEnumerable<Guid>>(layerGuids));
        }
    }

    public class SelectionService : ISelectionService
    {
        public ILayer SelectedLayer { get; private set; }

        public void SelectLayer(ILayer layer)
        {
            if (SelectedLayer is HostTileLayer previous)
            {
                previous.IsSelected = false;
            }
            SelectedLayer = layer;
            if (layer is HostTileLayer selected)
            {
                selected.IsSelected = true;
            }
        }
    }
}
