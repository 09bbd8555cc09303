/*
 * Describes one preview image grab: acquisition parameters plus an optional stage position, where
 * null means the engine grabs at the current position. The name is always "Preview", a microscope
 * is always needed, and each instance gets its own Guid when it is created.
 */
using System;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class LaPreviewJob : IJob, IPreviewJob
    {
        private readonly Guid guid = Guid.NewGuid();
        public Position? StagePosition { get; set; }
        public LaAcquisitionParameters AcquisitionParameters { get; set; }

        public string DisplayName
        {
            get
            {
                return "Preview";
            }
        }

        public Guid Guid
        {
            get
            {
                return guid;
            }
        }

        public bool UsesMicroscope
        {
            get
            {
                return true;
            }
        }
        
        public long DataSpaceNeeded { get; set; }

        public bool IsScheduled { get; set; }
    }
}
