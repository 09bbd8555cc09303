// The example's jobs: move, focus, autofocus, objective, channel.
using System;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace LaExample
{
    public static partial class Program
    {
        // move X Y: in µm, Maps coordinates (origin at the stage centre, Y up).
        private static void Move(string[] args)
        {
            Manager.MoveTo(host, new Position(Length.FromMicrometers(Number(args[0])), Length.FromMicrometers(Number(args[1]))));
            Position position = Manager.CurrentStagePosition;
            System.Windows.Point la = LaMicroscopeManager.MapsToLa(position);
            Console.WriteLine($"Stage at X {position.X.Value}, Y {position.Y.Value} (LA stage {la.X:F1}, {la.Y:F1} µm); "
                + $"limits {Manager.StageLimits.Min.X.Value}..{Manager.StageLimits.Max.X.Value} x {Manager.StageLimits.Min.Y.Value}..{Manager.StageLimits.Max.Y.Value}");
            Console.WriteLine($"HFW {Manager.Hfw}, pixel {Manager.PixelSize.Width.GetValue(LinearUnit.Micrometers):F4} µm, {Manager.ResolutionWidth} x {Manager.ResolutionHeight} pixels");
        }

        // focus Z|up|down [stepUm]: Z in µm; up and down move by the focus step, set first when given.
        private static void Focus(string[] args)
        {
            if (args.Length > 1)
            {
                // The step is sent to the microscope on a pool thread, which raises FocusStepSizeChanged.
                var stepSent = new ManualResetEventSlim();
                Manager.FocusStepSizeChanged += (o, e) => stepSent.Set();
                Manager.SetFocusStepSize(Length.FromMicrometers(Number(args[1])));
                stepSent.Wait(TimeSpan.FromSeconds(2));
            }

            switch (args[0])
            {
                case "up": Manager.FocusStepUp(); break;
                case "down": Manager.FocusStepDown(); break;
                default: Manager.SetCurrentFocus(host, Length.FromMicrometers(Number(args[0]))); break;
            }

            Console.WriteLine($"Focus {Manager.CurrentFocus} (step {Manager.FocusStepSize}, limits {Manager.FocusLimits.Min} to {Manager.FocusLimits.Max})");
        }

        // autofocus [stepUm]: runs the microscope's autofocus and waits for it to finish.
        private static void Autofocus(string[] args)
        {
            Length before = Manager.CurrentFocus;
            Manager.RunAutofocus(host, args.Length > 0 ? Length.FromMicrometers(Number(args[0])) : Manager.FocusStepSize);
            Console.WriteLine($"Focus {before} -> {Manager.CurrentFocus}; Nyquist Z step {Manager.GetNyquistZStep()}; "
                + "focus options: " + string.Join(", ", Manager.AvailableFocusOptions));
        }

        // objective MAG: changes to the objective of that magnification; a running live stream is stopped and restarted.
        private static void Objective(string[] args)
        {
            LaObjective objective = Manager.AvailableObjectives?.FirstOrDefault(o => o.Magnification == args[0]);
            if (objective == null && Manager.AvailableObjectives != null)
            {
                throw new ArgumentException($"No objective {args[0]}; there are: " + string.Join(", ", Manager.AvailableObjectives.Select(o => o.Magnification)));
            }

            // The change is made on a pool thread; the current objective needs no change.
            var changed = new ManualResetEventSlim(objective == Manager.CurrentObjective);
            Manager.CurrentObjectiveChanged += (o, e) => changed.Set();
            Manager.SetCurrentObjective(host, objective);
            changed.Wait(TimeSpan.FromSeconds(10));

            LaObjective current = Manager.CurrentObjective;
            Console.WriteLine($"Objective {current.Magnification}x {current.Immersion}: HFW {Manager.Hfw}, pixel "
                + $"{Manager.PixelSize.Width.GetValue(LinearUnit.Micrometers):F4} µm, Z steps " + string.Join(", ", current.ZSteps));
        }

        // channel NAME [exposureMs] [intensityPercent]: makes the channel the active one, with its exposure and intensity.
        private static void Channel(string[] args)
        {
            // The plug-in's own check: an unknown name throws its "Missing channel" error.
            bool correctable = Manager.CanCorrectAcquisitionChannel(args[0]);
            IAcquisitionChannel channel = Manager.AvailableAcquisitionChannels.First(c => c.Name == args[0]);
            if (args.Length > 1)
            {
                channel.Exposure = new Dwell(Number(args[1]), TimeUnit.MilliSeconds);
            }

            if (args.Length > 2)
            {
                channel.Intensity = (Number(args[2]) / 100).ToRendarioPercentage();
            }

            Manager.SetAcquisitionChannel(host, channel);
            Console.WriteLine($"Channel {Manager.CurrentAcquisitionChannel.Name} ({Manager.CurrentAcquisitionMode}, cryo mode {Manager.CurrentCryoMode}): "
                + $"exposure {Manager.GetExposure().GetValue(TimeUnit.MilliSeconds)} ms, intensity {Manager.GetIntensity().RawValue} %, "
                + $"gamma {channel.Gamma}, camera max {Manager.CameraMaxIntensity}, background correction {(correctable ? "yes" : "no")}");
        }
    }
}
