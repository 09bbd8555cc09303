/*
 * Holds the acquisition settings for LA jobs as data-contract objects that can be serialized and
 * that report each change through PropertyChanged. LaAcquisitionParameters holds the objective,
 * focus, Z-stack, time-lapse and shading options, plus a list of ChannelParameters and an optional
 * LaWdInterpolationData of three distance and position pairs. Nested WD data changes are re-raised
 * by the parent under dotted property names. CopyFrom builds new channel objects and a cloned WD
 * object, so the copy does not share them with its source. OnDeserialized fills defaults for
 * values absent from older serialized data and re-attaches the nested change handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Types;
using Maps.Plugins.ViewModels.MeasurementShape;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Serialized with IsReference, so an instance referenced twice in a graph is written once and
    /// restored as a single shared object.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true, Namespace = "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.MicroscopeManager.La")]    
    public class LaAcquisitionParameters : INotifyPropertyChanged, Maps.Plugins.Interfaces.IAcquisitionParameters
    {
        [DataMember]
        private LaAcquisitionMode acquisitionMode;

        [DataMember]
        private LaFocusOption focusOption = LaFocusOption.None;

        [DataMember]
        private Length focus;

        /// <summary>
        /// Stored as an int index rather than a channel name, and copied by CopyFrom but left
        /// unchanged by Clear.
        /// </summary>
        [DataMember]
        private int autoFocusChannel = 0;

        [DataMember]
        private String objectiveMagnification;

        /// <summary>
        /// Members with an Order are written after all the unordered ones, in ascending Order, so
        /// the numbered fields come last in the serialized form.
        /// </summary>
        [DataMember(Order = 3)]
        private ObjectiveImmersion? objectiveImmersion = null;

        [DataMember]
        private IList<ChannelParameters> channels = new List<ChannelParameters>();

        [DataMember]
        private ZStackOption zStackOption = ZStackOption.None;

        /// <summary>
        /// Still a data member, so it round-trips through serialization even though no property
        /// here exposes it.
        /// </summary>
        [Obsolete]
        [DataMember]
        private SpacingOption spacingOption;

        /// <summary>
        /// Exposed as Spacing rather than under its own name.
        /// </summary>
        [DataMember]
        private Length userDefinedSpacing;

        [Obsolete]
        [DataMember]
        private Length relativeZStackFocusMidpoint;

        /// <summary>
        /// Exposed as NumberOfPlanes; Clear resets it to 0.
        /// </summary>
        [DataMember]
        private int relativeZStackNumberOfPlanes;

        /// <summary>
        /// Exposed as FocusStart.
        /// </summary>
        [DataMember]
        private Length absoluteZStackFocusStart;

        [Obsolete]
        [DataMember]
        private Length absoluteZStackFocusEnd;

        [DataMember]
        private Length autoFocusStepSize;

        /// <summary>
        /// Null means no interpolation data; the parent listens to its PropertyChanged only while
        /// one is set.
        /// </summary>
        [DataMember(Order = 4)]
        private LaWdInterpolationData wDInterpolationData = null;

        /// <summary>
        /// The initializer applies to newly constructed objects; the data contract serializer does
        /// not run initializers, which is why OnDeserialized checks this value again.
        /// </summary>
        [DataMember(Order = 2)]
        private int timeFrames = 1;

        [DataMember(Order = 2)]
        private double timeIntervalMS;

        // This is called after the object has been loaded from an ObjectGraph.
        // The "timeFrames" variable was added in 2.1.0.2.  This function allows us to
        // update the variable to a default value.
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Data without this member leaves the field at 0, which this raises to 1 so a run
            // still has one time frame.
            if (timeFrames < 1)
            {
                timeFrames = 1;
            }

            // A missing member leaves the nullable field null, and the ShadingCorrectionChoice
            // getter reads .Value, so a default is filled in here.
            if (!shadingCorrectionChoice.HasValue)
            {
                shadingCorrectionChoice = ShadingCorrectionSaveChoice.RetainBackgroundLight;
            }

            // Deserialization assigns the field directly and bypasses the property setter, so the
            // nested change handler is attached here instead.
            if (wDInterpolationData != null)
            {
                wDInterpolationData.PropertyChanged += WDInterpolationData_PropertyChanged;
            }
        }

        /// <summary>
        /// Nullable so that data lacking this member can be told apart from an explicit choice and
        /// given the default above.
        /// </summary>
        [DataMember(Order = 5)]
        private ShadingCorrectionSaveChoice? shadingCorrectionChoice = ShadingCorrectionSaveChoice.RetainBackgroundLight;

        #region Exposed properties

        public LaAcquisitionMode AcquisitionMode
        {
            get
            {
                return acquisitionMode;
            }
            set
            {
                // Each setter in this class assigns and raises PropertyChanged only when the new
                // value differs from the current one.
                if (acquisitionMode != value)
                {
                    acquisitionMode = value;
                    OnPropertyChanged("AcquisitionMode");
                }
            }
        }

        public LaFocusOption FocusOption
        {
            get
            {
                return focusOption;
            }
            set
            {
                if (focusOption != value)
                {
                    focusOption = value;
                    OnPropertyChanged("FocusOption");
                }
            }
        }

        public Length Focus
        {
            get
            {
                return focus;
            }
            set
            {
                if (focus != value)
                {
                    focus = value;
                    OnPropertyChanged("Focus");
                }
            }
        }

        public int AutoFocusChannel
        {
            get
            {
                return autoFocusChannel;
            }
            set
            {
                if (autoFocusChannel != value)
                {
                    autoFocusChannel = value;
                    OnPropertyChanged("AutoFocusChannel");
                }
            }
        }

        public String ObjectiveMagnification
        {
            get
            {
                return objectiveMagnification;
            }
            set
            {
                if (objectiveMagnification != value)
                {
                    objectiveMagnification = value;
                    OnPropertyChanged("ObjectiveMagnification");
                }
            }
        }

        public ObjectiveImmersion? ObjectiveImmersion
        {
            get
            {
                return objectiveImmersion;
            }
            set
            {
                if (objectiveImmersion != value)
                {
                    objectiveImmersion = value;
                    OnPropertyChanged("ObjectiveImmersion");
                }
            }
        }

        /// <summary>
        /// The comparison is by reference, so adding or removing items in the existing list raises
        /// no Channels notification.
        /// </summary>
        public IList<ChannelParameters> Channels
        {
            get
            {
                return channels;
            }
            set
            {
                if (channels != value)
                {
                    channels = value;
                    OnPropertyChanged("Channels");
                }
            }
        }

        public ZStackOption ZStackOption
        {
            get
            {
                return zStackOption;
            }
            set
            {
                if (zStackOption != value)
                {
                    zStackOption = value;
                    OnPropertyChanged("ZStackOption");
                }
            }
        }

        /// <summary>
        /// Spacing is exposed here as the property over userDefinedSpacing.
        /// </summary>
        public Length Spacing
        {
            get
            {
                return userDefinedSpacing;
            }
            set
            {
                if (userDefinedSpacing != value)
                {
                    userDefinedSpacing = value;
                    OnPropertyChanged("Spacing");
                }
            }
        }

        public int NumberOfPlanes
        {
            get
            {
                return relativeZStackNumberOfPlanes;
            }
            set
            {
                if (relativeZStackNumberOfPlanes != value)
                {
                    relativeZStackNumberOfPlanes = value;
                    OnPropertyChanged("NumberOfPlanes");
                }
            }
        }

        public Length FocusStart
        {
            get
            {
                return absoluteZStackFocusStart;
            }
            set
            {
                if (absoluteZStackFocusStart != value)
                {
                    absoluteZStackFocusStart = value;
                    OnPropertyChanged("FocusStart");
                }
            }
        }

        public Length AutoFocusStepSize
        {
            get
            {
                return autoFocusStepSize;
            }
            set
            {
                if (autoFocusStepSize != value)
                {
                    autoFocusStepSize = value;
                    OnPropertyChanged("AutoFocusStepSize");
                }
            }
        }

        /// <summary>
        /// Swapping the object moves the change handler from the old instance to the new one, so a
        /// replaced instance no longer raises events through this parent.
        /// </summary>
        public LaWdInterpolationData WDInterpolationData
        {
            get
            {
                return wDInterpolationData;
            }
            set
            {
                if (wDInterpolationData != value)
                {
                    if (wDInterpolationData != null)
                    {
                        wDInterpolationData.PropertyChanged -= WDInterpolationData_PropertyChanged;
                    }

                    wDInterpolationData = value;

                    if (wDInterpolationData != null)
                    {
                        wDInterpolationData.PropertyChanged += WDInterpolationData_PropertyChanged;
                    }

                    OnPropertyChanged("WDInterpolationData");
                }
            }
        }

        /// <summary>
        /// Re-raises a nested change under a dotted name; for example, a change to Point1Distance
        /// arrives as "WDInterpolationData.Point1Distance".
        /// </summary>
        void WDInterpolationData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged($"{nameof(WDInterpolationData)}.{e.PropertyName}");
        }

        public int TimeFrames
        {
            get
            {
                return timeFrames;
            }
            set
            {
                if (timeFrames != value)
                {
                    timeFrames = value;
                    OnPropertyChanged("TimeFrames");
                }
            }
        }

        public double TimeIntervalMS
        {
            get
            {
                return timeIntervalMS;
            }
            set
            {
                // double.Equals is used, so setting NaN over NaN counts as unchanged and raises no
                // event.
                if (!timeIntervalMS.Equals(value))
                {
                    timeIntervalMS = value;
                    OnPropertyChanged("TimeIntervalMS");
                }
            }
        }

        /// <summary>
        /// The getter requires the nullable field to have a value; the initializer, OnDeserialized
        /// and this setter are the shown places that give it one.
        /// </summary>
        public ShadingCorrectionSaveChoice ShadingCorrectionChoice
        {
            get
            {
                return shadingCorrectionChoice.Value;
            }
            set
            {
                if (shadingCorrectionChoice != value)
                {
                    shadingCorrectionChoice = value;
                    OnPropertyChanged("ShadingCorrectionChoice");
                }
            }
        }

        #endregion

        /// <summary>
        /// Keeps the subscriber list out of binary serialization, so listeners are neither written
        /// out nor restored.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public MeasurementShapeOption MeasurementShape
        {
            get { return measurementShape; }
            set 
            {
                if (measurementShape != value)
                {
                    measurementShape = value;
                    OnPropertyChanged("MeasurementShape");
                }
            }
        }

        /// <summary>
        /// Defaults to Square; neither Clear nor CopyFrom changes it.
        /// </summary>
        [DataMember(Order = 6)]
        private MeasurementShapeOption measurementShape = MeasurementShapeOption.Square;

        /// <summary>
        /// Resets through the property setters, so each value that actually changes raises its own
        /// notification. AutoFocusChannel and MeasurementShape are left as they are.
        /// </summary>
        public void Clear()
        {
            ObjectiveMagnification = null;
            ObjectiveImmersion = null;
            // Empties the current list in place instead of replacing it, so any other holder of
            // the same list sees it empty too.
            Channels.Clear();
            AcquisitionMode = LaAcquisitionMode.Widefield;
            FocusOption = LaFocusOption.None;
            Focus = null;
            AutoFocusStepSize = null;
            ZStackOption = ZStackOption.None;
            FocusStart = null;
            Spacing = null;
            NumberOfPlanes = 0;
            // Going through the property detaches the change handler from the old WD object.
            WDInterpolationData = null;
            TimeFrames = 1;
            TimeIntervalMS = 0;
            ShadingCorrectionChoice = ShadingCorrectionSaveChoice.RetainBackgroundLight;
        }

        public void CopyFrom(Maps.Plugins.Interfaces.IAcquisitionParameters source)
        {
            CopyFrom(source, Maps.Plugins.Interfaces.AcquisitionParameterCopyOptions.Default);
        }

        /// <summary>
        /// Acts only when the source is an LaAcquisitionParameters; any other source, or null,
        /// leaves this object unchanged. Scalar settings go through the setters, while the WD data
        /// and the channels are rebuilt as new objects.
        /// </summary>
        public void CopyFrom(Maps.Plugins.Interfaces.IAcquisitionParameters source, Maps.Plugins.Interfaces.AcquisitionParameterCopyOptions options)
        {
            var other = source as LaAcquisitionParameters;
            if (other != null)
            {
                ObjectiveMagnification = other.ObjectiveMagnification;
                ObjectiveImmersion = other.ObjectiveImmersion;
                AcquisitionMode = other.AcquisitionMode;
                FocusOption = other.FocusOption;
                // With IgnoreFocus set, the current Focus is kept and every other setting is still
                // copied.
                if (!options.IgnoreFocus)
                    Focus = other.Focus;                        
                AutoFocusChannel = other.AutoFocusChannel;
                AutoFocusStepSize = other.AutoFocusStepSize;
                ZStackOption = other.ZStackOption;
                FocusStart = other.FocusStart;
                NumberOfPlanes = other.NumberOfPlanes;
                Spacing = other.Spacing;
                // A clone rather than the source's own instance, so edits on one parameter set do
                // not show up in the other; a null source value stays null.
                WDInterpolationData = LaWdInterpolationData.CreateCopy(other.WDInterpolationData);
                TimeFrames = other.TimeFrames;
                TimeIntervalMS = other.TimeIntervalMS;
                ShadingCorrectionChoice = other.ShadingCorrectionChoice;

                // Assigns the field directly, so a new list is built without a Channels
                // notification and the list previously held here is left untouched.
                channels = new List<ChannelParameters>();
                if (other.Channels != null)
                {
                    foreach (ChannelParameters cp in other.Channels)
                    {
                        // Each channel is copied into a new object, so the two parameter sets
                        // never share channel instances.
                        ChannelParameters newChannelParams = new ChannelParameters();
                        newChannelParams.CopyFrom(cp);
                        channels.Add(newChannelParams);
                    }
                }
            }
        }

        public void ResetAcquisition()
        {
        }

        /// <summary>
        /// Forwards the interface call to the public overload, so both entry points behave the
        /// same.
        /// </summary>
        void Maps.Plugins.Interfaces.IAcquisitionParameters.CopyFrom(Maps.Plugins.Interfaces.IAcquisitionParameters source, Maps.Plugins.Interfaces.AcquisitionParameterCopyOptions options)
        {
            CopyFrom(source, options);
        }
    }

    /// <summary>
    /// Defines the channel parameters
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true, Namespace = "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.MicroscopeManager.La")]
    public class ChannelParameters : INotifyPropertyChanged
    {
        /// <summary>
        /// Each field below is a data member and is read and written only through its
        /// change-notifying property.
        /// </summary>
        [DataMember]
        private String name;
        [DataMember]
        private Percentage intensity;
        [DataMember]
        private Dwell exposure;
        [DataMember]
        private ContrastEnhancementMethod contrastEnhancementMethod;

        #region Exposed properties

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public Percentage Intensity
        {
            get
            {
                return intensity;
            }
            set
            {
                if (intensity != value)
                {
                    intensity = value;
                    OnPropertyChanged("Intensity");
                }
            }
        }

        public Dwell Exposure
        {
            get
            {
                return exposure;
            }
            set
            {
                if (exposure != value)
                {
                    exposure = value;
                    OnPropertyChanged("Exposure");
                }
            }
        }

        public ContrastEnhancementMethod ContrastEnhancementMethod
        {
            get
            {
                return contrastEnhancementMethod;
            }
            set
            {
                if (contrastEnhancementMethod != value)
                {
                    contrastEnhancementMethod = value;
                    OnPropertyChanged("ContrastEnhancementMethod");
                }
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A null argument is ignored. Otherwise each property is assigned through its setter,
        /// raising PropertyChanged only for values that differ.
        /// </summary>
        public void CopyFrom(ChannelParameters other)
        {
            if (other != null)
            {
                Name = other.Name;
                Intensity = other.Intensity;
                Exposure = other.Exposure;
                ContrastEnhancementMethod = other.ContrastEnhancementMethod;
            }
        }		

        /// <summary>
        /// Sets every property back to null or None through the setters, raising a notification for
        /// each one that changes.
        /// </summary>
        public void Clear()
        {
            Name = null;
            Intensity = null;
            Exposure = null;
            ContrastEnhancementMethod = ContrastEnhancementMethod.None;
        }
    }

    /// <summary>
    /// Holds up to three distance and position pairs, each null until set, and notifies on each
    /// change. Its PropertyChanged is re-raised by the parent parameters under a dotted name.
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    public class LaWdInterpolationData : Maps.Plugins.Interfaces.IWdInterpolationData, INotifyPropertyChanged, ICloneable
    {
        [DataMember]
        private Rendario.Applications.Perseus.Base.Types.Length? point1Distance = null;

        [DataMember]
        private Rendario.Applications.Perseus.Base.Types.Position? point1Position = null;

        [DataMember]
        private Rendario.Applications.Perseus.Base.Types.Length? point2Distance = null;

        [DataMember]
        private Rendario.Applications.Perseus.Base.Types.Position? point2Position = null;

        [DataMember]
        private Rendario.Applications.Perseus.Base.Types.Length? point3Distance = null;

        [DataMember]
        private Rendario.Applications.Perseus.Base.Types.Position? point3Position = null;

        #region Exposed properties

        public Rendario.Applications.Perseus.Base.Types.Length? Point1Distance
        {
            get
            {
                return point1Distance;
            }
            set
            {
                if (point1Distance != value)
                {
                    point1Distance = value;
                    OnPropertyChanged("Point1Distance");
                }
            }
        }

        public Rendario.Applications.Perseus.Base.Types.Position? Point1Position
        {
            get
            {
                return point1Position;
            }
            set
            {
                if (point1Position != value)
                {
                    point1Position = value;
                    OnPropertyChanged("Point1Position");
                }
            }
        }

        public Rendario.Applications.Perseus.Base.Types.Length? Point2Distance
        {
            get
            {
                return point2Distance;
            }
            set
            {
                if (point2Distance != value)
                {
                    point2Distance = value;
                    OnPropertyChanged("Point2Distance");
                }
            }
        }

        public Rendario.Applications.Perseus.Base.Types.Position? Point2Position
        {
            get
            {
                return point2Position;
            }
            set
            {
                if (point2Position != value)
                {
                    point2Position = value;
                    OnPropertyChanged("Point2Position");
                }
            }
        }

        public Rendario.Applications.Perseus.Base.Types.Length? Point3Distance
        {
            get
            {
                return point3Distance;
            }
            set
            {
                if (point3Distance != value)
                {
                    point3Distance = value;
                    OnPropertyChanged("Point3Distance");
                }
            }
        }

        public Rendario.Applications.Perseus.Base.Types.Position? Point3Position
        {
            get
            {
                return point3Position;
            }
            set
            {
                if (point3Position != value)
                {
                    point3Position = value;
                    OnPropertyChanged("Point3Position");
                }
            }
        }

        #endregion

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passes null through; otherwise returns a new object from Clone.
        /// </summary>
        public static LaWdInterpolationData CreateCopy(LaWdInterpolationData other)
        {
            //not a typo, i know this is shallow, but we are dealing with simple objects
            return other == null ? null : (LaWdInterpolationData) other.Clone();
        }

        public object Clone()
        {
            // Fields are set directly in the initializer, so the copy raises no events and starts
            // with no subscribers.
            return new LaWdInterpolationData()
            {
                point1Distance = point1Distance,
                point1Position = point1Position,
                point2Distance = point2Distance,
                point2Position = point2Position,
                point3Distance = point3Distance,
                point3Position = point3Position
            };
        }

        /// <summary>
        /// Clears all six values through the properties, so each one that was set raises its own
        /// notification.
        /// </summary>
        public void Reset()
        {
            Point1Distance = null;
            Point1Position = null;
            Point2Distance = null;
            Point2Position = null;
            Point3Distance = null;
            Point3Position = null;
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
