/*
 * Converts tile layers that carry LA acquisition parameters inline and no plugin id into layers
 * owned by this plugin. CanImport decides which layers qualify. Import copies the parameters into
 * a new object, moves z-stack spacing onto the layer, stores the copy through the configuration
 * provider, and then detaches the inline parameters. GetResolvedType maps one legacy type name
 * onto the current parameters class.
 */
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Adapters;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager.Import
{
    public class LaProjectImporter : IProjectImporter, IPluginDescriptor
    {
        private IPluginDescriptor pluginDescriptor;
        private IConfigurationProvider configurationProvider;

        

        public LaProjectImporter(IConfigurationProvider configurationProvider, IPluginDescriptor pluginDescriptor)
        {
            this.pluginDescriptor = pluginDescriptor;
            this.configurationProvider = configurationProvider;
        }

        public bool CanImport(object item)
        {
            var tileLayer = item as Project.TileLayer;
            if (tileLayer == null)
            {
                return false;
            }

            // Import sets this id, so any layer that already has a plugin id is refused, and a
            // layer is never imported twice.
            if (tileLayer.PluginGuid != Guid.Empty)
            {
                return false;
            }

            return tileLayer.CompatibilityAcquisitionParameters is LaAcquisitionParameters;
        }

        public bool Import(object item, string fileSystemLocation)
        {
            if (!CanImport(item))
            {
                return false;
            }

            // CanImport has already checked this cast, so tileLayer is not null here.
            var tileLayer = item as Project.TileLayer;

            var laparameters = new LaAcquisitionParameters();

            var parameters = tileLayer.CompatibilityAcquisitionParameters as LaAcquisitionParameters;
            laparameters.CopyFrom(parameters);

            #region Imported parameters
            // need to retrieve 3D settings, which were previously stored
            // in the layer
            if ((parameters.ZStackOption != ZStackOption.None))
            {

                tileLayer.PlaneSpacing = parameters.Spacing;
                tileLayer.FirstPlaneDistance = parameters.FocusStart;
            }
            #endregion

            // Storing comes before the parameters are cleared and the id is set, so if
            // StoreLayerData throws, the layer can still be imported.
            configurationProvider.StoreLayerData(PluginGuid, fileSystemLocation, Adapters.CreateAdapter(tileLayer), laparameters);
            tileLayer.CompatibilityAcquisitionParameters = null;
            tileLayer.PluginGuid = this.PluginGuid;

            return true;
        }

        public Type GetResolvedType(string typeName, string typeNamespace, Type declaredType)
        {
            // Matches on a namespace suffix, so any namespace ending in that text resolves; every
            // other name returns null.
            if (typeName == "LaAcquisitionParameters" && typeNamespace.EndsWith("Rendario.Applications.Perseus.MicroscopeManager.La"))
            {
                return typeof(LaAcquisitionParameters);
            }

            return null;
        }

        public Guid PluginGuid
        {
            get
            {
                return pluginDescriptor.PluginGuid;
            }
        }
    }
}
