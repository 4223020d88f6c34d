/*
 * Turns a window title into a document name using tab-separated rules read from two
 * CustomTitle.txt files, one under the local settings folder and one beside the entry assembly.
 * Rules load lazily on the first GetDocument and are cached in _rules. Reading the local path for
 * the first time also starts a CustomTitleFileWatcher on it, and that watcher's Changed event
 * clears the cache so the next call reloads both files. All state is guarded by _syncRoot.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Documents;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(CallOrder = 0, DocumentCacheOption = DocumentCacheOption.PerWindow)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly ApplicationSettings _applicationSettings = ServiceLocator.Current.GetInstance<ApplicationSettings>();
        private readonly object _syncRoot = new object();
        private CustomTitleFileWatcher _fileChangeWatcher;
        private string _localRulesFilePath;
        private string _commonRulesFilePath;
        private Rule[] _rules;

        private string LocalRulesFilePath
        {
            get
            {
                if (_localRulesFilePath == null)
                {
                    // The field must be set before CreateFileChangeWatcher runs, because that
                    // method reads this property again; with the order swapped it would recurse
                    // without end.
                    _localRulesFilePath = Path.Combine(Path.Combine(_applicationSettings.LocalSettingsFolder, "Plugins"), "CustomTitle.txt");
                    CreateFileChangeWatcher();
                }
                return _localRulesFilePath;
            }
        }

        private string CommonRulesFilePath
        {
            get
            {
                return _commonRulesFilePath ?? (_commonRulesFilePath = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Plugins"), "CustomTitle.txt"));
            }
        }

        private Rule[] Rules
        {
            get
            {
                // Rule keeps reference equality, so Union drops nothing; local rules come first
                // and so take precedence when both files name the same application.
                return _rules ?? (_rules = GetRulesFromFile(LocalRulesFilePath).Union(GetRulesFromFile(CommonRulesFilePath)).ToArray());
            }
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_syncRoot)
            {
                if (Rules != null)
                {
                    // Only the first rule for the process is tried; if its pattern doesn't match,
                    // later rules for the same process are not consulted.
                    var rule = Rules.FirstOrDefault(r => string.Equals(application.ProcessName, r.ApplicationName, StringComparison.InvariantCultureIgnoreCase));
                    if (rule != null)
                    {
                        Match m;
                        try
                        {
                            m = Regex.Match(application.WindowTitle, rule.RegexRule);
                        }
                        catch (ArgumentException e)
                        {
                            // A malformed pattern gives no document.
                            ApplicationLog.WriteError(e);
                            return null;
                        }
                        // The pattern needs at least one capture group. For the title "report.txt
                        // - Editor" and the pattern "^(.*) - Editor$", group 1 gives "report.txt",
                        // which is used for all three names below.
                        if (m.Success && m.Groups.Count >= 2)
                        {
                            // If every group is empty after trimming, custom stays empty and a
                            // document with empty names is still returned.
                            var custom = "";
                            for (int i = 1; i < m.Groups.Count; i++)
                            {
                                custom = m.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(custom))
                                {
                                    break; // Get first non-empty group
                                }
                            }

                            return new DocumentInfo
                                      {
                                          DocumentDisplayName = custom,
                                          DocumentGroupName = custom,
                                          DocumentName = custom,
                                          DocumentType = DocumentTypes.CustomTitle
                                      };
                        }
                    }
                }
                return null;
            }
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                DisposeFileChangeWatcher();
            }
        }

        private void CreateFileChangeWatcher()
        {
            try
            {
                // Runs under _syncRoot from the property getter, so any existing watcher is
                // stopped before a new one is made.
                DisposeFileChangeWatcher();

                _fileChangeWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                _fileChangeWatcher.Changed += FileChangeWatcher_Changed;
                _fileChangeWatcher.Start();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private void DisposeFileChangeWatcher()
        {
            if (_fileChangeWatcher != null)
            {
                _fileChangeWatcher.Stop();
                _fileChangeWatcher.Changed -= FileChangeWatcher_Changed;
                _fileChangeWatcher = null;
            }
        }

        private void FileChangeWatcher_Changed(object sender, EventArgs e)
        {
            lock (_syncRoot)
            {
                // Clearing the cache is enough, because the next GetDocument rebuilds it from both
                // files. Only the local file is watched, so an edit to the common file alone
                // doesn't clear it.
                _rules = null;
            }
        }

        private static Rule[] GetRulesFromFile(string path)
        {
            try
            {
                var rulesText = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(path))
                    {
                        rulesText = File.ReadAllText(path);
                    }
                });
                // A missing file leaves rulesText empty and yields no rules. A line such as
                // "editor<tab>^(.*) - Editor$" becomes one rule. Lines that start with # or have
                // no tab after the first character are skipped, and any text after a second tab is
                // ignored.
                var rules = rulesText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                return rules.Where(r => !r.StartsWith("#") && r.IndexOfAny(new[] { '\t' }) > 0).Select(r =>
                                   new Rule
                                       {
                                           ApplicationName = r.Split('\t')[0].Trim(),
                                           RegexRule = r.Split('\t')[1].Trim()
                                       }).ToArray();

            }
            catch (Exception e)
            {
                // Any read or parse error is logged and this file contributes no rules, so a bad
                // file doesn't stop the other one from loading.
                ApplicationLog.WriteError(e);
                return new Rule[0];
            }
        }

        private class Rule
        {
            public string ApplicationName { get; set; }

            public string RegexRule { get; set; }
        }
    }
}
