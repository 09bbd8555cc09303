namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// This class defines text keys for each distinct information we can store in the acquisition parameters
    /// </summary>
    static class LaParameterKeys
    {
        public const string Focus = "Focus";
        public const string ObjectiveMagnification = "ObjectiveMagnification";
        public const string Channels = "Channels";
        public const string AutoFocusStepSize = "AutoFocusStepSize";
        public const string ChannelName = "ChannelName";
        public const string Intensity = "Intensity";
        public const string Exposure = "Exposure";
        /// <summary>
        /// The stored text differs in case from the constant name, so the value must be kept as it
        /// is for parameters already saved under it.
        /// </summary>
        public const string UseAutofocus = "UseAutoFocus";
    }
}
