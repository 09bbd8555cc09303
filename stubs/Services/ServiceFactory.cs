// Stand-in for the host application's service registry (IServiceFactory): the host registers its services here.
using System;
using System.Collections.Generic;
using Maps.Common.Services.ServiceContainer;

namespace HostStandIns
{
    public class ServiceFactory : IServiceFactory
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Register<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            object service;
            if (!services.TryGetValue(typeof(T), out service))
            {
                throw new InvalidOperationException("No service registered for " + typeof(T).Name + ".");
            }
            return (T)service;
        }
    }
}
