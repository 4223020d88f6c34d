/*
 * Registers a single CustomTitleRetreiver as the IDocumentRetreiver instance when the plugin
 * loads. It is disposed along with the plugin, which stops its file watcher.
 */
using System;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Documents;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class PluginRegistrator : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;

        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            _customTitleRetreiver = new CustomTitleRetreiver();
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(_customTitleRetreiver);
        }

        public void Dispose()
        {
            _customTitleRetreiver.Dispose();
        }
    }
}
