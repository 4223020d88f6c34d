/*
 * Tests the custom-title document lookup by writing tab-separated rules files into fresh temporary
 * settings folders, registering the plugin through the process-wide ServiceLocator, and asking the
 * resulting IDocumentRetreiver to name fake windows. Start builds each folder and plugin and
 * records both, so the xUnit Dispose can dispose every plugin and delete every folder after each
 * test. Tests that rewrite or move the rules file poll with WaitFor, because the retriever picks
 * up changes asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Documents;
using Plugins.CustomTitle;
using Xunit;

// ServiceLocator.Current is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.CustomTitle.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so the two lists only
    /// ever hold one test's plugins and folders.
    /// </summary>
    public class CustomTitleTests : IDisposable
    {
        private readonly List<PluginRegistrator> _plugins = new List<PluginRegistrator>();
        private readonly List<string> _folders = new List<string>();

        [Fact]
        public void RegisteredRetreiverNamesWindowFromLocalRules()
        {
            var retreiver = Start("notepad\t(.*) - Notepad", out _);

            var document = retreiver.GetDocument(Window("notepad", "notes.txt - Notepad"));

            Assert.Equal("notes.txt", document.DocumentName);
            Assert.Equal("notes.txt", document.DocumentDisplayName);
            Assert.Equal("notes.txt", document.DocumentGroupName);
            Assert.Equal(DocumentTypes.CustomTitle, document.DocumentType);
        }

        [Fact]
        public void RulesAreReadAsWritten()
        {
            // Each line is a program name, a tab, then a regex over the window title; lines that
            // start with # or have no tab give no rule.
            var retreiver = Start(string.Join(Environment.NewLine,
                "#comment\t(.*)",
                "no tab (.*)",
                "Editor\t(.*) - Editor",
                "editor\t(.*)",
                "groups\t(\\d*)\\|(.*)\\|",
                "nogroup\t.*",
                "bad\t(unclosed"), out _);

            Assert.Null(retreiver.GetDocument(Window("#comment", "a")));
            // The process name is matched ignoring case, and of the two editor rules the first one
            // listed is the one applied.
            Assert.Equal("a.cs", retreiver.GetDocument(Window("EDITOR", "a.cs - Editor")).DocumentName);
            // The later "editor\t(.*)" rule would match any title, so null here shows it is not
            // used as a fallback.
            Assert.Null(retreiver.GetDocument(Window("editor", "no match")));
            // Group one captures an empty string and group two captures "  b.cs ", yet the
            // expected name is "b.cs".
            Assert.Equal("b.cs", retreiver.GetDocument(Window("groups", "|  b.cs |")).DocumentName);
            Assert.Null(retreiver.GetDocument(Window("nogroup", "a")));
            // A rule whose regex does not compile yields no document and does not stop the other
            // rules from loading.
            Assert.Null(retreiver.GetDocument(Window("bad", "a")));
            Assert.Null(retreiver.GetDocument(Window("browser", "a")));
            // A settings folder with no rules file gives no match for any window.
            Assert.Null(Start(null, out _).GetDocument(Window("editor", "a - Editor")));
        }

        [Fact]
        public void CommonRulesApplyAndLocalRulesWin()
        {
            // The common rules file lives in a Plugins folder beside the entry assembly, outside
            // the per-test temp folder, so it is deleted in finally.
            var commonFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Plugins");
            var commonPath = Path.Combine(commonFolder, "CustomTitle.txt");
            Directory.CreateDirectory(commonFolder);
            File.WriteAllText(commonPath, "notepad\tcommon (.*)" + Environment.NewLine + "mail\t(.*) - Mail");
            try
            {
                var retreiver = Start("notepad\t(.*)", out _);

                Assert.Equal("inbox", retreiver.GetDocument(Window("mail", "inbox - Mail")).DocumentName);
                // Through the common rule this title would give "a"; getting "common a" shows the
                // local notepad rule replaced it.
                Assert.Equal("common a", retreiver.GetDocument(Window("notepad", "common a")).DocumentName);
            }
            finally
            {
                File.Delete(commonPath);
            }
        }

        [Fact]
        public void LookupFollowsLocalRulesFile()
        {
            var retreiver = Start("notepad\t(.*) - Notepad", out var rulesPath);
            var window = Window("notepad", "a - Notepad");
            Assert.Equal("a", retreiver.GetDocument(window).DocumentName);

            File.WriteAllText(rulesPath, "notepad\t(.*)");
            // Polling is needed because the retriever reloads on a file change notification rather
            // than on the call.
            WaitFor(() => retreiver.GetDocument(window)?.DocumentName == "a - Notepad");

            var folder = Path.GetDirectoryName(rulesPath);
            // Moving the whole folder away must clear the rules, and moving it back must reload
            // them.
            Directory.Move(folder, folder + ".away");
            WaitFor(() => retreiver.GetDocument(window) == null);
            Directory.Move(folder + ".away", folder);
            WaitFor(() => retreiver.GetDocument(window) != null);
        }

        [Fact]
        public void DisposedPluginNoLongerWatches()
        {
            var retreiver = Start("notepad\t(.*) - Notepad", out var rulesPath);
            var window = Window("notepad", "a - Notepad");
            Assert.Equal("a", retreiver.GetDocument(window).DocumentName);

            // Once disposed, the plugin should ignore the rewrite below, so the old rule still
            // yields "a" after a second's wait.
            _plugins[0].Dispose();
            File.WriteAllText(rulesPath, "notepad\t(.*)");
            Thread.Sleep(1000);

            Assert.Equal("a", retreiver.GetDocument(window).DocumentName);
        }

        [Fact]
        public void WatcherStopsWhileItsChangeIsHandled()
        {
            Start(null, out var rulesPath);
            var watcher = new CustomTitleFileWatcher(rulesPath);
            var handling = new ManualResetEventSlim();
            var handlerLock = new object();
            // The handler signals that it has started, then blocks until the test releases
            // handlerLock.
            watcher.Changed += (s, e) => { handling.Set(); lock (handlerLock) { } };
            watcher.Start();

            // Like the retriever's Dispose, stop the watcher while holding the lock its handler needs.
            lock (handlerLock)
            {
                File.WriteAllText(rulesPath, "notepad\t(.*)");
                Assert.True(handling.Wait(TimeSpan.FromSeconds(10)), "no change was raised");
                // Stop runs on another thread; if it waited for the blocked handler it would never
                // finish while the lock is held.
                Assert.True(Task.Run(watcher.Stop).Wait(TimeSpan.FromSeconds(5)), "Stop waited for the handler");
            }
        }

        public void Dispose()
        {
            _plugins.ForEach(p => p.Dispose());
            _folders.ForEach(f => Directory.Delete(f, true));
        }

        private IDocumentRetreiver Start(string localRules, out string rulesPath)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            _folders.Add(folder);
            // Rules are read from <folder>\Plugins\CustomTitle.txt; when localRules is null the
            // folder exists but the file does not.
            rulesPath = Path.Combine(folder, "Plugins", "CustomTitle.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(rulesPath));
            if (localRules != null)
            {
                File.WriteAllText(rulesPath, localRules);
            }

            // Settings pointing at this test's folder are registered before the registrator is
            // built, and the retriever is then fetched from the same locator.
            ServiceLocator.Current.RegisterInstance(new ApplicationSettings { LocalSettingsFolder = folder });
            _plugins.Add(new PluginRegistrator(ServiceLocator.Current));
            return ServiceLocator.Current.GetInstance<IDocumentRetreiver>();
        }

        private static ApplicationInfo Window(string program, string title)
        {
            return new ApplicationInfo { ProcessName = program, WindowTitle = title };
        }

        /// <summary>
        /// Checks the condition every 50 ms and fails the test once 10 seconds pass without it
        /// holding.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "the lookup did not follow the rules file");
                Thread.Sleep(50);
            }
        }
    }
}
