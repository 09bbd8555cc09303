using System;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Class, needed for instantiation of GUID in Project
    /// </summary>
    public static class LaPluginGuidHolder
    {
        /// <summary>
        /// Plugin GUID
        /// </summary>
        public static readonly Guid Guid = new Guid("{D0B29C3D-8C01-47DA-98AF-73E63E96B42F}");
    }
}
