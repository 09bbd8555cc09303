/*
 * Turns acquisition requests for layers into tile-set acquisition jobs on the job director. The
 * constructor subscribes to the request service, so handling starts as soon as an instance exists.
 * A request's layer Guids are narrowed to tile layers of this plugin that are neither queued nor
 * fully acquired, then passed to AcquireTiles. AcquireTiles may ask the user about the existing
 * queue, fills in one job per layer with its display name and needed disk space, queues new jobs
 * and asks the director to start. FindJob is the shared lookup that stops a layer from being
 * queued twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class LaJobRequestHandler
    {
        private readonly IAcquisitionRequestService acquisitionRequestService;
        private readonly IJobDirector jobDirector;
        private readonly ILayersManagerService layersManagerService;
        private readonly IMessageService messageService;
        private readonly IApplicationService applicationService;

        public LaJobRequestHandler(IAcquisitionRequestService acquisitionRequestService, IJobDirector jobDirector, ILayersManagerService layersManagerService, IMessageService messageService, IApplicationService applicationService)
        {
            this.messageService = messageService;
            this.jobDirector = jobDirector;
            this.layersManagerService = layersManagerService;
            this.applicationService = applicationService;

            this.acquisitionRequestService = acquisitionRequestService;
            this.acquisitionRequestService.AcquisitionRequested += AcquisitionRequested;
        }

        /// <summary>
        /// Each requested Guid is looked up in one snapshot of all layers; unknown Guids, non-tile
        /// layers, other plugins' layers, layers already queued and layers with all tiles acquired
        /// are skipped. Any exception from the lookup or from AcquireTiles is shown to the user and
        /// logged rather than rethrown.
        /// </summary>
        private void AcquisitionRequested(object sender, Base.Types.EventArgs<IEnumerable<Guid>> eventArgs)
        {
            try
            {
                var tileLayersToAcquire = new List<ITileLayer>();
                var allLayers = layersManagerService.GetAllLayers().ToList();
                foreach(var layerGuid in eventArgs.Data)
                {
                    var layer = allLayers.FirstOrDefault(item => item.Guid == layerGuid);
                    if(layer != null && layer is ITileLayer)
                    {
                        var tileLayer = layer as ITileLayer;
                        // FindJob checks the director's queue, not this list, so a Guid repeated
                        // in the request is added twice; AcquireTiles then queues it only once,
                        // because the second pass finds the job queued by the first.
                        if(tileLayer.PluginGuid == LaPluginGuidHolder.Guid && FindJob(tileLayer) == null && tileLayer.AllTilesAreAcquired == false)
                        {
                            tileLayersToAcquire.Add(tileLayer);
                        }
                    }
                }
                AcquireTiles(tileLayersToAcquire);
            }
            catch(Exception exception)
            {
                messageService.ShowMessage("Error occurred when handling a acquisition request in the XT Plugin. Error: " + exception.Message, "Acquisition Request Error");
                Log.WriteException(exception.Message, "InternalError", "JobRequestHandler", exception);
            }
        }

        public void AcquireTiles(List<ITileLayer> tileLayersToAcquire)
        {
            // The prompt appears only when the director is idle and the queue is not empty. Yes
            // clears the whole queue before the new layers are queued, No keeps it and appends,
            // and Cancel queues nothing and does not call TryStart.
            if(jobDirector.State == JobState.Idle && jobDirector.QueuedJobs.Count > 0)
            {
                var result = messageService.ShowMessage("There are currently jobs in the queue, would you like to clear the queue and begin acquiring?\n" +
                                                        "\tSelect \"No\" to simply queue the job.\n" +
                                                        "\tSelect \"Cancel\" to take no action.",
                                                        "Acquire Tiles",
                                                        ShowMessageButtons.YesNoCancel,
                                                        ShowMessageImage.Warning);
                if(result == ShowMessageResult.Yes)
                {
                    jobDirector.ClearQueue();
                }
                else if(result == ShowMessageResult.Cancel)
                {
                    return;
                }
            }


            foreach(var tileLayer in tileLayersToAcquire)
            {
                // A job already queued for the layer is reused and updated in place, so its name
                // and needed space are refreshed without adding it again.
                var layerJob = FindJob(tileLayer) ?? new LaTileSetAcquistionJob();
                layerJob.TileLayerGuid = tileLayer.Guid;
                layerJob.DisplayName = string.Format("Acquire {0}", tileLayer.DisplayName);
                var availableSpace = applicationService.GetAvailableDiskSpace();
                DiskSpace diskSpaceNeeded = new DiskSpace(0, 0, 0);
                var size = new Base.AsyncValue<LayerDataSize>();
                // The handler turns the layer size into a DiskSpace; for example Total 500 and
                // Acquired 200 give SpaceNeeded 300 with total 500.
                size.ValueChanged += (object o, Base.Types.EventArgs<LayerDataSize> e) =>
                 {
                     var spaceNeeded = size.GetValue().Total - size.GetValue().Acquired;
                     var totalSpace = size.GetValue().Total;
                     diskSpaceNeeded = new DiskSpace(spaceNeeded, availableSpace, totalSpace);
                 };

                layersManagerService.CalculateLayerDataSize(tileLayer, size);
                // The value is read right after CalculateLayerDataSize returns, so it is the
                // computed size only if ValueChanged fired during that call; otherwise it is still
                // the initial 0.
                layerJob.DataSpaceNeeded = diskSpaceNeeded.SpaceNeeded;
                // Only a job that is not yet queued is passed to QueueJob; a refusal is logged as
                // a warning and the loop goes on with the next layer.
                if(FindJob(tileLayer) == null && !jobDirector.QueueJob(layerJob))
                {
                    Log.Write("Failed to queue job: " + layerJob.DisplayName + ".", LogSeverity.Warning, "InternalError", "JobRequestHandler_XT");
                }
            }
            

            // Called once after all layers are handled, including when the list was empty.
            jobDirector.TryStart();
        }

        /// <summary>
        /// Linear scan of the queue that returns the first tile-set job whose TileLayerGuid matches
        /// the layer's Guid, or null when there is none.
        /// </summary>
        private LaTileSetAcquistionJob FindJob(ITileLayer currentTileLayer)
        {
            LaTileSetAcquistionJob layerJob = null;
            foreach(var job in jobDirector.QueuedJobs)
            {
                if(job is LaTileSetAcquistionJob && ((LaTileSetAcquistionJob) job).TileLayerGuid == currentTileLayer.Guid)
                {
                    layerJob = (LaTileSetAcquistionJob) job;
                    break;
                }
            }
            return layerJob;
        }
    }
}
