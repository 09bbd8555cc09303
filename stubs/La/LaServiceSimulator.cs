// Stand-in for the Live Acquisition microscope (LaServiceSimulator): a simulated device that keeps its state and raises the service's events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Rendario.Applications.Perseus.La.Interfaces;
using Till.Browser.Connector;
using ErrorEventArgs = Rendario.Applications.Perseus.La.Interfaces.ErrorEventArgs;

namespace Rendario.Applications.Perseus.La.Client
{
    /// <summary>
    /// Simulates a light microscope behind ILaServiceProxy, keeping its settings for stage, focus,
    /// objective, channel, exposure and lamps in fields; setters check ranges where given, and some
    /// of them raise change events and refresh the info boards. Acquisitions go through Run, which
    /// takes the acquisition and/or microscope lock on the caller's thread, throwing
    /// LaIsBusyException if one is held. Run then does the work on a background thread: it raises
    /// the lock events, turns an exception into ErrorHappened and releases the locks. Image and
    /// Render build each frame as a sine pattern around the stage position, dark when the lamp is
    /// off and blurred by the focus distance from Surface, and Write passes it to Tiff16.Write
    /// under a folder in the temp path. StopAcquisition and StopLiveStream set the shared stop
    /// event, which the live loop and TileLoop check between images.
    /// </summary>
    public class LaServiceSimulator : ILaServiceProxy
    {
        // Every request comes from the Maps client, which holds the locks under this name.
        private const string Client = "MAPS";

        // Camera: 512 x 512 pixels of 13 um, 10 ms readout, a dark offset of 100 counts.
        private const int Pixels = 512;
        private const double CameraPixelUm = 13, ReadoutMs = 10, Offset = 100;
        private const double FocusMin = 0, FocusMax = 8000, ExposureMinMs = 0.1, ExposureMaxMs = 10000;
        private const double NavCamPixelUm = 250;

        private readonly string model = "Simulated light microscope";
        private readonly Version version = new Version(2, 6, 1, 0);
        private readonly object sync = new object();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "LaSimulator");
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private readonly Size stageRange = new Size(100000, 75000);
        private Point stage = new Point(50000, 37500);
        private double focus = 4000, focusStep = 1, exposureMs = 50, intensity = 100;
        private ContrastEnhancementMethod contrast;
        private ShadingCorrectionSaveChoice shading;
        private AcquisitionLockInfo acquisitionLock = new AcquisitionLockInfo(string.Empty, false, Guid.Empty);
        private MicroscopeLockInfo microscopeLock = new MicroscopeLockInfo(string.Empty, false);
        private Guid liveGuid;
        private bool interlockTripped = true;
        private double[] tilt;
        private bool useTilt;

        private readonly ObjectiveSetup[] objectives =
        {
            new ObjectiveSetup(10, 0.45, ObjectiveImmersion.Air, 0xFFFFD700),
            new ObjectiveSetup(20, 0.75, ObjectiveImmersion.Air, 0xFF32CD32),
            new ObjectiveSetup(40, 1.30, ObjectiveImmersion.Oil, 0xFF87CEEB),
            new ObjectiveSetup(60, 1.20, ObjectiveImmersion.Water, 0xFF0047AB),
            new ObjectiveSetup(0, 0, ObjectiveImmersion.Air, 0)
        };

        private int objective;

        private readonly ChannelSetup[] channels =
        {
            new ChannelSetup("DAPI", 0xFF0000FF, false, AcquisitionMode.Widefield, 0.461, true, true),
            new ChannelSetup("GFP", 0xFF00FF00, false, AcquisitionMode.Widefield, 0.510, true, true),
            new ChannelSetup("mCherry", 0xFFFF0000, false, AcquisitionMode.Widefield, 0.610, true, true),
            new ChannelSetup("Brightfield", 0xFF808080, true, AcquisitionMode.Widefield, 0.550, true, false),
            new ChannelSetup("Brightfield cryo", 0xFF808080, true, AcquisitionMode.Widefield, 0.550, false, true),
            new ChannelSetup("SD GFP", 0xFF00FF00, false, AcquisitionMode.SpinningDisk, 0.510, true, false),
            new ChannelSetup("SD mCherry", 0xFFFF0000, false, AcquisitionMode.SpinningDisk, 0.610, true, false),
            new ChannelSetup("SIM GFP", 0xFF00FF00, false, AcquisitionMode.StructuredIllumination, 0.510, true, false)
        };

        private ChannelSetup active;

        // The custom buttons (tags 1 and 2) switch these lamps.
        private readonly string[] lampNames = { "Transmitted lamp", "Fluorescence lamp" };
        private readonly bool[] lamps = { true, true };

        private readonly Experiment[] experiments =
        {
            new Experiment("Overview 3x3", 3, 3, 1, 0, "DAPI", "GFP"),
            new Experiment("Z-stack 2x2", 2, 2, 5, 1, "GFP")
        };

        private readonly Board[] boards;

        public LaServiceSimulator(string assemblyLocation)
        {
            Directory.CreateDirectory(folder);
            active = channels[1];
            boards = new[]
            {
                new Board(1, "Stage", () => $"X {stage.X:F1} um, Y {stage.Y:F1} um, Z {focus:F2} um"),
                new Board(2, "Objective", () => $"{Current.Magnification}x / {Current.Na} {Current.Info.Immersion}"),
                new Board(3, "Illumination", () => $"{lampNames[0]} {OnOff(lamps[0])}, {lampNames[1]} {OnOff(lamps[1])}, interlock "
                    + (interlockTripped ? "tripped" : "ok"))
            };
        }

        public bool LoggingIsEnabled { get; set; }

        public event EventHandler<AcquisitionLockedEventArgs> AcquisitionLockedChanged;
        public event EventHandler<MicroscopeLockedEventArgs> MicroscopeLockedChanged;
        public event EventHandler<ImageAcquiredEventArgs> ImageAcquired;
        public event EventHandler<ExperimentDefinitionEventArgs> ExperimentDefined;
        public event EventHandler<ErrorEventArgs> ErrorHappened;
        public event EventHandler<StagePositionUmEventArgs> StagePositionUmChanged;
        public event EventHandler<PixelSizeUmEventArgs> PixelSizeUmChanged;
        public event EventHandler<PictureSizeUmEventArgs> PictureSizeUmChanged;
        public event EventHandler<ObjectiveChangedEventArgs> ObjectiveChanged;
        public event EventHandler<FocusPositionUmEventArgs> FocusPositionUmChanged;
        public event EventHandler<TileSetCompletedEventArgs> TileSetCompleted;
        public event EventHandler<NavCamOverviewAcquiredEventArgs> NavCamOverviewAcquired;
        public event EventHandler<InfoBoardEventArgs> InfoBoardChanged;
        public event EventHandler CameraMaxIntensityChanged;
        public event EventHandler PredefinedExperimentsChanged;
        public event Action<double> TimeIntervalUpdated;

        // The stage travel is fixed, so it never changes.
        public event EventHandler<StageRangeUmEventArgs> StageRangeUmChanged
        {
            add { }
            remove { }
        }

        private ObjectiveSetup Current => objectives[objective];

        private double PixelUm => CameraPixelUm / Current.Magnification;

        private bool LiveIsRunning => acquisitionLock.IsLocked && acquisitionLock.Guid == liveGuid;

        public string GetMicroscopeModel() => model;

        public Version GetSoftwareVersion() => version;

        public AcquisitionLockInfo GetAcquisitionLocked() => acquisitionLock;

        public MicroscopeLockInfo GetMicroscopeLocked() => microscopeLock;

        // A laser safety interlock is fitted; it is tripped after power-up until reset.
        public bool HasInterlock() => true;

        public void ResetInterlock()
        {
            interlockTripped = false;
            UpdateBoards();
        }

        public Size GetPictureSizeUm() => new Size(Pixels * PixelUm, Pixels * PixelUm);

        public Size GetPixelSizeUm() => new Size(PixelUm, PixelUm);

        public Size GetStageRangeUm() => stageRange;

        public Point GetStagePosition() => stage;

        public void SetStagePositionUm(double xUm, double yUm)
        {
            ThrowIfBusy();
            MoveStage(new Point(xUm, yUm));
        }

        public double GetFocusMinimumUm() => FocusMin;

        public double GetFocusMaximumUm() => FocusMax;

        public double GetFocusPositionUm() => focus;

        public void SetFocusPositionUm(double focusUm)
        {
            ThrowIfBusy();
            MoveFocus(focusUm);
        }

        public void SetFocusStepUm(double stepUm) => focusStep = InRange(stepUm, 0.001, FocusMax, nameof(stepUm));

        public void FocusStepUp() => SetFocusPositionUm(focus + focusStep);

        public void FocusStepDown() => SetFocusPositionUm(focus - focusStep);

        // While live streaming the autofocus works in the stream; otherwise it takes the acquisition lock too.
        public void StartAutofocus(double stepUm) => Run(Guid.NewGuid(), !LiveIsRunning, true, () => Autofocus(stepUm));

        public double GetExposureMinMs() => ExposureMinMs;

        public double GetExposureMaxMs() => ExposureMaxMs;

        public double GetExposureMs() => exposureMs;

        public void SetExposureMs(double exposureMs) => this.exposureMs = InRange(exposureMs, ExposureMinMs, ExposureMaxMs, nameof(exposureMs));

        public double GetIntensityPercent() => intensity;

        public void SetIntensityPercent(double percent) => intensity = InRange(percent, 0, 100, nameof(percent));

        public void SetContrastEnhancement(ContrastEnhancementMethod method) => contrast = Contrast(active, method);

        public int GetCameraMaxIntensity() => CameraMax(active.Descr.Mode);

        public int GetObjectiveCount() => objectives.Length;

        public ObjectiveInfo GetObjectiveInfo(int index) => objectives[index].Info;

        public int GetObjective() => objective;

        public void SetObjective(int index)
        {
            ThrowIfBusy();
            if (objectives[index].Info.Empty)
            {
                throw new ArgumentException("The objective position " + index + " is empty.");
            }

            objective = index;
            Raise(PixelSizeUmChanged, new PixelSizeUmEventArgs(GetPixelSizeUm()));
            Raise(PictureSizeUmChanged, new PictureSizeUmEventArgs(GetPictureSizeUm()));
            Raise(ObjectiveChanged, new ObjectiveChangedEventArgs(index));
            UpdateBoards();
        }

        // Multiples of the objective's depth of field.
        public IList<double> GetZStepsForObjective(int index)
        {
            double depth = DepthOfField(objectives[index]);
            return new[] { 0.25, 0.5, 1, 2, 5, 10, 50 }.Select(f => Math.Round(f * depth, 2)).ToList();
        }

        public IEnumerable<AcquisitionMode> GetAcquisitionModes() => channels.Select(c => c.Descr.Mode).Distinct().ToList();

        public AcquisitionMode GetCurrentAcquisitionMode() => active.Descr.Mode;

        public IEnumerable<AcquisitionChannel> GetAcquisitionChannels(AcquisitionMode mode) => GetAcquisitionChannelsCryo(mode, false);

        public IEnumerable<AcquisitionChannel> GetAcquisitionChannelsCryo(AcquisitionMode mode, bool cryo)
        {
            return channels.Where(c => c.Descr.Mode == mode && (cryo ? c.Cryo : c.Warm)).Select(c => c.Descr).ToList();
        }

        public void SetActiveAcquisitionChannel(AcquisitionChannel channel, double exposureMs, double intensityPercent)
        {
            SetActiveAcquisitionChannelEx(channel, exposureMs, intensityPercent, ContrastEnhancementMethod.ContrastEnhancementNone);
        }

        public void SetActiveAcquisitionChannelEx(AcquisitionChannel channel, double exposureMs, double intensityPercent, ContrastEnhancementMethod method)
        {
            ThrowIfBusy();
            ChannelSetup setup = Find(channel.ChannelName);
            double exposure = InRange(exposureMs, ExposureMinMs, ExposureMaxMs, nameof(exposureMs));
            double percent = InRange(intensityPercent, 0, 100, nameof(intensityPercent));
            ContrastEnhancementMethod checkedMethod = Contrast(setup, method);
            int cameraMax = GetCameraMaxIntensity();
            active = setup;
            this.exposureMs = exposure;
            intensity = percent;
            contrast = checkedMethod;
            if (GetCameraMaxIntensity() != cameraMax)
            {
                CameraMaxIntensityChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // Axial Nyquist sampling with the current objective: emission wavelength / (2 n (1 - cos a)), sin a = NA / n.
        public double GetNyquistZStepUm(AcquisitionChannel channel)
        {
            double n = Current.RefractiveIndex;
            double cos = Math.Sqrt(1 - Sq(Current.Na / n));
            return Find(channel.ChannelName).EmissionUm / (2 * n * (1 - cos));
        }

        // The background light is corrected for transmitted-light channels.
        public bool CanCorrectAcquisitionChannel(ProtocolAcquisitionChannel channel) => Find(channel.Channel.ChannelName).Descr.IsTransmittedLight;

        public int GetCustomButtonCount() => lamps.Length;

        public ButtonDescr GetCustomButton(int index)
        {
            var image = new System.Drawing.Bitmap(16, 16);
            using (var g = System.Drawing.Graphics.FromImage(image))
            {
                g.Clear(lamps[index] ? System.Drawing.Color.Gold : System.Drawing.Color.DimGray);
            }

            return new ButtonDescr(image, lampNames[index] + " on/off", index + 1);
        }

        public void PressCustomButton(int tag)
        {
            if (tag < 1 || tag > lamps.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(tag));
            }

            lamps[tag - 1] = !lamps[tag - 1];
            UpdateBoards();
        }

        public int GetInfoBoardCount() => boards.Length;

        public InfoBoardDescr GetInfoBoard(int index) => new InfoBoardDescr(boards[index].Tag, boards[index].Label, boards[index].Active);

        public void ActivateInfoBoard(int tag, bool activate)
        {
            Board board = boards.FirstOrDefault(b => b.Tag == tag) ?? throw new ArgumentException("No info board " + tag);
            board.Active = activate;
            board.Sent = null;
            UpdateBoards();
        }

        public bool CanCorrectTilt() => tilt != null;

        // The focus plane z = a + b x + c y through the three points.
        public void CalibrateTilt(XYZPosition p1, XYZPosition p2, XYZPosition p3)
        {
            double ux = p2.XY.X - p1.XY.X, uy = p2.XY.Y - p1.XY.Y, uz = p2.Z - p1.Z;
            double vx = p3.XY.X - p1.XY.X, vy = p3.XY.Y - p1.XY.Y, vz = p3.Z - p1.Z;
            double det = ux * vy - uy * vx;
            if (Math.Abs(det) < 1e-9)
            {
                throw new ArgumentException("The three points lie on one line.");
            }

            double b = (uz * vy - uy * vz) / det, c = (ux * vz - uz * vx) / det;
            tilt = new[] { p1.Z - b * p1.XY.X - c * p1.XY.Y, b, c };
        }

        public void UseTiltCorrection(bool use)
        {
            if (use && tilt == null)
            {
                throw new InvalidOperationException("The tilt is not calibrated.");
            }

            useTilt = use;
        }

        public ShadingCorrectionSaveChoice GetShadingCorrectionSaveChoice() => shading;

        public void SetShadingCorrectionSaveChoice(ShadingCorrectionSaveChoice choice) => shading = choice;

        public IList<string> GetPredefinedExperiments() => experiments.Select(e => e.Name).ToList();

        // One file: a tile set centred on the stage, with the current objective, exposure and intensity.
        public void ExecutePredefinedExperiment(string name)
        {
            Experiment experiment = FindExperiment(name);
            Guid guid = Guid.NewGuid();
            List<ProtocolAcquisitionChannel> protocol = experiment.Channels.Select(c => Protocol(Find(c))).ToList();
            const double overlap = 0.1;
            Size picture = GetPictureSizeUm();
            var size = new Size(picture.Width * (1 + (experiment.Columns - 1) * (1 - overlap)), picture.Height * (1 + (experiment.Rows - 1) * (1 - overlap)));
            var area = new Rect(new Point(stage.X - size.Width / 2, stage.Y - size.Height / 2), size);
            ZStackInfo zStack = experiment.Planes < 2 ? null : new ZStackInfo
            {
                ZStepUm = experiment.ZStepUm,
                NbPlanes = experiment.Planes,
                ZStartPositionUm = focus - (experiment.Planes - 1) * experiment.ZStepUm / 2,
                ZReturnPositionUm = focus
            };
            var file = new FileDimension(area, experiment.Columns, experiment.Rows, 1, experiment.Planes, protocol.Count,
                experiment.Channels.Max(c => CameraMax(Find(c).Descr.Mode)), picture, GetPixelSizeUm(), overlap, overlap);
            Run(guid, true, true, () =>
            {
                Raise(ExperimentDefined, new ExperimentDefinitionEventArgs(guid, new[] { file }));
                TileLoop(guid, area, experiment.Columns, experiment.Rows, overlap, overlap, protocol, zStack, 1, 0, 0);
            });
        }

        // There is no editor window here: the experiment is saved as it is, and the list reports the change.
        public void EditPredefinedExperiment(string name)
        {
            FindExperiment(name);
            PredefinedExperimentsChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsNavCamPresent() => true;

        // The NavCam sees the whole stage travel.
        public void AcquireNavCamOverview()
        {
            Run(Guid.NewGuid(), false, true, () =>
            {
                var area = new Rect(stageRange);
                int width = (int)(area.Width / NavCamPixelUm), height = (int)(area.Height / NavCamPixelUm);
                ushort[] pixels = Render(new Point(area.Width / 2, area.Height / 2), NavCamPixelUm, width, height, 2000, 30000, 1);
                Raise(NavCamOverviewAcquired, new NavCamOverviewAcquiredEventArgs(area, Write(width, height, pixels, NavCamPixelUm)));
            });
        }

        // Frames follow one another at the exposure plus readout time, showing the current stage, focus and channel.
        public void StartLiveStream(Guid guid)
        {
            if (LiveIsRunning && guid == liveGuid)
            {
                return;
            }

            liveGuid = guid;
            Run(guid, true, false, () =>
            {
                while (!stop.WaitOne(TimeSpan.FromMilliseconds(exposureMs + ReadoutMs)))
                {
                    MapsCommunication.Publish(Pixels, Pixels, Image(active, exposureMs, intensity));
                }
            });
        }

        public void StopLiveStream()
        {
            if (LiveIsRunning)
            {
                stop.Set();
            }
        }

        public void StopAcquisition() => stop.Set();

        public void AcquireSingleImage(Guid guid)
        {
            Run(guid, true, false, () => Snap(guid, new ImageIndexes(0, 0, 0, 0, 0, 0), Protocol(active)));
        }

        public void AcquireSingleImageAtPosition(Guid guid, double xUm, double yUm)
        {
            Run(guid, true, false, () =>
            {
                MoveStage(new Point(xUm, yUm));
                Snap(guid, new ImageIndexes(0, 0, 0, 0, 0, 0), Protocol(active));
            });
        }

        public void AcquireTileSet(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, bool useAutofocus, double autofocusStepUm)
        {
            TileSet(guid, x1Um, y1Um, x2Um, y2Um, columns, rows, overlapX, overlapY, null, null, 1, 0, useAutofocus ? autofocusStepUm : 0);
        }

        // The autofocus finds the sample surface whichever channel it uses.
        public void AcquireMultiChannelTileSet(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, bool useAutofocus, double autofocusStepUm, List<ProtocolAcquisitionChannel> channels, ProtocolAcquisitionChannel autofocusChannel)
        {
            TileSet(guid, x1Um, y1Um, x2Um, y2Um, columns, rows, overlapX, overlapY, channels, null, 1, 0, useAutofocus ? autofocusStepUm : 0);
        }

        public void Acquire4DTileSet(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, ZStackInfo zStack, List<ProtocolAcquisitionChannel> channels)
        {
            TileSet(guid, x1Um, y1Um, x2Um, y2Um, columns, rows, overlapX, overlapY, channels, zStack, 1, 0, 0);
        }

        public void Acquire5DTileSet(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, ZStackInfo zStack, List<ProtocolAcquisitionChannel> channels, int timeFrames, double timeIntervalMs)
        {
            TileSet(guid, x1Um, y1Um, x2Um, y2Um, columns, rows, overlapX, overlapY, channels, zStack, timeFrames, timeIntervalMs, 0);
        }

        // A time point takes every image's exposure and readout; a shorter interval is lengthened to that.
        public void Validate5DTileSetTiming(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, ZStackInfo zStack, List<ProtocolAcquisitionChannel> channels, int timeFrames, double timeIntervalMs)
        {
            double perPlane = channels.Count > 0 ? channels.Sum(c => c.ExposureTimeMs + ReadoutMs) : exposureMs + ReadoutMs;
            double frameMs = columns * rows * (zStack?.NbPlanes ?? 1) * perPlane;
            Run(guid, true, false, () => TimeIntervalUpdated?.Invoke(Math.Max(timeIntervalMs, frameMs)));
        }

        private void TileSet(Guid guid, double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            IList<ProtocolAcquisitionChannel> protocol, ZStackInfo zStack, int timeFrames, double timeIntervalMs, double autofocusStepUm)
        {
            var area = new Rect(new Point(x1Um, y1Um), new Point(x2Um, y2Um));
            Run(guid, true, true, () =>
            {
                if (TileLoop(guid, area, columns, rows, overlapX, overlapY, protocol, zStack, timeFrames, timeIntervalMs, autofocusStepUm))
                {
                    Raise(TileSetCompleted, new TileSetCompletedEventArgs(guid));
                }
            });
        }

        // Steps through time points, tiles (row by row), planes and channels over the area; false when stopped.
        private bool TileLoop(Guid guid, Rect area, int columns, int rows, double overlapX, double overlapY,
            IList<ProtocolAcquisitionChannel> protocol, ZStackInfo zStack, int timeFrames, double timeIntervalMs, double autofocusStepUm)
        {
            if (protocol == null || protocol.Count == 0)
            {
                protocol = new[] { Protocol(active) };
            }

            // n tiles that overlap by a fraction o cover n - (n - 1) o tile sizes.
            double width = area.Width / (1 + (columns - 1) * (1 - overlapX));
            double height = area.Height / (1 + (rows - 1) * (1 - overlapY));
            DateTime start = DateTime.Now;
            for (int t = 0; t < timeFrames; t++)
            {
                double waitMs = t * timeIntervalMs - (DateTime.Now - start).TotalMilliseconds;
                if (stop.WaitOne(TimeSpan.FromMilliseconds(Math.Max(0, waitMs))))
                {
                    return false;
                }

                for (int tile = 0; tile < columns * rows; tile++)
                {
                    int column = tile % columns, row = tile / columns;
                    MoveStage(new Point(area.Left + width * (0.5 + column * (1 - overlapX)), area.Top + height * (0.5 + row * (1 - overlapY))));
                    if (autofocusStepUm > 0)
                    {
                        Autofocus(autofocusStepUm);
                    }
                    else if (useTilt && zStack == null)
                    {
                        MoveFocus(tilt[0] + tilt[1] * stage.X + tilt[2] * stage.Y);
                    }

                    for (int plane = 0; plane < (zStack?.NbPlanes ?? 1); plane++)
                    {
                        if (zStack != null)
                        {
                            MoveFocus(zStack.ZStartPositionUm + plane * zStack.ZStepUm);
                        }

                        for (int channel = 0; channel < protocol.Count; channel++)
                        {
                            if (stop.WaitOne(0))
                            {
                                return false;
                            }

                            Snap(guid, new ImageIndexes(0, column, row, channel, plane, t), protocol[channel]);
                        }
                    }
                }
            }

            if (zStack != null)
            {
                MoveFocus(zStack.ZReturnPositionUm);
            }

            return true;
        }

        // Takes the locks (or reports busy); a device thread reports them, works, reports a failure and releases the locks.
        private void Run(Guid guid, bool acquisition, bool microscope, Action work)
        {
            Action reportLocks = SetLocks(guid, acquisition, microscope, true);
            new Thread(() =>
            {
                try
                {
                    reportLocks();
                    work();
                }
                catch (Exception e)
                {
                    Raise(ErrorHappened, new ErrorEventArgs(e.Message));
                }
                finally
                {
                    // The acquisition lock goes last, so whoever waits for it has had every event of this run.
                    SetLocks(guid, false, microscope, false)();
                    SetLocks(guid, acquisition, false, false)();
                }
            }) { IsBackground = true }.Start();
        }

        // Sets the locks and returns what reports this change; taking a lock that is held reports busy.
        private Action SetLocks(Guid guid, bool acquisition, bool microscope, bool locked)
        {
            lock (sync)
            {
                if (locked && ((acquisition && acquisitionLock.IsLocked) || (microscope && microscopeLock.IsLocked)))
                {
                    throw new LaIsBusyException();
                }

                if (locked && acquisition)
                {
                    stop.Reset();
                }

                AcquisitionLockInfo acquisitionInfo = acquisition ? acquisitionLock = new AcquisitionLockInfo(Client, locked, guid) : null;
                MicroscopeLockInfo microscopeInfo = microscope ? microscopeLock = new MicroscopeLockInfo(Client, locked) : null;
                return () =>
                {
                    if (acquisitionInfo != null)
                    {
                        Raise(AcquisitionLockedChanged, new AcquisitionLockedEventArgs(acquisitionInfo));
                    }

                    if (microscopeInfo != null)
                    {
                        Raise(MicroscopeLockedChanged, new MicroscopeLockedEventArgs(microscopeInfo));
                    }
                };
            }
        }

        // Stage, focus, objective and channel can't be changed while an acquisition (other than live) runs.
        private void ThrowIfBusy()
        {
            if (microscopeLock.IsLocked || (acquisitionLock.IsLocked && !LiveIsRunning))
            {
                throw new LaIsBusyException();
            }
        }

        private void MoveStage(Point target)
        {
            stage = new Point(Clamp(target.X, 0, stageRange.Width), Clamp(target.Y, 0, stageRange.Height));
            Raise(StagePositionUmChanged, new StagePositionUmEventArgs(stage));
            UpdateBoards();
        }

        private void MoveFocus(double focusUm)
        {
            focus = Clamp(focusUm, FocusMin, FocusMax);
            Raise(FocusPositionUmChanged, new FocusPositionUmEventArgs(focus));
            UpdateBoards();
        }

        // Steps from the focus towards the sharpest plane, at most 50 steps either way.
        private void Autofocus(double stepUm)
        {
            InRange(stepUm, 0.001, FocusMax, nameof(stepUm));
            MoveFocus(focus + stepUm * Clamp(Math.Round((Surface(stage) - focus) / stepUm), -50, 50));
        }

        // The sample surface: a slide tilted by 2 um/mm in X and -1 um/mm in Y, at 4000 um in the middle of the stage.
        private double Surface(Point p) => 4000 + 0.002 * (p.X - stageRange.Width / 2) - 0.001 * (p.Y - stageRange.Height / 2);

        private void Snap(Guid guid, ImageIndexes indexes, ProtocolAcquisitionChannel protocol)
        {
            ChannelSetup channel = Find(protocol.Channel.ChannelName);
            Thread.Sleep(TimeSpan.FromMilliseconds(protocol.ExposureTimeMs + ReadoutMs));
            ushort[] pixels = Image(channel, protocol.ExposureTimeMs, protocol.IntensityPercent);
            Raise(ImageAcquired, new ImageAcquiredEventArgs(guid, Write(Pixels, Pixels, pixels, PixelUm), pixels.Min(), pixels.Max(), channel.Descr,
                indexes, new ImagePosition(stage)));
        }

        // The camera image at the stage and focus: the sample's pattern, blurred out of focus, scaled by light and exposure.
        private ushort[] Image(ChannelSetup channel, double exposure, double percent)
        {
            bool lit = lamps[channel.Descr.IsTransmittedLight ? 0 : 1];
            double level = lit ? (CameraMax(channel.Descr.Mode) - Offset) * Math.Min(1, exposure / 100 * percent / 100) : 0;
            double sharpness = 1 / (1 + Sq((focus - Surface(stage)) / DepthOfField(Current)));
            return Render(stage, PixelUm, Pixels, Pixels, channel.EmissionUm * 20, level, sharpness);
        }

        private static ushort[] Render(Point centre, double pixelUm, int width, int height, double periodUm, double level, double contrast)
        {
            var columns = new double[width];
            for (int x = 0; x < width; x++)
            {
                columns[x] = Math.Sin((centre.X + (x - width / 2) * pixelUm) / periodUm);
            }

            var pixels = new ushort[width * height];
            for (int y = 0; y < height; y++)
            {
                double row = Math.Cos((centre.Y + (y - height / 2) * pixelUm) / periodUm);
                for (int x = 0; x < width; x++)
                {
                    pixels[y * width + x] = (ushort)(Offset + level * (0.5 + 0.5 * contrast * columns[x] * row));
                }
            }

            return pixels;
        }

        private string Write(int width, int height, ushort[] pixels, double pixelUm)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tif");
            Tiff16.Write(path, width, height, pixels, pixelUm);
            return path;
        }

        private void UpdateBoards()
        {
            foreach (Board board in boards.Where(b => b.Active))
            {
                string text = board.Text();
                if (text != board.Sent)
                {
                    board.Sent = text;
                    Raise(InfoBoardChanged, new InfoBoardEventArgs(board.Tag, text));
                }
            }
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (LoggingIsEnabled)
            {
                Console.WriteLine("LaServiceSimulator: " + typeof(T).Name);
            }

            handler?.Invoke(this, args);
        }

        private ProtocolAcquisitionChannel Protocol(ChannelSetup channel)
        {
            return new ProtocolAcquisitionChannel { Channel = channel.Descr, ExposureTimeMs = exposureMs, IntensityPercent = intensity, ContrastEnhancement = contrast };
        }

        private ChannelSetup Find(string name) => channels.FirstOrDefault(c => c.Descr.ChannelName == name) ?? throw new ArgumentException("No channel " + name);

        private Experiment FindExperiment(string name) => experiments.FirstOrDefault(e => e.Name == name) ?? throw new ArgumentException("No experiment " + name);

        private static ContrastEnhancementMethod Contrast(ChannelSetup channel, ContrastEnhancementMethod method)
        {
            if (method != ContrastEnhancementMethod.ContrastEnhancementNone && !channel.Descr.CanTLContrast)
            {
                throw new ArgumentException(channel.Descr.ChannelName + " has no contrast enhancement.");
            }

            return method;
        }

        // The widefield camera reads out 16 bits, the spinning-disk and SIM cameras 12 bits.
        private static int CameraMax(AcquisitionMode mode) => mode == AcquisitionMode.Widefield ? 65535 : 4095;

        private static double DepthOfField(ObjectiveSetup o) => 0.55 * o.RefractiveIndex / Sq(o.Na);

        private static double InRange(double value, double min, double max, string name)
        {
            return value >= min && value <= max ? value : throw new ArgumentOutOfRangeException(name, value, $"Allowed from {min} to {max}.");
        }

        private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

        private static double Sq(double value) => value * value;

        private static string OnOff(bool on) => on ? "on" : "off";

        private sealed class ObjectiveSetup
        {
            public ObjectiveSetup(int magnification, double na, ObjectiveImmersion immersion, uint ringArgb)
            {
                Magnification = magnification;
                Na = na;
                Info = new ObjectiveInfo(magnification == 0, ringArgb, magnification.ToString(), immersion);
                RefractiveIndex = immersion == ObjectiveImmersion.Oil ? 1.515 : immersion == ObjectiveImmersion.Water ? 1.333
                    : immersion == ObjectiveImmersion.Glycerol ? 1.47 : 1.0;
            }

            public int Magnification { get; }

            public double Na { get; }

            public double RefractiveIndex { get; }

            public ObjectiveInfo Info { get; }
        }

        private sealed class ChannelSetup
        {
            public ChannelSetup(string name, uint argb, bool transmittedLight, AcquisitionMode mode, double emissionUm, bool warm, bool cryo)
            {
                Descr = new AcquisitionChannel(name, argb, transmittedLight, mode, transmittedLight && warm);
                EmissionUm = emissionUm;
                Warm = warm;
                Cryo = cryo;
            }

            public AcquisitionChannel Descr { get; }

            public double EmissionUm { get; }

            public bool Warm { get; }

            public bool Cryo { get; }
        }

        private sealed class Experiment
        {
            public Experiment(string name, int columns, int rows, int planes, double zStepUm, params string[] channels)
            {
                Name = name;
                Columns = columns;
                Rows = rows;
                Planes = planes;
                ZStepUm = zStepUm;
                Channels = channels;
            }

            public string Name { get; }

            public int Columns { get; }

            public int Rows { get; }

            public int Planes { get; }

            public double ZStepUm { get; }

            public string[] Channels { get; }
        }

        private sealed class Board
        {
            public Board(int tag, string label, Func<string> text)
            {
                Tag = tag;
                Label = label;
                Text = text;
            }

            public int Tag { get; }

            public string Label { get; }

            public Func<string> Text { get; }

            public bool Active { get; set; }

            public string Sent { get; set; }
        }
    }
}
