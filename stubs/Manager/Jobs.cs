// Stand-in for the host's job base classes (Maps.Plugins.Manager): JobBase, JobManagerBase<T> and BaseTileLayerJobCreator.
using System;
using System.Runtime.Serialization;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Manager
{
    [DataContract(IsReference = true)]
    public abstract class JobBase : IJob
    {
        [DataMember]
        public JobState JobState { get; set; }

        [DataMember]
        public double Progress { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public bool UsesMicroscope { get; set; }

        [DataMember]
        public bool IsScheduled { get; set; }
    }

    public abstract class JobManagerBase<T> where T : IJob
    {
        // The host keeps job data through the configuration provider; nothing here needs it.
        protected JobManagerBase(Guid pluginGuid, IConfigurationProvider configurationProvider)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }

        public abstract bool CanServe(IJob job);

        // Joins a (restored) job to its runtime parts; null means it cannot run.
        public abstract T InitializeJob(T job);
    }

    public abstract class BaseTileLayerJobCreator
    {
        protected IJobDirector jobDirector;

        protected BaseTileLayerJobCreator(IJobDirector jobDirector, ILayersManagerService layersManagerService)
        {
            this.jobDirector = jobDirector;
        }

        public Guid PluginGuid { get; protected set; }

        public abstract IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer);
    }
}
