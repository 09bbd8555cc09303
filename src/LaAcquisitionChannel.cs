using System;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Types;
using System.Windows.Media;
using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Holds the user settings for one server channel; each change raises PropertyChanged only when
    /// the value really differs.
    /// </summary>
    public class LaAcquisitionChannel : IAcquisitionChannel, INotifyPropertyChanged
    {
        /// <summary>
        /// Construct a channel.
        /// </summary>
        /// <param name="channel">Channel from the server.</param>
        /// <param name="exposureTimeLimits">The exposure time limits.</param>
        /// <param name="cryo">The cryo options.</param>
        /// <param name="laFeatureSupport">
        /// The available features support.
        /// </param>
        public LaAcquisitionChannel(AcquisitionChannel channel, Limits<Dwell> exposureTimeLimits, CryoOption cryo, LaFeatureSupport laFeatureSupport)
        {
            this.exposureLimits = exposureTimeLimits;
            AcquisitionChannel = channel;
            AcquisitionMode = LaMicroscopeManager.ConvertMode(channel.Mode);
            Name = channel.ChannelName;
            // A color with alpha 0 is treated as unset and shown as white.
            Color = channel.ChannelColor.A > 0 ? channel.ChannelColor : System.Windows.Media.Colors.White;
            IsTransmittedLight = channel.IsTransmittedLight;
            // Defaults: transmitted light at 50 % and 10 ms, other channels at 100 % and 50 ms.
            if (IsTransmittedLight)
            {
                Intensity = 0.5.ToRendarioPercentage();
                Exposure = new Dwell(10, TimeUnit.MilliSeconds);
            }
            else
            {
                Intensity = 1.0.ToRendarioPercentage();
                Exposure = new Dwell(50, TimeUnit.MilliSeconds);
            }
            Cryo = cryo;

            // CanTLContrast stays false unless the feature is supported, which stops
            // ContrastEnhancementMethod from being set to anything but None.
            if (laFeatureSupport.SupportsTLContrast)
            {
                CanTLContrast = channel.CanTLContrast;
            }
        }

        /// <summary>
        /// Get the LA acquisition channel.
        /// </summary>
        public AcquisitionChannel AcquisitionChannel { get; private set; }

        /// <summary>
        /// Get the channel name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Get the channel color.
        /// </summary>
        public Color Color { get; private set; }

        /// <summary>
        /// Get whether this is transmitted light. Should be the opposite of IsFluorescence
        /// </summary>
        public bool IsTransmittedLight { get; private set; }

        /// <summary>
        /// Get the type of acquisition mode.
        /// </summary>
        public LaAcquisitionMode AcquisitionMode { get; private set; }

        /// <summary>
        /// Get or set the cryo option.
        /// </summary>
        public CryoOption Cryo { get; set; }

        /// <summary>
        /// True if this channel supports TLContrast
        /// </summary>
        public bool CanTLContrast { get; private set; }

        private ContrastEnhancementMethod contrastEnhancementMethod;
        /// <summary>
        /// Get or set the ContrastEnhancementMethod
        /// Note: the CanTLContrast property must be true for this channel in order to set this property
        /// to something other than None.
        /// </summary>
        public ContrastEnhancementMethod ContrastEnhancementMethod
        {
            get
            {
                return this.contrastEnhancementMethod;
            }
            set
            {
                if (this.contrastEnhancementMethod != value)
                {
                    // The check only applies when the value changes, so setting the current value
                    // never throws.
                    if (value != ContrastEnhancementMethod.None && !CanTLContrast)
                    {
                        throw new NotSupportedException(string.Format("Channel '{0}' cannot use TLContrast", Name));
                    }
                    this.contrastEnhancementMethod = value;
                    this.OnPropertyChanged("ContrastEnhancementMethod");
                }
            }
        }

        private Percentage intensity;

        /// <summary>
        /// Get or set the intensity.
        /// </summary>
        public Percentage Intensity
        {
            get
            {
                return this.intensity;
            }
            set
            {
                // Intensity is not checked against IntensityLimits.
                if (this.intensity != value)
                {
                    this.intensity = value;
                    this.OnPropertyChanged("Intensity");
                }
            }
        }

        private Dwell exposure;
        private bool isActive;
        private ushort pixelMin;
        /// <summary>
        /// The display range defaults to the full 16-bit range 0 to 65535; PixelMin is not required
        /// to stay below PixelMax.
        /// </summary>
        private ushort pixelMax = UInt16.MaxValue;
        private double gamma = 1.0d;
        private readonly Limits<Dwell> exposureLimits;

        /// <summary>
        /// Get or set the dwell time.
        /// </summary>
        public Dwell Exposure
        {
            get
            {
                return this.exposure;
            }
            set
            {
                // Exposure is not checked against ExposureLimits.
                if (this.exposure != value)
                {
                    this.exposure = value;
                    this.OnPropertyChanged("Exposure");
                }
            }
        }

        /// <summary>
        /// Get or set whether the channel is active.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return this.isActive;
            }
            set
            {
                if (isActive != value)
                {
                    isActive = value;
                    this.OnPropertyChanged("IsActive");
                }
            }
        }

        public ushort PixelMax
        {
            get { return pixelMax; }
            set
            {
                if (pixelMax != value)
                {
                    pixelMax = value;
                    this.OnPropertyChanged("PixelMax");
                }
            }
        }

        public ushort PixelMin
        {
            get { return pixelMin; }
            set
            {
                if (pixelMin != value)
                {
                    pixelMin = value;
                    this.OnPropertyChanged("PixelMin");
                }
            }
        }

        public double Gamma
        {
            get
            {
                return gamma;
            }
            set
            {
                // Equals is used here, so NaN counts as equal to NaN and setting NaN again raises
                // no notification.
                if (!gamma.Equals(value))
                {
                    gamma = value;
                    this.OnPropertyChanged("Gamma");
                }
            }
        }

        public Limits<Dwell> ExposureLimits
        {
            get
            {
                return exposureLimits;
            }
        }

        /// <summary>
        /// Intensity limits are fixed at 0 to 100 %.
        /// </summary>
        private readonly Limits<Percentage> intensityLimits = new Limits<Percentage>
        {
            Min = Percentage.Zero,
            Max = 1.0.ToRendarioPercentage()
        };

        public Limits<Percentage> IntensityLimits
        {
            get
            {
                return intensityLimits;
            }
        }

        #region INotifyPropertyChanged members
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
