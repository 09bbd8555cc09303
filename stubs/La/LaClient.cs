// Stand-in for the Live Acquisition client library (Rendario.Applications.Perseus.La.Client): the proxy contract and the network client.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Windows;
using Rendario.Applications.Perseus.La.Interfaces;

namespace Rendario.Applications.Perseus.La.Client
{
    public interface ILaServiceProxy
    {
        bool LoggingIsEnabled { get; set; }

        event EventHandler<AcquisitionLockedEventArgs> AcquisitionLockedChanged;
        event EventHandler<MicroscopeLockedEventArgs> MicroscopeLockedChanged;
        event EventHandler<ImageAcquiredEventArgs> ImageAcquired;
        event EventHandler<ExperimentDefinitionEventArgs> ExperimentDefined;
        event EventHandler<ErrorEventArgs> ErrorHappened;
        event EventHandler<StagePositionUmEventArgs> StagePositionUmChanged;
        event EventHandler<StageRangeUmEventArgs> StageRangeUmChanged;
        event EventHandler<PixelSizeUmEventArgs> PixelSizeUmChanged;
        event EventHandler<PictureSizeUmEventArgs> PictureSizeUmChanged;
        event EventHandler<ObjectiveChangedEventArgs> ObjectiveChanged;
        event EventHandler<FocusPositionUmEventArgs> FocusPositionUmChanged;
        event EventHandler<TileSetCompletedEventArgs> TileSetCompleted;
        event EventHandler<NavCamOverviewAcquiredEventArgs> NavCamOverviewAcquired;
        event EventHandler<InfoBoardEventArgs> InfoBoardChanged;
        event EventHandler CameraMaxIntensityChanged;
        event EventHandler PredefinedExperimentsChanged;
        event Action<double> TimeIntervalUpdated;

        string GetMicroscopeModel();
        Version GetSoftwareVersion();
        AcquisitionLockInfo GetAcquisitionLocked();
        MicroscopeLockInfo GetMicroscopeLocked();
        bool HasInterlock();
        void ResetInterlock();

        Size GetPictureSizeUm();
        Size GetPixelSizeUm();
        Size GetStageRangeUm();
        Point GetStagePosition();
        void SetStagePositionUm(double xUm, double yUm);

        double GetFocusMinimumUm();
        double GetFocusMaximumUm();
        double GetFocusPositionUm();
        void SetFocusPositionUm(double focusUm);
        void SetFocusStepUm(double stepUm);
        void FocusStepUp();
        void FocusStepDown();
        void StartAutofocus(double stepUm);

        double GetExposureMinMs();
        double GetExposureMaxMs();
        double GetExposureMs();
        void SetExposureMs(double exposureMs);
        double GetIntensityPercent();
        void SetIntensityPercent(double percent);
        void SetContrastEnhancement(ContrastEnhancementMethod method);
        int GetCameraMaxIntensity();

        int GetObjectiveCount();
        ObjectiveInfo GetObjectiveInfo(int index);
        int GetObjective();
        void SetObjective(int index);
        IList<double> GetZStepsForObjective(int index);

        IEnumerable<AcquisitionMode> GetAcquisitionModes();
        AcquisitionMode GetCurrentAcquisitionMode();
        IEnumerable<AcquisitionChannel> GetAcquisitionChannels(AcquisitionMode mode);
        IEnumerable<AcquisitionChannel> GetAcquisitionChannelsCryo(AcquisitionMode mode, bool cryo);
        void SetActiveAcquisitionChannel(AcquisitionChannel channel, double exposureMs, double intensityPercent);
        void SetActiveAcquisitionChannelEx(AcquisitionChannel channel, double exposureMs, double intensityPercent, ContrastEnhancementMethod method);
        double GetNyquistZStepUm(AcquisitionChannel channel);
        bool CanCorrectAcquisitionChannel(ProtocolAcquisitionChannel channel);

        int GetCustomButtonCount();
        ButtonDescr GetCustomButton(int index);
        void PressCustomButton(int tag);
        int GetInfoBoardCount();
        InfoBoardDescr GetInfoBoard(int index);
        void ActivateInfoBoard(int tag, bool activate);

        bool CanCorrectTilt();
        void CalibrateTilt(XYZPosition p1, XYZPosition p2, XYZPosition p3);
        void UseTiltCorrection(bool use);
        ShadingCorrectionSaveChoice GetShadingCorrectionSaveChoice();
        void SetShadingCorrectionSaveChoice(ShadingCorrectionSaveChoice choice);

        IList<string> GetPredefinedExperiments();
        void ExecutePredefinedExperiment(string name);
        void EditPredefinedExperiment(string name);

        bool IsNavCamPresent();
        void AcquireNavCamOverview();

        void StartLiveStream(Guid guid);
        void StopLiveStream();
        void StopAcquisition();
        void AcquireSingleImage(Guid guid);
        void AcquireSingleImageAtPosition(Guid guid, double xUm, double yUm);
        void AcquireTileSet(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, bool useAutofocus, double autofocusStepUm);
        void AcquireMultiChannelTileSet(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, bool useAutofocus, double autofocusStepUm, List<ProtocolAcquisitionChannel> channels, ProtocolAcquisitionChannel autofocusChannel);
        void Acquire4DTileSet(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, ZStackInfo zStack, List<ProtocolAcquisitionChannel> channels);
        void Acquire5DTileSet(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, ZStackInfo zStack, List<ProtocolAcquisitionChannel> channels, int timeFrames, double timeIntervalMs);
        void Validate5DTileSetTiming(double x1Um, double y1Um, double x2Um, double y2Um, int columns, int rows, double overlapX, double overlapY,
            Guid guid, ZStackInfo zStack, List<ProtocolAcquisitionChannel> channels, int timeFrames, double timeIntervalMs);
    }

    // The network client of the Live Acquisition service. No service runs on this machine, so creating it fails
    // the way a client does whose connection is refused; the manager then stays disconnected and retries.
    public class LaServiceProxy
    {
        public LaServiceProxy(string assemblyLocation)
        {
            throw new SocketException((int)SocketError.ConnectionRefused);
        }
    }
}
