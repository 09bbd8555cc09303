// Stand-in for the host's holder base classes (Maps.Plugins.Manager): the provider reads holder definition XML files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;

namespace Maps.Plugins.Manager
{
    public abstract class PluginHolderProvider<T> where T : class, IHolderDefinition
    {
        protected IPluginDescriptor pluginDescriptor;
        protected string holderDefinitionFolderPath;

        public Guid PluginGuid
        {
            get { return pluginDescriptor.PluginGuid; }
        }

        protected abstract IHolderDefinition LoadHolderDefinition(string holderDefinitionPath);

        // Every *.xml file in the folder is one holder definition; a missing folder has none.
        public IList<T> GetHolderDefinitions()
        {
            if (!Directory.Exists(holderDefinitionFolderPath))
            {
                return new List<T>();
            }
            return Directory.GetFiles(holderDefinitionFolderPath, "*.xml").OrderBy(p => p)
                .Select(p => (T)LoadHolderDefinition(p)).ToList();
        }
    }

    // File format: <HolderDefinition Guid=".." Name=".."> with an optional <AcquisitionParameters> node (passed to
    // ReadAcquisitionParameters) and <Fiducials><Fiducial Guid=".." Name="..">..</Fiducial></Fiducials>.
    [DataContract(IsReference = true)]
    public abstract class PluginHolderDefinition<T> : IHolderDefinition
    {
        [DataMember]
        private Dictionary<Guid, IFiducialDefinition> fiducialDefinitions = new Dictionary<Guid, IFiducialDefinition>();

        protected PluginHolderDefinition()
        {
        }

        // A null path gives an empty definition.
        protected PluginHolderDefinition(string definitionFilePath)
        {
            if (definitionFilePath == null)
            {
                return;
            }
            var document = new XmlDocument();
            document.Load(definitionFilePath);
            XmlElement root = document.DocumentElement;
            HolderGuid = new Guid(HolderXml.Attribute(root, "Guid"));
            Name = HolderXml.Attribute(root, "Name");
            T holderParameters = ReadAcquisitionParameters(root.SelectSingleNode("AcquisitionParameters"));
            string folder = Path.GetDirectoryName(Path.GetFullPath(definitionFilePath));
            foreach (XmlNode node in root.SelectNodes("Fiducials/Fiducial"))
            {
                PluginFiducialDefinition<T> fiducial = ReadFiducialDefinition(node, holderParameters, folder);
                fiducialDefinitions.Add(fiducial.FiducialGuid, fiducial);
            }
        }

        // Copies identity and fiducials (the fiducial objects are shared); null gives an empty definition.
        protected PluginHolderDefinition(IHolderDefinition holderDefinition)
        {
            if (holderDefinition is PluginHolderDefinition<T> other)
            {
                HolderGuid = other.HolderGuid;
                Name = other.Name;
            }
            if (holderDefinition != null)
            {
                foreach (var pair in holderDefinition.FiducialDefinitions)
                {
                    fiducialDefinitions.Add(pair.Key, pair.Value);
                }
            }
        }

        [DataMember]
        public Guid HolderGuid { get; private set; }

        [DataMember]
        public string Name { get; private set; }

        public IDictionary<Guid, IFiducialDefinition> FiducialDefinitions
        {
            get { return fiducialDefinitions; }
        }

        protected abstract T ReadAcquisitionParameters(XmlNode parametersNode);

        protected abstract PluginFiducialDefinition<T> ReadFiducialDefinition(XmlNode fiducialDefinitionNode, T masterAcquisitionParameters, string holderDefinitionFolderPath);
    }

    // <Fiducial Guid=".." Name=".."> with an optional <AcquisitionParameters> node read over the holder's parameters.
    [DataContract(IsReference = true)]
    public abstract class PluginFiducialDefinition<T> : IFiducialDefinition, IFiducialInfo
    {
        protected PluginFiducialDefinition(XmlNode definitionNode, T holderAcquisitionParameters, string holderDefinitionFolderPath)
        {
            FiducialGuid = new Guid(HolderXml.Attribute(definitionNode, "Guid"));
            Name = HolderXml.Attribute(definitionNode, "Name");
            AcquisitionParameters = ReadAcquisitionParameters(definitionNode.SelectSingleNode("AcquisitionParameters"), holderAcquisitionParameters);
        }

        protected PluginFiducialDefinition(IFiducialInfo fiducial, T acquisitionParameters)
        {
            FiducialGuid = fiducial.FiducialGuid;
            Name = fiducial.Name;
            AcquisitionParameters = acquisitionParameters;
        }

        [DataMember]
        public Guid FiducialGuid { get; private set; }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public T AcquisitionParameters { get; private set; }

        protected abstract T ReadAcquisitionParameters(XmlNode parametersNode, T masterParameters);
    }

    internal static class HolderXml
    {
        public static string Attribute(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes?[name];
            if (attribute == null)
            {
                throw new FormatException($"Missing {name} attribute of <{node.Name}>.");
            }
            return attribute.Value;
        }
    }

    public class AcquisitionInfo : IFiducialAcquisitionInfo
    {
        public AcquisitionInfo(string imageFilePath, object acquisitionParameters, Position stagePosition, FovRectangle fov, int pixelWidth, int pixelHeight, SizeLength pixelSize)
        {
            ImageFilePath = imageFilePath;
            AcquisitionParameters = acquisitionParameters;
            StagePosition = stagePosition;
            Fov = fov;
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            PixelSize = pixelSize;
        }

        public string ImageFilePath { get; }

        public object AcquisitionParameters { get; }

        public Position StagePosition { get; }

        public FovRectangle Fov { get; }

        public int PixelWidth { get; }

        public int PixelHeight { get; }

        public SizeLength PixelSize { get; }
    }

    // Named only as known types of a fiducial definition.
    public class PluginReferenceImageDefinition
    {
    }

    public class PluginGuidanceImageDefinition
    {
    }
}
