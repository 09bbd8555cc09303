using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;
using Color = System.Drawing.Color;
using Point = System.Windows.Point;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Tile layer manager for tile sets from predefined experiments; these can be viewed, stitched,
    /// registered and drift-corrected but not acquired, reacquired, sparse, copied, imported or
    /// exported.
    /// </summary>
    public class ExperimentTileLayerManager : ITileLayerManager, IPluginInteroperability, IPluginDescriptor
    {
        #region Private data

        // Here you can declare your own private fields.
        private readonly ILaMicroscopeManager laMicroscopeManager;
        private readonly ILayerDataCache<ExperimentData> dataCache;
        private readonly ILayersManagerService layersManagerService;

        #endregion

        #region Construction and destruction

        /// <summary>
        /// 
        /// </summary>
        /// <param name="laMicroscopeManager"></param>
        /// <param name="layersManagerService"></param>
        /// <param name="dataCache"></param>
        /// <param name="pluginDescriptor"></param>
        public ExperimentTileLayerManager(ILaMicroscopeManager laMicroscopeManager, ILayersManagerService layersManagerService, ILayerDataCache<ExperimentData> dataCache, IPluginDescriptor pluginDescriptor)
        {
            this.PluginGuid = pluginDescriptor.PluginGuid;
            this.laMicroscopeManager = laMicroscopeManager;
            this.layersManagerService = layersManagerService;
            this.dataCache = dataCache;
        }

        #endregion

        #region ITileLayerManager implementation

        /// <summary>
        /// Checks if this plugin can serve the tile set represented by a given ITileLayer object
        /// </summary>
        /// <param name="layer">ITileLayer to check</param>
        /// <returns>The function returns 'true' if the plugin can handle the layer. Otherwise it returns 'false'.</returns>
        public bool CanServe(ITileLayer layer)
        {
            // Both sides are always evaluated because non-short-circuit & is used, so
            // GetParameters runs even when the plugin guid differs.
            return layer.PluginGuid == this.PluginGuid & dataCache.GetParameters(layer) != null;
        }
        /// <summary>
        /// Checks if tile sets of this type can be acquired by LaAcquireJob
        /// </summary>
        /// <param name="layer">ITileLayer to check</param>
        /// <param name="reasonWhyNot">If 'false' is returned this out parameter contains a string
        /// with explanation.</param>
        /// <returns>The function returns 'true' if the layer can be acquired or adjusted by LaAcquireJob.
        /// Otherwise it returns 'false'</returns>
        public bool CanBeAcquired(ITileLayer layer, out string reasonWhyNot)
        {
            // Always refuses, with this text shown as the reason.
            reasonWhyNot = "This tile set is from a Predefined Experiment";
            return false;
        }
        /// <summary>
        /// Reports ability to simulate sparse grid motions by acquiring only a selected tiles.
        /// </summary>
        /// <param name="layer"></param>
        /// <returns></returns>
        public bool CanBeSparse(ITileLayer layer)
        {
            return false;
        }

        /// <summary>
        /// Checks if tiles within the acquired tileset can be reacquired via tiling grid context menu
        /// </summary>
        /// <param name="layer"></param>
        /// <returns></returns>
        public bool CanReacquireTiles(ITileLayer layer)
        {
            return false;
        }

        /// <summary>
        /// Reports ability to produce stitched imaged
        /// </summary>
        /// <param name="layer"></param>
        /// <returns></returns>
        public bool IsStitchingSupported(ITileLayer layer)
        {
            return true;
        }

        /// <summary>
        /// Returns the color in which tile grid outlines will be drawn
        /// </summary>
        public Color GetOutlineColor(ITileLayer layer)
        {
            // Not selected color is Yellow, selected is Lime.
            return !layer.IsSelected ? Color.Yellow : Color.Lime;
        }

        /// <summary>
        /// Notifies about a change in color of the tiling grid
        /// </summary>
        public event EventHandler<OutlineEventArgs> OutlineColorChanged;

        /// <summary>
        /// Called when the outline color of the layer has changed
        /// </summary>
        /// <param name="layer">Changed layer</param>
        private void OnOutlineColorChanged(ITileLayer layer)
        {
            // The handler is copied first so a concurrent unsubscribe between the null check and
            // the call cannot cause a null reference.
            var handler = this.OutlineColorChanged;
            if (handler != null)
            {
                var color = GetOutlineColor(layer);
                handler(this, new OutlineEventArgs(layer, color));
            }
        }

        /// <summary>
        /// Estimates disk space required to save the whole tile set
        /// </summary>
        /// <param name="layer">The specified tile layer for which to make the estimates.</param>
        /// <param name="includeCoreEstimation">Indicates whether to include the estimation for the layer core files (as returned from the layersManagerService.EstimateLayerCoreDataSizeAsync method).</param>
        /// <param name="includePyramidEstimation">Indicates whether to include the estimation for the layer pyramid files (as returned from the layersManagerService.EstimatePyramidDataSizeAsync method).</param>
        /// <returns>The estimated disk space size (arithmetical sum of the experiment, layer core and laye rpyramid files data size estimations).</returns>
        public async Task<DataSize> EstimateDataSizeAsync(ITileLayer layer, bool includeCoreEstimation, bool includePyramidEstimation)
        {
            // Get estimated experiment files data size.
            DataSize estimatedExperimentDataSize = EstimateExperimentDataSize(layer);

            // Include layer core data estimations, if requested.
            if (includeCoreEstimation)
            {
                // Core and pyramid estimates are awaited one after the other and added to the
                // running total.
                DataSize estimatedLayerCoreDataSize = await this.layersManagerService.EstimateLayerCoreDataSizeAsync(layer);
                estimatedExperimentDataSize += estimatedLayerCoreDataSize;
            }

            // Include layer pyramids data estimation, if requested.
            if (includePyramidEstimation)
            {
                DataSize estimatedPyramidDataSize = await this.layersManagerService.EstimatePyramidDataSizeAsync(layer);
                estimatedExperimentDataSize += estimatedPyramidDataSize;
            }

            // Return the estimated disk space.
            return estimatedExperimentDataSize;
        }

        /// <summary>
        /// Estimates time necessary to acquire the tile set
        /// </summary>
        /// <param name="layer">tile layer to check</param>
        public Task EstimateTimeNeededAsync(ITileLayer layer)
        {
            // Throws when called.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Estimates the size of the experiment files of the given layer.
        /// </summary> 
        /// <param name="layer"></param>
        private DataSize EstimateExperimentDataSize(ITileLayer layer)
        {
            // Experiment files always count as zero, so the total comes only from the requested
            // core and pyramid estimates.
            return new DataSize(0, 0);
        }

        /// <summary>
        /// Changes microscope settings to the settings stored in the given tile set.
        /// If not all releavant microscope settings are stored in the tile set then
        /// only those settings that are stored should be changed and the remaining
        /// settings should be left unchanged. 
        /// This method shuld not create a tile layer data bank.
        /// This method should be used only when the plugin is active and the microscope is connected.
        /// This method is executed on UI thread.
        /// </summary>
        /// <param name="tileLayer">tile layer to check</param>
        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            // Throws when called.
            throw new NotSupportedException();
        }

        /// <summary>
        /// This callback function is called when a new tile layer is being created and a user
        /// has completed setting its geometry etc. in the Layer Creation dialog and has pressed
        /// the OK button. The function can veto the layer creation by setting cancel parameter
        /// to true.
        /// Upon successful layer creation the SoftLayerManager objec will execute EstimateTimeNeeded
        /// method to present the time estimation to user.
        /// </summary>
        /// <param name="layer">The tile layer that is about to be created</param>
        /// <param name="template">Tile layer creation template</param>
        /// <returns>Return true if layer creation shuld be cancelled</returns>
        public bool OnCreateNewTileLayer(ITileLayer layer, ITileSetTemplate template)
        {
            // Set layer properties 
            layer.PixelFormat = System.Windows.Media.PixelFormats.Gray16;
            // Tell data cache that we are about to create data for the given tile layer.
            dataCache.GetOrCreateParameters(layer);

            return false;
        }

        /// <summary>
        /// This method is called when single channel ROI offset TIFF images are selected to be
        /// imported.
        /// TIFF stores only image, not additional information such as geometry and energy. These
        /// paramters must be set by the method. The method can also veto the operation by setting
        /// cancel property to 'true'.
        /// If grid geometry is set to equally spaced then the gridCol, gridStepX and gridStepX's
        /// parameters are used to compute grid origin and occupancy before OnImportGrid is called.
        /// If the geometry is of other type then remaining geometry information is taken from the
        /// first element of the imagesToImport collection only. Match between grid coordinates
        /// and image file paths is done using their position within the respecitive collection
        /// (e.g. the first candidate grid coordinate with the first image file path).
        /// This method should be used only when the plugin plugin is active.
        /// </summary>
        /// <param name="layer">Tile layer to which ROI offsets are to be imported</param>
        /// <param name="template">tile set input layer</param>
        /// <returns>Return true if import operation shuld be cancelled</returns>
        public bool OnImportGrid(ITileLayer layer, ITileSetTemplate template)
        {
            // Throws when called.
            throw new NotSupportedException();
        }

        /// <summary>
        /// This method would be called when layer files are being copied if
        /// the copy operation was requested (Copy ribbon button was pressed).
        /// This method should be used only when the plugin plugin is active.
        /// Note that for this function not only the services like 'dataCache'
        /// will be different but also 'srcLayer' will belong to another project
        /// than 'destLayer'.
        /// </summary>
        /// <param name="srcLayer">A layer from which grid parameters should be transferred</param>
        /// <param name="destLayer">A layer to which grid parameters should be transferred</param>
        /// <returns>True if successfull.</returns>
        public bool OnCopyGrid(ITileLayer srcLayer, ITileLayer destLayer)
        {
            // Throws when called.
            throw new NotSupportedException();
        }

        /// <summary>
        /// This method is called when the OnSplitChannels feature is supported and when
        /// user selects splitting of multi-channel layer into single-channel layers using
        /// the ribbon button provided by Maps.
        /// This method should be used only when the plugin plugin is active.
        /// </summary>
        /// <param name="source">A multi-channel layer to be split</param>
        /// <param name="targets">An array of target single-channel layers with length equal to the number of channels.
        /// The method should set all target layers in the same way as if it was created from an template in the
        /// CreateNewTileLayer method.</param>
        public void OnSplitChannels(ITileLayer source, ITileLayer[] targets)
        {
            // Nothing to do here
        }

        /// <summary>
        /// Return an instance of an object that provides tile layer limits.
        /// </summary>
        /// <param name="layer">The tile layer for which the limits are wanted.</param>
        /// <returns>An instance of an object that implements the ITileLayerLimits interface.</returns>
        public ITileLayerLimits GetLimits(ITileLayer layer)
        {
            // Returns a new limits object on every call.
            return new LaTileLayerLimits(layer, this.laMicroscopeManager);
        }
        
        /// <summary>
        /// True, if the plugin supports user layer creation
        /// </summary>
        /// <returns>True is user layers can be created.</returns>
        public bool IsUserCreatable
        {
            get { return false; }
        }

        /// <summary>
        /// This method is called when export ribbon button is pressed (if the 'export ribbon button'
        /// was clicked, then Maps calls CanBeExported to determine, if it is possible to export a tile layer.)
        /// </summary>
        /// <param name="layer">The tile layer that is about to be exported.</param>
        /// <returns>A boolen.</returns>
        public bool CanBeExported(ITileLayer layer)
        {
            return false;
        }

        /// <summary>
        /// This method should transfer acquisition parameters, the grid geometry and chip geometry
        /// from the given layer.
        /// This method should be used only when the exporting plugin is active (not the one that created the source layer).
        /// This method may be executed on non-UI thread.
        /// </summary>
        /// <param name="sourceLayer">The tile layer that is about to be exported.</param>
        /// <param name="targetLayer">The tile layer to export the source layer to.</param>
        /// <param name="targetProjectConfigurationProvider"></param>
        public void OnExportLayer(ITileLayer sourceLayer, ITileLayer targetLayer,
            IConfigurationProvider targetProjectConfigurationProvider)
        {
            // Throws when called.
            throw new NotImplementedException();
        }

        /// <summary>
        /// This method should return 'true' if Maps is required to remove a layer if User changes
        /// the display or acquisition plane
        /// </summary>
        /// <returns></returns>
        public bool ClearOnDisplayPlaneChange(ITileLayer layer)
        {
            return true;
        }

        /// <summary>
        /// This method should return 'true' if given type of layer alignment is supported by the plugin.
        /// </summary>
        /// <returns></returns>
        public bool CanAlign(AlignmentType alignmentType, ITileLayer tileLayer)
        {
            // DriftCorrection is the only alignment type accepted.
            if (alignmentType == AlignmentType.DriftCorrection)
            {
                return true;
            }
            return false;
        }

        #region Registration stuff

        /// <summary>
        /// Registration is reported as supported for every layer.
        /// </summary>
        public bool IsRegistrationSupported(ITileLayer tileLayer)
        {
            return true;
        }
        #endregion

        /// <summary>
        /// Called when tiles are removed from the acquisition queue by the user.
        /// </summary>
        /// <param name="tileRowCols">Row and column of each removed tile.</param>
        /// <param name="tileLayer">The tile layer the tiles belong to.</param>
        public void HandleTilesDeQueuedByUser(List<(int, int)> tileRowCols, ITileLayer tileLayer)
        {
        }

        #endregion

        #region IPluginInteroperability implementation

        /// <summary>
        /// Unique ID of a plugin.
        /// </summary>
        public Guid PluginGuid { get; private set; }

        /// <summary>
        /// This is name of this plugin as it appears in the Tile Set Type Select dialog.
        /// </summary>
        public string DisplayName
        {
            get { return "LA Predefined Experiment"; }
        }

        /// <summary>
        /// This is the base name of the new tile layer that is offered to the user by the Maps
        /// host UI in the layer creation dialog upon receiving a signal from ribbon button
        /// group Acquisition, tab Region and item Add.
        /// </summary>
        public string TileLayerDefaultName
        {
            get { return "LA Predefined Experiment"; }
        }

        /// <summary>
        /// True, if the plugin supports stage rotation
        /// </summary>
        public bool IsStageRotationSupported
        {
            get
            {
                // Stage rotation is reported as unsupported, which makes
                // GetValidTileLayerCreationParameters fold it into position and scan rotation.
                return false;// RTM (profile) performs reverse compensation itself
            }
        }

        /// <summary>
        /// True, if the plugin supports scan rotation
        /// </summary>
        public bool IsScanRotationSupported
        {
            get
            {
                return true; // RTM (profile) performs reverse compensation itself
            }
        }

        /// <summary>
        /// Validates reported layer creation parameters and adjusts as required
        /// according to underlying plugin layer creation support
        /// </summary>
        /// <param name="parameters">proposed layer creation parameters.</param>
        /// <returns>latest valid layer creation parameters.</returns>
        public PreviewTileLayerCreationParameters GetValidTileLayerCreationParameters(PreviewTileLayerCreationParameters parameters)
        {
            // Starts from the proposed values and replaces only what the rotation support flags do
            // not allow.
            Length x = parameters.X;
            Length y = parameters.Y;
            Angle rotation = parameters.LayerRotation;

            Length width = parameters.Width;
            Length height = parameters.Height;
            Angle stageRotation = parameters.StageRotation;

            if (this.IsStageRotationSupported == false)
            {
                // Stage rotation is removed and the center is rotated by the former stage angle to
                // keep the same sample point. Example: center (100, 0) µm at 90° becomes about (0,
                // 100) µm.
                stageRotation = Angle.FromDegrees(0);
                Position correctedCenter = this.CompensateLocationWithoutStageR(
                    parameters.X, parameters.Y, parameters.StageRotation);

                x = correctedCenter.X.Value;
                y = correctedCenter.Y.Value;

                if (this.IsScanRotationSupported)
                {
                    // The new scan rotation is the proposed LayerRotation plus the stage angle.
                    // Example: 10° on a 30° stage angle gives 40°.
                    rotation = new Angle(parameters.LayerRotation.Degrees + parameters.StageRotation.Degrees, Angle.AngleUnit.Degrees);
                }
                else
                {
                    rotation = Angle.FromDegrees(0);
                }
            }
            else if (this.IsScanRotationSupported == false)
            {
                rotation = Angle.FromDegrees(0);
            }

            return new PreviewTileLayerCreationParameters(x, y, rotation, width, height, stageRotation);
        }

        /// <summary>
        /// Compensate location without stage rotation compesation.  
        /// </summary>
        /// <param name="x">the new X position.</param>
        /// <param name="y">the new Y position.</param>
        /// <param name="stageRotation">the new stage rotation. </param>
        /// <returns>the compensated center position</returns>
        private Position CompensateLocationWithoutStageR(Length x, Length y, Angle stageRotation)
        {
            // Rotates about the origin in micrometers; Matrix.Rotate takes degrees.
            Point center = new Point(x.Micrometers, y.Micrometers);
            Matrix matrix = new Matrix();
            matrix.Rotate(stageRotation.Degrees);
            center = matrix.Transform(center);

            // Z is left empty and the stage rotation is set to 0.
            return new Position(
                new Length(center.X, Length.LengthUnit.Micrometers),
                new Length(center.Y, Length.LengthUnit.Micrometers),
                Length.Empty,
                Angle.FromDegrees(0),
                Angle.Empty,
                Angle.Empty);
        }

        #endregion
    }
}
