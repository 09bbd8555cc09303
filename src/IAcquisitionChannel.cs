/*
 * Declares one acquisition channel: its name, display colour, light type and mode, the adjustable
 * intensity, exposure, pixel range, gamma, cryo and contrast settings, and the limits for exposure
 * and intensity. Changes are reported through INotifyPropertyChanged.
 */
using System;
using System.Windows.Media;
using Rendario.Types;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public enum ContrastEnhancementMethod
    {
        None,
        Slow,
        Fast
    }

    // for cryocondensation
    [Flags]
    public enum CryoOption
    {
        /// <summary>
        /// Each value is its own bit, so [Flags] lets both be set together; no member equals zero,
        /// so a default CryoOption has no name.
        /// </summary>
        NoCryo = 1,
        Cryo = 2
    }

    #region Interface

    public interface IAcquisitionChannel : INotifyPropertyChanged
    {
        string Name { get; }

        System.Windows.Media.Color Color { get; }
        bool IsTransmittedLight { get; }

        LaAcquisitionMode AcquisitionMode { get; }

        Percentage Intensity { get; set; }

        Dwell Exposure { get; set; }

        bool IsActive { get; }

        ushort PixelMax { get; set; }

        ushort PixelMin { get; set; }

        double Gamma { get; set; }

        CryoOption Cryo { get; set; }

        bool CanTLContrast { get; }

        ContrastEnhancementMethod ContrastEnhancementMethod { get; set; }

        Base.Types.Limits<Dwell> ExposureLimits { get; }

        Base.Types.Limits<Percentage> IntensityLimits { get; }
    }

    #endregion
}
