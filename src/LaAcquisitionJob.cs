using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Maps.Plugins.Manager;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// The class defines the base message body of an aquisition job.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(JobBase))]
    public class LaAcquisitionJob : JobBase
    {
        /// <summary>
        /// Creates a default acquisition job.
        /// </summary>
        public LaAcquisitionJob()
        {
        }
    }

    /// <summary>
    /// This message body contains a snap shot job.
    /// </summary>
    public class LaSnapshotJob : LaAcquisitionJob, Maps.Common.PerseusBase.ISnapshotJob
    {
        /// <summary>
        /// Stage position.
        /// </summary>
        public Position? StagePosition { get; set; }

        /// <summary>
        /// The acquisition parameters.
        /// </summary>
        public LaAcquisitionParameters AcquisitionParameters { get; set; }
        /// <summary>
        /// Default constructor.
        /// </summary>
        public LaSnapshotJob()
        {
            // Snapshots always need the microscope.
            this.UsesMicroscope = true;
            this.DisplayName = "Snapshot";
        }
    }

    /// <summary>
    /// The message body containing a LA experiment acquisition job.
    /// </summary>
    public class LaExperimentAcquisitionJob : LaAcquisitionJob
    {
        private string experimentName;

        /// <summary>
        /// Gets and sets the experiment name.
        /// </summary>
        public string ExperimentName
        {
            get { return experimentName; }

            set
            {
                experimentName = value;
                // The display name follows the experiment name on every assignment.
                this.DisplayName = experimentName;
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LaExperimentAcquisitionJob()
        {
            this.UsesMicroscope = true;
            // ExperimentName is still null at this point, so the display name stays null until
            // ExperimentName is set.
            this.DisplayName = ExperimentName;
        }

    }
}
