// Plays the host's part: starts the plug-in with the local settings folder given as the first
// argument, then reads windows as "program<TAB>title" lines and prints the document name for each.
using System;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Documents;
using Plugins.CustomTitle;

ServiceLocator.Current.RegisterInstance(new ApplicationSettings { LocalSettingsFolder = args[0] });
using (var plugin = new PluginRegistrator(ServiceLocator.Current))
{
    var retreiver = ServiceLocator.Current.GetInstance<IDocumentRetreiver>();
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var window = line.Split('\t', 2);
        var document = retreiver.GetDocument(new ApplicationInfo { ProcessName = window[0], WindowTitle = window.Length > 1 ? window[1] : "" });
        Console.WriteLine(document == null ? "(no document)" : document.DocumentName);
        Console.Out.Flush();
    }
}
return 0;
