/*
 * Implements the tile-layer plugin side for optical tile sets. It answers the host's questions
 * about whether a layer can be served, aligned, made sparse or acquired. Before acquisition it
 * checks the per-layer LaAcquisitionParameters from the shared data cache, and it moves those
 * parameters between layers, channel-split targets and templates, storing them in templates as
 * Base64 serialized data. Almost every entry point first compares plugin GUIDs. Per-layer limit
 * objects are cached by layer GUID, and that cache is cleared whenever the current project
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class LaTileLayerManager : ITileLayerManager, IPluginInteroperability, IPluginDescriptor, ITileSetTemplateManager
    {
        private readonly ILaMicroscopeSettings settings;
        private readonly ILaMicroscopeManager microscopeManager;
        private readonly IPluginDescriptor pluginDescriptor;
        private readonly IServiceFactory serviceFactory;
        private readonly ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache;
        /// <summary>
        /// Auto-focus step sizes are valid from 50 nm up to 500 µm, both ends included;
        /// ValidateAutoFocusStepSize uses them.
        /// </summary>
        private Limits<Rendario.Types.Length> focusStepSizeLimits = new Limits<Rendario.Types.Length>
        {
            Max = new Rendario.Types.Length(500, Rendario.Types.LinearUnit.Micrometers),
            Min = new Rendario.Types.Length(50, Rendario.Types.LinearUnit.Nanometers)
        };

        /// <summary>
        /// One limits object per layer GUID, created on first request by GetLimits and reused
        /// afterwards.
        /// </summary>
        private Dictionary<Guid, LaTileLayerLimits> limitsCache = new Dictionary<Guid, LaTileLayerLimits>();

        public LaTileLayerManager(ILaMicroscopeManager microscopeManager,
            IServiceFactory serviceFactory,
            ILaMicroscopeSettings settings,
            ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache,
            IPluginDescriptor pluginDescriptor)
        {
            this.settings = settings;
            this.pluginDescriptor = pluginDescriptor;
            this.serviceFactory = serviceFactory;
            this.microscopeManager = microscopeManager;


            this.tileLayerDataCache = tileLayerDataCache;
            settings.PropertyChanged += settings_PropertyChanged;

            var appService = serviceFactory.GetService<IApplicationService>();
            // Clearing on project change stops limit objects that hold layers of the previous
            // project from being handed out for the new one.
            appService.CurrentProjectChanging += (sender, args) => { limitsCache.Clear(); };
        }

        private void settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        #region Private Members

        private bool MicroscopeAvailable
        {
            // Being null-safe lets callers check availability without testing the manager
            // reference themselves.
            get { return microscopeManager != null && microscopeManager.IsConnected; }
        }


        #endregion

        #region ITileLayerManager interface implementation

        public bool CanServe(ITileLayer layer)
        {
            return layer.PluginGuid == PluginGuid;
        }

        public bool CanAlign(AlignmentType alignmentType, ITileLayer layer)
        {
            // Only fast alignment is supported, for any layer, including layers this plugin does
            // not serve.
            if (alignmentType == AlignmentType.Fastalign)
            {
                return true;
            }

            return false;
        }

        public bool CanBeSparse(ITileLayer layer)
        {
            // Sparse tile sets need a layer owned by this plugin and a microscope manager that
            // reports sparse support.
            return (CanServe(layer) && microscopeManager != null && microscopeManager.SparseTileSetsSupported);
        }

        public bool CanReacquireTiles(ITileLayer layer)
        {
            return false;
        }

        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            microscopeManager.ApplyMicroscopeSettings(tileLayer);
        }


        public async Task EstimateTimeNeededAsync(ITileLayer layer)
        {
            // The estimate runs on the thread pool and its value is discarded. For a layer from
            // another plugin the NotSupportedException shows up when the returned task is awaited.
            await Task.Run(() => EstimateAcquisitionTime(layer));
        }

        public bool CanBeAcquired(ITileLayer layer, out string reasonWhyNot)
        {
            reasonWhyNot = string.Empty;
            // Checks run in a fixed order: availability, parameters, channels, focus, then step
            // size. The first failure's message is returned, so a layer with several problems
            // reports only one of them.
            if (!MicroscopeAvailable)
            {
                reasonWhyNot = "Microscope not available.";
                return false;
            }

            LaAcquisitionParameters parameters = tileLayerDataCache.GetParameters(layer);
            if (parameters == null)
            {
                reasonWhyNot = "No acquisition parameters available for the layer.";
                return false;
            }

            string validationError = ValidateChannels(parameters);
            if (!string.IsNullOrEmpty(validationError))
            {
                reasonWhyNot = validationError;
                return false;
            }

            // ValidateFocus skips its checks while disconnected, but here the availability check
            // above has already required a connection.
            validationError = ValidateFocus(parameters);
            if (!string.IsNullOrEmpty(validationError))
            {
                reasonWhyNot = validationError;
                return false;
            }

            validationError = ValidateAutoFocusStepSize(parameters);
            if (!string.IsNullOrEmpty(validationError))
            {
                reasonWhyNot = validationError;
                return false;
            }
            return true;
        }

        public bool CanBeExported(ITileLayer layer)
        {
            return true;
        }

        public bool IsStitchingSupported(ITileLayer layer)
        {
            return true;
        }

        public Color GetOutlineColor(ITileLayer layer)
        {
            if (!layer.IsSelected)
            {
                return Color.Yellow;
            }
            else
            {
                return Color.Lime;
            }
        }

        public event EventHandler<OutlineEventArgs> OutlineColorChanged;

        public async Task<DataSize> EstimateDataSizeAsync(ITileLayer layer,
            bool includeCoreEstimation,
            bool includePyramidEstimation)
        {
            // With both flags false the result stays at the zero size. With both set, core and
            // pyramid estimates are awaited one after the other and added together.
            DataSize dataSizeEstimation = new DataSize(0, 0);

            var layersManagerService = serviceFactory.GetService<ILayersManagerService>();

            if (includeCoreEstimation)
            {
                dataSizeEstimation = dataSizeEstimation + await layersManagerService.EstimateLayerCoreDataSizeAsync(layer);
            }

            if (includePyramidEstimation)
            {
                dataSizeEstimation = dataSizeEstimation + await layersManagerService.EstimatePyramidDataSizeAsync(layer);
            }

            return dataSizeEstimation;
        }

        public TimeSpan EstimateAcquisitionTime(ITileLayer layer)
        {
            if (!CanServe(layer))
                throw new NotSupportedException("Only supports LA platforms.");

            // For layers this plugin owns the estimate is always zero.
            return TimeSpan.Zero;
        }

        public bool OnCreateNewTileLayer(ITileLayer layer, ITileSetTemplate template)
        {
            if (!CanServe(layer))
            {
                return false;
            }


            // New optical layers always get a 16-bit grayscale pixel format before their
            // parameters are created.
            layer.PixelFormat = System.Windows.Media.PixelFormats.Gray16;

            // This makes sure a parameter set exists for the layer. Microscope settings are
            // applied only while connected, so a layer created offline keeps its cached or default
            // parameters.
            var parameters = tileLayerDataCache.GetOrCreateParameters(layer);

            if (MicroscopeAvailable)
            {
                microscopeManager.ApplyMicroscopeSettings(layer, parameters);
            }

            return true;
        }


        public bool OnImportGrid(ITileLayer layer, ITileSetTemplate template)
        {

            if (!CanServe(layer))
            {
                return false;
            }

            return true;
        }

        public bool OnCopyGrid(ITileLayer srcLayer, ITileLayer destLayer)
        {
            if (!CanServe(srcLayer))
            {
                return false;
            }

            // Only the source layer's ownership is checked. Parameters are created for both layers
            // if missing, then the source values are copied over the destination's.
            LaAcquisitionParameters srcParams = tileLayerDataCache.GetOrCreateParameters(srcLayer);
            LaAcquisitionParameters destParams = tileLayerDataCache.GetOrCreateParameters(destLayer);
            destParams.CopyFrom(srcParams);

            return true;
        }


        public void OnExportLayer(ITileLayer sourceLayer, ITileLayer targetLayer,
            IConfigurationProvider targetProjectConfigurationProvider)
        {
        }


        #endregion

        #region Plugin informations

        public Guid PluginGuid
        {
            get { return pluginDescriptor.PluginGuid; }
        }

        #endregion

        #region Implementation of new interface components.

        #region ITileLayer & layer management

        public ITileLayerLimits GetLimits(ITileLayer layer)
        {
            LaTileLayerLimits limits;
            // TryGetValue before Add keeps the same layer GUID from being added twice, which would
            // make Dictionary.Add throw.
            if (!limitsCache.TryGetValue(layer.Guid, out limits))
            {
                limits = new LaTileLayerLimits(layer, this.microscopeManager);
                limitsCache.Add(layer.Guid, limits);
            }
            return limits;
        }

        public bool ClearOnDisplayPlaneChange(ITileLayer layer)
        {
            return true;
        }
        #endregion

        #region IPluginDescriptor
        public string DisplayName
        {
            get { return "Optical Tile Set"; }
        }

        public string TileLayerDefaultName
        {
            get { return "Optical Tile Set"; }
        }

        public bool IsStageRotationSupported
        {
            get { return false; }
        }

        public bool IsScanRotationSupported
        {
            get { return false; }
        }

        public bool IsUserCreatable
        {
            get { return true; }
        }

        public TimeSpan CriticalTileLayerAcquisitionTime
        {
            get { return TimeSpan.MaxValue; }
        }

        public bool DisplayCriticalAcquisitionTimeWarning
        {
            get { return false; }
        }
        #endregion

        #region Channel Splitting
        /// <summary>
        /// Each target first gets a full copy of the source parameters and is then cut down to the
        /// single channel at its own index. For example, with three source channels, target 1 keeps
        /// only channel 1. Targets therefore must not outnumber the source channels, and each
        /// target's auto-focus channel becomes 0 because only one channel is left.
        /// </summary>
        public void OnSplitChannels(ITileLayer source, ITileLayer[] targets)
        {
            var parameters = tileLayerDataCache.GetOrCreateParameters(source);

            for (int i = 0; i < targets.Length; i++)
            {
                var target = targets[i];
                var targetParameters = tileLayerDataCache.GetOrCreateParameters(target);
                targetParameters.CopyFrom(parameters);
                targetParameters.Channels = new List<ChannelParameters> { targetParameters.Channels[i] };
                targetParameters.AutoFocusChannel = 0;
            }
        }


        #endregion

        #endregion

        #region Implementation of Template handling code

        public bool CanServe(ITileSetTemplate template)
        {
            return template.TileLayer.PluginGuid == this.PluginGuid;
        }

        public bool CanApplyTemplateOn(ITileLayer tileLayer, ITileSetTemplate template)
        {
            if (tileLayer.PluginGuid == this.PluginGuid &&
                template.TileLayer.PluginGuid == this.PluginGuid)
            {
                var parameters = tileLayerDataCache.GetParameters(tileLayer);

                // A template applies only when the layer already has cached parameters and the
                // microscope mode derived from their acquisition mode equals the template's mode.
                // A layer without parameters is refused.
                return parameters != null && (LaMicroscopeManager.MicroscopeModeFromAcquisitionMode(parameters.AcquisitionMode) == template.Mode);
            }

            return false;
        }

        public bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            if (tileLayer.PluginGuid != PluginGuid || template.TileLayer.PluginGuid != this.PluginGuid)
                return false;

            var parameters = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            ApplyParametersToTemplate(template, parameters);
            return true;
        }


        public bool OnUpdateTemplate(ITileSetTemplate targetTemplate, ITileSetTemplate sourcetemplate)
        {
            return false;
        }

        public bool OnCreateFactoryTemplate(ITileSetTemplate template)
        {
            return true;
        }

        public bool OnUpdateFactoryTemplate(ITileSetTemplate template, string mode)
        {
            return false;
        }

        private static void ApplyParametersToTemplate(ITileSetTemplate template, LaAcquisitionParameters parameters)
        {
            if (parameters != null)
            {
                // The template gets its own LaAcquisitionParameters instance filled by CopyFrom,
                // rather than the object held in the layer cache, and the serialized Base64 form
                // is stored next to it.
                var paramCopy = new LaAcquisitionParameters();
                paramCopy.CopyFrom(parameters);
                template.PluginParametersObject = paramCopy;

                using (var stream = new MemoryStream())
                {
                    Maps.Common.Utils.DataContractSerializer.Serialize(stream, paramCopy, false);
                    template.SerializedPluginParameters = Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        public bool OnLoadTemplate(ITileSetTemplate template)
        {
            if (template.TileLayer.PluginGuid != this.PluginGuid)
                return false;

            // Reverses the Base64 serialization done when saving. When no serialized text exists,
            // PluginParametersObject is left as it was.
            if (template.SerializedPluginParameters != null)
            {
                using (var stream =
                    new MemoryStream(Convert.FromBase64String(template.SerializedPluginParameters)))
                {
                    template.PluginParametersObject =
                        Maps.Common.Utils.DataContractSerializer.Deserialize<LaAcquisitionParameters>(stream);
                }
            }

            return true;
        }

        public bool OnSaveTemplate(ITileSetTemplate template)
        {
            if (template.TileLayer.PluginGuid != this.PluginGuid)
                return false;

            // Only the in-memory parameters are re-serialized. A template without a parameters
            // object keeps its previous serialized text.
            if (template.PluginParametersObject != null)
            {
                var templateParameters = template.PluginParametersObject as LaAcquisitionParameters;

                using (var stream = new MemoryStream())
                {
                    Maps.Common.Utils.DataContractSerializer.Serialize(stream, templateParameters, false);
                    template.SerializedPluginParameters = Convert.ToBase64String(stream.ToArray());
                }
            }

            return true;
        }

        public bool OnCreateTileLayer(ITileLayer tileLayer, ITileSetTemplate template)
        {
            return OnApplyTemplate(tileLayer, template);
        }

        private bool OnApplyTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            if (tileLayer.PluginGuid != PluginGuid || template.TileLayer.PluginGuid != this.PluginGuid)
                return false;

            var templateParameters = template.PluginParametersObject as LaAcquisitionParameters;

            // The layer's parameters are created if missing. When the template holds no
            // LaAcquisitionParameters, the layer keeps those existing or default values.
            var parameters = tileLayerDataCache.GetOrCreateParameters(tileLayer);

            if (templateParameters != null)
            {
                parameters.CopyFrom(templateParameters);
            }

            return true;
        }

        public bool OnApplyTileLayer(ITileLayer tileLayer, ITileSetTemplate template)
        {
            if (tileLayer.PluginGuid != PluginGuid || template.TileLayer.PluginGuid != this.PluginGuid)
                return false;

            // This works in the opposite direction to OnApplyTemplate: the layer's parameters are
            // copied into the template, which gets a new parameters object when it has none, and
            // then the serialized form is refreshed.
            var parameters = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            var templateParameters = template.PluginParametersObject as LaAcquisitionParameters;

            if (templateParameters == null)
            {
                templateParameters = new LaAcquisitionParameters();
                template.PluginParametersObject = templateParameters;
            }
            templateParameters.CopyFrom(parameters);

            using (var stream = new MemoryStream())
            {
                Maps.Common.Utils.DataContractSerializer.Serialize(stream, templateParameters, false);
                template.SerializedPluginParameters = Convert.ToBase64String(stream.ToArray());
            }
            return true;
        }


        #endregion

        #region Tile layer creation validation

        public PreviewTileLayerCreationParameters GetValidTileLayerCreationParameters(PreviewTileLayerCreationParameters parameters)
        {
            Length x = parameters.X;
            Length y = parameters.Y;
            Angle layerRotation = parameters.LayerRotation;

            Length width = parameters.Width;
            Length height = parameters.Height;
            Angle stageRotation = parameters.StageRotation;

                /* A tile set can have 3 kinds of rotations: None, StageRotation or ScanningRotation.
                 * When the template has not stage rotation then the X and Y location are compensated
                 * using the stage rotation value.
                */
            if (!IsStageRotationSupported)
            {
                stageRotation = Angle.FromDegrees(0);

                // calculate a rotation matrix for the stage rotation value.
                Position newPosition = CompensateLocationWithoutStageR(parameters.X, parameters.Y, parameters.StageRotation);
                x = (Length)newPosition.X;
                y = (Length)newPosition.Y;

                // If the template has Scanning rotation then the layer rotation is derived
                // from the stage rotation (otherwise it must be 0).
                if (IsScanRotationSupported)
                {
                    layerRotation = new Angle(parameters.LayerRotation.Degrees + parameters.StageRotation.Degrees, Angle.AngleUnit.Degrees);
                }
                else
                {
                    layerRotation = Angle.FromDegrees(0);
                }
            }
            else if (!IsScanRotationSupported)
            {
                layerRotation = Angle.FromDegrees(0);
            }

            // Width and height pass through unchanged; only position and rotations are adjusted.
            return new PreviewTileLayerCreationParameters(x, y, layerRotation, width, height, stageRotation);
        }

        /// <summary>
        /// Calculate a rotation matrix for the stage rotation value.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="stageRotation"></param>
        /// <returns></returns>
        private Position CompensateLocationWithoutStageR(Length x, Length y, Angle stageRotation)
        {
            // The rotation works in micrometres and follows WPF's Matrix.Rotate. For example,
            // X=100 µm, Y=0 at 90° becomes X≈0, Y=100 µm. The other position components are
            // returned as empty or zero.
            var position = new System.Windows.Point(x.Micrometers, y.Micrometers);
            System.Windows.Media.Matrix matrix = new System.Windows.Media.Matrix();
            matrix.Rotate(stageRotation.Degrees);
            position = matrix.Transform(position);
            
            return new Position(new Length(position.X, Length.LengthUnit.Micrometers),
                                   new Length(position.Y, Length.LengthUnit.Micrometers),
                                   Length.Empty,
                                   Angle.FromDegrees(0),
                                   Angle.Empty,
                                   Angle.Empty);
        }
        #endregion

        #region OutlineColorChanged

        private void OnOutlineColorChanged(ITileLayer layer)
        {
            var handler = OutlineColorChanged;
            if (handler != null)
            {
                // The colour is only worked out when someone subscribes, and it is taken from
                // GetOutlineColor so the event and queries always agree.
                var color = GetOutlineColor(layer);
                handler(this, new OutlineEventArgs(layer, color));
            }
        }
        #endregion

        private string ValidateChannels(LaAcquisitionParameters parameters)
        {
            if (parameters.Channels == null || parameters.Channels.Count == 0)
            {
                return "No acquisition channels set in the layer.";
            }

            
            List<string> channelsNotCompatibles;
            // When the check fails, the labels of the unavailable channels are joined with ", ".
            // One label gives "Channel A is…", and two labels give "Channels A, B are…".
            if (!microscopeManager.CheckChannelAvailability(parameters, out channelsNotCompatibles))
            {
                string labels = "";
                foreach (var channelLabel in channelsNotCompatibles)
                {
                    if (!string.IsNullOrEmpty(labels))
                    {
                        labels += ", ";
                    }
                    labels += channelLabel;
                }

                if (channelsNotCompatibles.Count > 1)
                {
                    return "Channels " + labels + " are not defined in the microscope or not available for the current mode.";
                }
                return "Channel " + labels + " is not defined in the microscope or not available for the current mode.";
            }

            return null;
        }

        private string ValidateAutoFocusStepSize(LaAcquisitionParameters parameters)
        {
            
            if (parameters.FocusOption == LaFocusOption.AutoFocus || parameters.FocusOption == LaFocusOption.SingleAutoFocus)
            {
                // The comparisons are strict, so 50 nm and 500 µm both pass, while 20 nm fails.
                // Other focus options skip this check.
                if (parameters.AutoFocusStepSize > focusStepSizeLimits.Max ||
                    parameters.AutoFocusStepSize < focusStepSizeLimits.Min)
                {
                    return string.Format("Focus step size must be between {0} and {1}", focusStepSizeLimits.Min.ToString("0.00"),
                        focusStepSizeLimits.Max.ToString("0.00"));
                }
            }
            
            return null;
        }

        public string ValidateFocus(LaAcquisitionParameters parameters)
        {
            if (microscopeManager == null || !microscopeManager.IsConnected)
            {
                // Validation only occurs when connected, returning null issues no warnings
                return null;
            }

            if (parameters.FocusOption == LaFocusOption.Fixed)
            {
                // Focus is compared with the limits' Meters values, so it is read as a value in
                // metres. The check applies only to the fixed focus option.
                if (parameters.Focus > microscopeManager.FocusLimits.Max.Meters ||
                    parameters.Focus < microscopeManager.FocusLimits.Min.Meters)
                {
                    return string.Format("Focus smust be between {0} and {1}", microscopeManager.FocusLimits.Min.ToString(), microscopeManager.FocusLimits.Max.ToString());
                }
            }

            if (parameters.FocusOption == LaFocusOption.Interpolated)
            {
                LaWdInterpolationData wdInterpolationData = parameters.WDInterpolationData;
                // Only how many of the three reference points are set is counted. Any missing
                // point, or missing interpolation data, gives the three-points message before
                // microscope support is checked.
                int numPointsSet = 0;
                if (wdInterpolationData != null)
                {
                    if (wdInterpolationData.Point1Position != null)
                    {
                        numPointsSet++;
                    }

                    if (wdInterpolationData.Point2Position != null)
                    {
                        numPointsSet++;
                    }

                    if (wdInterpolationData.Point3Position != null)
                    {
                        numPointsSet++;
                    }
                }

                if (numPointsSet < 3)
                {
                    return "Tile layer interpolated focus strategy requires 3 reference points set.";
                }

                if (!microscopeManager.CorrectTiltSupported)
                {
                    return "Tile layer interpolated focus strategy is not available in the microscope.";
                }
            }

            return null;
        }

        public bool IsRegistrationSupported(ITileLayer tileLayer)
        {
            return true;
        }


        public void HandleTilesDeQueuedByUser(List<(int, int)> tileRowCols, ITileLayer tileLayer)
        {
        }

    }
}
