// The example's jobs: tiles.
using System;
using System.Linq;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Plugin.LA.Manager;

namespace LaExample
{
    public static partial class Program
    {
        // tiles COLUMNS ROWS: a tile layer of this plug-in, asked to be acquired. The request handler queues its job, and the
        // job director runs it on the tile acquisition engine once that engine can start.
        private static void Tiles(string[] args)
        {
            var columns = args.Length > 0 ? uint.Parse(args[0]) : 2;
            var rows = args.Length > 1 ? uint.Parse(args[1]) : 2;
            var tileLayerManager = host.Plugin.TileLayerManager;
            var engine = host.Plugin.TileAcquisitionEngine;
            var layer = host.Layers.CreateNewTileLayer(new TileLayerCreationParameters(Manager.CurrentStagePosition, false)
            {
                Name = "Tiles", Columns = columns, Rows = rows, TileHfw = Manager.Hfw, TileLayerManager = tileLayerManager
            });
            // As the host does with a new layer: its manager gives it parameters and, when connected, the microscope's settings.
            // It sets a WPF pixel format, so under Mono it fails here; the job goes on with the request.
            try
            {
                tileLayerManager.OnCreateNewTileLayer(layer, null);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Layer set-up failed: " + exception.Message);
            }
            Console.WriteLine($"Layer '{layer.DisplayName}' {layer.Columns} x {layer.Rows}, tile HFW {layer.TileHfw}, can be acquired: " +
                $"{tileLayerManager.CanBeAcquired(layer, out var reason)} {reason}");

            engine.Completed += (o, e) => Console.WriteLine("Engine: completed.");
            engine.Stopped += (o, e) => Console.WriteLine("Engine: stopped.");
            engine.Error += (o, e) => Console.WriteLine("Engine error: " + e.Exception.Message);
            host.Requests.RequestAcquisition(layer.Guid);
            var job = host.Director.QueuedJobs.OfType<LaTileSetAcquistionJob>().FirstOrDefault();
            if (job != null)
            {
                Console.WriteLine($"Queued: '{job.DisplayName}' for layer {job.TileLayerGuid}, {job.DataSpaceNeeded} bytes, scheduled: {job.IsScheduled}");
            }
            Console.WriteLine($"Tile engine can start: {engine.CanStart}");
            if (job != null && Started(job))
            {
                WaitForJob(job, TimeSpan.FromMinutes(1));
            }
            Console.WriteLine($"Engine: {engine.State}, {engine.CurrentActivityDescription}; jobs queued: {host.Director.QueuedJobs.Count}");
            foreach (var image in host.Images.Images.Where(i => i.Kind == "Tile"))
            {
                Console.WriteLine(image);
            }
        }
    }
}
