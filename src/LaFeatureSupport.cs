/*
 * Works out which optional features the connected LA service offers by comparing one version,
 * fixed at construction, against a minimum version per feature. Each property is a plain
 * greater-or-equal check on that stored version, so an instance's answers never change and a
 * different service version needs a new instance.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class LaFeatureSupport
    {
        private static readonly Version ZStepSupportVersion = new Version(2, 4, 0, 18);
        private static readonly Version TimeSeriesSupportVersion = new Version(2, 4, 0, 18);
        private static readonly Version InterlockSupportVersion = new Version(2, 5, 0, 11);
        private static readonly Version CustomButtonsSupportVersion = new Version(2, 5, 0, 15);
        private static readonly Version InfoBoardsSupportVersion = new Version(2, 5, 0, 33);
        private static readonly Version CryoSupportVersion = new Version(2, 5, 0, 15);
        private static readonly Version TiltCorrectionSupportVersion = new Version(2, 5, 0, 22);
        private static readonly Version PredefinedExperimentsVersion = new Version(2, 5, 0, 32);
        private static readonly Version ShadingCorrectionVersion = new Version(2, 5, 0, 21);
        private static readonly Version NavCamVersion = new Version(2, 6, 1, 0);
        private static readonly Version TLContrastVersion = new Version(2, 6, 1, 0);

        private readonly Version currentLaVersion;

        public LaFeatureSupport(Version currentLaVersion)
        {
            this.currentLaVersion = currentLaVersion;
        }

        public bool SupportsInterlock
        {
            get { return currentLaVersion >= InterlockSupportVersion; }
        }

        public bool SupportsZStep
        {
            get { return currentLaVersion >= ZStepSupportVersion; }
        }

        public bool SupportsTimeSeries
        {
            get { return currentLaVersion >= TimeSeriesSupportVersion; }
        }

        public bool SupportsCustomButtons
        {
            get { return currentLaVersion >= CustomButtonsSupportVersion; }
        }

        public bool SupportsInfoBoard
        {
            get { return currentLaVersion >= InfoBoardsSupportVersion; }
        }

        public bool SupportsCryo
        {
            get { return currentLaVersion >= CryoSupportVersion; }
        }

        public bool SupportsTiltCorrection
        {
            get { return currentLaVersion >= TiltCorrectionSupportVersion; }
        }

        /// <summary>
        /// Named without the Supports prefix, but it is the same greater-or-equal check as the
        /// other properties.
        /// </summary>
        public bool PredefinedExperiments
        {
            get { return currentLaVersion >= PredefinedExperimentsVersion; }
        }

        public bool SupportsShadingCorrection
        {
            get { return currentLaVersion >= ShadingCorrectionVersion; }
        }

        public bool SupportsNavCam
        {
            // Only 2.6.1 or later passes, so any 2.5.x service fails here whatever its build and
            // revision numbers.
            get { return currentLaVersion >= NavCamVersion; }
        }

        public bool SupportsTLContrast
        {
            get { return currentLaVersion >= TLContrastVersion; }
        }
    }
}
