// The example host program: creates the host with the plug-in and runs the one job named on the command line.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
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

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        // After TryStart: whether the director started the job (one it could not start stays queued while it is idle).
        private static bool Started(IJob job)
        {
            return host.Director.State != JobState.Idle || !host.Director.QueuedJobs.Contains(job);
        }

        // Waits, at most the limit, until the job's engine has ended it and the director has taken it off the queue.
        private static bool WaitForJob(IJob job, TimeSpan limit)
        {
            return SpinWait.SpinUntil(() => !host.Director.QueuedJobs.Contains(job), limit);
        }

        // Each job is its own method, so that a job whose types need WPF fails alone.
        private static void Run(string job, string[] args)
        {
            switch (job)
            {
                case "status": Status(args); break;
                case "buttons": Buttons(args); break;
                case "move": Move(args); break;
                case "focus": Focus(args); break;
                case "autofocus": Autofocus(args); break;
                case "objective": Objective(args); break;
                case "channel": Channel(args); break;
                case "live": Live(args); break;
                case "snapshot": Snapshot(args); break;
                case "preview": Preview(args); break;
                case "navcam": NavCam(args); break;
                case "tiles": Tiles(args); break;
                case "experiment": Experiment(args); break;
                case "holders": Holders(args); break;
                case "import": Import(args); break;
                default: throw new ArgumentException("Unknown job '" + job + "'.");
            }
        }
    }
}
