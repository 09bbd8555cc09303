using System;
using System.Runtime.Serialization;
using Rendario.Types;
using Maps.Plugins.Manager;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// This class contains LA alignment feature parameters.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    public class LaFiducialParameters
    {
        /// <summary>
        /// Nullable so that "not specified" can be told apart from an explicit false when merging.
        /// </summary>
        [DataMember]
        private bool? useAutoFocus;

        /// <summary>
        /// The acquisition parameters.
        /// </summary>
        [DataMember]
        public LaAcquisitionParameters AcquisitionParameters { get; set; }

        /// <summary>
        /// If true, perform auto-focus to correct for z-direction drift.
        /// </summary>
        public bool UseAutoFocus
        {
            get
            {
                // An unspecified value reads as false.
                return useAutoFocus.HasValue && useAutoFocus.Value;
            }

            set
            {
                useAutoFocus = value;
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LaFiducialParameters()
        {
            useAutoFocus = new bool?();
            AcquisitionParameters = new LaAcquisitionParameters();
        }

        /// <summary>
        /// Creates empty LA fiducial parameters.
        /// </summary>
        /// <returns></returns>
        public static LaFiducialParameters CreateEmpty()
        {
            LaFiducialParameters parameters = new LaFiducialParameters();
            // Clear is relied on to reset every acquisition value so that CopyFrom afterwards
            // fills only what the source specifies.
            parameters.AcquisitionParameters.Clear();
            parameters.useAutoFocus = new bool?();

            return parameters;
        }

        /// <summary>
        /// Create a deep copy of this object.
        /// </summary>
        /// <returns></returns>
        public LaFiducialParameters CreateCopy()
        {
            // Starting from an empty object means the copy holds exactly the values set on the
            // source.
            LaFiducialParameters copy = CreateEmpty();
            copy.CopyFrom(this);

            return copy;
        }

        /// <summary>
        /// Copies from another LA fiducial parameters object.
        /// </summary>
        /// <param name="other">Another LA fiducial parameters object to copy from.</param>
        public void CopyFrom(LaFiducialParameters other)
        {
            // Only values that are set on the source overwrite this object; null fields, None
            // focus option and an unspecified auto-focus leave the current values intact, and a
            // null source changes nothing.
            if (other != null)
            {
                if (other.useAutoFocus.HasValue)
                {
                    useAutoFocus = other.UseAutoFocus;
                }

                if (other.AcquisitionParameters != null)
                {
                    if (other.AcquisitionParameters.ObjectiveMagnification != null)
                    {
                        this.AcquisitionParameters.ObjectiveMagnification = other.AcquisitionParameters.ObjectiveMagnification;
                    }

                    if (other.AcquisitionParameters.Focus != null)
                    {
                        // Length values are assigned by reference, not cloned.
                        this.AcquisitionParameters.Focus = other.AcquisitionParameters.Focus;
                    }

                    if (other.AcquisitionParameters.AutoFocusStepSize != null)
                    {
                        this.AcquisitionParameters.AutoFocusStepSize = other.AcquisitionParameters.AutoFocusStepSize;
                    }

                    if (other.AcquisitionParameters.FocusOption != LaFocusOption.None)
                    {
                        this.AcquisitionParameters.FocusOption = other.AcquisitionParameters.FocusOption;
                    }

                    // Only the first channel is merged; any further channels of the source are
                    // ignored.
                    if ((other.AcquisitionParameters.Channels != null) && (other.AcquisitionParameters.Channels.Count > 0))
                    {
                        // With no channel here yet, a cleared placeholder is created so that only
                        // the source's set fields get filled in.
                        if ((this.AcquisitionParameters.Channels == null) || (this.AcquisitionParameters.Channels.Count < 1))
                        {
                            this.AcquisitionParameters.Channels = new System.Collections.Generic.List<ChannelParameters>();
                            ChannelParameters defaultOne = new ChannelParameters();
                            defaultOne.Clear();
                            this.AcquisitionParameters.Channels.Add(defaultOne);
                        }

                        ChannelParameters channelParameters = other.AcquisitionParameters.Channels[0];
                        if (channelParameters.Name != null)
                        {
                            this.AcquisitionParameters.Channels[0].Name = channelParameters.Name;
                        }

                        if (channelParameters.Intensity != null)
                        {
                            this.AcquisitionParameters.Channels[0].Intensity = channelParameters.Intensity;
                        }

                        if (channelParameters.Exposure != null)
                        {
                            this.AcquisitionParameters.Channels[0].Exposure = channelParameters.Exposure;
                        }
                    }
                }
            }
        }
    }
}
