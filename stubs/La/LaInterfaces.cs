// Stand-in for the Live Acquisition service contract (Rendario.Applications.Perseus.La.Interfaces): data, events, errors.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Rendario.Applications.Perseus.La.Interfaces
{
    public enum AcquisitionMode
    {
        Widefield,
        SpinningDisk,
        StructuredIllumination
    }

    public enum ContrastEnhancementMethod
    {
        ContrastEnhancementNone,
        ContrastEnhancementSlow,
        ContrastEnhancementFast
    }

    public enum ShadingCorrectionSaveChoice
    {
        NoShadingCorrection,
        Apply,
        RetainBackgroundLight
    }

    public enum ObjectiveImmersion
    {
        Air,
        Water,
        Oil,
        Glycerol,
        Special
    }

    public class AcquisitionChannel
    {
        public AcquisitionChannel(string name, uint argb, bool transmittedLight, AcquisitionMode mode, bool canTLContrast)
        {
            ChannelName = name;
            Argb = argb;
            IsTransmittedLight = transmittedLight;
            Mode = mode;
            CanTLContrast = canTLContrast;
        }

        public string ChannelName { get; }

        // The channel colour as 0xAARRGGBB; WPF's Color is only built when asked for.
        internal uint Argb { get; }

        public System.Windows.Media.Color ChannelColor => System.Windows.Media.Color.FromArgb((byte)(Argb >> 24), (byte)(Argb >> 16), (byte)(Argb >> 8), (byte)Argb);

        public bool IsTransmittedLight { get; }

        public AcquisitionMode Mode { get; }

        public bool CanTLContrast { get; }
    }

    public class ProtocolAcquisitionChannel
    {
        public AcquisitionChannel Channel { get; set; }

        public double ExposureTimeMs { get; set; }

        public double IntensityPercent { get; set; }

        public ContrastEnhancementMethod ContrastEnhancement { get; set; }
    }

    public class ZStackInfo
    {
        public double ZStepUm { get; set; }

        public double ZReturnPositionUm { get; set; }

        public double ZStartPositionUm { get; set; }

        public int NbPlanes { get; set; }
    }

    public class AcquisitionLockInfo
    {
        public AcquisitionLockInfo(string owner, bool isLocked, Guid guid)
        {
            Owner = owner;
            IsLocked = isLocked;
            Guid = guid;
        }

        public string Owner { get; }

        public bool IsLocked { get; }

        public Guid Guid { get; }
    }

    public class MicroscopeLockInfo
    {
        public MicroscopeLockInfo(string owner, bool isLocked)
        {
            Owner = owner;
            IsLocked = isLocked;
        }

        public string Owner { get; }

        public bool IsLocked { get; }
    }

    public class ObjectiveInfo
    {
        public ObjectiveInfo(bool empty, uint magArgb, string magnification, ObjectiveImmersion immersion)
        {
            Empty = empty;
            MagArgb = magArgb;
            Magnification = magnification;
            Immersion = immersion;
        }

        public bool Empty { get; }

        // The colour ring of the magnification as 0xAARRGGBB; WPF's Color is only built when asked for.
        internal uint MagArgb { get; }

        public System.Windows.Media.Color MagColor => System.Windows.Media.Color.FromArgb((byte)(MagArgb >> 24), (byte)(MagArgb >> 16), (byte)(MagArgb >> 8), (byte)MagArgb);

        public string Magnification { get; }

        public ObjectiveImmersion Immersion { get; }
    }

    public class ButtonDescr
    {
        public ButtonDescr(System.Drawing.Bitmap image, string tooltipText, int tag)
        {
            Image = image;
            TooltipText = tooltipText;
            Tag = tag;
        }

        public System.Drawing.Bitmap Image { get; }

        public string TooltipText { get; }

        public int Tag { get; }
    }

    public class InfoBoardDescr
    {
        public InfoBoardDescr(int tag, string label, bool active)
        {
            Tag = tag;
            Label = label;
            Active = active;
        }

        public int Tag { get; }

        public string Label { get; }

        public bool Active { get; }
    }

    public class XYZPosition
    {
        public XYZPosition(Point xy, double z)
        {
            XY = xy;
            Z = z;
        }

        public Point XY { get; }

        public double Z { get; }
    }

    public class ImageIndexes
    {
        public ImageIndexes(int fileIndex, int column, int row, int channel, int plane, int timePoint)
        {
            FileIndex = fileIndex;
            Column = column;
            Row = row;
            Channel = channel;
            Plane = plane;
            TimePoint = timePoint;
        }

        public int FileIndex { get; }

        public int Column { get; }

        public int Row { get; }

        public int Channel { get; }

        public int Plane { get; }

        public int TimePoint { get; }
    }

    public class ImagePosition
    {
        public ImagePosition(Point stagePosition)
        {
            StagePosition = stagePosition;
        }

        public Point StagePosition { get; }
    }

    public class ImageAcquiredEventArgs : EventArgs
    {
        public ImageAcquiredEventArgs(Guid guid, string filePath, int min, int max, AcquisitionChannel channel, ImageIndexes indexes, ImagePosition position)
        {
            Guid = guid;
            FilePath = filePath;
            MinPixelValue = min;
            MaxPixelValue = max;
            ChannelDescr = channel;
            Indexes = indexes;
            Position = position;
        }

        public Guid Guid { get; }

        public string FilePath { get; }

        public int MinPixelValue { get; }

        public int MaxPixelValue { get; }

        public AcquisitionChannel ChannelDescr { get; }

        public ImageIndexes Indexes { get; }

        public ImagePosition Position { get; }
    }

    public class AcquisitionLockedEventArgs : EventArgs
    {
        public AcquisitionLockedEventArgs(AcquisitionLockInfo info)
        {
            AcquisitionLockInfo = info;
        }

        public AcquisitionLockInfo AcquisitionLockInfo { get; }
    }

    public class MicroscopeLockedEventArgs : EventArgs
    {
        public MicroscopeLockedEventArgs(MicroscopeLockInfo info)
        {
            MicroscopeLockInfo = info;
        }

        public MicroscopeLockInfo MicroscopeLockInfo { get; }
    }

    public class TileSetCompletedEventArgs : EventArgs
    {
        public TileSetCompletedEventArgs(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string errorDescr)
        {
            ErrorDescr = errorDescr;
        }

        public string ErrorDescr { get; }
    }

    public class NavCamOverviewAcquiredEventArgs : EventArgs
    {
        public NavCamOverviewAcquiredEventArgs(Rect areaUm, string filePath)
        {
            TopLeftX_um = areaUm.Left;
            TopLeftY_um = areaUm.Top;
            BottomRightX_um = areaUm.Right;
            BottomRightY_um = areaUm.Bottom;
            FilePath = filePath;
        }

        public double TopLeftX_um { get; }

        public double TopLeftY_um { get; }

        public double BottomRightX_um { get; }

        public double BottomRightY_um { get; }

        public string FilePath { get; }
    }

    public class StagePositionUmEventArgs : EventArgs
    {
        public StagePositionUmEventArgs(Point stagePosition)
        {
            StagePosition = stagePosition;
        }

        public Point StagePosition { get; }
    }

    public class StageRangeUmEventArgs : EventArgs
    {
        public Size StageRangeUm { get; }
    }

    public class PixelSizeUmEventArgs : EventArgs
    {
        public PixelSizeUmEventArgs(Size pixelSize)
        {
            PixelSize = pixelSize;
        }

        public Size PixelSize { get; }
    }

    public class PictureSizeUmEventArgs : EventArgs
    {
        public PictureSizeUmEventArgs(Size pictureSize)
        {
            PictureSize = pictureSize;
        }

        public Size PictureSize { get; }
    }

    public class FocusPositionUmEventArgs : EventArgs
    {
        public FocusPositionUmEventArgs(double focusPosition)
        {
            FocusPosition = focusPosition;
        }

        public double FocusPosition { get; }
    }

    public class ObjectiveChangedEventArgs : EventArgs
    {
        public ObjectiveChangedEventArgs(int index)
        {
            Index = index;
        }

        public int Index { get; }
    }

    public class InfoBoardEventArgs : EventArgs
    {
        public InfoBoardEventArgs(int tag, string message)
        {
            Tag = tag;
            Message = message;
        }

        public int Tag { get; }

        public string Message { get; }
    }

    // One output file of an experiment: its stage rectangle (um), image counts and image geometry.
    public class FileDimension
    {
        public FileDimension(Rect areaUm, int columns, int rows, int timePoints, int planes, int channels, int maxIntensity,
            Size pictureSizeUm, Size pixelSizeUm, double overlapX, double overlapY)
        {
            X1 = areaUm.Left;
            Y1 = areaUm.Top;
            X2 = areaUm.Right;
            Y2 = areaUm.Bottom;
            HorizPicCount = columns;
            VertPicCount = rows;
            TCount = timePoints;
            ZCount = planes;
            CCount = channels;
            MaxIntensity = maxIntensity;
            PictureSize_um = pictureSizeUm;
            PixelSize_um = pixelSizeUm;
            OverlapX = overlapX;
            OverlapY = overlapY;
        }

        public double X1 { get; }

        public double X2 { get; }

        public double Y1 { get; }

        public double Y2 { get; }

        public int VertPicCount { get; }

        public int HorizPicCount { get; }

        public int TCount { get; }

        public int ZCount { get; }

        public int CCount { get; }

        public int MaxIntensity { get; }

        public Size PictureSize_um { get; }

        public Size PixelSize_um { get; }

        public double OverlapX { get; }

        public double OverlapY { get; }
    }

    public class ExperimentDefinitionEventArgs : EventArgs
    {
        public ExperimentDefinitionEventArgs(Guid guid, IList<FileDimension> fileDimensions)
        {
            Guid = guid;
            FileDimensions = fileDimensions;
        }

        public Guid Guid { get; }

        public IList<FileDimension> FileDimensions { get; }
    }

    public class LaIsBusyException : Exception
    {
        public LaIsBusyException()
            : base("The microscope is busy with another acquisition.")
        {
        }
    }

    public class LockedException : Exception
    {
        public LockedException()
            : base("The microscope's acquisition lock is held.")
        {
        }
    }
}
