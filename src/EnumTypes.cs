using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public enum LaAcquisitionMode
    {
        Widefield,

        StructuredIllumination,

        SpinningDisk
    }

    #region FocusOption

    [Obsolete(@"This enum is not used.")]
    public enum SpacingOption
    {
        Auto,

        UserDefined
    }

    public enum LaFocusOption
    {
        /// <summary>
        /// No valid focus
        /// </summary>
        None,

        /// <summary>
        /// Autofocus can be used to obtain the focus at any point in the slice
        /// </summary>
        AutoFocus,

        /// <summary>
        /// Focus can be interpolated to points where it's not supported
        /// </summary>
        Interpolated,

        /// <summary>
        /// Focus has been set by the microscope
        /// </summary>
        Fixed,

        /// <summary>
        /// Autofocus can be used to obtain focus, but as a single value being the 
        /// autofocus in the middle of the area.
        /// </summary>
        SingleAutoFocus,
    }

    #endregion

    public enum ZStackOption
    {
        /// <summary>
        /// None means a single plane; the importer copies plane spacing and start only for other
        /// values.
        /// </summary>
        None,

        Relative,

        Absolute
    }

    public enum ObjectiveImmersion
    {
        Water,
        Oil,
        Air,
        Glycerol,
        Special
    }
}
