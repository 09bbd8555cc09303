using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.LA.Manager.Conversions;
using Rendario.Applications.Perseus.Plugin.LA.Interfaces.Conversions;
using Maps.Common.Utils.DataStructures;
using Maps.Core.UI.LiveViewer.Controls;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;
using Maps.Plugins.ViewModels;
using Color = System.Windows.Media.Color;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Helper class for dynamically controlling Tile layer functionality and parameters
    /// </summary>
    public class LaTileLayerManager : BaseTileLayerManager
    {
        /// <summary>
        /// Query to SEM service, needed to get minimum and maximum OriginZ anchor position
        /// </summary>
        public static readonly ServiceDescriptor ServiceDescriptor = new ServiceDescriptor(Identities.ServiceDescriptor.ServiceGuid, 1, 0,0,0);
        
        /// <summary>
        /// Default pixel spacing valid for 1024x972 tile
        /// </summary>
        public static readonly Length TileSpacingForTile1024 = Length.FromMeters(221e-9);

        private readonly INotificationService notificationService;
        private readonly ILaMicroscopeManager microscopeManager;

        /// <summary>
        /// Dependency for principal access to Protocol XML structure
        /// </summary>
        protected readonly ILayerDataCache<LaAcquisitionParameters> TileLayerDataCache;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="layerManagerService">LayersManager service</param>
        /// <param name="tileLayerDataCache">Tile layer parameter cache</param>
        /// <param name="microscopeController">Microscope low level API</param>
        /// <param name="microscopeManager">Microscope manager which takes care about actual Microscope hardware</param>
        /// <param name="serviceFactory">Service factory</param>
        /// <param name="notificationService">Notification center service</param>
        /// <param name="settingsService">Settings service</param>
        /// <param name="stageService">Stage service</param>
        /// <param name="usersManager">User manager</param>
        /// <param name="uiStateService">User interface state service</param>
        public LaTileLayerManager(ILayersManagerService layerManagerService,
                                  ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache, ILaMicroscopeController microscopeController,
                                  ILaMicroscopeManager microscopeManager, IServiceFactory serviceFactory, INotificationService notificationService,
                                  IPerseusSettingsService settingsService, IStageService stageService, IUserManager usersManager, IUiStateService uiStateService)
                  : base(layerManagerService)

        {
            this.notificationService = notificationService;
            this.microscopeController = microscopeController;
            this.microscopeManager = microscopeManager;
            TileLayerDataCache = tileLayerDataCache;
            
            // Microscope manager property changes are forwarded under the same property name.
            microscopeManager.PropertyChanged += (sender, args) =>
                                                     {
                                                         DoOnPropertyChanged(args.PropertyName);
                                                     };
            // These changes can affect whether the layer may be used, so activity is recomputed on
            // each.
            usersManager.CurrentUserChanged += (s, e) => UpdateActivity();
            settingsService.SettingsChanged += s => UpdateActivity();
            stageService.StageChanged += s => UpdateActivity();
            uiStateService.ColorSchemeChanged += (s, e) => UpdateActivity();
            uiStateService.AllUiActivityDisabledChanged += (s, e) => UpdateActivity();

            // IsConnected is computed live, so only a notification is raised here.
            microscopeController.IsConnectionAliveChanged += (o, e) => OnPropertyChanged("IsConnected");
        }

        #region Methods

        #region protected

        #region Properies

        /// <inheritdoc/>
        public override bool IsConnected
        {
            get { return microscopeController.IsConnectionAlive(); }
        }
        /// <summary>
        /// Query LaMicroscopeManager
        /// </summary>
        public ILaMicroscopeManager MicroscopeManager
        {
            get { return microscopeManager; }
        }

        /// <summary>
        /// Check current connection Mode
        /// </summary>
        public virtual bool IsSimulationMode
        {
            get { return microscopeController.Environment == MicroscopeConnectionEnvironment.Simulation; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Get the user-defined controls for showing on the window top
        /// </summary>
        /// <param name="tileLayer">plugin's tile layer</param>
        /// <returns>PluginToolbarViewModel</returns>
        public override PluginToolbarViewModel GetLayerControls(ITileLayer tileLayer)
        {
            // Locator comes from the base class.
            return new LaTileLayerControl(tileLayer, this, Locator);
        }
        
        /// <inheritdoc/>
        public override IDictionary<ColorSchemeRole, Color> GetLayerColorScheme(ITileLayer tileLayer)
        {
            // Requires CreateColorScheme to have stored parameters for this layer first.
            var colorScheme = TileLayerDataCache.GetParameters(tileLayer).ColorScheme;
            return new Dictionary<ColorSchemeRole, Color>
                   {
                       {ColorSchemeRole.Primary, colorScheme.Primary.ToColor()},
                       {ColorSchemeRole.Secondary, colorScheme.Secondary.ToColor()},
                       {ColorSchemeRole.Child, colorScheme.Child.ToColor()}
                   };
        }

        #endregion

        #endregion

        #region private or internal

        #region Properties

        /// <summary>
        /// Dependency for communication with Microscope interface DLL and C.A.P .NET API 
        /// </summary>
        protected readonly ILaMicroscopeController microscopeController;

        #endregion

        #region Methods

        /// <inheritdoc/>
        protected override void CreateColorScheme(ITileLayer tileLayer)
        {
            // Alpha is 0 in all three colours, so they are fully transparent unless the conversion
            // changes alpha.
            var colorScheme = new ColorScheme
                              {
                                  LayerRole = tileLayer.Role,
                                  Primary = Color.FromArgb(0, 20, 110, 220).ToRendarioColor(),
                                  Secondary = Color.FromArgb(0, 20, 110, 220).ToRendarioColor(),
                                  Child = Color.FromArgb(0, 200, 73, 0).ToRendarioColor()
                              };

            // A fresh parameter object is stored, replacing any earlier parameters cached for the
            // layer.
            var layerData = new LaAcquisitionParameters {ColorScheme = colorScheme};
            TileLayerDataCache.SetParameters(tileLayer, layerData);
        }

        /// <inheritdoc/>
        protected override void CreateDefaultTileParameters(object createData, ITileLayer tileLayer)
        {
            // set initial HFW
            tileLayer.TileHfw = Length.FromMeters(50e-6);

            // set initial tile map data
            tileLayer.Origin = new Point(Length.Zero, Length.Zero);
            // Orientation starts unrotated, independent of the stage.
            tileLayer.Orientation = new PolarPoint(0, Angle.Zero);

            // Stage position is read once so Z, tilt and rotation come from the same reading.
            var stage = microscopeManager.CurrentStagePosition;

            // Z position of tile maps can be adjusted only when Microscope is connected
            tileLayer.OriginZ = microscopeController.IsConnectionAlive() ? stage.Z : Length.Zero;

            // take current Stage Tilt
            tileLayer.OriginTilt = stage.T;

            //SEM axis is aligned to Stage X axis iff Stage is escentric, and SEM/FIB is above it
            tileLayer.OriginSemRotation = (Math.Cos(stage.R.Radians) < 0)
                                         ? (Angle.HalfCircle + stage.R)
                                         : stage.R;
        }

        /// <inheritdoc/>
        protected override void CreateDefaultProcessParameters(ITileLayer tileLayer)
        {
            // Parameters stored earlier for the layer, such as its colour scheme, are kept.
            var acquisitionParameters = TileLayerDataCache.GetParameters(tileLayer) ?? new LaAcquisitionParameters ();
            
            // Planes cover the first-plane distance in steps of the spacing, at least 2; distance
            // 10 um with spacing 2 um gives 5. Zero spacing gives infinity or NaN before the cast,
            // so the result is undefined.
            acquisitionParameters.NumberOfPlanes = Math.Max (
                (int)Math.Abs (tileLayer.FirstPlaneDistance.ToMicrons () / tileLayer.PlaneSpacing.ToMicrons ()),
                2
            );

            acquisitionParameters.FocusStart = tileLayer.FirstPlaneDistance;
            acquisitionParameters.Spacing = tileLayer.PlaneSpacing;

            // The parameters must be stored before validation, which reads them back from the
            // cache.
            TileLayerDataCache.SetParameters(tileLayer, acquisitionParameters);

            // Trigger action for parameter change
            ValidateTileParameters(new EventArgs<ITileLayer, LaTileLayerChange>(tileLayer, LaTileLayerChange.StageProtocol));
        }

        /// <inheritdoc/>
        protected override IEnumerable<LayerEndOfJobBehaviors> GetSupportedEndOfJobBehaviors()
        {
            // Only going to the locate-data position is offered at end of job.
            return new List<LayerEndOfJobBehaviors> {LayerEndOfJobBehaviors.GoToLocateDataPosition};
        }
        
        /// <inheritdoc/>
        protected override void ValidateOnEndOfJobBehaviorChange(ITileLayer tileLayer)
        {
            // all good -- nothing to do
        }
        
        // Invokes partial Tile parameters validation.  Should be called after a parameter change.
        private void ValidateTileParameters(EventArgs<ITileLayer, LaTileLayerChange> args)
        {
            var tileLayer = args.Data1;
            var changeType = args.Data2;

            var layerData = TileLayerDataCache.GetParameters(tileLayer);
            
            // keep the spacing direction consistent with the focus range
            if (layerData.FocusStart == layerData.FocusEnd)
                layerData.Spacing = 0;
            else if (Math.Sign((layerData.FocusEnd - layerData.FocusStart).ToMicrons())
                     != Math.Sign(layerData.Spacing.ToMicrons()))
                layerData.Spacing = -1 * layerData.Spacing;
            
            // Stored back before notifying so listeners read the corrected spacing.
            TileLayerDataCache.SetParameters(tileLayer, layerData);

            // notify plugin's users about the parameter change
            FinalizeTileParameters(tileLayer, changeType);
        }

        #endregion

        #endregion

        #endregion
    }
}
