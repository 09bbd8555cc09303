// The example's jobs: experiment, holders, import.
using System;
using System.IO;
using System.Linq;
using HostStandIns;
using Maps.Plugins.Manager;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;

namespace LaExample
{
    public static partial class Program
    {
        // experiment [NAME]: the predefined experiments, then the named one queued as the host queues it. The director runs
        // it on the experiment engine, which makes a layer per output file of the experiment and stores the tiles.
        private static void Experiment(string[] args)
        {
            Console.WriteLine("Predefined experiments: " + string.Join(", ", Manager.GetPredefinedExperiments()));
            // With no arguments only the experiment names are printed; nothing is queued and the
            // engine handlers are not attached.
            if (args.Length == 0)
            {
                return;
            }
            var engine = host.Plugin.ExperimentAcquisitionEngine;
            engine.Completed += (o, e) => Console.WriteLine("Engine: completed.");
            engine.Error += (o, e) => Console.WriteLine("Engine error: " + e.Exception.Message);
            // All remaining arguments are joined with single spaces, so a name containing spaces
            // can be given unquoted: the arguments Cell and Scan become the name "Cell Scan".
            var job = new LaExperimentAcquisitionJob { ExperimentName = string.Join(" ", args) };
            host.Director.QueueJob(job);
            // TryStart can leave the job in the queue; Started tells that case apart from a job
            // the director took up.
            host.Director.TryStart();
            Console.WriteLine($"Queued '{job.DisplayName}'; experiment engine can start: {engine.CanStart}, state: {engine.State}");

            // A job left queued while the director is idle is not waited for, since nothing would
            // take it off the queue. The wait is capped at 60 seconds and its result is ignored,
            // so the report below also runs after a timeout.
            if (Started(job))
            {
                WaitForJob(job, TimeSpan.FromSeconds(60));
            }
            Console.WriteLine($"Job: {job.JobState}, jobs left: {host.Director.QueuedJobs.Count}, engine: {engine.CurrentActivityDescription}");
            // Only layers that are HostTileLayer instances are reported; other layer kinds in the
            // host are skipped.
            foreach (var layer in host.Layers.GetAllLayers().OfType<HostTileLayer>())
            {
                Console.WriteLine($"Layer '{layer.DisplayName}' {layer.Columns} x {layer.Rows}, {layer.ChannelDefinitions.Count} channel(s), "
                    + $"{layer.Planes} plane(s), {layer.TimeFrames} time frame(s), tiles of {layer.TilePixelWidth} x {layer.TilePixelHeight} pixels");
            }
            // Only images whose Kind is "Tile" are printed, each through its ToString.
            foreach (var image in host.Images.Images.Where(i => i.Kind == "Tile"))
            {
                Console.WriteLine(image);
            }
        }

        // holders: the holder definitions from the plug-in's holder folder, each fiducial with the parameters it is imaged
        // with. Where the align service can align, it images every fiducial of the first holder, as the host's holder work does.
        private static void Holders(string[] args)
        {
            var holders = host.Plugin.HolderProvider.GetHolderDefinitions();
            foreach (LaHolderDefinition holder in holders)
            {
                Console.WriteLine($"Holder '{holder.Name}' {holder.HolderGuid}");
                foreach (LaFiducialDefinition fiducial in holder.FiducialDefinitions.Values)
                {
                    LaFiducialParameters f = fiducial.AcquisitionParameters;
                    LaAcquisitionParameters p = f.AcquisitionParameters;
                    // Unset nullable values such as focus or autofocus step print as "-" through
                    // the null-conditional and null-coalescing pair, instead of as an empty
                    // string.
                    Console.WriteLine($"  Fiducial '{fiducial.Name}': objective {p.ObjectiveMagnification}x, focus {p.Focus?.ToString("0.##") ?? "-"} "
                        + $"({p.FocusOption}), autofocus {f.UseAutoFocus}, step {p.AutoFocusStepSize?.ToString("0.##") ?? "-"}");
                    foreach (ChannelParameters c in p.Channels)
                    {
                        Console.WriteLine($"    Channel '{c.Name}': exposure {c.Exposure?.ToString("0.##") ?? "-"}, intensity {c.Intensity?.RawValue.ToString() ?? "-"} %");
                    }
                }
            }

            var align = host.Plugin.HolderAlignService;
            Console.WriteLine("Align service can align: " + align.CanAlign);
            // With no holder definition, the job ends here, before any holder is made current or
            // holder work is finished.
            LaHolderDefinition first = holders.FirstOrDefault();
            if (first == null)
            {
                return;
            }
            // The host makes the holder current when it is loaded; the manager's cryo mode follows it.
            var info = new HolderInfo(first.HolderGuid);
            host.Holders.CurrentHolder = info;
            Console.WriteLine($"Current holder '{first.Name}', cryo mode {Manager.CurrentCryoMode}");
            if (align.CanAlign)
            {
                // One key object is passed to every holder-work call below, so they all share the
                // same key.
                var key = new object();
                align.CurrentActivityChanged += (o, e) => Console.WriteLine("  " + e.Data);
                align.OnStartHolderWork(info, first, null, false, key);
                foreach (LaFiducialDefinition fiducial in first.FiducialDefinitions.Values)
                {
                    align.PrepareFiducialAcquisition(info, fiducial, null, fiducial.AcquisitionParameters, null, false, true, key);
                    // The result is cast to AcquisitionInfo; any other type throws
                    // InvalidCastException, which ends the job through the handler in Main.
                    var image = (AcquisitionInfo)align.AcquireFiducialImage(info, fiducial, key);
                    Console.WriteLine($"  Fiducial '{fiducial.Name}' image {image.ImageFilePath}, {image.PixelWidth} x {image.PixelHeight} pixels");
                }
            }
            // This call is also made when CanAlign is false, so in that case it runs without a
            // preceding OnStartHolderWork.
            var calibration = align.OnFinishHolderWork(info, null);
            // A null result is reported as no new calibration; otherwise the number of fiducial
            // definitions in the calibration is printed.
            Console.WriteLine("Holder work ends with " + (calibration == null ? "no new calibration" : $"a calibration of {calibration.FiducialDefinitions.Count} fiducial(s)"));
        }

        // import [PLANES [SPACING]]: an older LA tile layer holding a Z-stack in its LA parameters, taken into the project by the
        // plug-in's importer; then the same layer is offered again.
        private static void Import(string[] args)
        {
            // Planes default to 5 and spacing to 2 µm. "import 3" gives 3 planes 2 µm apart, and
            // "import 3 0.5" gives 3 planes 0.5 µm apart. The plane count uses int.Parse with the
            // current culture, while the spacing goes through Number and the invariant culture.
            var parameters = new LaAcquisitionParameters
            {
                ObjectiveMagnification = "20",
                ZStackOption = ZStackOption.Relative,
                NumberOfPlanes = args.Length > 0 ? int.Parse(args[0]) : 5,
                Spacing = new Length(args.Length > 1 ? Number(args[1]) : 2, LinearUnit.Micrometers),
                FocusStart = new Length(3995, LinearUnit.Micrometers)
            };
            parameters.Channels.Add(new ChannelParameters { Name = "GFP", Exposure = new Dwell(50, TimeUnit.MilliSeconds), Intensity = new Percentage(80) });
            // The parameters are attached to the layer only as its compatibility parameters; the
            // printout below shows whether the import kept or cleared them.
            var layer = new Rendario.Applications.Perseus.Project.TileLayer { CompatibilityAcquisitionParameters = parameters };
            // The project location is a LaProject folder under the temp path; Path.Combine only
            // builds the path and does not create the folder.
            var location = Path.Combine(Path.GetTempPath(), "LaProject");

            Console.WriteLine("Imported: " + host.Plugin.ProjectImporter.Import(layer, location));
            foreach (var stored in host.Configuration.StoredLayerData)
            {
                // Item4 of each stored tuple is cast to LaAcquisitionParameters, so an entry of
                // another type would throw here.
                var p = (LaAcquisitionParameters)stored.Item4;
                Console.WriteLine($"Stored for plug-in {stored.Item1} at {stored.Item2}: objective {p.ObjectiveMagnification}x, {p.ZStackOption} Z-stack of "
                    + $"{p.NumberOfPlanes} planes, channels {string.Join(", ", p.Channels.Select(c => c.Name))}");
            }
            // Plane spacing and first-plane distance print as empty text when they are null,
            // because the interpolation renders a null result of ?. as nothing.
            Console.WriteLine($"Layer: plug-in {layer.PluginGuid}, plane spacing {layer.PlaneSpacing?.ToString("0.##")}, first plane at "
                + $"{layer.FirstPlaneDistance?.ToString("0.##")}, old parameters {(layer.CompatibilityAcquisitionParameters == null ? "cleared" : "kept")}");
            // The same layer object is imported a second time, in whatever state the first import
            // left it.
            Console.WriteLine("Imported again: " + host.Plugin.ProjectImporter.Import(layer, location));
        }
    }
}
