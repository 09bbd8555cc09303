// Stand-in for the host application's plug-in contracts (Maps.Plugins.Interfaces): descriptors, microscope, holders, imaging.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    public interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
    }

    public interface IPluginInteroperability
    {
    }

    public interface IStageLimitsGeometry
    {
    }

    public interface IStageGeometry
    {
    }

    public interface IMicroscopeFocus
    {
    }

    public interface IMicroscopeManager
    {
        bool IsConnected { get; }

        event EventHandler IsConnectedChanged;

        string MicroscopeModel { get; }

        Position CurrentStagePosition { get; }

        Length Hfw { get; }

        IFovRectangle CurrentFov { get; }

        bool SparseTileSetsSupported { get; }

        void MoveTo(object key, Position position);

        void MoveToAsync(object key, Position position);

        void ApplyAcquisitionParameters(object key, IAcquisitionParameters parameters);

        void ApplyMicroscopeSettings(ITileLayer tileLayer);
    }

    public enum MicroscopeConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    public class MicroscopeMessage
    {
    }

    public class MicroscopeNotConnectedException : Exception
    {
        public MicroscopeNotConnectedException()
            : base("The microscope is not connected.")
        {
        }
    }

    // The plug-in raises these; no reader in this project.
    public class StagePositionChangedEventArgs : EventArgs
    {
        public StagePositionChangedEventArgs(Position position)
        {
        }
    }

    public class HfwChangedEventArgs : EventArgs
    {
        public HfwChangedEventArgs(Length hfw)
        {
        }
    }

    public interface IFovRectangle
    {
    }

    public class FovRectangle : IFovRectangle
    {
        public FovRectangle(Length x, Length y, Length width, Length height)
        {
        }
    }

    public interface IAcquisitionParameters
    {
        void CopyFrom(IAcquisitionParameters other, AcquisitionParameterCopyOptions options);
    }

    public class AcquisitionParameterCopyOptions
    {
        public static AcquisitionParameterCopyOptions Default => new AcquisitionParameterCopyOptions();

        public bool IgnoreFocus { get; set; }
    }

    public interface IWdInterpolationData
    {
        Position? Point1Position { get; }

        Position? Point2Position { get; }

        Position? Point3Position { get; }

        Length? Point1Distance { get; }

        Length? Point2Distance { get; }

        Length? Point3Distance { get; }
    }

    public interface IHolderInfo
    {
        Guid HolderGuid { get; }
    }

    public interface IFiducialDefinition
    {
    }

    public interface IHolderDefinition
    {
        IDictionary<Guid, IFiducialDefinition> FiducialDefinitions { get; }
    }

    public interface IFiducialInfo
    {
        Guid FiducialGuid { get; }

        string Name { get; }
    }

    public interface IFiducialAcquisitionInfo
    {
    }

    public interface IHolderAcquisition
    {
    }

    public interface IHolderProvider
    {
    }

    public interface ILiveImagingSource
    {
    }

    public class NewFrameAvailableEventArgs : EventArgs
    {
        public System.Drawing.Size PixelSize { get; set; }

        public IntPtr Buffer { get; set; }

        public int Stride { get; set; }

        public int PixelDepth { get; set; }

        public int PixelRangeMax { get; set; }
    }

    public interface IProjectImporter
    {
    }
}
