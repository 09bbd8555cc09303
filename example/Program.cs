// The example host program: creates the host with the plug-in and runs the one job named on the command line.
using System;
using System.Linq;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Plugin.LA.Manager;

namespace LaExample
{
    public static partial class Program
    {
        private static Host host;

        private static LaMicroscopeManager Manager => host.Plugin.MicroscopeManager;

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: LaExample.exe status|move|focus|autofocus|objective|channel|live|snapshot|preview|tiles|experiment|navcam|holders|import|buttons [arguments]");
                return 2;
            }
            try
            {
                host = new Host();
                Run(args[0], args.Skip(1).ToArray());
                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error: " + exception.Message);
                return 1;
            }
        }

        // Each job is its own method, so that a job whose types need WPF fails alone.
        private static void Run(string job, string[] args)
        {
            switch (job)
            {
                case "status": Status(); break;
                case "holders": ListHolders(); break;
                case "tiles": Tiles(Arg(args, 0, 2), Arg(args, 1, 2)); break;
                default: throw new ArgumentException("Unknown job '" + job + "'.");
            }
        }

        private static int Arg(string[] args, int index, int defaultValue)
        {
            return args.Length > index ? int.Parse(args[index]) : defaultValue;
        }

        private static void Status()
        {
            Console.WriteLine($"Connection: {Manager.ConnectionState}, simulation: {LaMicroscopeManager.IsSimulation}");
            Console.WriteLine($"Microscope: {Manager.MicroscopeModel} {Manager.MicroscopeVersion}");
            Console.WriteLine($"Stage: {Manager.CurrentStagePosition.X}, {Manager.CurrentStagePosition.Y}; focus {Manager.CurrentFocus}, limits {Manager.FocusLimits.Min} to {Manager.FocusLimits.Max}");
            Console.WriteLine($"Focus step limits: {Manager.FocusStepSizeLimits.Min} to {Manager.FocusStepSizeLimits.Max}");
        }

        private static void ListHolders()
        {
            foreach (var holder in host.Plugin.HolderProvider.GetHolderDefinitions())
            {
                Console.WriteLine($"{holder.Name} {holder.HolderGuid}");
            }
        }

        // A columns x rows tile layer of this plug-in, asked to be acquired: the request handler queues its job, and the
        // job director runs it on the tile acquisition engine once that engine can start.
        private static void Tiles(int columns, int rows)
        {
            var layer = host.Layers.CreateNewTileLayer(new TileLayerCreationParameters(Manager.CurrentStagePosition, false)
            {
                Name = "Tiles", Columns = (uint)columns, Rows = (uint)rows, TileHfw = Manager.Hfw, TileLayerManager = host.Plugin.TileLayerManager
            });
            host.Requests.RequestAcquisition(layer.Guid);
            Console.WriteLine($"Queued: {string.Join(", ", host.Director.QueuedJobs.Select(j => j.GetType().Name))}; tile engine can start: {host.Plugin.TileAcquisitionEngine.CanStart}");
            foreach (var image in host.Images.Images)
            {
                Console.WriteLine(image);
            }
        }
    }
}
