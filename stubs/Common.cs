// Stand-in for the host program's settings and service locator, which are not on these machines.
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;

namespace Finkit.ManicTime.Common
{
    /// <summary>
    /// The host's settings; the plug-in reads its rules from under the local settings folder.
    /// </summary>
    public class ApplicationSettings
    {
        public string LocalSettingsFolder { get; set; }
    }

    /// <summary>
    /// The host's registry of instances by type, which it also hands to plug-ins to register with.
    /// </summary>
    public class ServiceLocator : IServiceRegistry
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static ServiceLocator Current { get; } = new ServiceLocator();

        public T GetInstance<T>()
        {
            lock (_instances)
            {
                return (T)_instances[typeof(T)];
            }
        }

        public void RegisterInstance<T>(T instance)
        {
            lock (_instances)
            {
                _instances[typeof(T)] = instance;
            }
        }
    }
}
