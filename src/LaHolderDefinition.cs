using System.Xml;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Manager;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// This class defines the holder definition.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(LaFiducialParameters))]
    [KnownType(typeof(LaFiducialDefinition))]
    public class LaHolderDefinition : PluginHolderDefinition<LaFiducialParameters>
    {
        /// <summary>
        /// These holder-level defaults act as the master values that every holder parameters node
        /// is merged onto.
        /// </summary>
        [DataMember]
        private LaFiducialParameters defaultFiducialParameters = new LaFiducialParameters { AcquisitionParameters = new LaAcquisitionParameters() };

        /// <summary>
        /// Creates the holder definition from the given saved definition file.
        /// </summary>
        /// <param name="definitionFilePath">The given saved definition file path.</param>
        public LaHolderDefinition(string definitionFilePath) : base(definitionFilePath)
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="holderDefinition">The holder definition to be copied.</param>
        public LaHolderDefinition(IHolderDefinition holderDefinition) : base(holderDefinition)
        {
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LaHolderDefinition()
        {
        }

        /// <summary>
        /// Reads the acquisition parameters from the given XML node.
        /// </summary>
        /// <param name="parametersNode">The given XML node.</param>
        /// <returns></returns>
        protected override LaFiducialParameters ReadAcquisitionParameters(XmlNode parametersNode)
        {
            // Holder-level parameters are layered over the defaults held by this definition.
            return LaHolderProvider.ReadAcquisitionParameters(parametersNode, defaultFiducialParameters);
        }

        /// <summary>
        /// Reads the given XML node to define a fiducial.
        /// </summary>
        /// <param name="fiducialDefinitionNode">The given XML node.</param>
        /// <param name="masterAcquisitionParameters">The master acquisition parameters defined for the holder definition.</param>
        /// <param name="holderDefinitionFolderPath">The folder path of the holder definition XML file.</param>
        /// <returns></returns>
        protected override PluginFiducialDefinition<LaFiducialParameters> ReadFiducialDefinition(XmlNode fiducialDefinitionNode, LaFiducialParameters masterAcquisitionParameters, string holderDefinitionFolderPath)
        {
            // Each fiducial receives the holder-level parameters as its master so its own XML only
            // overrides what it states.
            return new LaFiducialDefinition(fiducialDefinitionNode, masterAcquisitionParameters, holderDefinitionFolderPath);
        }
    }

    /// <summary>
    /// The class defines an LA fiducial definition.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(LaFiducialParameters))]
    [KnownType(typeof(PluginReferenceImageDefinition))]
    [KnownType(typeof(PluginGuidanceImageDefinition))]
    public class LaFiducialDefinition : PluginFiducialDefinition<LaFiducialParameters>
    {
        /// <summary>
        /// Creates a fiducial from the given XML node.
        /// </summary>
        /// <param name="definitionNode">The given given XML node.</param>
        /// <param name="holderAcquisitionParameters">The holder-level acquisition parameters.</param>
        /// <param name="holderDefinitionFolderPath">The holder definition folder path.</param>
        public LaFiducialDefinition(XmlNode definitionNode, LaFiducialParameters holderAcquisitionParameters, string holderDefinitionFolderPath) :
            base(definitionNode, holderAcquisitionParameters, holderDefinitionFolderPath)
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="fiducial">The fiducial to be copied.</param>
        /// <param name="acquisitionParameters">The appropriate acquisition parameters to use.</param>
        public LaFiducialDefinition(IFiducialInfo fiducial, LaFiducialParameters acquisitionParameters) : base(fiducial, acquisitionParameters)
        {
        }

        /// <summary>
        /// Reads specified acquisition parameters for this fiducial.
        /// </summary>
        /// <param name="parametersNode">The given XML node.</param>
        /// <param name="masterParameters">The holder-level acquisition parameters.</param>
        /// <returns></returns>
        protected override LaFiducialParameters ReadAcquisitionParameters(XmlNode parametersNode, LaFiducialParameters masterParameters)
        {
            // The fiducial's values are read on top of a copy of the holder-level parameters, so
            // the master object itself is not changed.
            return LaHolderProvider.ReadAcquisitionParameters(parametersNode, masterParameters);
        }
    }
}
