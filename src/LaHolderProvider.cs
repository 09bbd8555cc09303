/*
 * Finds the folder that holds LA holder definitions, creates LA holder definitions for the base
 * provider, and turns XML parameter nodes into LaFiducialParameters for the holder and fiducial
 * definitions. ReadAcquisitionParameters starts from a copy of the master parameters and then
 * applies the named Parameter child elements. After that it merges ChannelParameters child
 * elements by channel name, parsing each one with ReadChannelParameters. Both parsers run under
 * the invariant culture on the current thread and restore the caller's culture afterwards, even
 * when parsing throws.
 */
using Rendario.Types;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Manager;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Threading;
using System.Xml;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// This class defines the plugin holder provider.
    /// </summary>
    public class LaHolderProvider : PluginHolderProvider<LaHolderDefinition>, IHolderProvider, IPluginDescriptor
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pluginDescriptor">The plugin descriptor to use.</param>
        public LaHolderProvider(IPluginDescriptor pluginDescriptor)
        {
            this.pluginDescriptor = pluginDescriptor;
            // Sets holderDefinitionFolderPath while the provider is being built, so the path is
            // ready before any holder definition is loaded.
            LoadConfigs();
        }

        /// <summary>
        /// Loads the configuration settings given in the manager's configuration file.
        /// </summary>
        private void LoadConfigs()
        {
            // Load the holder definition's folder path.
            Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(LaMicroscopeManager).Assembly.Location);
            // The configuration is opened for the assembly that contains LaMicroscopeManager. Its
            // HolderDefinitionsFolderPath app setting, when present, replaces the default folder
            // name "LaHolders".
            AppSettingsSection appSettings = (AppSettingsSection)config.GetSection("appSettings");
            string rootFolder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            string holderDefinitionFolder = "LaHolders";
            if (appSettings.Settings["HolderDefinitionsFolderPath"] != null)
            {
                holderDefinitionFolder = appSettings.Settings["HolderDefinitionsFolderPath"].Value;
            }

            // Path.Combine keeps a rooted setting unchanged and places a relative one under
            // rootFolder; for example, the default gives rootFolder\LaHolders.
            holderDefinitionFolderPath = Path.Combine(rootFolder, holderDefinitionFolder);
        }

        /// <summary>
        /// Returns a concrete empty holder definition object.
        /// </summary>
        /// <param name="holderDefinitionPath">The holder definition's file path if the holder is loaded from a saved definition, otherwise null.</param>
        /// <returns></returns>
        protected override IHolderDefinition LoadHolderDefinition(string holderDefinitionPath)
        {
            // The path may be null when the holder is not loaded from a saved definition; it is
            // passed through unchanged.
            return new LaHolderDefinition(holderDefinitionPath);
        }

        /// <summary>
        /// Reads the acquisition parameters from the given XML node.
        /// </summary>
        /// <param name="parametersNode">The given XML node containing acquisition parameters.</param>
        /// <param name="masterParameters">The uninitialized master acquisition parameters.</param>
        /// <returns></returns>
        internal static LaFiducialParameters ReadAcquisitionParameters(XmlNode parametersNode, LaFiducialParameters masterParameters)
        {
            // Starts from a fresh object, so the master parameters are not modified; a null master
            // leaves the constructor defaults. CopyFrom only copies values that are set on the
            // master, and from the channels it copies only the first one's name, intensity and
            // exposure.
            LaFiducialParameters parameters = new LaFiducialParameters();
            parameters.CopyFrom(masterParameters);
            // This is the same object that parameters holds, so every assignment below changes the
            // returned parameters.
            LaAcquisitionParameters acquisitionParameters = parameters.AcquisitionParameters;
            if (parametersNode != null)
            {
                // Values are parsed under the invariant culture; the saved culture is put back in
                // the finally block.
                CultureInfo savedCulture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                try
                {
                    // Only direct Parameter child elements are read, and each one needs both a
                    // Name and a Value attribute. If a name appears more than once, the last
                    // occurrence wins.
                    foreach (XmlNode parameterNode in parametersNode.SelectNodes("Parameter"))
                    {
                        if (parametersNode.Attributes == null)
                        {
                            throw new Exception("No attributes defined for a parameter.");
                        }

                        if (parameterNode.Attributes["Name"] == null)
                        {
                            throw new Exception("Missing Name attribute of a parameter.");
                        }

                        string parameterName = parameterNode.Attributes["Name"].Value;
                        if (parameterNode.Attributes["Value"] == null)
                        {
                            throw new Exception(string.Format("Missing Value attribute of parameter {0}.", parameterName));
                        }

                        string parameterValue = parameterNode.Attributes["Value"].Value;
                        try
                        {
                            // Names are matched exactly and case-sensitively. A Focus entry also
                            // sets FocusOption to Fixed, so the fixed focus is kept when these
                            // parameters later serve as a master for CopyFrom.
                            switch (parameterName)
                            {
                                case "UseAutoFocus":
                                    parameters.UseAutoFocus = bool.Parse(parameterValue.Trim());
                                    break;
                                case "ObjectiveMagnification":
                                    acquisitionParameters.ObjectiveMagnification = parameterValue;
                                    break;
                                case "Focus":
                                    acquisitionParameters.Focus = new Length(parameterValue);
                                    acquisitionParameters.FocusOption = LaFocusOption.Fixed;
                                    break;
                                case "AutoFocusStepSize":
                                    acquisitionParameters.AutoFocusStepSize = new Length(parameterValue);
                                    break;
                                default:
                                    // An unknown name is reported as KeyNotFoundException and
                                    // rethrown without wrapping, so it is not logged as an invalid
                                    // value.
                                    throw new KeyNotFoundException(string.Format("Unknown or unsupported parameter '{0}'.", parameterName));
                            }
                        }
                        catch (KeyNotFoundException)
                        {
                            throw;
                        }
                        catch (Exception exception)
                        {
                            // Any other failure is logged and wrapped. For example, Value="yes"
                            // for UseAutoFocus makes bool.Parse fail, giving "Invalid
                            // specification 'yes' of parameter UseAutoFocus."
                            string msg = string.Format("Invalid specification '{0}' of parameter {1}.", parameterValue, parameterName);
                            Log.Write(msg + " Error message: " + exception.Message, LogSeverity.Error, "Holder definition", "LaHolderProvider");
                            throw new Exception(msg, exception);
                        }
                    }

                    // All Parameter elements are applied before any ChannelParameters element,
                    // whatever their order in the XML. The Channels list is enumerated directly,
                    // so it must not be null at this point.
                    foreach (XmlNode channelParametersXmlNode in parametersNode.SelectNodes("ChannelParameters"))
                    {
                        ChannelParameters parsedChannelParameters = ReadChannelParameters(channelParametersXmlNode);
                        ChannelParameters defaultChannelParameters = null;
                        foreach (ChannelParameters channelParameters in acquisitionParameters.Channels)
                        {
                            // Names are compared with string equality, which is ordinal and
                            // case-sensitive; two unnamed channels also match, because both names
                            // are null.
                            if (channelParameters.Name == parsedChannelParameters.Name)
                            {
                                defaultChannelParameters = channelParameters;
                                break;
                            }
                        }

                        if (defaultChannelParameters != null)
                        {
                            // A matching channel is updated in place, using the parsed values to
                            // overlay the master's values.
                            defaultChannelParameters.CopyFrom(parsedChannelParameters);
                        }
                        else
                        {
                            // A channel with no match is appended, so a holder or fiducial can add
                            // channels that the master does not define.
                            acquisitionParameters.Channels.Add(parsedChannelParameters);
                        }
                    }
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = savedCulture;
                }
            }

            parameters.AcquisitionParameters = acquisitionParameters;

            return parameters;
        }

        /// <summary>
        /// Reads the channel parameters from the given XML node.
        /// </summary>
        /// <param name="parametersNode">The given XML node containing channel parameters.</param>
        /// <returns></returns>
        internal static ChannelParameters ReadChannelParameters(XmlNode parametersNode)
        {
            // Starts from the ChannelParameters constructor defaults; only the values given in the
            // XML are replaced.
            ChannelParameters parameters = new ChannelParameters();
            CultureInfo savedCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // Read the channel name.
                if ((parametersNode.Attributes != null) && (parametersNode.Attributes["ChannelName"] != null))
                {
                    // The name is trimmed, so ChannelName=" DAPI " matches a channel named "DAPI"
                    // in the merge. If the attribute is missing, the name keeps its default.
                    parameters.Name = parametersNode.Attributes["ChannelName"].Value.Trim();
                }

                // Read the parameters one-by-one...
                foreach (XmlNode parameterNode in parametersNode.SelectNodes("Parameter"))
                {
                    if (parametersNode.Attributes == null)
                    {
                        throw new Exception("No attributes defined for a channel parameter.");
                    }

                    if (parameterNode.Attributes["Name"] == null)
                    {
                        throw new Exception("Missing Name attribute of a channel parameter.");
                    }

                    string parameterName = parameterNode.Attributes["Name"].Value;
                    if (parameterNode.Attributes["Value"] == null)
                    {
                        throw new Exception(string.Format("Missing Value attribute of channel parameter {0}.", parameterName));
                    }

                    string parameterValue = parameterNode.Attributes["Value"].Value;
                    try
                    {
                        // Intensity is parsed as a Percentage and Exposure as a Dwell. Any other
                        // name throws KeyNotFoundException.
                        switch (parameterName)
                        {
                            case "Intensity":
                                parameters.Intensity = new Percentage(parameterValue);
                                break;
                            case "Exposure":
                                parameters.Exposure = new Dwell(parameterValue);
                                break;
                            default:
                                throw new KeyNotFoundException(string.Format("Unknown or unsupported channel parameter '{0}.", parameterName));
                        }
                    }
                    catch (Exception exception)
                    {
                        string msg = string.Format("Invalid specification '{0}' of channel parameter {1}.", parameterValue, parameterName);
                        throw new Exception(msg, exception);
                    }
                }
            }
            finally
            {
                // Restores the caller's culture here as well. When this method is called from
                // ReadAcquisitionParameters, the saved culture is already the invariant one, and
                // the outer method restores the original.
                Thread.CurrentThread.CurrentCulture = savedCulture;
            }

            return parameters;
        }
    }
}
