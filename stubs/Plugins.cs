// Stand-in for the host program's plug-in types, which are not on these machines.
using System;

namespace Finkit.ManicTime.Plugins
{
    /// <summary>
    /// Marks the class that the host creates, with its registry, to start a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    /// <summary>
    /// Where a plug-in registers the instances it offers to the host.
    /// </summary>
    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
    }
}
