// Stand-in for the host application's per-layer plug-in data store (ILayerDataCache<T>), kept in memory.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace HostStandIns
{
    public class LayerDataCache<T> : ILayerDataCache<T> where T : class, new()
    {
        private readonly Dictionary<Guid, T> data = new Dictionary<Guid, T>();

        public T GetParameters(ITileLayer tileLayer)
        {
            lock (data)
            {
                T parameters;
                return data.TryGetValue(tileLayer.Guid, out parameters) ? parameters : null;
            }
        }

        public T GetOrCreateParameters(ITileLayer tileLayer)
        {
            lock (data)
            {
                T parameters;
                if (!data.TryGetValue(tileLayer.Guid, out parameters))
                {
                    data[tileLayer.Guid] = parameters = new T();
                }
                return parameters;
            }
        }
    }
}
