/*
 * Drives an LA microscope through an ILaServiceProxy and presents its state and actions through
 * the Maps plugin interfaces. Static settings are read once per process: simulation, proxy
 * logging, focus step limits and cryo holder GUIDs. The constructor then connects, copies hardware
 * values such as stage range, picture size, objectives and channels into properties, and
 * subscribes to proxy events that keep them current. Two 10-second timers take turns: a keep-alive
 * probe while connected and a reconnect attempt while not. Hardware commands run under a system
 * lock taken by key, and locks held by other LA owners become a system lock as well. Stage points
 * are converted between the LA corner-based frame and a centred Maps frame with Y flipped, and
 * 16-bit images are rescaled into 8-bit TIFF files.
 */
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Manager;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Class for interacting with the LA microscope through LiveAcquisitionService.
    /// </summary>
    public sealed class LaMicroscopeManager : ILaMicroscopeManager
    {
        /// <summary>
        /// Gets a value indicating whether connects to simulation or real microscope.
        /// </summary>
        public static bool Online { get; private set; }

        /// <summary>
        /// Gets a value indicating whether connects to simulation or real microscope.
        /// </summary>
        public static bool IsSimulation { get; private set; }

        /// <summary>
        /// Set from the DefaultWhiteTailPercent app setting when that value is non-empty; otherwise
        /// it stays 0.
        /// </summary>
        public static float DefaultWhiteTailPercent { get; private set; }

        /// <summary>
        /// Set from the DefaultBlackTailPercent app setting when that value is non-empty; otherwise
        /// it stays 0.
        /// </summary>
        public static float DefaultBlackTailPercent { get; private set; }

        /// <summary>
        /// Process-wide switch read by CreateTileAcquisitionTask. When it is true, sparse tile
        /// layers get a SparseTileAcquisitionTask instead of a TileAcquisitionTask.
        /// </summary>
        public static bool SparseTilesViaPrivateEngine { get; set; }

        // The name of the lock Maps will try to acquire.
        public static string MapsLockName = "MAPS";

        private readonly Guid pluginGuid;

        /// <summary>
        /// The current proxy. It is replaced on every connect attempt and set to null by
        /// Disconnected and by a failed keep-alive probe. Members that do not call
        /// ThrowIfNotConnected first can therefore meet null.
        /// </summary>
        private ILaServiceProxy microscope;

        /// <summary>
        /// Version-dependent capability flags. They start from version 0.0 and are rebuilt from the
        /// reported software version on each connect. The Populate methods and the Supported
        /// properties branch on them.
        /// </summary>
        private LaFeatureSupport laFeatureSupport;

        /// <summary>
        /// Holds GammaDefaults. AddChannel adds 1.0 for every channel name it has not seen, then
        /// reads the entry back as that channel's gamma.
        /// </summary>
        private readonly ILaMicroscopeSettings laMicroscopeSettings;

        private readonly IServiceFactory serviceFactory;

        /// <summary>
        /// Maps-wide lock service. Locks are taken per key around hardware commands, and
        /// UpdateLaLock takes one while another LA owner holds the microscope.
        /// </summary>
        private readonly ISystemLockService systemLockService;

        /// <summary>
        /// Source of the current holder, whose GUID decides the cryo mode.
        /// </summary>
        private readonly IHolderService holderService;

        /// <summary>
        /// LA parameters kept per tile layer. A layer counts as an LA layer only when GetParameters
        /// returns non-null for it.
        /// </summary>
        private readonly ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache;

        /// <summary>
        /// A single worker serves MoveToAsync, so only one asynchronous move can run at a time. A
        /// second call while the worker is busy throws.
        /// </summary>
        private readonly BackgroundWorker moveToWorker;

        /// <summary>
        /// Used for error and warning dialogs. When it is null,
        /// VerifyConsistentImmersionForQueueTileLayer accepts an immersion clash without asking.
        /// </summary>
        private readonly IDialogService dialogService;

        /// <summary>
        /// Its queue is searched for scheduled LA tile set jobs when immersion consistency is
        /// checked.
        /// </summary>
        private readonly IJobDirector jobDirector;

        /// <summary>
        /// Receives the maximum pixel intensity of each new tile channel.
        /// </summary>
        private readonly IHistogramService histogramService;

        /// <summary>
        /// Size of one image in µm, taken from the proxy. Its width is the Hfw, and dividing by
        /// pixelSizeUm gives the resolution.
        /// </summary>
        private Size pictureSizeUm;

        /// <summary>
        /// Size of one pixel in µm. It is the divisor in ResolutionWidth and ResolutionHeight and
        /// is updated by the PixelSizeUmChanged event.
        /// </summary>
        private Size pixelSizeUm;

        /// <summary>
        /// Static, so all instances and the static MapsToLa and LaToMaps conversions share one
        /// stage range: the last one set by any instance.
        /// </summary>
        private static Size stageRangeUm;

        /// <summary>
        /// Last microscope lock reported by the proxy. It is null before connecting and after
        /// Disconnected, and UpdateLaLock treats null as unlocked.
        /// </summary>
        private MicroscopeLockInfo microscopeLock;

        /// <summary>
        /// Last acquisition lock reported by the proxy. Besides UpdateLaLock, it decides
        /// LiveStreamIsRunning and whether StartLiveStream and objective changes may go ahead.
        /// </summary>
        private AcquisitionLockInfo acqLock;

        /// <summary>
        /// Fires every 10 s while connected to probe the proxy. ConnectToMicroscope enables it only
        /// when the connection succeeds.
        /// </summary>
        private readonly System.Timers.Timer keepAliveTimer = new System.Timers.Timer(TimeSpan.FromSeconds(10).TotalMilliseconds);

        /// <summary>
        /// Fires every 10 s while disconnected. Its handler disables it and retries
        /// ConnectToMicroscope, which enables it again if the retry fails.
        /// </summary>
        private readonly System.Timers.Timer reconnectTimer = new System.Timers.Timer(TimeSpan.FromSeconds(10).TotalMilliseconds);

        /// <summary>
        /// Read from the LaServiceProxy.Logging setting and copied into each new proxy's
        /// LoggingIsEnabled.
        /// </summary>
        private static bool proxyLoggingIsEnabled;

        /// <summary>
        /// Configured pairs of holder name and GUID. Only the GUIDs are used: SetCryoMode checks
        /// whether the current holder's GUID is among the values.
        /// </summary>
        private static readonly Dictionary<string, Guid> CryoHolders;

        /// <summary>
        /// Serves two roles: the monitor that serialises UpdateLaLock, and the key that method
        /// passes to the system lock service.
        /// </summary>
        private readonly object laKey = new object();

        /// <summary>
        /// System lock that UpdateLaLock takes on behalf of another LA owner. It is non-null
        /// exactly while this instance holds that lock, and disposing it releases the lock.
        /// </summary>
        private IDisposable laLock;

        /// <summary>
        /// Created fresh per instance and passed to StartLiveStream. An acquisition lock carrying
        /// this GUID therefore marks this instance's own live stream.
        /// </summary>
        private readonly Guid liveStreamGuid = Guid.NewGuid();

        /// <summary>
        /// Runs once per process, before the type is first used. The configuration opened is the
        /// one belonging to this assembly's location, not the host executable's. Any exception
        /// here, such as a setting that cannot be parsed, surfaces as a TypeInitializationException
        /// on every later use of the type.
        /// </summary>
        static LaMicroscopeManager()
        {
            Configuration myDllConfig = ConfigurationManager.OpenExeConfiguration(typeof(LaMicroscopeManager).Assembly.Location);
            ReadAppConfigSettings(myDllConfig);
            // Held in a static readonly field, so a holder added to the file takes effect only
            // after a restart.
            CryoHolders = ReadCryoHoldersFromConfig(myDllConfig);
        }

        /// <summary>
        /// Builds the name-to-GUID map from the cryoHolders section; a missing section gives an
        /// empty map, so every holder counts as non-cryo. A repeated name makes Dictionary.Add
        /// throw, and a value that is not a GUID makes new Guid throw. Either one fails type
        /// initialization.
        /// </summary>
        private static Dictionary<string, Guid> ReadCryoHoldersFromConfig(Configuration myDllConfig)
        {
            Dictionary<string, Guid> holders = new Dictionary<string, Guid>();
            NameValueSection section = myDllConfig.GetSection("cryoHolders") as NameValueSection;
            if (section != null)
            {
                foreach (NameValueConfigurationElement setting in section.Settings)
                {
                    holders.Add(setting.Name, new Guid(setting.Value));
                }
            }

            return holders;
        }

        /// <summary>
        /// Reads the appSettings keys. Each key's element is read before its Value, so every key
        /// must be present in the file. An empty value keeps the default: false, 0, or the 1 µm and
        /// 500 µm step limits.
        /// </summary>
        private static void ReadAppConfigSettings(Configuration myDllConfig)
        {
            AppSettingsSection appSettings = (AppSettingsSection)myDllConfig.GetSection("appSettings");
            if (!string.IsNullOrEmpty(appSettings.Settings["Online"].Value))
            {
                Online = bool.Parse(appSettings.Settings["Online"].Value);
            }

            if (!string.IsNullOrEmpty(appSettings.Settings["Sim"].Value))
            {
                // Simulation applies only when Online is false, so Online=true together with
                // Sim=true still selects the real proxy. Online must be read before this line for
                // that reason.
                IsSimulation = !Online && bool.Parse(appSettings.Settings["Sim"].Value);
            }

            if (!string.IsNullOrEmpty(appSettings.Settings["LaServiceProxy.Logging"].Value))
            {
                proxyLoggingIsEnabled = bool.Parse(appSettings.Settings["LaServiceProxy.Logging"].Value);
            }

            // These defaults stay in place when the setting is empty or does not parse.
            Length minStep = new Length(1d, Length.LengthUnit.Micrometers);
            if (!string.IsNullOrEmpty(appSettings.Settings["FocusStepSizeLimits.Min"].Value))
            {
                minStep = ParseRendarioLength(appSettings.Settings["FocusStepSizeLimits.Min"].Value, minStep);
            }

            Length maxStep = new Length(500d, Length.LengthUnit.Micrometers);
            if (!string.IsNullOrEmpty(appSettings.Settings["FocusStepSizeLimits.Max"].Value))
            {
                maxStep = ParseRendarioLength(appSettings.Settings["FocusStepSizeLimits.Max"].Value, maxStep);
            }

            // Stored statically and exposed through FocusStepSizeLimits on every instance.
            focusStepSizeLimits = new Limits<Length> { Max = maxStep, Min = minStep };

            if (!string.IsNullOrEmpty(appSettings.Settings["DefaultWhiteTailPercent"].Value))
            {
                // float.Parse uses the current culture, so the decimal separator in the file must
                // match the machine's culture.
                DefaultWhiteTailPercent = float.Parse(appSettings.Settings["DefaultWhiteTailPercent"].Value);
            }

            if (!string.IsNullOrEmpty(appSettings.Settings["DefaultBlackTailPercent"].Value))
            {
                DefaultBlackTailPercent = float.Parse(appSettings.Settings["DefaultBlackTailPercent"].Value);
            }
        }

        /// <summary>
        /// Parses a value with its unit through the Rendario UnitBase parser and converts it to the
        /// base Length. If parsing fails, the given default is returned unchanged.
        /// </summary>
        private static Length ParseRendarioLength(string value, Length defaultValue)
        {
            Length result = defaultValue;
            if (UnitBase<LinearUnit, Rendario.Types.Length>.ParseForValueAndUnit(value, out double number, out LinearUnit unit))
            {
                result = new Rendario.Types.Length(number, unit).ToBase();
            }

            return result;
        }

        /// <summary>
        /// Production constructor. It uses LaServiceProxy unless the Sim setting selects the
        /// simulator.
        /// </summary>
        public LaMicroscopeManager(Guid pluginGuid, IServiceFactory serviceFactory, ILaMicroscopeSettings laMicroscopeSettings, ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache)
            : this(pluginGuid, serviceFactory, laMicroscopeSettings, tileLayerDataCache, typeof(LaServiceProxy))
        {
        }

        /// <summary>
        /// Takes the proxy type so a test can supply one. Activator creates it with the assembly
        /// path as the only argument, so the type needs a constructor that takes a string. When
        /// IsSimulation is set, the given type is ignored.
        /// </summary>
        public LaMicroscopeManager(Guid pluginGuid, IServiceFactory serviceFactory, ILaMicroscopeSettings laMicroscopeSettings, ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache, Type proxyType)
        {
            this.pluginGuid = pluginGuid;
            this.serviceFactory = serviceFactory;
            systemLockService = serviceFactory.GetService<ISystemLockService>();
            holderService = serviceFactory.GetService<IHolderService>();
            this.laMicroscopeSettings = laMicroscopeSettings;
            jobDirector = serviceFactory.GetService<IJobDirector>();
            histogramService = serviceFactory.GetService<IHistogramService>();

            if (IsSimulation)
            {
                this.proxyType = typeof(LaServiceSimulator);
            }
            else
            {
                this.proxyType = proxyType;
            }

            this.tileLayerDataCache = tileLayerDataCache;
            dialogService = serviceFactory.GetService<IDialogService>();
            viewerService = serviceFactory.GetService<IViewerService>();
            // Subscribed before connecting, so the label and the cryo mode follow the viewer and
            // the holder from the start.
            viewerService.ViewerIsInitializedChanged += viewerService_ViewerIsInitializedChanged;
            holderService.CurrentHolderChanged += holderService_CurrentHolderChanged;
            // Runs while still disconnected, so it only sets CurrentCryoMode. Choosing a matching
            // channel needs a connection and the channel list.
            SetCryoMode(holderService.CurrentHolder);

            StatusList = new ObservableCollection<MicroscopeMessage>();

            keepAliveTimer.Elapsed += keepAliveTimer_Elapsed;
            reconnectTimer.Elapsed += reconnectTimer_Elapsed;

            moveToWorker = new BackgroundWorker();
            moveToWorker.DoWork += moveToWorker_DoWork;

            // Defaults until connected to the microscope.
            MicroscopeModel = "Unknown";
            // Version 0.0 gives the feature set in use until the real version is known. It stays
            // in effect if the connect below fails.
            MicroscopeVersion = new Version(0, 0);
            laFeatureSupport = new LaFeatureSupport(MicroscopeVersion);
            pictureSizeUm = new Size(51.2, 44.2);
            // Hfw follows the picture width, which is 51.2 µm here.
            this.Hfw = Length.FromMicrometers(pictureSizeUm.Width);
            pixelSizeUm = new Size(0.1, 0.1);
            // The stage range must come first. SetStagePosition converts through LaToMaps, which
            // reads the static range, so the LA point (50000, 50000) lands on the Maps origin (0,
            // 0).
            SetStageRange(new Size(100000, 100000));
            SetStagePosition(new System.Windows.Point(50000, 50000));
            this.FocusLimits = new Limits<Length>
            {
                Min = Length.FromMicrometers(1),
                Max = Length.FromMicrometers(10000)
            };
            this.ExposureLimits = new Limits<Dwell>
            {
                Min = Dwell.Zero,
                Max = new Dwell(10, TimeUnit.Seconds)
            };
            this.CameraMaxIntensity = ushort.MaxValue;
            this.AvailableAcquisitionModes = new List<LaAcquisitionMode>();
            focusStepSize = Length.FromMicrometers(1);

            // Connects synchronously inside the constructor. A failure is logged and leaves the
            // reconnect timer running instead of throwing.
            ConnectToMicroscope(false);

            // Runs after the connect attempt, so the options reflect either the connected feature
            // set or the version 0.0 one.
            UpdateAvailableFocusOptions();

            // Every scheduled job passes through the immersion check in JobDirector_JobScheduled.
            jobDirector.JobScheduled += (o, e) => JobDirector_JobScheduled(e.Job);
        }

        public Guid PluginGuid { get { return pluginGuid; } }

        public LaFeatureSupport FeatureSupport => laFeatureSupport;

        public ILaServiceProxy MicroscopeProxy => microscope;

        /// <summary>
        /// <para>Checks if the given channel is correctable by the microscope.</para>
        /// </summary>
        /// <param name="channelName">The name of a channel.</param>
        /// <returns>True, if the microscope can provide background illumination correction for the channel, otherwise false.</returns>
        public bool CanCorrectAcquisitionChannel(string channelName)
        {
            // Finds the channel by exact, case-sensitive name. The loop never stops early, so with
            // duplicate names the last match wins. An unknown name throws before the try, so the
            // caller gets the exception rather than false.
            LaAcquisitionChannel channel = null;

            foreach (LaAcquisitionChannel acqChannel in AvailableAcquisitionChannels)
            {
                if (acqChannel.Name.Equals(channelName))
                {
                    channel = acqChannel;
                }
            }

            if (channel == null)
            {
                throw new Exception("Missing channel " + channelName + " from list of available channels.");
            }

            try
            {
                // The proxy judges the channel's current exposure, intensity and contrast method.
                // Any failure during this is logged and reported as false.
                ProtocolAcquisitionChannel protocolAcquisitionChannel = new ProtocolAcquisitionChannel();
                protocolAcquisitionChannel.Channel = channel.AcquisitionChannel;
                protocolAcquisitionChannel.ContrastEnhancement = MapsToLa(channel.ContrastEnhancementMethod);
                protocolAcquisitionChannel.ExposureTimeMs = channel.Exposure.GetValue(TimeUnit.MilliSeconds);
                protocolAcquisitionChannel.IntensityPercent = channel.Intensity.RawValue;
                return microscope.CanCorrectAcquisitionChannel(protocolAcquisitionChannel);
            }
            catch (Exception ex)
            {
                Log.WriteException("Error occurred when trying to check if we can correct acquisition channel. Message: " +
                    ex.Message,
                    Maps.Common.Utils.Logging.ErrorCategory.InternalError.ToString(), "LaMicroscopeManager", ex);
            }

            return false;
        }

        /// <summary>
        /// Re-evaluates the cryo mode, and possibly the current channel, each time the holder
        /// changes.
        /// </summary>
        private void holderService_CurrentHolderChanged(object sender, EventArgs e)
        {
            SetCryoMode(holderService.CurrentHolder);
        }

        /// <summary>
        /// The proxy type to use, to allow for testing.
        /// </summary>
        private Type proxyType;

        /// <summary>
        /// Creates a new proxy and copies the hardware state into this object; used both at
        /// construction and by the reconnect timer. Event handlers are attached before the state is
        /// read, so a change during population is not missed. On success the keep-alive timer runs;
        /// on any failure the reconnect timer does.
        /// </summary>
        private void ConnectToMicroscope(bool reconnect = false)
        {
            try
            {
                // Connecting raises ConnectionStateChanged and keeps IsConnected false until the
                // final step.
                ConnectionState = MicroscopeConnectionState.Connecting;

                microscope = (ILaServiceProxy)Activator.CreateInstance(proxyType, Assembly.GetExecutingAssembly().Location);
                microscope.LoggingIsEnabled = proxyLoggingIsEnabled;

                MicroscopeModel = microscope.GetMicroscopeModel();
                MicroscopeVersion = microscope.GetSoftwareVersion();

                laFeatureSupport = new LaFeatureSupport(MicroscopeVersion);

                microscope.StagePositionUmChanged += microscope_StagePositionUmChanged;
                microscope.StageRangeUmChanged += microscope_StageRangeUmChanged;
                microscope.PictureSizeUmChanged += microscope_PictureSizeUmChanged;
                microscope.PixelSizeUmChanged += microscope_PixelSizeUmChanged;
                microscope.MicroscopeLockedChanged += microscope_MicroscopeLockedChanged;
                microscope.AcquisitionLockedChanged += microscope_AcquisitionLockedChanged;
                microscope.ImageAcquired += microscope_ImageAcquired;
                microscope.ObjectiveChanged += microscope_ObjectiveChanged;
                microscope.FocusPositionUmChanged += microscope_FocusPositionUmChanged;
                microscope.CameraMaxIntensityChanged += microscope_CameraMaxIntensityChanged;
                microscope.InfoBoardChanged += microscope_InfoBoardChanged;
                // PredefinedExperimentsChanged is wired only when the version supports it,
                // matching PopulatePredefinedExperiments.
                if (laFeatureSupport.PredefinedExperiments)
                {
                    microscope.PredefinedExperimentsChanged += microscope_PredefinedExperimentsChanged;
                }

                // Populate variables with microscope values.
                // Initializes this class with the actual state hardware state.
                pictureSizeUm = microscope.GetPictureSizeUm();
                this.Hfw = Length.FromMicrometers(pictureSizeUm.Width);
                pixelSizeUm = microscope.GetPixelSizeUm();
                this.SetStageRange(microscope.GetStageRangeUm());
                this.SetStagePosition(microscope.GetStagePosition());

                this.FocusLimits = new Limits<Length>
                {
                    Min = Length.FromMicrometers(microscope.GetFocusMinimumUm()),
                    Max = Length.FromMicrometers(microscope.GetFocusMaximumUm())
                };
                this.CurrentFocus = Length.FromMicrometers(microscope.GetFocusPositionUm());
                // Pushes the stored step size, so a fresh proxy starts with the step chosen
                // earlier (1 µm by default).
                microscope.SetFocusStepUm(this.focusStepSize.Micrometers);

                this.ExposureLimits = new Limits<Dwell>
                {
                    Min = new Dwell(microscope.GetExposureMinMs(), TimeUnit.MilliSeconds),
                    Max = new Dwell(microscope.GetExposureMaxMs(), TimeUnit.MilliSeconds)
                };
                // Modes are rebuilt on every connect. Objectives and channels are filled only
                // while their lists are still null, so a reconnect keeps the lists from the first
                // successful connect.
                PopulateAcquisitionModes();
                PopulateObjectives();
                int objectiveIndex = microscope.GetObjective();
                // First throws when the reported slot index has no entry in the list. The catch
                // below then ends the connect attempt.
                this.CurrentObjective = this.AvailableObjectives.First(o => o.Index == objectiveIndex);
                // Read before PopulateChannels because AddChannel copies this value into each new
                // channel's PixelMax.
                this.CameraMaxIntensity = (ushort)microscope.GetCameraMaxIntensity();

                PopulatePredefinedExperiments();

                PopulateChannels();

                PopulateCustomButtons();

                PopulateInfoBoards();

                // Read after the channels are built. AddChannel already chose the first fitting
                // channel of the mode the proxy reported as current.
                this.CurrentAcquisitionMode = ConvertMode(microscope.GetCurrentAcquisitionMode());

                if (laFeatureSupport.SupportsInterlock)
                {
                    this.HasInterlock = microscope.HasInterlock();
                }

                // Lock states are taken as reported now. UpdateLaLock turns them into a system
                // lock if another owner holds either one.
                microscopeLock = microscope.GetMicroscopeLocked();
                acqLock = microscope.GetAcquisitionLocked();
                this.UpdateLaLock();

                // ConnectionState is still Connecting here, so IsConnected is false and this call
                // only updates CurrentCryoMode.
                SetCryoMode(holderService.CurrentHolder);

                UpdateAvailableFocusOptions();

                // Connected sets IsConnected and raises both change events. The FOV label is
                // updated afterwards so it shows the chosen channel.
                ConnectionState = MicroscopeConnectionState.Connected;
                UpdateFovLabel();

                // Info boards are activated 15 s later on a pool thread, so this method does not
                // wait for them.
                ThreadPool.QueueUserWorkItem(o => DelayedInfoBoardActivation());

                Log.Write(String.Format("Connected to Live Acquisition, {0}, {1}", MicroscopeVersion, MicroscopeModel), LogSeverity.Info, "Developer1", "laMicroscopeManager");
            }
            catch (Exception e)
            {
                // A failed retry is only logged, without calling Disconnected. The state stays
                // Connecting, and the timer lines below enable the reconnect timer again.
                if (reconnect)
                {
                    Log.Write("Reconnect to microscope failed: " + e.Message, LogSeverity.Warning, "Developer1", "LaMicroscopeManager");
                }
                else
                {
                    Log.WriteException("Exception caught connecting to ILaService.",
                        ErrorCategory.InternalError.ToString(),
                        "laMicroscopeManager", e);
                    // The first failure goes through Disconnected, which sets the state to
                    // Disconnected and enables the reconnect timer.
                    Disconnected();
                }
            }

            // Exactly one of the two timers is left enabled, chosen by the outcome of the attempt.
            keepAliveTimer.Enabled = IsConnected;
            reconnectTimer.Enabled = !IsConnected;
        }

        private readonly IViewerService viewerService;

        /// <summary>
        /// Redraws the label once the viewer becomes ready, because UpdateFovLabel does nothing
        /// before that.
        /// </summary>
        private void viewerService_ViewerIsInitializedChanged(object sender,
            Rendario.Applications.Perseus.Base.Types.EventArgs<bool> e)
        {
            UpdateFovLabel();
        }

        /// <summary>
        /// Shows the current channel's name on the viewer's field-of-view label, over the channel
        /// colour. Without a channel, the default Color has alpha 0, and any colour with alpha 0
        /// gives a white background. Otherwise alpha is dropped and R, G and B are used, so a
        /// channel colour of (255, 0, 0) gives a red background.
        /// </summary>
        private void UpdateFovLabel()
        {
            if (viewerService != null && viewerService.ViewerIsInitialized)
            {
                Color c = new Color();
                string fovText = "No Channel Available";
                if (CurrentAcquisitionChannel != null)
                {
                    c = CurrentAcquisitionChannel.Color;
                    fovText = CurrentAcquisitionChannel.Name;
                }

                System.Drawing.Color backgroundColor;
                if (c.A == 0)
                {
                    backgroundColor = System.Drawing.Color.White;
                }
                else
                {
                    backgroundColor = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
                }

                // ColorUtilities.DetermineTextColor gives us black or white, based on the background color
                viewerService.SetFovLabel(fovText, Maps.Common.Various.ColorUtilities.DetermineTextColor(backgroundColor), backgroundColor);
            }
        }

        /// <summary>
        /// Refreshes the list before raising the event, so listeners read the new list.
        /// </summary>
        private void microscope_PredefinedExperimentsChanged(object sender, EventArgs e)
        {
            PopulatePredefinedExperiments();
            OnPredefinedExperimentsChanged();
        }

        /// <summary>
        /// Passes the proxy's board change on as this class's InfoBoardChanged, with the same tag
        /// and message.
        /// </summary>
        private void microscope_InfoBoardChanged(
            object sender, Rendario.Applications.Perseus.La.Interfaces.InfoBoardEventArgs e)
        {
            InfoBoardChanged?.Invoke(this, new InfoBoardChangedEventArgs(e.Tag, e.Message));
        }

        /// <summary>
        /// Set only at connect and only when the version supports interlocks; otherwise it stays
        /// false.
        /// </summary>
        public bool HasInterlock { get; private set; }

        /// <summary>
        /// Does nothing when no interlock was reported.
        /// </summary>
        public void ResetInterlock()
        {
            if (HasInterlock)
            {
                microscope.ResetInterlock();
            }
        }

        /// <summary>
        /// Reads the new value on a pool thread, so the proxy's event callback returns without
        /// making another proxy call.
        /// </summary>
        private void microscope_CameraMaxIntensityChanged(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(o => UpdateCameraMaxIntensity());
        }

        /// <summary>
        /// microscope can be null after a disconnect; the old value is then kept.
        /// </summary>
        private void UpdateCameraMaxIntensity()
        {
            if (microscope != null)
            {
                this.CameraMaxIntensity = (ushort)microscope.GetCameraMaxIntensity();
            }
        }

        /// <summary>
        /// After connecting, proxy focus events are the only source of CurrentFocus.
        /// SetCurrentFocus relies on this to show its change.
        /// </summary>
        private void microscope_FocusPositionUmChanged(object sender, FocusPositionUmEventArgs e)
        {
            this.CurrentFocus = Length.FromMicrometers(e.FocusPosition);
        }


        /// <summary>
        /// Builds the channel list once, across all acquisition modes. With cryo support, channels
        /// are fetched for each CryoOption value and merged by name, so a channel listed both
        /// without and with cryo ends up with Cryo = NoCryo | Cryo. The name match spans modes too,
        /// so a name seen in an earlier mode absorbs the same name in later modes.
        /// </summary>
        private void PopulateChannels()
        {
            if (this.AvailableAcquisitionChannels == null)
            {
                List<IAcquisitionChannel> channels = new List<IAcquisitionChannel>();
                AcquisitionMode currentMode = microscope.GetCurrentAcquisitionMode();
                foreach (AcquisitionMode mode in microscope.GetAcquisitionModes())
                {
                    // Need to populate with all acquisition channels from Cryo and non-cryo variants, though differentiated (i.e. ChannelName vs Channel name + "-cryo")
                    if (laFeatureSupport.SupportsCryo)
                    {
                        // Get list of all channels for each cryo/non-cryo state
                        foreach (CryoOption cryoSetting in System.Enum.GetValues(typeof(CryoOption)))
                        {
                            // Go through all channels found and add/merge cryo states if already existing
                            foreach (AcquisitionChannel channel in microscope.GetAcquisitionChannelsCryo(mode, cryoSetting == CryoOption.Cryo))
                            {
                                IAcquisitionChannel existingChannel = channels.FirstOrDefault(ch => ch.Name == channel.ChannelName);
                                if (existingChannel != null)
                                {
                                    existingChannel.Cryo = existingChannel.Cryo | cryoSetting;
                                }
                                else
                                {
                                    LaAcquisitionChannel laAcquisitionChannel =
                                        new LaAcquisitionChannel(channel, this.ExposureLimits, cryoSetting,
                                            laFeatureSupport);
                                    AddChannel(laAcquisitionChannel, channels, mode, currentMode);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Get list of all channels and add them all to the list, no cryo information to merge
                        foreach (AcquisitionChannel channel in microscope.GetAcquisitionChannels(mode))
                        {
                            // Without cryo support, a channel counts for both cryo states, so the
                            // cryo mode never rules it out.
                            CryoOption channelCryo = CryoOption.NoCryo | CryoOption.Cryo;
                            LaAcquisitionChannel laAcquisitionChannel =
                                new LaAcquisitionChannel(channel, this.ExposureLimits, channelCryo, laFeatureSupport);
                            AddChannel(laAcquisitionChannel, channels, mode, currentMode);
                        }
                    }
                }

                this.AvailableAcquisitionChannels = channels.AsReadOnly();
            }
        }

        /// <summary>
        /// Prepares a new channel and appends it. Gamma comes from the shared defaults, which gain
        /// 1.0 for a new name. The first channel added in the mode the proxy reports as current,
        /// with cryo flags overlapping CurrentCryoMode, becomes CurrentAcquisitionChannel; later
        /// channels do not replace it.
        /// </summary>
        private void AddChannel(LaAcquisitionChannel laAcquisitionChannel, List<IAcquisitionChannel> channels,
            AcquisitionMode mode, AcquisitionMode currentMode)
        {
            laAcquisitionChannel.PixelMax = this.CameraMaxIntensity;
            if (!laMicroscopeSettings.GammaDefaults.ContainsKey(laAcquisitionChannel.Name))
            {
                laMicroscopeSettings.GammaDefaults.Add(laAcquisitionChannel.Name, 1.0);
            }
            laAcquisitionChannel.Gamma = laMicroscopeSettings.GammaDefaults[laAcquisitionChannel.Name];
            // Subscribed here so edits to any channel reach the hardware and the
            // AcquisitionChannelPropertyChanged event.
            laAcquisitionChannel.PropertyChanged += laAcquisitionChannel_PropertyChanged;
            channels.Add(laAcquisitionChannel);

            if (mode == currentMode && CurrentAcquisitionChannel == null &&
                (laAcquisitionChannel.Cryo & this.CurrentCryoMode) != 0)
            {
                this.CurrentAcquisitionChannel = laAcquisitionChannel;
            }
        }

        public event EventHandler<
            Rendario.Applications.Perseus.Base.Types.EventArgs<IAcquisitionChannel>> CurrentAcquisitionChannelChanged;

        private IAcquisitionChannel currentAcquisitionChannel;

        /// <summary>
        /// Setting a different channel updates the label first and then raises the change event.
        /// Setting the same instance again raises nothing.
        /// </summary>
        public IAcquisitionChannel CurrentAcquisitionChannel
        {
            get { return currentAcquisitionChannel; }
            private set
            {
                if (currentAcquisitionChannel != value)
                {
                    currentAcquisitionChannel = value;
                    this.UpdateFovLabel();
                    this.CurrentAcquisitionChannelChanged?.Invoke(this,
                        new Rendario.Applications.Perseus.Base.Types.EventArgs<IAcquisitionChannel>(currentAcquisitionChannel));
                }
            }
        }

        /// <summary>
        /// Only the active channel pushes Exposure, Intensity or ContrastEnhancementMethod to the
        /// microscope, each on a pool thread so the property setter returns at once; those setters
        /// show their errors as dialogs. Every property change, active channel or not, is forwarded
        /// as AcquisitionChannelPropertyChanged.
        /// </summary>
        private void laAcquisitionChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            LaAcquisitionChannel channel = (LaAcquisitionChannel)sender;
            if (channel.IsActive)
            {
                if (e.PropertyName == "Exposure")
                {
                    ThreadPool.QueueUserWorkItem(o => SetExposureTime(channel.Exposure));
                }
                else if (e.PropertyName == "Intensity")
                {
                    ThreadPool.QueueUserWorkItem(o => SetIntensity(channel.Intensity));
                }
                else if (e.PropertyName == "ContrastEnhancementMethod")
                {
                    ThreadPool.QueueUserWorkItem(o => SetContrastEnhancementMethod(channel.ContrastEnhancementMethod));
                }
            }

            OnAcquisitionChannelPropertyChanged(channel, e.PropertyName);
        }

        /// <summary>
        /// Converts every mode the proxy reports. ConvertMode throws on an unknown mode, which ends
        /// the connect attempt.
        /// </summary>
        private void PopulateAcquisitionModes()
        {
            List<LaAcquisitionMode> modes = new List<LaAcquisitionMode>();
            foreach (AcquisitionMode mode in microscope.GetAcquisitionModes())
            {
                modes.Add(ConvertMode(mode));
            }
            this.AvailableAcquisitionModes = modes.AsReadOnly();
        }

        /// <summary>
        /// Keeps each non-empty turret slot, with the slot number as its Index, so Index and list
        /// position can differ. With slot 1 empty, the list holds slot 0 at position 0 and slot 2
        /// at position 1.
        /// </summary>
        private void PopulateObjectives()
        {
            if (this.AvailableObjectives == null)
            {
                List<LaObjective> objectives = new List<LaObjective>();
                // GetObjectiveCount is called again on each pass of the loop.
                for (int i = 0; i < microscope.GetObjectiveCount(); i++)
                {
                    ObjectiveInfo info = microscope.GetObjectiveInfo(i);

                    if (!info.Empty)
                    {
                        LaObjective objective = ConvertObjective(info, i);
                        PopulateZSteps(objective);
                        objectives.Add(objective);
                    }
                }

                this.AvailableObjectives = objectives.AsReadOnly();
            }
        }

        /// <summary>
        /// Copies each button's image, tooltip and tag. Without support the list is empty, never
        /// null.
        /// </summary>
        private void PopulateCustomButtons()
        {
            if (laFeatureSupport.SupportsCustomButtons)
            {
                int count = microscope.GetCustomButtonCount();
                List<CustomButtonDescription> cbDescrs = new List<CustomButtonDescription>(count);
                for (int i = 0; i < count; i++)
                {
                    ButtonDescr buttonDescr = this.microscope.GetCustomButton(i);
                    CustomButtonDescription cbDescr = new CustomButtonDescription
                    {
                        Image = buttonDescr.Image,
                        ToolTip = buttonDescr.TooltipText,
                        Tag = buttonDescr.Tag
                    };
                    cbDescrs.Add(cbDescr);
                }

                this.CustomButtons = cbDescrs;
            }
            else
            {
                this.CustomButtons = new List<CustomButtonDescription>();
            }
        }

        /// <summary>
        /// Same pattern for info boards. Each description records the board's tag, label and active
        /// flag as they were at connect time.
        /// </summary>
        private void PopulateInfoBoards()
        {
            if (laFeatureSupport.SupportsInfoBoard)
            {
                int count = microscope.GetInfoBoardCount();
                List<InfoBoardDescription> descs = new List<InfoBoardDescription>(count);
                for (int i = 0; i < count; i++)
                {
                    InfoBoardDescr infoBoardDescr = this.microscope.GetInfoBoard(i);
                    InfoBoardDescription bd = new InfoBoardDescription(infoBoardDescr.Tag,infoBoardDescr.Label, infoBoardDescr.Active);
                    descs.Add(bd);
                }

                this.InfoBoards = descs;
            }
            else
            {
                this.InfoBoards = new List<InfoBoardDescription>();
            }
        }

        /// <summary>
        /// Runs on a pool thread. ActivateInfoBoards checks the proxy again, so a disconnect during
        /// the 15 s wait only makes it skip.
        /// </summary>
        private void DelayedInfoBoardActivation()
        {
            // LA does not activate the info boards at startup, so activate them after 15 seconds.
            Thread.Sleep(TimeSpan.FromSeconds(15));
            ActivateInfoBoards(true);
        }

        /// <summary>
        /// Sends the same on or off value to every board tag. It skips silently when disconnected,
        /// when unsupported, or before the boards are read. A proxy failure is logged and stops the
        /// loop at that board.
        /// </summary>
        public void ActivateInfoBoards(bool activate)
        {
            if (microscope != null && laFeatureSupport.SupportsInfoBoard && this.InfoBoards != null)
            {
                try
                {
                    foreach (InfoBoardDescription infoBoardDescription in this.InfoBoards)
                    {
                        microscope.ActivateInfoBoard(infoBoardDescription.Tag, activate);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException($"Cannot (de)activate info boards to {activate}.", 
                        ErrorCategory.Communication.ToString(), "laMicroscopeManager", e);
                }
            }
        }

        /// <summary>
        /// Fills the objective's ZSteps in µm. They come from the proxy when supported; otherwise
        /// the fixed list from 0.1 to 100 µm is used, and a warning is logged.
        /// </summary>
        private void PopulateZSteps(LaObjective objective)
        {
            IList<double> zSteps;
            if (laFeatureSupport.SupportsZStep)
            {
                zSteps = microscope.GetZStepsForObjective(objective.Index);
            }
            else
            {
                Log.Write("Cannot get Z Steps from LA; will use defaults.", LogSeverity.Warning, "Notification", "laMicroscopeManager");
                zSteps = new List<double> { 0.1, 0.5, 1, 5, 10, 50, 100 };
            }

            foreach (double zStep in zSteps)
            {
                objective.ZSteps.Add(Length.FromMicrometers(zStep));
            }
        }

        /// <summary>
        /// Runs on a pool thread. The CurrentObjectiveChanged event it causes is what
        /// SetCurrentObjectiveInternal waits for.
        /// </summary>
        private void microscope_ObjectiveChanged(object sender, ObjectiveChangedEventArgs e)
        {
            // Empty turret slots are left out of AvailableObjectives, so the slot index is matched.
            ThreadPool.QueueUserWorkItem(o => CurrentObjective = this.AvailableObjectives.First(objective => objective.Index == e.Index));
        }

        /// <summary>
        /// Keeps the slot index so later lookups match turret slots rather than list positions.
        /// </summary>
        private LaObjective ConvertObjective(ObjectiveInfo info, int index)
        {
            return new LaObjective(info.MagColor, info.Magnification, ConvertImmersion(info.Immersion), index);
        }

        /// <summary>
        /// Maps each LA immersion value to the Maps value of the same name. Any other value throws
        /// NotSupportedException.
        /// </summary>
        private ObjectiveImmersion ConvertImmersion(Rendario.Applications.Perseus.La.Interfaces.ObjectiveImmersion immersion)
        {
            switch (immersion)
            {
                case Rendario.Applications.Perseus.La.Interfaces.ObjectiveImmersion.Oil:
                    return ObjectiveImmersion.Oil;
                case Rendario.Applications.Perseus.La.Interfaces.ObjectiveImmersion.Water:
                    return ObjectiveImmersion.Water;
                case Rendario.Applications.Perseus.La.Interfaces.ObjectiveImmersion.Air:
                    return ObjectiveImmersion.Air;
                case Rendario.Applications.Perseus.La.Interfaces.ObjectiveImmersion.Glycerol:
                    return ObjectiveImmersion.Glycerol;
                case Rendario.Applications.Perseus.La.Interfaces.ObjectiveImmersion.Special:
                    return ObjectiveImmersion.Special;
            }
            throw new NotSupportedException("ObjectiveImmersion." + immersion + " not supported.");
        }

        /// <summary>
        /// Inverse of the overload below. The three modes map one to one, and any other value
        /// throws.
        /// </summary>
        public static Rendario.Applications.Perseus.La.Interfaces.AcquisitionMode ConvertMode(
            LaAcquisitionMode mode)
        {
            switch (mode)
            {
                case LaAcquisitionMode.Widefield:
                    return Rendario.Applications.Perseus.La.Interfaces.AcquisitionMode.Widefield;
                case LaAcquisitionMode.SpinningDisk:
                    return Rendario.Applications.Perseus.La.Interfaces.AcquisitionMode.SpinningDisk;
                case LaAcquisitionMode.StructuredIllumination:
                    return Rendario.Applications.Perseus.La.Interfaces.AcquisitionMode.StructuredIllumination;
            }
            throw new NotSupportedException("LaAcquisitionMode." + mode + " not supported.");
        }

        /// <summary>
        /// Used at connect to translate both the proxy's mode list and its current mode.
        /// </summary>
        public static LaAcquisitionMode ConvertMode(
            Rendario.Applications.Perseus.La.Interfaces.AcquisitionMode mode)
        {
            switch (mode)
            {
                case Rendario.Applications.Perseus.La.Interfaces.AcquisitionMode.Widefield:
                    return LaAcquisitionMode.Widefield;
                case Rendario.Applications.Perseus.La.Interfaces.AcquisitionMode.SpinningDisk:
                    return LaAcquisitionMode.SpinningDisk;
                case Rendario.Applications.Perseus.La.Interfaces.AcquisitionMode.StructuredIllumination:
                    return LaAcquisitionMode.StructuredIllumination;
            }
            throw new NotSupportedException("AcquisitionMode." + mode + " not supported.");
        }

        /// <summary>
        /// Order matters: info boards are switched off while the proxy is still set, because
        /// ActivateInfoBoards skips when it is null. Clearing the lock infos makes UpdateLaLock
        /// treat LA as unlocked.
        /// </summary>
        private void Disconnected()
        {
            ActivateInfoBoards(false);
            ConnectionState = MicroscopeConnectionState.Disconnected;
            microscope = null;
            this.acqLock = null;
            this.microscopeLock = null;
            keepAliveTimer.Enabled = false;
            reconnectTimer.Enabled = true;
        }

        /// <summary>
        /// Disabled first so a slow attempt is not overlapped by the next tick. ConnectToMicroscope
        /// enables it again if the attempt fails.
        /// </summary>
        private void reconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            reconnectTimer.Enabled = false;
            ConnectToMicroscope(true);
        }

        /// <summary>
        /// Event handler for keep alive timer.
        /// Checks that connection to LA is working.
        /// </summary>
        private void keepAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stopped during the probe so probes cannot overlap; the finally block restarts it
                // only while still connected.
                keepAliveTimer.Enabled = false;

                // Test call to see if we are still connected here.
                // This call throws CommunicationException if communication is not working anymore.
                microscope.GetMicroscopeModel();
            }
            catch (Exception ex)
            {
                // A failed probe, including one where microscope is already null, marks the
                // connection as lost and hands over to the reconnect timer.
                Log.WriteException("Error caught in keep alive.", ErrorCategory.InternalError.ToString(), "laMicroscopeManager", ex);
                this.reconnectTimer.Enabled = true;
                microscope = null;
                ConnectionState = MicroscopeConnectionState.Disconnected;
            }
            finally
            {
                this.keepAliveTimer.Enabled = IsConnected;
            }
        }

        /// <summary>
        /// Stops and disposes both timers.
        /// </summary>
        public void Dispose()
        {
            if (keepAliveTimer != null)
            {
                keepAliveTimer.Enabled = false;
                keepAliveTimer.Dispose();
            }

            if (reconnectTimer != null)
            {
                reconnectTimer.Enabled = false;
                reconnectTimer.Dispose();
            }
        }

        /// <summary>
        /// Handles proxy images whose GUID equals Guid.Empty. The 16-bit file is converted to an
        /// 8-bit one and the source is deleted. The result is added to the project as a snapshot at
        /// the current stage position with the current Hfw. Images with any other GUID are ignored
        /// here.
        /// </summary>
        private void microscope_ImageAcquired(object sender, ImageAcquiredEventArgs e)
        {
            if (Guid.Empty.Equals(e.Guid))
            {
                ushort min = (ushort)e.MinPixelValue;
                ushort max = (ushort)e.MaxPixelValue;

                // the 16bpp image is converted into 8bpp image for display.
                string snapshotFileName = LaMicroscopeManager.ConvertTo8bpp(e.FilePath, min, max, true);

                serviceFactory.GetService<IImageDataService>().AddSnapshotToProject(snapshotFileName, LaSnapshotJobEngine.OpticalGroupDescriptor, CurrentStagePosition, this.Hfw);
            }
        }

        /// <summary>
        /// Stores the lock first, then updates the live-stream flag and the system lock on pool
        /// threads so the proxy callback returns quickly. The live stream counts as running only
        /// while the lock is held under this instance's liveStreamGuid.
        /// </summary>
        private void microscope_AcquisitionLockedChanged(object sender, AcquisitionLockedEventArgs e)
        {
            this.acqLock = e.AcquisitionLockInfo;

            ThreadPool.QueueUserWorkItem(o =>
                LiveStreamIsRunning = acqLock != null && acqLock.IsLocked && acqLock.Guid.Equals(liveStreamGuid)
            );

            ThreadPool.QueueUserWorkItem(o => UpdateLaLock());
        }

        /// <summary>
        /// Stores the new lock info and re-evaluates the system lock on a pool thread.
        /// </summary>
        private void microscope_MicroscopeLockedChanged(object sender, MicroscopeLockedEventArgs e)
        {
            this.microscopeLock = e.MicroscopeLockInfo;

            ThreadPool.QueueUserWorkItem(o => UpdateLaLock());
        }

        /// <summary>
        /// Maps takes a system lock while the microscope or acquisition is held by an owner other
        /// than "MAPS", and releases it once neither is. A lock info that is not known (before it
        /// is read, or after a disconnect) counts as not locked. Calls from several pool threads
        /// take turns, so only one system lock is ever held.
        /// </summary>
        private void UpdateLaLock()
        {
            lock (laKey)
            {
                bool laIsLocked = false;
                // Fields are copied into locals because handlers on other threads may replace them
                // during the check.
                var microscopeLockInfo = microscopeLock;
                var acqLockInfo = acqLock;

                // Example: a locked microscope lock whose owner is a name other than maps sets
                // laIsLocked. An owner of "maps", in any letter case, is ignored through
                // IsMapsLock.
                if ((microscopeLockInfo != null && !IsMapsLock(microscopeLockInfo.Owner) && microscopeLockInfo.IsLocked) ||
                    (acqLockInfo != null && !IsMapsLock(acqLockInfo.Owner) && acqLockInfo.IsLocked))
                {
                    laIsLocked = true;
                }

                // lock MAPS If LA is locked and we are not locked already.
                if (!this.systemLockService.IsLocked & laIsLocked)
                {
                    if (laLock == null)
                    {
                        laLock = this.systemLockService.Lock(laKey);
                    }
                }

                // unlock MAPS if LA is not locked.
                if (!laIsLocked && laLock != null)
                {
                    // Only the lock taken here is released; a system lock held by another caller
                    // is left alone.
                    laLock.Dispose();
                    laLock = null;
                }
            }
        }

        /// <summary>
        /// Compares case-insensitively with MapsLockName through ToUpper, so "Maps" and "MAPS" both
        /// match.
        /// </summary>
        private bool IsMapsLock(string owner)
        {
            return owner.ToUpper().Equals(MapsLockName);
        }

        private void microscope_PixelSizeUmChanged(object sender, PixelSizeUmEventArgs e)
        {
            pixelSizeUm = e.PixelSize;
        }

        /// <summary>
        /// Hfw follows the new picture width, and the label is redrawn.
        /// </summary>
        private void microscope_PictureSizeUmChanged(object sender, PictureSizeUmEventArgs e)
        {
            pictureSizeUm = e.PictureSize;
            this.Hfw = Length.FromMicrometers(pictureSizeUm.Width);
            UpdateFovLabel();
        }

        private void microscope_StageRangeUmChanged(object sender, StageRangeUmEventArgs e)
        {
            SetStageRange(e.StageRangeUm);
        }

        /// <summary>
        /// Stores the range and derives the Maps limits by converting the LA corners. With a 100000
        /// × 100000 µm range, (0, 100000) becomes Min (-50000, -50000) and (100000, 0) becomes Max
        /// (50000, 50000). Geometry listeners are notified before limit listeners.
        /// </summary>
        private void SetStageRange(Size rangeUm)
        {
            stageRangeUm = rangeUm;
            System.Windows.Point bottomLeft = new System.Windows.Point(0, stageRangeUm.Height);
            System.Windows.Point topRight = new System.Windows.Point(stageRangeUm.Width, 0);

            this.stageLimits = new Limits<Position>
            {
                Min = LaToMaps(bottomLeft),
                Max = LaToMaps(topRight)
            };

            OnStageGeometryChanged();
            OnStageLimitsChanged();
        }

        private void microscope_StagePositionUmChanged(object sender, StagePositionUmEventArgs e)
        {
            SetStagePosition(e.StagePosition);
        }

        /// <summary>
        /// Converts to Maps coordinates, stores the result and raises CurrentStagePositionChanged,
        /// even when the position has not changed.
        /// </summary>
        private void SetStagePosition(System.Windows.Point p)
        {
            Position stagePosition = LaToMaps(p);
            this.CurrentStagePosition = stagePosition;

            this.CurrentStagePositionChanged?.Invoke(this, new Maps.Plugins.Interfaces.StagePositionChangedEventArgs(stagePosition));
        }

        /// <summary>
        /// Gets the microscope model if connected, Unknown otherwise.
        /// </summary>
        /// <returns>String containing the model name with version.</returns>
        public string MicroscopeModel { get; private set; }

        /// <summary>
        /// Gets the version associated with the connected microscope.
        /// </summary>
        public Version MicroscopeVersion { get; private set; }

        private bool isConnected;

        /// <summary>
        /// Derived only from ConnectionState. Its event fires only on a real change.
        /// </summary>
        public bool IsConnected
        {
            get { return isConnected; }
            private set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    OnIsConnectedChanged();
                }
            }
        }

        public event EventHandler IsConnectedChanged;

        private void OnIsConnectedChanged()
        {
            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
        }

        private MicroscopeConnectionState connectionState;

        /// <summary>
        /// Public setter. Assigning Connected makes IsConnected true, and IsConnectedChanged is
        /// raised before ConnectionStateChanged.
        /// </summary>
        public MicroscopeConnectionState ConnectionState
        {
            get { return connectionState; }
            set
            {
                if (connectionState != value)
                {
                    connectionState = value;
                    this.IsConnected = connectionState == MicroscopeConnectionState.Connected;
                    OnConnectedStateChanged();
                }
            }
        }

        public event EventHandler ConnectionStateChanged;

        private void OnConnectedStateChanged()
        {
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public Position CurrentStagePosition { get; private set; }

        public event EventHandler<Maps.Plugins.Interfaces.StagePositionChangedEventArgs> CurrentStagePositionChanged;

        /// <summary>
        /// Recomputed only by SetStageRange.
        /// </summary>
        private Limits<Position> stageLimits;

        public Limits<Position> StageLimits { get { return stageLimits; } }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<Limits<Position>>> StageLimitsChanged;

        private void OnStageLimitsChanged()
        {
            StageLimitsChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<Limits<Position>>(stageLimits));
        }

        public event EventHandler StageGeometryChanged;
        private void OnStageGeometryChanged()
        {
            StageGeometryChanged?.Invoke(this, EventArgs.Empty);
        }

        public IList<LaAcquisitionMode> AvailableAcquisitionModes { get; private set; }

        private LaAcquisitionMode currentAcquisitionMode;

        /// <summary>
        /// Raises CurrentModeChanged, the event behind the string CurrentMode, only when the mode
        /// changes.
        /// </summary>
        public LaAcquisitionMode CurrentAcquisitionMode
        {
            get => currentAcquisitionMode;
            private set
            {
                if (currentAcquisitionMode != value)
                {
                    currentAcquisitionMode = value;
                    CurrentModeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// CurrentCryoMode is Cryo only when a holder is present and its GUID is among the
        /// configured cryo holders.
        /// </summary>
        private void SetCryoMode(IHolderInfo holder)
        {
            if (holder != null && CryoHolders.Values.Contains(holder.HolderGuid))
            {
                this.CurrentCryoMode = CryoOption.Cryo;
            }
            else
            {
                this.CurrentCryoMode = CryoOption.NoCryo;

            }

            // Set default channel based on new cryo mode, but don't do it is back end is not connected, in which case AvailableAcquisitionChannels may not be set.
            if (IsConnected && AvailableAcquisitionChannels != null)
            {
                // Keeps the current channel if its cryo flags overlap the new mode. Otherwise it
                // switches to the first fitting channel of the current acquisition mode, with this
                // instance as the lock key.
                if (this.CurrentAcquisitionChannel == null ||
                    (this.CurrentAcquisitionChannel.Cryo & this.CurrentCryoMode) == 0)
                {
                    IAcquisitionChannel defaultChannel = this.AvailableAcquisitionChannels.FirstOrDefault<IAcquisitionChannel>(ch =>
                            ((ch.Cryo & this.CurrentCryoMode) != 0) && (ch.AcquisitionMode == CurrentAcquisitionMode));
                    SetAcquisitionChannel(this, defaultChannel);
                }
            }
        }

        /// <summary>
        /// The cryo mode derived from the current holder.
        /// </summary>
        private CryoOption currentCryoMode = CryoOption.NoCryo;

        /// <summary>
        /// Public setter. Unlike SetCryoMode, it does not reselect the channel.
        /// </summary>
        public CryoOption CurrentCryoMode
        {
            get { return currentCryoMode; }
            set
            {
                if (currentCryoMode != value)
                {
                    currentCryoMode = value;
                    this.CurrentCryoModeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler CurrentCryoModeChanged;

        /// <summary>
        /// Copied into each new channel's PixelMax and into the histogram maximum of each created
        /// tile channel.
        /// </summary>
        public ushort CameraMaxIntensity { get; private set; }


        /// <summary>
        /// Null until the first successful connect, and read-only once built.
        /// </summary>
        public IList<IAcquisitionChannel> AvailableAcquisitionChannels { get; private set; }

        public event EventHandler<AcquisitionChannelPropertyChangedEventArgs> AcquisitionChannelPropertyChanged;

        private void OnAcquisitionChannelPropertyChanged(IAcquisitionChannel channel, string propertyName)
        {
            this.AcquisitionChannelPropertyChanged?.Invoke(this, new AcquisitionChannelPropertyChangedEventArgs(channel, propertyName));
        }

        /// <summary>
        /// Passed to every channel when it is built, so channels built after connecting use the
        /// proxy's limits.
        /// </summary>
        public Limits<Dwell> ExposureLimits { get; private set; }

        private Length currentFocus;

        /// <summary>
        /// Changes only when the value differs, then raises CurrentFocusChanged.
        /// </summary>
        public Length CurrentFocus
        {
            get { return currentFocus; }
            private set
            {
                if (currentFocus != value)
                {
                    currentFocus = value;
                    this.CurrentFocusChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<Length>(value));
                }
            }
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<Length>> CurrentFocusChanged;

        /// <summary>
        /// Sends the target under the caller's system lock and returns without waiting.
        /// CurrentFocus updates when the proxy reports the new position.
        /// </summary>
        public void SetCurrentFocus(object key, Length focus)
        {
            ThrowIfNotConnected();
            using (this.systemLockService.Lock(key))
            {
                microscope.SetFocusPositionUm(focus.Micrometers);
            }
        }

        public Length GetCurrentFocus()
        {
            return this.CurrentFocus;
        }

        /// <summary>
        /// Taken from the proxy at connect; until then it is 1 µm to 10000 µm.
        /// </summary>
        public Limits<Length> FocusLimits { get; private set; }

        /// <summary>
        /// Holds non-empty slots only and is filled once. See PopulateObjectives for how Index
        /// relates to list position.
        /// </summary>
        public IList<LaObjective> AvailableObjectives { get; private set; }

        private LaObjective currentObjective;

        /// <summary>
        /// Set from proxy objective events and at connect. Raising CurrentObjectiveChanged is what
        /// releases the wait in SetCurrentObjectiveInternal.
        /// </summary>
        public LaObjective CurrentObjective
        {
            get { return currentObjective; }
            private set
            {
                if (currentObjective != value)
                {
                    currentObjective = value;
                    this.CurrentObjectiveChanged?.Invoke(this,
                        new Rendario.Applications.Perseus.Base.Types.EventArgs<LaObjective>(value));
                }
            }
        }

        /// <summary>
        /// Checks the connection on the caller's thread, then changes the objective on a pool
        /// thread. Errors are shown in a dialog there instead of being thrown to the caller.
        /// </summary>
        public void SetCurrentObjective(object key, LaObjective objective)
        {
            ThrowIfNotConnected();
            ThreadPool.QueueUserWorkItem(o => SetCurrentObjectiveInternal(key, objective));
        }

        /// <summary>
        /// Slot index waiting for the live stream to stop; -1 means none.
        /// </summary>
        private int requestedObjectiveIndex = -1;

        /// <summary>
        /// Does nothing when the slot already matches. While the live stream runs, the change is
        /// split: the stream is stopped, the next acquisition lock change re-enters this method,
        /// and the stream restarts after the objective changes. Otherwise a held acquisition lock
        /// blocks the change. If no lock is held, the objective is set under the caller's lock and
        /// the call waits up to 30 s for CurrentObjectiveChanged. Any exception is logged and
        /// shown.
        /// </summary>
        private void SetCurrentObjectiveInternal(object key, LaObjective objective)
        {
            try
            {
                if (objective.Index != this.CurrentObjective.Index)
                {
                    int index = objective.Index;
                    if (LiveStreamIsRunning)
                    {
                        // Resolve race condition: must wait for live imaging to acknowledge it has stopped before continuing.
                        this.requestedObjectiveIndex = index;
                        // The handler removes itself on the first lock change, so it runs once per
                        // request.
                        microscope.AcquisitionLockedChanged += microscope_AcquisitionLockedChangedSetObjective;

                        // Stop live imaging then we continue in event where objective is set.
                        microscope.StopLiveStream();
                    }
                    else
                    {
                        if (this.acqLock.IsLocked)
                        {
                            throw new InvalidOperationException("Cannot change objective while a protocol is running.");
                        }

                        // Create this synchronization event before setting the lock
                        using (ManualResetEvent objectiveSignal = new ManualResetEvent(false))
                        {
                            EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<LaObjective>> setObjectiveCompleteAction =
                                (sender, e) =>
                                {
                                    objectiveSignal.Set();
                                };

                            // Subscribed before SetObjective so a fast event is not missed, and
                            // removed in finally.
                            this.CurrentObjectiveChanged += setObjectiveCompleteAction;
                            try
                            {
                                // Lock now so that the live imaging can resume before we change objectives, changing this
                                // order can cause a race condition where the live imaging from LA has not revived the stream
                                // that it started when we set the objective
                                using (this.systemLockService.Lock(key))
                                {
                                    microscope.SetObjective(index);
                                    // Wait at most 30 seconds for the event to signal us that the objective changed
                                    // this is a safety for the case that we change to the same objective
                                    objectiveSignal.WaitOne(TimeSpan.FromSeconds(30));
                                }
                            }
                            finally
                            {
                                this.CurrentObjectiveChanged -= setObjectiveCompleteAction;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Maps.Common.Utils.Logging.Log.WriteException("Exception changing objective.",
                    ErrorCategory.InternalError.ToString(), "LaMicroscopeManager", ex);
                serviceFactory.GetService<IDialogService>().ShowUnexpectedError("Error changing objective", ex);
            }
        }

        /// <summary>
        /// The magnification strings must parse as numbers, such as 20 or 2.5. An exact match
        /// with the right immersion wins; otherwise the closest magnification is chosen. If no
        /// objective matches the immersion, bestMatch stays null.
        /// </summary>
        private void SetBestObjective(object key, string objectiveMagnification, ObjectiveImmersion? immersion = null)
        {
            // Example: with objectives "10", "20" and "63" and a request for "25", the distances
            // are 15, 5 and 38, so "20" wins. A request for "20" matches exactly and ends the
            // search. Both sides parse with the invariant culture, so "2.5" reads as two and a
            // half.
            double oMag = Double.Parse(objectiveMagnification, System.Globalization.CultureInfo.InvariantCulture);
            double bestDistance = double.MaxValue;
            LaObjective bestMatch = null;
            foreach (LaObjective objective in this.AvailableObjectives)
            {
                if (!immersion.HasValue || immersion.Value == objective.Immersion)
                {
                    if (objective.Magnification == objectiveMagnification)
                    {
                        bestMatch = objective;
                        break;
                    }
                    double distance = Math.Abs(oMag - Double.Parse(objective.Magnification, System.Globalization.CultureInfo.InvariantCulture));
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestMatch = objective;
                    }
                }
            }

            // Runs synchronously here, unlike the public SetCurrentObjective.
            SetCurrentObjectiveInternal(key, bestMatch);
        }

        /// <summary>
        /// True when no scheduled LA tile set job in the queue records an immersion other than the
        /// given one. Jobs whose parameters record no immersion are ignored. GetOrCreateParameters
        /// may create parameters for a layer that had none.
        /// </summary>
        public bool CheckConsistentImmersionInQueue(ObjectiveImmersion immersion)
        {
            bool inconsistentImmersionFound = false;

            var layersManager = serviceFactory.GetService<ILayersManagerService>();

            // Look at all scheduled jobs, using LA tile sets, to see if they use same immersion as new one
            foreach (var job in jobDirector.QueuedJobs)
            {
                // Currently, all tile sets with LA use magnification, but immersion can change while magnification is the same.
                if (job is LaTileSetAcquistionJob && job.IsScheduled)
                {
                    // Look for Tile layer, check if it includes immersion value and different from new one
                    var tileLayerGuid = ((LaTileSetAcquistionJob)job).TileLayerGuid;
                    var tileLayer = (ITileLayer)layersManager.FindLayer(tileLayerGuid);
                    var tileSetParms = tileLayerDataCache.GetOrCreateParameters(tileLayer);
                    if (tileSetParms.ObjectiveImmersion.HasValue)
                    {
                        if (tileSetParms.ObjectiveImmersion.Value != immersion)
                        {
                            inconsistentImmersionFound = true;
                            break;
                        }
                    }
                }
            }

            return !inconsistentImmersionFound;
        }

        /// <summary>
        /// Checks each newly scheduled LA tile set job, and unschedules it if the user declines the
        /// immersion warning. Other jobs, and jobs that are not scheduled, pass untouched.
        /// </summary>
        private void JobDirector_JobScheduled(IJob job)
        {
            // Catch all jobDirector jobs coming in, and verify their immersion is consistent with objective change, if there is one.
            LaTileSetAcquistionJob tileSetJob = job as LaTileSetAcquistionJob;
            if (tileSetJob != null)
            {
                // Only sanity check scheduling, queuing should already be verified (but may change after)
                if (job.IsScheduled)
                {
                    if (!VerifyConsistentImmersionForQueueTileLayer(tileSetJob.TileLayer))
                    {
                        // If this fails, undo the scheduling.
                        job.IsScheduled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the layer records no immersion. Otherwise a clash is either an
        /// immersion different from the current objective's, or a different immersion in another
        /// scheduled job. A clash asks the user, and only OK keeps the result true.
        /// </summary>
        public bool VerifyConsistentImmersionForQueueTileLayer(ITileLayer tileLayer)
        {
            var tileSetParms = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            if (tileSetParms.ObjectiveImmersion.HasValue)
            {
                var immersion = tileSetParms.ObjectiveImmersion.Value;
                // Changing immersion when there are other immersions further down the queue might cause trouble.
                bool clash = false;
                if (CurrentObjective.Immersion != immersion)
                {
                    clash = true;
                }
                else
                {
                    clash = !CheckConsistentImmersionInQueue(immersion);
                }

                if (clash && dialogService != null)
                {
                    MessageDialog.Result dialogRslt = dialogService.ShowMessage("Immersion Change",
                        "This will cause an objective change of differing immersions in the job queue, are you certain you want to queue this tile set?",
                        buttonPreset: MessageDialog.ButtonPreset.OKCancel,  icon: MessageDialog.DialogIcon.Warning);
                    return dialogRslt == MessageDialog.Result.OK;
                }
            }

            return true;
        }

        /// <summary>
        /// First step of the live-stream objective change. The handler unsubscribes itself, then
        /// subscribes the restart handler before reissuing the change, so the resulting
        /// ObjectiveChanged is caught. A new object serves as the lock key for the reissued call.
        /// </summary>
        private void microscope_AcquisitionLockedChangedSetObjective(object sender, AcquisitionLockedEventArgs e)
        {
            microscope.AcquisitionLockedChanged -= microscope_AcquisitionLockedChangedSetObjective;

            microscope.ObjectiveChanged += microscope_ObjectiveChangedRestartLiveImaging;
            if (this.requestedObjectiveIndex != -1)
            {
                ThreadPool.QueueUserWorkItem(o => SetCurrentObjectiveInternal(new object(),
                    this.AvailableObjectives[this.requestedObjectiveIndex]));
            }
        }

        /// <summary>
        /// Runs once per objective change because it removes itself. The restart happens on a pool
        /// thread.
        /// </summary>
        private void microscope_ObjectiveChangedRestartLiveImaging(object sender, ObjectiveChangedEventArgs e)
        {
            microscope.ObjectiveChanged -= microscope_ObjectiveChangedRestartLiveImaging;

            ThreadPool.QueueUserWorkItem(o => RestartLiveImaging());
        }

        private void RestartLiveImaging()
        {
            // We are still waiting for live imaging to stop,
            // so we must sleep to let it settle a bit.
            Thread.Sleep(TimeSpan.FromSeconds(1));

            // Goes through the public StartLiveStream, which first stops and waits if an
            // acquisition lock is still held.
            StartLiveStream();
        }

        /// <summary>
        /// Reads the live value from the proxy, not from the current channel.
        /// </summary>
        public Dwell GetExposure()
        {
            ThrowIfNotConnected();
            return new Dwell(microscope.GetExposureMs(), TimeUnit.MilliSeconds);
        }

        /// <summary>
        /// Failures, including being disconnected, are logged and shown in a dialog, not rethrown.
        /// </summary>
        public void SetExposureTime(Dwell exposureTime)
        {
            try
            {
                ThrowIfNotConnected();
                microscope.SetExposureMs(exposureTime.GetValue(TimeUnit.MilliSeconds));
            }
            catch (Exception ex)
            {
                string message = "Error setting exposure time: " + ex.Message;
                Maps.Common.Utils.Logging.Log.WriteException(message, Maps.Common.Utils.Logging.ErrorCategory.InternalError.ToString(), "LaMicroscopeManager", ex);
                this.dialogService.ShowMessage("Error", message);
            }
        }

        public Percentage GetIntensity()
        {
            ThrowIfNotConnected();
            return microscope.GetIntensityPercent().LaToRendarioPercentage();
        }

        /// <summary>
        /// Same error handling as SetExposureTime: log, show, do not rethrow.
        /// </summary>
        public void SetIntensity(Percentage intensity)
        {
            try
            {
                ThrowIfNotConnected();
                microscope.SetIntensityPercent(intensity.ToDoubleLaPercent());
            }
            catch (Exception ex)
            {
                string message = "Error setting intensity: " + ex.Message;
                Maps.Common.Utils.Logging.Log.WriteException(message, Maps.Common.Utils.Logging.ErrorCategory.InternalError.ToString(), "LaMicroscopeManager", ex);
                this.dialogService.ShowMessage("Error", message);
            }
        }

        /// <summary>
        /// Converts with MapsToLa, which throws for an unknown method. That error is caught and
        /// shown in the same way as a proxy error.
        /// </summary>
        public void SetContrastEnhancementMethod(ContrastEnhancementMethod contrastEnhancementMethod)
        {
            try
            {
                ThrowIfNotConnected();
                microscope.SetContrastEnhancement(MapsToLa(contrastEnhancementMethod));
            }
            catch (Exception ex)
            {
                string message = "Error setting contrast enhancement method: " + ex.Message;
                Maps.Common.Utils.Logging.Log.WriteException(message, Maps.Common.Utils.Logging.ErrorCategory.InternalError.ToString(), "LaMicroscopeManager", ex);
                this.dialogService.ShowMessage("Error", message);
            }
        }

        /// <summary>
        /// Switches the active channel under the caller's lock. Every channel is marked inactive,
        /// and the proxy gets the channel with its exposure and intensity, plus the contrast method
        /// when TL contrast is supported. Mode, active flag, camera maximum and
        /// CurrentAcquisitionChannel are then updated in that order. The channel must be an
        /// LaAcquisitionChannel, or the cast throws.
        /// </summary>
        public void SetAcquisitionChannel(object key, IAcquisitionChannel channel)
        {
            ThrowIfNotConnected();
            using (this.systemLockService.Lock(key))
            {
                LaAcquisitionChannel laChannel = (LaAcquisitionChannel)channel;
                AcquisitionChannel acquisitionChannel = laChannel.AcquisitionChannel;

                foreach (LaAcquisitionChannel c in this.AvailableAcquisitionChannels)
                {
                    // Clearing IsActive on every channel leaves at most one channel pushing its
                    // edits to the hardware.
                    c.IsActive = false;
                }
                if (laFeatureSupport.SupportsTLContrast)
                {
                    Rendario.Applications.Perseus.La.Interfaces.ContrastEnhancementMethod ceMethod = MapsToLa(channel.ContrastEnhancementMethod);
                    microscope.SetActiveAcquisitionChannelEx(acquisitionChannel,
                        channel.Exposure.GetValue(TimeUnit.MilliSeconds), channel.Intensity.ToDoubleLaPercent(), ceMethod);
                }
                else
                {
                    microscope.SetActiveAcquisitionChannel(acquisitionChannel,
                        channel.Exposure.GetValue(TimeUnit.MilliSeconds), channel.Intensity.ToDoubleLaPercent());
                }
                this.CurrentAcquisitionMode = channel.AcquisitionMode;
                laChannel.IsActive = true;
                // Read again after the switch, before listeners of
                // CurrentAcquisitionChannelChanged run.
                UpdateCameraMaxIntensity();

                this.CurrentAcquisitionChannel = laChannel;
            }
        }

        /// <summary>
        /// Maps the three Maps methods to their LA values. Any other value throws
        /// NotSupportedException.
        /// </summary>
        public static Rendario.Applications.Perseus.La.Interfaces.ContrastEnhancementMethod MapsToLa(ContrastEnhancementMethod contrastEnhancementMethod)
        {

            switch (contrastEnhancementMethod)
            {
                case ContrastEnhancementMethod.None:
                    return Rendario.Applications.Perseus.La.Interfaces.ContrastEnhancementMethod.ContrastEnhancementNone;
                case ContrastEnhancementMethod.Slow:
                    return Rendario.Applications.Perseus.La.Interfaces.ContrastEnhancementMethod.ContrastEnhancementSlow;
                case ContrastEnhancementMethod.Fast:
                    return Rendario.Applications.Perseus.La.Interfaces.ContrastEnhancementMethod.ContrastEnhancementFast;
                default:
                    throw new NotSupportedException("ContrastEnhancementMethod of " + contrastEnhancementMethod + " is not supported.");
            }
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<LaObjective>> CurrentObjectiveChanged;

        private Length hfw;

        /// <summary>
        /// Raises HfwChanged on every assignment, even when the value is the same.
        /// </summary>
        public Length Hfw
        {
            get { return hfw; }
            private set
            {
                hfw = value;

                this.HfwChanged?.Invoke(this, new Maps.Plugins.Interfaces.HfwChangedEventArgs(this.hfw));
            }
        }

        public event EventHandler<Maps.Plugins.Interfaces.HfwChangedEventArgs> HfwChanged;

        /// <summary>
        /// Builds a new rectangle on each call. The centre is the current Maps stage position, and
        /// the size is the picture size in µm.
        /// </summary>
        public IFovRectangle CurrentFov
        {
            get
            {
                return new FovRectangle(CurrentStagePosition.X.Value, CurrentStagePosition.Y.Value,
                    Length.FromMicrometers(pictureSizeUm.Width), Length.FromMicrometers(pictureSizeUm.Height));
            }
        }

        public ObservableCollection<MicroscopeMessage> StatusList { get; private set; }

        /// <summary>
        /// Runs one acquisition synchronously at the given position and returns its event data,
        /// including the file path and pixel range.
        /// </summary>
        private ImageAcquiredEventArgs GrabImageToDiskInternal(Position stagePosition,
            object acquisitionParameters)
        {
            AcquireSingleImageTask task = new AcquireSingleImageTask(microscope, stagePosition, acquisitionParameters);
            return task.Execute();
        }

        /// <summary>
        /// Same as above, but at the current stage position.
        /// </summary>
        private ImageAcquiredEventArgs GrabImageToDiskInternal(object acquisitionParameters)
        {
            AcquireSingleImageTask task = new AcquireSingleImageTask(microscope, acquisitionParameters);
            return task.Execute();
        }

        /// <summary>
        /// Throws MicroscopeNotConnectedException whenever IsConnected is false, including while
        /// Connecting.
        /// </summary>
        private void ThrowIfNotConnected()
        {
            if (!this.IsConnected)
            {
                throw new MicroscopeNotConnectedException();
            }
        }

        /// <summary>
        /// Takes the system lock and hands it to the new task, which owns it from then on; it is
        /// not released here. Sparse layers use SparseTileAcquisitionTask only when
        /// SparseTilesViaPrivateEngine is set.
        /// </summary>
        public ITileAcquisitionTask CreateTileAcquisitionTask(object key, IAcquisitionParameters acquisitionParameters, ITileLayer tileLayer)
        {
            ThrowIfNotConnected();

            IDisposable lck = systemLockService.Lock(key);

            ITileAcquisitionTask task;
            if (SparseTilesViaPrivateEngine && tileLayer.IsSparse)
            {
                task = new SparseTileAcquisitionTask(lck, this, microscope, acquisitionParameters, tileLayer);
            }
            else
            {
                task = new TileAcquisitionTask(lck, this, microscope, acquisitionParameters, tileLayer);
            }

            return task;
        }

        public string GrabImage(object key, Position stagePosition, IAcquisitionParameters acquisitionParameters)
        {
            return this.GrabImageToDisk(key, stagePosition, acquisitionParameters);
        }

        public string GrabSnapshot()
        {
            throw new NotSupportedException("Quick snapshot not implemented for LA");
        }

        /// <summary>
        /// Acquires at a position, then converts the 16-bit file to an 8bpp file beside it and
        /// deletes the source. The system lock is held over both steps, and the 8-bit path is
        /// returned.
        /// </summary>
        public string GrabImageToDisk(object key, Position stagePosition, IAcquisitionParameters acquisitionParameters)
        {
            ThrowIfNotConnected();

            // The parameters must be LaAcquisitionParameters, or the cast throws.
            LaAcquisitionParameters parameters = (LaAcquisitionParameters)acquisitionParameters;
            using (this.systemLockService.Lock(key))
            {
                ImageAcquiredEventArgs eventArgs = GrabImageToDiskInternal(stagePosition, parameters);
                ushort min = (ushort)eventArgs.MinPixelValue;
                ushort max = (ushort)eventArgs.MaxPixelValue;

                // the 16bpp image is converted into 8bpp image for display.
                return ConvertTo8bpp(eventArgs.FilePath, min, max, true);
            }
        }

        /// <summary>
        /// Same as the positioned overload, but at the current stage position.
        /// </summary>
        public string GrabImageToDisk(object key, IAcquisitionParameters acquisitionParameters)
        {
            ThrowIfNotConnected();

            LaAcquisitionParameters parameters = (LaAcquisitionParameters)acquisitionParameters;
            using (this.systemLockService.Lock(key))
            {
                ImageAcquiredEventArgs eventArgs = GrabImageToDiskInternal(parameters);
                ushort min = (ushort)eventArgs.MinPixelValue;
                ushort max = (ushort)eventArgs.MaxPixelValue;

                // the 16bpp image is converted into 8bpp image for display.
                return ConvertTo8bpp(eventArgs.FilePath, min, max, true);
            }
        }

        public string GrabImage(object key, IAcquisitionParameters acquisitionParameters)
        {
            return this.GrabImageToDisk(key, acquisitionParameters);
        }

        /// <summary>
        /// Carries the target and, for asynchronous moves, the lock that the worker must release.
        /// </summary>
        private class MoveToArgs
        {
            public Position Position { get; set; }

            public IDisposable Lock { get; set; }
        }

        /// <summary>
        /// The lock is taken before the busy check, so a rejected call or a failed start disposes
        /// it and rethrows. On success, ownership moves to the worker, which releases the lock when
        /// the move ends.
        /// </summary>
        public void MoveToAsync(object key, Position position)
        {
            ThrowIfNotConnected();

            IDisposable lck = systemLockService.Lock(key);
            try
            {
                if (moveToWorker.IsBusy)
                {
                    throw new InvalidOperationException("Another move action in progress.");
                }
                else
                {
                    moveToWorker.RunWorkerAsync(new MoveToArgs { Position = position, Lock = lck });
                }
            }
            catch (Exception)
            {
                if (lck != null)
                {
                    lck.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Runs on the worker thread. Errors are logged and shown, never rethrown, and the lock is
        /// released in every case.
        /// </summary>
        private void moveToWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            MoveToArgs args = (MoveToArgs)e.Argument;
            try
            {
                MoveToInternal(args);
            }
            catch (Exception ex)
            {
                string message = "Exception trying to move the stage: " + ex.Message;
                Log.WriteException(message, Maps.Common.Utils.Logging.ErrorCategory.InternalError.ToString(), "LaMicroscopeManager", ex);
                this.dialogService.ShowMessage("Error", message);
            }
            finally
            {
                if (args.Lock != null)
                {
                    args.Lock.Dispose();
                }
            }
        }

        /// <summary>
        /// Blocks the caller for up to 30 s while holding the lock. No lock travels in the args, so
        /// MoveToInternal releases nothing.
        /// </summary>
        public void MoveTo(object key, Position position)
        {
            ThrowIfNotConnected();

            using (this.systemLockService.Lock(key))
            {
                MoveToInternal(new MoveToArgs { Position = position });
            }
        }

        /// <summary>
        /// Moves the stage and waits for the first StagePositionUmChanged event or 30 s, whichever
        /// comes first. LaIsBusyException passes through without touching the connection. Any other
        /// failure goes through Disconnected and is then rethrown. IsStageMoving is true only while
        /// this runs.
        /// </summary>
        private void MoveToInternal(MoveToArgs args)
        {
            System.Windows.Point position = MapsToLa(args.Position);

            using (AutoResetEvent signal = new AutoResetEvent(false))
            {
                EventHandler<StagePositionUmEventArgs> setPosCompleteAction = (sender, e) =>
                {
                    signal.Set();
                };

                microscope.StagePositionUmChanged += setPosCompleteAction;
                try
                {
                    IsStageMoving = true;

                    microscope.SetStagePositionUm(position.X, position.Y);

                    // wait at most 30 seconds for the event to signal us that the stage has moved,
                    // this is a safety in case we move to the same stage position
                    signal.WaitOne(TimeSpan.FromSeconds(30));
                }
                catch (LaIsBusyException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.WriteException("Error in MoveToInternal", ErrorCategory.InternalError.ToString(), "laMicroscopeManager", ex);
                    Disconnected();
                    throw;
                }
                finally
                {
                    // Disconnected may have cleared the proxy, so the handler is removed only from
                    // a proxy that is still present.
                    if (microscope != null)
                    {
                        microscope.StagePositionUmChanged -= setPosCompleteAction;
                    }
                    IsStageMoving = false;
                }
            }
        }

        /// <summary>
        /// Converts Maps stage coordinates to LA µm: Maps is centred on the stage with Y up, while
        /// LA starts at a corner with Y down. With a 100000 × 100000 µm range, Maps (1000, 2000)
        /// becomes LA (51000, 48000).
        /// </summary>
        public static System.Windows.Point MapsToLa(Position position)
        {
            return new System.Windows.Point
            {
                X = position.X.Value.Micrometers + stageRangeUm.Width / 2,
                Y = -position.Y.Value.Micrometers + stageRangeUm.Height / 2
            };
        }

        /// <summary>
        /// Inverse of MapsToLa: with the same range, LA (51000, 48000) becomes Maps (1000, 2000).
        /// The angle is zero and the other components are null.
        /// </summary>
        public static Position LaToMaps(System.Windows.Point pUm)
        {
            Length x = Length.FromMicrometers(pUm.X - stageRangeUm.Width / 2);
            Length y = Length.FromMicrometers(-pUm.Y + stageRangeUm.Height / 2);
            Angle angle = Angle.FromRadians(0);
            return new Position(x, y, null, angle, null, null);
        }

        /// <summary>
        /// Length form of the X part of LaToMaps; for example, 51000 µm becomes 1000 µm with a
        /// 100000 µm width.
        /// </summary>
        public static Length LaToMapsX(Length x)
        {
            return (x - (Length.FromMicrometers(stageRangeUm.Width) / 2.0));
        }

        /// <summary>
        /// Length form of the Y part, with the sign flipped; for example, 48000 µm becomes 2000 µm
        /// with a 100000 µm height.
        /// </summary>
        public static Length LaToMapsY(Length y)
        {
            return (-y + (Length.FromMicrometers(stageRangeUm.Height) / 2.0));
        }

        public SizeLength PixelSize
        {
            get { return new SizeLength(pixelSizeUm.Width, pixelSizeUm.Height, Rendario.Types.LinearUnit.Micrometers); }
        }

        /// <summary>
        /// Pixels across one image, rounded. The defaults give 51.2 µm / 0.1 µm = 512.
        /// </summary>
        public int ResolutionWidth
        {
            get
            {
                double resolutionWidth = pictureSizeUm.Width / pixelSizeUm.Width;
                return (int)Math.Round(resolutionWidth);
            }
        }

        /// <summary>
        /// Pixels down one image, rounded. The defaults give 44.2 µm / 0.1 µm = 442.
        /// </summary>
        public int ResolutionHeight
        {
            get
            {
                double resolutionHeight = pictureSizeUm.Height / pixelSizeUm.Height;
                return (int)Math.Round(resolutionHeight);
            }
        }

        /// <summary>
        /// Returns a zero duration for every layer.
        /// </summary>
        public TimeSpan EstimateAcquisitionTime(ITileLayer tileLayer)
        {
            return new TimeSpan();
        }

        public bool PreviewHereWithHfwSupported { get { return false; } }

        public bool SubTileSupported { get { return false; } }

        public bool SparseTileSetsSupported { get { return true; } }

        public IList<CustomButtonDescription> CustomButtons { get; private set; }

        /// <summary>
        /// Passes a tag from CustomButtons to the proxy.
        /// </summary>
        public void PressCustomButton(int buttonTag)
        {
            this.microscope.PressCustomButton(buttonTag);
        }

        public IList<InfoBoardDescription> InfoBoards { get; private set; }

        public event EventHandler<InfoBoardChangedEventArgs> InfoBoardChanged;

        /// <summary>
        /// Converts the given 16 bit grayscale image to an. 8 bit grayscale image where the the min is converted to 0 and the max
        /// pixel value is converted to 255. The new 8 bit grayscale file has the same path as the original 16 bit grayscale file.
        /// </summary>
        /// <param name="sourcePath">The file path to the 16 bit image.</param>
        /// <param name="min">The min pixel value.</param>
        /// <param name="max">The max pixel value.</param>
        /// <param name="deleteSourceFile"><c>true</c> if the source file should be delete, otherwise <c>false</c></param>
        public static string ConvertTo8bpp(string sourcePath, ushort min, ushort max, bool deleteSourceFile)
        {
            // Appends 8bpp to the file name and keeps the folder and extension, so tile.tif
            // becomes tile8bpp.tif.
            string targetPath = Path.GetDirectoryName(sourcePath) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(sourcePath) + "8bpp" + Path.GetExtension(sourcePath);

            ConvertTo8bpp(sourcePath, targetPath, min, max, deleteSourceFile);

            return targetPath;
        }

        /// <summary>
        /// Writes an 8-bit TIFF of the source's first frame. Any existing target is deleted first,
        /// and a missing target folder is created. When asked, the source is deleted before the
        /// target is written.
        /// </summary>
        public static void ConvertTo8bpp(string sourcePath, string targetPath, ushort min, ushort max, bool deleteSourceFile)
        {
            // Make sure there isn't a file there already, otherwise we will run into file in use errors.
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            string directory = Path.GetDirectoryName(targetPath);
            Directory.CreateDirectory(directory);

            BitmapSource bitmapSource;
            // The source stream is closed before the source file is deleted, since an open handle
            // would block the delete; it is closed when decoding or recoding fails, too.
            using (Stream imageStreamSource = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // PreservePixelFormat keeps 16-bit grayscale at 16 bits, so Recode can detect it.
                TiffBitmapDecoder decoder = new TiffBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                bitmapSource = decoder.Frames[0];

                bitmapSource = Recode(bitmapSource, min, max);
            }

            if (deleteSourceFile)
            {
                File.Delete(sourcePath);
            }

            TiffBitmapEncoder tiffBitmapEncoder = new TiffBitmapEncoder();
            tiffBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            // CreateNew relies on the delete above; a file that appears in between makes it throw.
            using (FileStream fileStreamTarget = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write))
            {
                tiffBitmapEncoder.Save(fileStreamTarget);
            }
        }

        /// <summary>
        /// Only 16-bit images change; anything else is returned as it is. Pixels are stretched so
        /// min maps to 0 and max to 65535, values outside the range are clamped, and the result is
        /// converted to Gray8. Example: with min 1000 and max 3000, pixel 2000 gives 1000 / 2000 ×
        /// 65535 ≈ 32767, a mid grey. A max of 0 means the range is measured from the image itself.
        /// </summary>
        public static unsafe BitmapSource Recode(BitmapSource bitmapSource, ushort min, ushort max)
        {
            // Look at first frame, recode if 16 bit grayscale
            if (bitmapSource.Format.BitsPerPixel == 16)
            {
                WriteableBitmap writeableBitmap = new WriteableBitmap(bitmapSource);

                // Locked so the back buffer can be read and written directly through pointers.
                writeableBitmap.Lock();

                if (0 >= max)
                {
                    // Starts from the opposite extremes, so the first pixel sets both values.
                    min = ushort.MaxValue;
                    max = 0;

                    // Determine the pixel min max from the image.
                    for (int y = 0; y < bitmapSource.PixelHeight; y++)
                    {
                        for (int x = 0; x < bitmapSource.PixelWidth; x++)
                        {
                            // Each pixel is two bytes, and each row starts every BackBufferStride
                            // bytes, which can be more than width × 2.
                            byte* start = (byte*)writeableBitmap.BackBuffer.ToPointer();
                            start += (y * writeableBitmap.BackBufferStride);
                            start += (x * 2);
                            ushort pixel16 = *(ushort*)start;

                            if (pixel16 > max)
                            {
                                max = pixel16;
                            }

                            if (pixel16 < min)
                            {
                                min = pixel16;
                            }
                        }
                    }
                }

                ushort range = (ushort)(max - min);

                for (int i = 0; i < bitmapSource.PixelHeight; i++)
                {
                    for (int j = 0; j < bitmapSource.PixelWidth; j++)
                    {
                        byte* start = (byte*)writeableBitmap.BackBuffer.ToPointer();
                        start += (i * writeableBitmap.BackBufferStride);
                        start += (j * 2);
                        ushort pixel16 = *(ushort*)start;

                        // pixel16 - min is computed as an int, so a pixel below min becomes
                        // negative and is clamped to 0 below.
                        double scaledPixel = (double)(pixel16 - min) / range * ushort.MaxValue;
                        if (scaledPixel > ushort.MaxValue)
                        {
                            pixel16 = ushort.MaxValue;
                        }
                        else if (scaledPixel < 0)
                        {
                            pixel16 = 0;
                        }
                        else
                        {
                            pixel16 = (ushort)scaledPixel;
                        }

                        *(ushort*)start = pixel16;
                    }
                }

                // Marks the whole bitmap as changed before unlocking.
                writeableBitmap.AddDirtyRect(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight));

                writeableBitmap.Unlock();

                bitmapSource = writeableBitmap;
                FormatConvertedBitmap convertedBitmap = new FormatConvertedBitmap();
                convertedBitmap.BeginInit();
                convertedBitmap.Source = bitmapSource;
                convertedBitmap.DestinationFormat = System.Windows.Media.PixelFormats.Gray8;
                convertedBitmap.EndInit();

                bitmapSource = convertedBitmap;
            }

            return bitmapSource;
        }

        public bool CanApplyTileSetDefinition(ITileLayer tileLayer)
        {
            return IsLaTileLayer(tileLayer);
        }

        /// <summary>
        /// A layer counts as LA when the cache returns parameters for it.
        /// </summary>
        private bool IsLaTileLayer(ITileLayer tileLayer)
        {
            return tileLayerDataCache.GetParameters(tileLayer) != null;
        }

        /// <summary>
        /// Rejects non-LA layers, then applies the stored parameters through
        /// ApplyAcquisitionParameters.
        /// </summary>
        public void ApplyTileSetDefinition(object key, ITileLayer tileLayer)
        {
            if (!IsLaTileLayer(tileLayer))
            {
                throw new ArgumentException("Not right platform");
            }

            var laParams = tileLayerDataCache.GetParameters(tileLayer);

            ApplyAcquisitionParameters(key, laParams);
        }

        /// <summary>
        /// Fetches or creates the layer's parameters and fills them from the microscope.
        /// </summary>
        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            var laParams = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            // only settings needing a tile layer should be here, as the project format proxy uses this.
            ApplyMicroscopeSettings(tileLayer, laParams);
        }

        /// <summary>
        /// Captures the current microscope state into parameters and, when a layer is given, into
        /// its tile size. The channels are those of the current mode and cryo mode, in
        /// AvailableAcquisitionChannels order, capped at four; with six matching channels only the
        /// first four are stored.
        /// </summary>
        public void ApplyMicroscopeSettings(ITileLayer tileLayer, LaAcquisitionParameters parameters)
        {
            List<ChannelParameters> channels = new List<ChannelParameters>();
            var availChannels = this.AvailableAcquisitionChannels.Where(channel =>
                channel.AcquisitionMode == this.CurrentAcquisitionMode && (channel.Cryo & this.currentCryoMode) != 0);
            foreach (var channel in availChannels)
            {
                ChannelParameters cp = new ChannelParameters
                {
                    Exposure = channel.Exposure,
                    Intensity = channel.Intensity,
                    Name = channel.Name,
                    ContrastEnhancementMethod = channel.ContrastEnhancementMethod
                };

                channels.Add(cp);

                // do not add more than 4 as that is all we are allowed.
                if (channels.Count >= 4)
                {
                    break;
                }
            }

            parameters.Channels = channels;
            parameters.AcquisitionMode = CurrentAcquisitionMode;
            if (tileLayer != null)
            {
                // we have to change the pixel width and height first, 
                // as the image width is derived from tile width x pixel x overlap
                tileLayer.TilePixelWidth = ResolutionWidth;
                tileLayer.TilePixelHeight = ResolutionHeight;
            }

            parameters.ObjectiveMagnification = CurrentObjective.Magnification;
            // Make sure to add the immersion when setting microscope settings.
            parameters.ObjectiveImmersion = CurrentObjective.Immersion;

            if (tileLayer != null)
            {
                // Hfw should not be affected by changing the image width.
                Length totalHfw = tileLayer.TotalHfw;
                tileLayer.TileHfw = Hfw;
                // Restores the saved total after TileHfw is set, so a layer total of 500 µm stays
                // 500 µm.
                tileLayer.TotalHfw = totalHfw;
            }

            parameters.Focus = CurrentFocus.ToRendarioType();
            parameters.AutoFocusStepSize = FocusStepSize.ToRendarioType();

            // Apply is stored as Apply. Every other choice, including the one reported for an
            // unsupported microscope, is stored as NoShadingCorrection.
            parameters.ShadingCorrectionChoice = GetShadingCorrectionSaveChoice() == Rendario.Applications.Perseus.La.Interfaces.ShadingCorrectionSaveChoice.Apply ? Rendario.Applications.Perseus.La.Interfaces.ShadingCorrectionSaveChoice.Apply : Rendario.Applications.Perseus.La.Interfaces.ShadingCorrectionSaveChoice.NoShadingCorrection;
        }

        /// <summary>
        /// Holds the acquisition lock through AcquisitionLockWatcher and runs a ValidationTask
        /// synchronously.
        /// </summary>
        private void ValidateTimeInterval(ITileLayer tileLayer, LaAcquisitionParameters parameters)
        {
            var lockWatcher = AcquisitionLockWatcher.Lock(microscope, systemLockService);
            ValidationTask task = new ValidationTask(lockWatcher, this, microscope,
                tileLayer,
                parameters);

            task.Execute();
        }


        /// <summary>
        /// Applies stored settings under the caller's lock in a fixed order: objective (through
        /// SetBestObjective), channel settings, focus, autofocus step and shading choice. Copying
        /// values onto the active channel triggers its PropertyChanged, which pushes them to the
        /// hardware on pool threads.
        /// </summary>
        public void ApplyAcquisitionParameters(object key, IAcquisitionParameters parameterObject)
        {
            var parameters = (LaAcquisitionParameters)parameterObject;

            using (this.systemLockService.Lock(key))
            {
                if (!String.IsNullOrEmpty(parameters.ObjectiveMagnification))
                {
                    SetBestObjective(key, parameters.ObjectiveMagnification, parameters.ObjectiveImmersion);
                }

                if (parameters.Channels != null && parameters.Channels.Count > 0)
                {
                    foreach (var desiredChannel in parameters.Channels)
                    {
                        foreach (LaAcquisitionChannel microscopeChannel in this.AvailableAcquisitionChannels)
                        {
                            if (microscopeChannel.Name.Equals(desiredChannel.Name))
                            {
                                microscopeChannel.Intensity = desiredChannel.Intensity;
                                microscopeChannel.Exposure = desiredChannel.Exposure;
                                microscopeChannel.ContrastEnhancementMethod = desiredChannel.ContrastEnhancementMethod;
                                // we only need to set the acquisition channel if we change it (the first is always the active channel)
                                if (parameters.AcquisitionMode != this.currentAcquisitionMode
                                    && parameters.Channels.IndexOf(desiredChannel) == 0)
                                {
                                    // Only the first listed channel is activated, and only when
                                    // the stored mode differs from the current one.
                                    SetAcquisitionChannel(key, microscopeChannel);
                                }
                            }
                        }
                    }
                }

                if (parameters.Focus != null)
                {
                    // Only Fixed, AutoFocus and SingleAutoFocus move the focus; any other option
                    // leaves it where it is.
                    if (parameters.FocusOption == LaFocusOption.Fixed ||
                        parameters.FocusOption == LaFocusOption.AutoFocus ||
                        parameters.FocusOption == LaFocusOption.SingleAutoFocus)
                    {
                        SetCurrentFocus(key, parameters.Focus.ToBase());
                    }
                }

                if (parameters.AutoFocusStepSize != null)
                {
                    SetFocusStepSize(parameters.AutoFocusStepSize.ToBase());
                }

                // Skipped on unsupported microscopes. When supported, a failure throws out of this
                // method.
                if (ShadingCorrectionSupported)
                {
                    SetShadingCorrectionSaveChoice(parameters.ShadingCorrectionChoice);
                }
            }
        }

        // Check if channels in parameters and available channels on system
        // match up.  Error if not, and provide the missing channel(s) in the output list.
        public bool CheckChannelAvailability(LaAcquisitionParameters parameters, out List<string> missingChannels)
        {
            // Returns false with an empty list while disconnected. Names compare
            // case-insensitively: stored A and B against available a gives false, with B missing.
            missingChannels = new List<string>();

            if (!IsConnected)
            {
                return false;
            }
            bool allChannelsFound = true;
            foreach (ChannelParameters channelParms in parameters.Channels)
            {
                  var matchedChannel = AvailableAcquisitionChannels.FirstOrDefault(ch => String.Equals(ch.Name, channelParms.Name, StringComparison.InvariantCultureIgnoreCase));
                  if (matchedChannel == null)
                  {
                      allChannelsFound = false;
                      missingChannels.Add(channelParms.Name);
                  }
            }
            return allChannelsFound;
        }

        /// <summary>
        /// False while disconnected, even when the version supports time series.
        /// </summary>
        public bool IsTimeSeriesSupported { get { return IsConnected && this.laFeatureSupport.SupportsTimeSeries; } }

        public bool IsNavCamSupported { get { return IsConnected && this.laFeatureSupport.SupportsNavCam; } }

        public bool IsStageRotationSupported
        {
            get { return false; }
        }

        public bool CanRotateStage
        {
            get { return false; }
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> CanRotateStageChanged;

        public bool CorrectTiltSupported { get { return this.laFeatureSupport.SupportsTiltCorrection; } }

        /// <summary>
        /// Converts the three Maps points to LA stage coordinates, each paired with its distance in
        /// µm. Does nothing without tilt support, and every Point and Distance must have a value.
        /// </summary>
        public void CalibrateTilt(IWdInterpolationData interpolationData)
        {
            if (CorrectTiltSupported)
            {
                XYZPosition p1 = new XYZPosition(MapsToLa(interpolationData.Point1Position.Value), interpolationData.Point1Distance.Value.Micrometers);
                XYZPosition p2 = new XYZPosition(MapsToLa(interpolationData.Point2Position.Value), interpolationData.Point2Distance.Value.Micrometers);
                XYZPosition p3 = new XYZPosition(MapsToLa(interpolationData.Point3Position.Value), interpolationData.Point3Distance.Value.Micrometers);

                microscope.CalibrateTilt(p1, p2, p3);
            }
        }

        /// <summary>
        /// Acts only when both the version and the proxy allow tilt correction; otherwise the
        /// request is dropped without an error.
        /// </summary>
        public void UseTiltCorrection(bool doUse)
        {
            if (CorrectTiltSupported && microscope.CanCorrectTilt())
            {
                microscope.UseTiltCorrection(doUse);
            }
        }

        public bool ShadingCorrectionSupported { get { return this.laFeatureSupport.SupportsShadingCorrection; } }

        /// <summary>
        /// Throws when disconnected or unsupported. Every failure is logged and wrapped in a new
        /// Exception with the cause as its inner exception, and the field is updated only on
        /// success.
        /// </summary>
        private void SetShadingCorrectionSaveChoice(Rendario.Applications.Perseus.La.Interfaces.ShadingCorrectionSaveChoice choice)
        {
            try
            {
                ThrowIfNotConnected();
                if (!ShadingCorrectionSupported)
                {
                    throw new Exception("Shading correction is not supported by the connected microscope.");
                }

                microscope.SetShadingCorrectionSaveChoice(choice);
                currentShadingCorrection = choice;
            }
            catch (Exception ex)
            {
                Log.WriteException("SetShadingCorrectionSaveChoice failed: " + ex.Message, ErrorCategory.InternalError.ToString(), "LaMicroscopeManager", ex);
                throw new Exception("The shading correction could not be set:\r\n" + ex.Message, ex);
            }
        }


        private Rendario.Applications.Perseus.La.Interfaces.ShadingCorrectionSaveChoice currentShadingCorrection;

        /// <summary>
        /// The setter acts only on a change. When the proxy call fails it throws and keeps the old
        /// value.
        /// </summary>
        public Rendario.Applications.Perseus.La.Interfaces.ShadingCorrectionSaveChoice CurrentShadingCorrection
        {
            get { return currentShadingCorrection; }
            set
            {
                if (currentShadingCorrection != value)
                {
                    SetShadingCorrectionSaveChoice(value);
                    currentShadingCorrection = value;
                }
            }
        }

        /// <summary>
        /// Unsupported microscopes report NoShadingCorrection without a proxy call.
        /// </summary>
        private Rendario.Applications.Perseus.La.Interfaces.ShadingCorrectionSaveChoice GetShadingCorrectionSaveChoice()
        {
            if (!ShadingCorrectionSupported)
            {
                return Rendario.Applications.Perseus.La.Interfaces.ShadingCorrectionSaveChoice.NoShadingCorrection;
            }

            return microscope.GetShadingCorrectionSaveChoice();
        }

        private bool isStageMoving;

        /// <summary>
        /// True only while MoveToInternal runs; the event fires on both the rise and the fall.
        /// </summary>
        public bool IsStageMoving
        {
            get { return isStageMoving; }
            private set
            {
                if (isStageMoving != value)
                {
                    isStageMoving = value;
                    this.IsStageMovingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsStageMovingChanged;

        /// <summary>
        /// Returns enum names such as Widefield, SpinningDisk or StructuredIllumination.
        /// </summary>
        public IList<string> GetAvailableModes()
        {
            return this.AvailableAcquisitionModes.Select(m => m.ToString()).ToList();
        }

        public IList<string> GetAllModes()
        {
            return this.GetAvailableModes();  // No distinction
        }

        /// <summary>
        /// Enum name of the current acquisition mode, matching the entries of GetAvailableModes.
        /// </summary>
        public string CurrentMode
        {
            get
            {
                return LaMicroscopeManager.MicroscopeModeFromAcquisitionMode(this.CurrentAcquisitionMode);
            }
        }

        public event EventHandler CurrentModeChanged;

        /// <summary>
        /// Does nothing when the stream already runs. If an acquisition lock is held, the stream is
        /// stopped and the call waits up to 5 s for any lock change. The stream then starts under
        /// liveStreamGuid only if the lock is free; otherwise the call returns without starting it.
        /// </summary>
        public void StartLiveStream()
        {
            ThrowIfNotConnected();

            if (!LiveStreamIsRunning)
            {
                // LA may be locked by a completed protocol waiting for us to grab the image.
                // Release that lock in case we are stopping a live stream before creating a new one.
                if (this.acqLock.IsLocked)
                {
                    // We need to wait until the lock is released before restarting.
                    AutoResetEvent unlockedEvent = new AutoResetEvent(false);

                    // Fires on any lock change, not only a release, so the check below decides
                    // whether to start.
                    EventHandler<AcquisitionLockedEventArgs> acqStateChanged = (o, e) =>
                    {
                        unlockedEvent.Set();
                    };

                    microscope.AcquisitionLockedChanged += acqStateChanged;
                    try
                    {
                        this.microscope.StopLiveStream();
                        unlockedEvent.WaitOne(TimeSpan.FromSeconds(5));
                    }
                    finally
                    {
                        microscope.AcquisitionLockedChanged -= acqStateChanged;
                    }
                }

                if (!this.acqLock.IsLocked)
                {
                    this.microscope.StartLiveStream(liveStreamGuid);
                    UpdateCameraMaxIntensity();
                }
            }
        }

        /// <summary>
        /// Returns at once. StopLiveStreamAndWait blocks until the stream reports that it has
        /// stopped.
        /// </summary>
        public void StopLiveStream()
        {
            ThrowIfNotConnected();

            microscope.StopLiveStream();
        }

        /// <summary>
        /// Blocks until LiveStreamIsRunning turns false or 10 s pass, and returns in either case.
        /// The handler is attached before the stop call so the change is not missed.
        /// </summary>
        public void StopLiveStreamAndWait()
        {
            ThrowIfNotConnected();

            AutoResetEvent lockReleasedSignal = new AutoResetEvent(false);
            EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> handle = (o, e) =>
            {
                if (!e.Data)
                {
                    // Wait for lock to be released (sending event of false) before rewirting script
                    lockReleasedSignal.Set();
                }
            };

            LiveSteamIsRunningChanged += handle;
            lockReleasedSignal.Reset();

            microscope.StopLiveStream();

            lockReleasedSignal.WaitOne(TimeSpan.FromSeconds(10));
            LiveSteamIsRunningChanged -= handle;
        }

        private bool liveStreamIsRunning;

        /// <summary>
        /// Set from acquisition lock events on a pool thread; the event is raised only on a change.
        /// </summary>
        public bool LiveStreamIsRunning
        {
            get { return liveStreamIsRunning; }
            private set
            {
                if (value != liveStreamIsRunning)
                {
                    liveStreamIsRunning = value;
                    this.LiveSteamIsRunningChanged?.Invoke(this,
                        new Rendario.Applications.Perseus.Base.Types.EventArgs<bool>(liveStreamIsRunning));
                }
            }
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> LiveSteamIsRunningChanged;

        /// <summary>
        /// Moves by the step last sent through SetFocusStepUm.
        /// </summary>
        public void FocusStepUp()
        {
            ThrowIfNotConnected();
            microscope.FocusStepUp();
        }

        public void FocusStepDown()
        {
            ThrowIfNotConnected();
            microscope.FocusStepDown();
        }

        public void StartAutofocus(object key)
        {
            this.StartAutofocus(key, this.FocusStepSize);
        }

        /// <summary>
        /// Starts autofocus with the given step in µm and returns without waiting for it to finish.
        /// </summary>
        public void StartAutofocus(object key, Length focusStep)
        {
            ThrowIfNotConnected();

            MicroscopeLockWatcher.Lock(this.MicroscopeProxy, this.systemLockService);
            microscope.StartAutofocus(focusStep.Micrometers);
        }

        /// <summary>
        /// Blocks under the caller's lock until the proxy reports the acquisition lock released, or
        /// throws TimeoutException after 30 s. The handler is removed in every case.
        /// </summary>
        public void RunAutofocus(object key, Length focusStep)
        {
            ThrowIfNotConnected();

            AutoResetEvent autofocusCompleteSignal = new AutoResetEvent(false);
            EventHandler<AcquisitionLockedEventArgs> acqStateChanged = (o, e) =>
            {
                if (!e.AcquisitionLockInfo.IsLocked)
                {
                    autofocusCompleteSignal.Set();
                }
            };

            microscope.AcquisitionLockedChanged += acqStateChanged;
            try
            {
                using (this.systemLockService.Lock(key))
                {
                    microscope.StartAutofocus(focusStep.Micrometers);

                    if (autofocusCompleteSignal.WaitOne(TimeSpan.FromSeconds(30)) == false)
                    {
                        throw new TimeoutException("Timeout waiting for Autofocus routine to finish.");
                    }
                }
            }
            finally
            {
                microscope.AcquisitionLockedChanged -= acqStateChanged;
            }
        }

        /// <summary>
        /// Stores the focus step size, which is used internally for the FocusStep methods.
        /// </summary>
        private Length focusStepSize;

        public Length FocusStepSize { get { return focusStepSize; } }

        /// <summary>
        /// Shared by all instances and read from the FocusStepSizeLimits settings; the default is 1
        /// µm to 500 µm.
        /// </summary>
        private static Limits<Length> focusStepSizeLimits;

        public Limits<Length> FocusStepSizeLimits
        {
            get { return focusStepSizeLimits; }
        }

        /// <summary>
        /// Stores the new step at once and sends it to the proxy on a pool thread. Setting the same
        /// value again does nothing.
        /// </summary>
        public void SetFocusStepSize(Length newFocusStep)
        {
            if (focusStepSize != newFocusStep)
            {
                focusStepSize = newFocusStep;
                ThreadPool.QueueUserWorkItem(o => SetFocusStepInternal(newFocusStep));
            }
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<Length>> FocusStepSizeChanged;

        private void OnFocusStepSizeChanged(Length newSize)
        {
            this.FocusStepSizeChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<Length>(newSize));
        }

        /// <summary>
        /// Sends the stored step rather than the argument, so after two quick calls the proxy gets
        /// the latest value. FocusStepSizeChanged fires only after the proxy accepts the step;
        /// failures are only logged.
        /// </summary>
        private void SetFocusStepInternal(Length value)
        {
            try
            {
                microscope.SetFocusStepUm(this.focusStepSize.Micrometers);
                OnFocusStepSizeChanged(this.focusStepSize);
            }
            catch (Exception ex)
            {
                Maps.Common.Utils.Logging.Log.WriteException("SetFocusStepSize failed: " + ex.Message, ErrorCategory.InternalError.ToString(), "LaLiveImagingSource", ex);
            }
        }

        /// <summary>
        /// Gets the Z-Step with Nyquist criteria for current channel's objective's NA, RI for current channel's emission wavelength in microns.
        /// </summary>
        public Length GetNyquistZStep()
        {
            ThrowIfNotConnected();
            return this.GetNyquistZStep(this.CurrentAcquisitionChannel);
        }

        /// <summary>
        /// Gets the Z-Step with Nyquist criteria for the given channel for current objective's NA, RI.
        /// </summary>
        /// <remarks>
        /// It is assumed that the channel is reasonably close to current objective since otherwise
        /// the NA would be too different.
        /// </remarks>
        public Length GetNyquistZStep(IAcquisitionChannel channel)
        {
            // The channel must be an LaAcquisitionChannel. The value comes from the proxy for the
            // current objective.
            ThrowIfNotConnected();
            var laChannel = (LaAcquisitionChannel)channel;
            var acquisitionChannel = laChannel.AcquisitionChannel;
            return Length.FromMicrometers(microscope.GetNyquistZStepUm(acquisitionChannel));
        }

        /// <summary>
        /// None, Fixed, AutoFocus and SingleAutoFocus are always offered, and Interpolated is added
        /// only with tilt correction. Each call builds a new list, so the changed event fires every
        /// time.
        /// </summary>
        private void UpdateAvailableFocusOptions()
        {
            // All versions support manual focus
            var options = new List<LaFocusOption>
            {
                LaFocusOption.None,
                LaFocusOption.Fixed,
                LaFocusOption.AutoFocus,
                LaFocusOption.SingleAutoFocus
            };

            if (this.CorrectTiltSupported)
            {
                options.Add(LaFocusOption.Interpolated);
            }

            this.AvailableFocusOptions = options;
        }

        /// <summary>
        /// Gets a collection of FocusOptions that the Live Acquisition services supports.
        /// </summary>
        private IList<LaFocusOption> availableFocusOptions;

        public IList<LaFocusOption> AvailableFocusOptions
        {
            get { return availableFocusOptions; }
            set
            {
                if (availableFocusOptions != value)
                {
                    availableFocusOptions = value;
                    this.OnAvailableFocusOptionsChanged(availableFocusOptions);
                }
            }
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<IList<LaFocusOption>>> AvailableFocusOptionsChanged;

        private void OnAvailableFocusOptionsChanged(IList<LaFocusOption> options)
        {
            this.AvailableFocusOptionsChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<IList<LaFocusOption>>(options));
        }

        /// <summary>
        /// Starts empty and is replaced only when the connected version supports predefined
        /// experiments.
        /// </summary>
        private IList<string> predefinedExperiments = new List<string>();

        /// <summary>
        /// Get a list of the predefined experiments available on the system.
        /// </summary>
        public IList<string> GetPredefinedExperiments()
        {
            return this.predefinedExperiments;
        }

        public bool SupportsGlobalFocalReferencePlane => false;

        /// <summary>
        /// Uses the same naming as GetAvailableModes.
        /// </summary>
        public static string MicroscopeModeFromAcquisitionMode(LaAcquisitionMode acquisitionMode)
        {
            return acquisitionMode.ToString();
        }

        private void PopulatePredefinedExperiments()
        {
            if (this.laFeatureSupport.PredefinedExperiments)
            {
                this.predefinedExperiments = microscope.GetPredefinedExperiments();
            }
        }

        /// <summary>
        /// Throws NotSupportedException when the version lacks predefined experiments.
        /// </summary>
        public void ExecutePredefinedExperiment(string exp)
        {
            ThrowIfNotConnected();
            if (!this.laFeatureSupport.PredefinedExperiments)
            {
                throw new NotSupportedException();
            }

            this.microscope.ExecutePredefinedExperiment(exp);
        }

        public void EditPredefinedExperiment(string exp)
        {
            ThrowIfNotConnected();
            if (!this.laFeatureSupport.PredefinedExperiments)
            {
                throw new NotSupportedException();
            }

            this.microscope.EditPredefinedExperiment(exp);
        }

        public event EventHandler PredefinedExperimentsChanged;

        public event EventHandler SparseTileSetsSupportChanged;

        private void OnSparseTileSetsSupportChanged()
        {
            this.SparseTileSetsSupportChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnPredefinedExperimentsChanged()
        {
            this.PredefinedExperimentsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// True only for an LA layer while connected.
        /// </summary>
        public bool CanSetFocusFromZStack(ITileLayer tileLayer)
        {
            return IsLaTileLayer(tileLayer) && IsConnected;
        }

        /// <summary>
        /// Channel creation runs on the dispatcher thread under the caller's lock, and only for
        /// layers without acquired tiles, so layers with data keep their channels. The parameters
        /// are then applied on the calling thread.
        /// </summary>
        public void PrepareForAcquisition(ITileLayer tileLayer, object key, LaAcquisitionParameters parameters)
        {
            // Add channels, set tile layer parameters, set microscope settings
            // - from device, will modify parameters in templates, and the tile layer.
            IDispatcherService dispatcher = serviceFactory.GetService<IDispatcherService>();
            dispatcher.Invoke(new Action(() =>
            {
                using (systemLockService.Lock(key))
                {
                    if (!tileLayer.HasAcquiredTiles)
                        CreateTileSetChannels(tileLayer, parameters);
                }
            }));

            // Changes here (like channels if they don't exist) will modify parameters and the active layer also.
            ApplyAcquisitionParameters(key, parameters);
        }

        /// <summary>
        /// Rebuilds the layer's channels from the available channels named in parameters, in
        /// AvailableAcquisitionChannels order. The reference channel is remembered by display name
        /// and restored by name; otherwise it stays at 0. Example: old channels A and B with B as
        /// reference, parameters B and A. The new order follows the available list, and B's new
        /// position becomes the reference.
        /// </summary>
        private void CreateTileSetChannels(ITileLayer tileLayer, LaAcquisitionParameters parameters)
        {
            string referenceChannelName = null;

            // if there currently is an acquisition underway, clear the channels
            if (tileLayer != null)
            {
                if (tileLayer.ReferenceChannelIndex >= 0 && tileLayer.ReferenceChannelIndex < tileLayer.ChannelDefinitions.Count)
                {
                    referenceChannelName = tileLayer.ChannelDefinitions[tileLayer.ReferenceChannelIndex].DisplayName;
                }

                tileLayer.ReferenceChannelIndex = 0;
                tileLayer.ClearChannels();
            }

            // create channels for all active channels
            foreach (LaAcquisitionChannel acquisitionChannel in this.AvailableAcquisitionChannels)
            {
                // With a null layer, no channel is created.
                if (parameters.Channels.Any(p => p.Name == acquisitionChannel.Name) && tileLayer != null)
                {
                    IChannelDefinition channelDefinition = tileLayer.CreateChannel();
                    channelDefinition.DisplayName = acquisitionChannel.Name;
                    channelDefinition.DisplayColor = acquisitionChannel.Color;
                    channelDefinition.IntensityColor = acquisitionChannel.Color;
                    // Transmitted-light channels are not additive, and each channel's histogram
                    // maximum is the camera maximum.
                    channelDefinition.IsAdditive = !acquisitionChannel.IsTransmittedLight;
                    histogramService.SetMaxPixelIntensity(channelDefinition.Guid, this.CameraMaxIntensity);
                    channelDefinition.Gamma = acquisitionChannel.Gamma;
                    channelDefinition.UserMinPixelIntensity = acquisitionChannel.PixelMin;
                    channelDefinition.UserMaxPixelIntensity = acquisitionChannel.PixelMax;
                    channelDefinition.ZeroIsTransparent = true;
                    tileLayer.AddChannel(channelDefinition);

                    if (!String.IsNullOrEmpty(referenceChannelName))
                    {
                        if (channelDefinition.DisplayName.Equals(referenceChannelName))
                        { 
                            tileLayer.ReferenceChannelIndex = tileLayer.ChannelDefinitions.IndexOf(channelDefinition);
                        }
                    }
                }
            }
        }
    }
}
