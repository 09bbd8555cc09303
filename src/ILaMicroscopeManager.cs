using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Types;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Interface exposing microscope methods for controlling the microscope for tile imaging,
    /// autofocus/autostigmation, and other higher-level functions
    /// </summary>
    public interface ILaMicroscopeManager : IMicroscopeManager, IPluginDescriptor, IPluginInteroperability, IStageLimitsGeometry, IStageGeometry, IMicroscopeFocus
    {
        /// <summary>
        /// Indicate what features are supported or not supported by different microscopes
        /// </summary>
        LaFeatureSupport FeatureSupport { get; }

        #region Microscope settings

        /// <summary>
        /// Once we have the project, the plugins need the acquisition area in order to get all the
        /// different settings from the hardware. This function applies those settings
        /// </summary>
        void ApplyMicroscopeSettings(ITileLayer tileLayer, LaAcquisitionParameters parameters);

        #endregion

        #region Acquisition

        /// <summary>
        /// The key argument, here and on the other members that take one, is passed through as an
        /// opaque caller identifier.
        /// </summary>
        ITileAcquisitionTask CreateTileAcquisitionTask(object key, IAcquisitionParameters acquisitionParameters, ITileLayer tileLayer);

        /// <summary>
        /// The width in pixels of the microscope's camera (number of columns in the generated image)
        /// In imaging modes, that value will most likely be 1376
        /// </summary>
        int ResolutionWidth{get;}

        /// <summary>
        /// The height in pixels of the microscope's camera (number of rows in the generated image)
        /// In imaging modes, that value will most likely be 1024
        /// </summary>
        int ResolutionHeight { get; }

        /// <summary>
        /// Raised when the stage travel limits change, carrying the new limits as a Position range.
        /// </summary>
        event EventHandler<Base.Types.EventArgs<Base.Types.Limits<Base.Types.Position>>> StageLimitsChanged;
        #endregion

        // for the moment, combine properties from autofocus/intelliscan plugin manager+custom functions

        #region Focus

        Base.Types.Length CurrentFocus { get; }
        /// <summary>
        /// Carries the new focus value; listeners should not rely on CurrentFocus being read at the
        /// same moment.
        /// </summary>
        event EventHandler<Base.Types.EventArgs<Base.Types.Length>> CurrentFocusChanged;

        /// <summary>
        /// The limits of focus supported by the microscope
        /// </summary>
        Base.Types.Limits<Base.Types.Length> FocusLimits { get; }

        IList<LaFocusOption> AvailableFocusOptions { get; }

        event EventHandler<Base.Types.EventArgs<IList<LaFocusOption>>> AvailableFocusOptionsChanged;

        #region Objectives

        // enumerable collections of all possible values, including those that are currently unavailable
        IList<LaObjective> AvailableObjectives { get; }

        LaObjective CurrentObjective { get; }

        /// <summary>
        /// The objective is set through this method, not a property setter, so the caller key goes
        /// with each change.
        /// </summary>
        void SetCurrentObjective(object key, LaObjective objective);

        event EventHandler<Base.Types.EventArgs<LaObjective>> CurrentObjectiveChanged;

        /// <summary>
        /// Checks the given immersion against what is already queued, so mixed immersion media can
        /// be found before acquiring.
        /// </summary>
        bool CheckConsistentImmersionInQueue(ObjectiveImmersion immersion);
        #endregion

        #region Acquisition Modes

        IList<LaAcquisitionMode> AvailableAcquisitionModes { get; }
        LaAcquisitionMode CurrentAcquisitionMode { get; }

        #endregion

        void StartLiveStream();
        void StopLiveStream();

        /// <summary>
        /// Unlike StopLiveStream, this one is meant to return only once the stream has stopped.
        /// </summary>
        void StopLiveStreamAndWait();

        bool LiveStreamIsRunning { get; }

        /// <summary>
        /// The event name is spelled this way in the interface; renaming it breaks every
        /// subscriber.
        /// </summary>
        event EventHandler<Base.Types.EventArgs<bool>> LiveSteamIsRunningChanged;

        #region Acquisition Channels

        /// <summary>
        /// IAcquisitionChannel is not a LA specific API interface because not all plugins would have IR.
        /// But we do need a list of channels that is otherwise identifiable
        /// </summary>
        IList<IAcquisitionChannel> AvailableAcquisitionChannels { get; }

        event EventHandler<AcquisitionChannelPropertyChangedEventArgs> AcquisitionChannelPropertyChanged;

        Base.Types.Limits<Dwell> ExposureLimits { get; }

        IAcquisitionChannel CurrentAcquisitionChannel { get; }

        /// <summary>
        /// Channels are switched through this keyed method; CurrentAcquisitionChannelChanged
        /// reports the result.
        /// </summary>
        void SetAcquisitionChannel(object key, IAcquisitionChannel channel);

        event EventHandler<Base.Types.EventArgs<IAcquisitionChannel>> CurrentAcquisitionChannelChanged;

        /// <summary>
        /// The top pixel value the camera can return, used as the upper bound for channel PixelMax
        /// and PixelMin.
        /// </summary>
        ushort CameraMaxIntensity { get; }

        /// <summary>
        /// Moves the stage, recalculates brightness/contrast, starts autofocus,...
        /// </summary>
        void FocusStepUp();

        /// <summary>
        /// Moves the stage, recalculates brightness/contrast, starts autofocus,...
        /// </summary>
        void FocusStepDown();

        void StartAutofocus(object key);

        void StartAutofocus(object key, Base.Types.Length focusStep);

        /// <summary>
        /// The current focus step size to use when manually finetuning focus
        /// </summary>
        Base.Types.Length FocusStepSize { get; }

        /// <summary>
        /// The limits in which the focus step size can be set
        /// </summary>
        Base.Types.Limits<Base.Types.Length> FocusStepSizeLimits { get; }

        void SetFocusStepSize(Base.Types.Length focusStep);

        event EventHandler<Base.Types.EventArgs<Base.Types.Length>> FocusStepSizeChanged;
        #endregion

        void SetIntensity(Percentage intensity);

        Percentage GetIntensity();

        void SetExposureTime(Dwell exposureTime);

        Dwell GetExposure();

        void SetContrastEnhancementMethod(ContrastEnhancementMethod contrastEnhancementMethod);

        // focusStep determines the z height difference used for the autofocus
        void RunAutofocus(object key, Base.Types.Length focusStep);

        #region Time series

        bool IsTimeSeriesSupported { get; }

        #endregion

        #region 3D

        /// <summary>
        /// The overload without a channel and the one with a channel can give different steps,
        /// since the step may depend on the channel.
        /// </summary>
        Base.Types.Length GetNyquistZStep();

        Base.Types.Length GetNyquistZStep(IAcquisitionChannel channel);

        #endregion
        
        #endregion

        /// <summary>
        /// Returns a string for the grabbed image; the overload without a position grabs where the
        /// stage already is.
        /// </summary>
        string GrabImageToDisk(object key, Base.Types.Position stagePosition,  IAcquisitionParameters acquisitionParameters);

        string GrabImageToDisk(object key, IAcquisitionParameters acquisitionParameters);

        #region Physical dimensions

        Rendario.Types.SizeLength PixelSize { get; }

        #endregion

        #region Interlock

        /// <summary>
        /// Important to avoid system crash in the event of cryo interlock message while application is running.
        /// Intended usage pattern:
        ///  1. Application checks HasInterlock 
        ///  2. If true, keep querying HasInterlock until false
        ///  3. When HasInterlock is false, call ResetInterlock AND stop queuing commands until HasInterlock badges true.
        ///  </summary>
        bool HasInterlock { get; }

        void ResetInterlock();
        #endregion

        #region Custom buttons

        /// <summary>
        /// Array of custom buttons that define whether a row shows a button and what description
        /// that button should have
        /// </summary>
        IList<CustomButtonDescription> CustomButtons { get; }

        /// <summary>
        /// Called when a custom button is pressed on the microscope
        /// </summary>
        /// <param name="buttonTag">Tag corresponding to a row in CustomButtons (this is not the array index)</param>
        void PressCustomButton(int buttonTag);
        #endregion

        #region Info boards

        IList<InfoBoardDescription> InfoBoards { get; }

        event EventHandler<InfoBoardChangedEventArgs> InfoBoardChanged;

        void ActivateInfoBoards(bool activate);
        #endregion

        #region Cryocondensation

        CryoOption CurrentCryoMode { get; set; }

        event EventHandler CurrentCryoModeChanged;

        #endregion

        /// <summary>
        /// Returns false and lists, in missingChannels, the channel names from the parameters that
        /// the microscope cannot supply.
        /// </summary>
        bool CheckChannelAvailability(LaAcquisitionParameters parameters, out List<string> missingChannels);

        bool CorrectTiltSupported { get; }
        /// <summary>
        /// The tilt is calibrated from working-distance interpolation data; UseTiltCorrection turns
        /// it on or off afterwards.
        /// </summary>
        void CalibrateTilt(IWdInterpolationData interpolationData);
        void UseTiltCorrection(bool doUse);
        bool ShadingCorrectionSupported { get; }
        La.Interfaces.ShadingCorrectionSaveChoice CurrentShadingCorrection { get; set; }

        IList<string> GetPredefinedExperiments();
        void ExecutePredefinedExperiment(string exp);
        event EventHandler PredefinedExperimentsChanged;
        void EditPredefinedExperiment(string exp);
        bool IsNavCamSupported { get; }

        La.Client.ILaServiceProxy MicroscopeProxy { get; }

        bool CanCorrectAcquisitionChannel(string channelName);
    }

}
