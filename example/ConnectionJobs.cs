// The example's jobs: status, buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;

namespace LaExample
{
    public static partial class Program
    {
        // The manager connected (or tried to) when the host created it; this prints what it read.
        private static void Status(string[] args)
        {
            // Reads FeatureSupport once and prints each flag from that one object.
            LaMicroscopeManager m = Manager;
            LaFeatureSupport f = m.FeatureSupport;
            // IsSimulation is static, so it belongs to the class, not to this manager.
            Console.WriteLine("Connection: " + m.ConnectionState + (LaMicroscopeManager.IsSimulation ? " (simulator)" : ""));
            Console.WriteLine("Model: " + m.MicroscopeModel + ", version " + m.MicroscopeVersion);
            Console.WriteLine($"Features: z-steps {f.SupportsZStep}, time series {f.SupportsTimeSeries}, interlock {f.SupportsInterlock}, "
                + $"custom buttons {f.SupportsCustomButtons}, info boards {f.SupportsInfoBoard}, cryo {f.SupportsCryo}, "
                + $"tilt correction {f.SupportsTiltCorrection}, predefined experiments {f.PredefinedExperiments}, "
                + $"shading correction {f.SupportsShadingCorrection}, NavCam {f.SupportsNavCam}, TL contrast {f.SupportsTLContrast}");
            Console.WriteLine($"Stage: X {m.StageLimits.Min.X} .. {m.StageLimits.Max.X}, Y {m.StageLimits.Min.Y} .. {m.StageLimits.Max.Y}, "
                + $"at {m.CurrentStagePosition.X}, {m.CurrentStagePosition.Y}");
            Console.WriteLine($"Focus: {m.FocusLimits.Min} .. {m.FocusLimits.Max}, at {m.CurrentFocus}, step {m.FocusStepSize} "
                + $"(allowed {m.FocusStepSizeLimits.Min} .. {m.FocusStepSizeLimits.Max})");
            // Both limits are converted to milliseconds before printing.
            Console.WriteLine($"Exposure: {m.ExposureLimits.Min.GetValue(TimeUnit.MilliSeconds)} .. {m.ExposureLimits.Max.GetValue(TimeUnit.MilliSeconds)} ms");
            Console.WriteLine("Modes: " + ConnectionList(m.AvailableAcquisitionModes, mode => mode.ToString()) + "; current " + m.CurrentMode);
            // Objectives and channels go through Guarded. If reading them throws, only that one
            // line is replaced and the remaining lines still print.
            Guarded("Objectives", StatusObjectives);
            Guarded("Channels", StatusChannels);
            Console.WriteLine("Custom buttons: " + ConnectionList(m.CustomButtons, b => b.Tag + " \"" + b.ToolTip + "\""));
            Console.WriteLine("Info boards: " + ConnectionList(m.InfoBoards, b => b.Tag + " \"" + b.Label + "\"" + (b.Active ? " (active)" : "")));
            Console.WriteLine("Interlock fitted: " + m.HasInterlock + "; cryo mode " + m.CurrentCryoMode);
        }

        // Lists the buttons and info boards, activates the boards, resets the interlock and presses the button
        // with the given tag; the microscope answers through InfoBoardChanged.
        private static void Buttons(string[] args)
        {
            LaMicroscopeManager m = Manager;
            // Attached before the boards are activated and the button is pressed, so the messages
            // these calls cause are printed.
            m.InfoBoardChanged += (s, e) => Console.WriteLine("Info board " + e.Tag + ": " + e.Message);
            Console.WriteLine("Custom buttons: " + ConnectionList(m.CustomButtons, b => b.Tag + " \"" + b.ToolTip + "\""));
            Console.WriteLine("Info boards: " + ConnectionList(m.InfoBoards, b => b.Tag + " \"" + b.Label + "\""));
            Console.WriteLine("Activating the info boards.");
            m.ActivateInfoBoards(true);
            // Only the message depends on HasInterlock; ResetInterlock is called in both cases.
            Console.WriteLine(m.HasInterlock ? "Resetting the interlock." : "No interlock to reset.");
            m.ResetInterlock();
            // The button tag is optional. int.Parse throws FormatException on text such as "a",
            // and Main prints it as an error.
            if (args.Length > 0)
            {
                Console.WriteLine("Pressing custom button " + args[0] + ".");
                m.PressCustomButton(int.Parse(args[0]));
            }
        }

        // LaObjective holds a WPF Color, so this method fails alone where WPF is absent.
        private static void StatusObjectives()
        {
            // With no current objective the ?. gives null, and nothing follows "current".
            Console.WriteLine("Objectives: " + ConnectionList(Manager.AvailableObjectives, o => o.Magnification + "x " + o.Immersion)
                + "; current " + Manager.CurrentObjective?.Magnification);
        }

        private static void StatusChannels()
        {
            Console.WriteLine("Channels: " + ConnectionList(Manager.AvailableAcquisitionChannels, c => c.Name + " (" + c.AcquisitionMode + ", " + c.Cryo + ")")
                + "; current " + Manager.CurrentAcquisitionChannel?.Name);
        }

        /// <summary>
        /// Catches any exception thrown by print and reports only its type name, for example
        /// "Objectives: not readable here (TypeLoadException)".
        /// </summary>
        private static void Guarded(string part, Action print)
        {
            try
            {
                print();
            }
            catch (Exception e)
            {
                Console.WriteLine(part + ": not readable here (" + e.GetType().Name + ")");
            }
        }

        private static string ConnectionList<T>(IEnumerable<T> items, Func<T, string> text)
        {
            // A null list gives "not read" and an empty one gives "none". Otherwise items are
            // joined, so two modes A and B print "A, B". Any() and Select each walk the items, so
            // the sequence is enumerated twice.
            return items == null ? "not read" : items.Any() ? string.Join(", ", items.Select(text)) : "none";
        }
    }
}
