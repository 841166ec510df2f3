/*
 * Turns a tracked application's window title into a document group and document name, using
 * tab-separated rules read from a local and a common rules file. Rules load lazily on first use of
 * the Rules property. Resolving the local path also starts a watcher on that file, and its change
 * event clears the loaded rules so the next lookup rereads both files. GetDocument, Dispose and
 * the change handler share one lock guarding the rules, the watcher and the recent-file cache. A
 * matched result may get a jump-list file path as its name and is stored in the cache, so later
 * calls for the same application can return it before any rule runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NoCache, CallOrder = 11)]
public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
{
    /// <summary>
    /// One parsed rules line: the first two fields are required, and the other three are null when
    /// absent or blank.
    /// </summary>
    private class Rule
    {
        public string ProcessName { get; set; }
        public string TitlePattern { get; set; }
        public string NamePattern { get; set; }
        public string GroupReplacement { get; set; }
        public string NameReplacement { get; set; }
    }

    private readonly string commonRulesDir;
    private readonly string localRulesDir;
    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    private readonly RecentFileCache recentFileCache;

    private string localRulesFilePath;
    private string commonRulesFilePath;
    private Rule[] rules;
    private CustomTitleFileWatcher fileWatcher;
    private readonly object cacheLock = new();

    /// <summary>
    /// The first read also starts the watcher, so watching begins with the first rules load, not in
    /// the constructor; only the local file is watched.
    /// </summary>
    private string LocalRulesFilePath
    {
        get
        {
            if (localRulesFilePath == null)
            {
                localRulesFilePath = GetLocalRulesFilePath();
                StartWatching();
            }

            return localRulesFilePath;
        }
    }

    private string CommonRulesFilePath => commonRulesFilePath ??= GetCommonRulesFilePath();

    /// <summary>
    /// Local rules come first, so they are tried before common ones for the same process. Union
    /// compares Rule objects by reference, so identical lines in both files both stay.
    /// </summary>
    private Rule[] Rules => rules ??= LoadRules(LocalRulesFilePath).Union(LoadRules(CommonRulesFilePath)).ToArray();

    public CustomTitleRetreiver(string commonRulesDir, string localRulesDir,
        JumpListRecentFileRetriever jumpListRecentFileRetriever)
    {
        this.commonRulesDir = commonRulesDir;
        this.localRulesDir = localRulesDir;
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        recentFileCache = new RecentFileCache();
    }

    public string GetCommonRulesFilePath() => Path.Combine(commonRulesDir, "CustomTitleRules.txt");

    public string GetLocalRulesFilePath() => Path.Combine(localRulesDir, "CustomTitleRules.txt");

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        lock (cacheLock)
        {
            if (Rules == null)
                return null;

            // A cached result for this application is returned before any rule is evaluated.
            var cachedDocument = recentFileCache.GetOrClearFromCache(application);
            if (cachedDocument != null)
                return cachedDocument;

            // Process names match ignoring case. The first rule that yields a non-empty group
            // wins; a rule whose replacement matches nothing is skipped.
            foreach (var rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase)))
            {
                string documentGroupName;
                if (rule.GroupReplacement != null)
                {
                    if (!TryReplace(application.WindowTitle, rule.TitlePattern, rule.GroupReplacement, out documentGroupName))
                        continue;
                }
                else
                {
                    // Without a replacement, the group is the first capture group whose trimmed
                    // text is non-empty; e.g. "^(.*) - (.*)$" on " - Report" gives group 1 "" then
                    // group 2 "Report".
                    documentGroupName = "";
                    var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                    if (match.Success && match.Groups.Count >= 2)
                    {
                        for (var i = 1; i < match.Groups.Count; i++)
                        {
                            documentGroupName = match.Groups[i].ToString().Trim();
                            if (!string.IsNullOrEmpty(documentGroupName))
                                break;
                        }
                    }
                }

                // Without a name pattern the name is the group itself.
                string documentName;
                if (rule.NamePattern != null)
                {
                    if (rule.NameReplacement != null)
                    {
                        if (!TryReplace(application.WindowTitle, rule.NamePattern, rule.NameReplacement, out documentName))
                            continue;
                    }
                    else
                    {
                        documentName = "";
                        var match = Regex.Match(application.WindowTitle, rule.NamePattern);
                        if (match.Success && match.Groups.Count >= 2)
                        {
                            for (var i = 1; i < match.Groups.Count; i++)
                            {
                                documentName = match.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(documentName))
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    documentName = documentGroupName;
                }

                // An empty group doesn't end the search; the loop goes on to the next rule for
                // this process.
                if (!string.IsNullOrEmpty(documentGroupName))
                {
                    DocumentInfo documentInfo;

                    if (jumpListRecentFileRetriever.IsEnabled)
                    {
                        // ProcessId must have a value here, since .Value is read; a found recent
                        // file path replaces the title-derived name.
                        var (recentFilePath, canCache) = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId.Value);

                        documentInfo = new DocumentInfo
                        {
                            DocumentGroupName = documentGroupName,
                            DocumentName = recentFilePath ?? documentName,
                            DocumentType = "ApplicationWindow"
                        };

                        if (canCache)
                        {
                            // A result with no jump-list path is cached only once
                            // CheckJumpListFileRetryExceeded(true) returns true, leaving the
                            // lookup to be retried on later calls until then.
                            if (recentFilePath != null || recentFileCache.CheckJumpListFileRetryExceeded(true))
                            {
                                recentFileCache.Cache(application, documentInfo);
                            }
                        }
                    }
                    else
                    {
                        documentInfo = new DocumentInfo
                        {
                            DocumentGroupName = documentGroupName,
                            DocumentName = documentName,
                            DocumentType = "ApplicationWindow"
                        };

                        // With the jump list disabled every matched result is cached.
                        recentFileCache.Cache(application, documentInfo);
                    }
                    return documentInfo;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Each match is rewritten with match.Result, so $1-style references expand per match, and text
    /// outside matches is kept; e.g. "Doc.txt - Editor" with "(.*) - Editor" and "$1" gives
    /// "Doc.txt". Returns false, with result equal to the input, when nothing matched.
    /// </summary>
    private bool TryReplace(string str, string pattern, string repacementPattern, out string result)
    {   
        var countReplacements = 0;

        result = Regex.Replace(str, pattern, match =>
        {
            countReplacements++;
            return match.Result(repacementPattern);
        });

        return countReplacements > 0;
    }

    public void Dispose()
    {
        // Taken under the lock so a concurrent change handler or lookup doesn't see the watcher
        // half torn down.
        lock (cacheLock)
        {
            StopWatching();
        }
    }

    private void StartWatching()
    {
        try
        {
            // The old watcher is detached first so the handler is never attached twice. A failure
            // is only logged; rules still work unwatched, and the cached path stops StartWatching
            // from running again.
            StopWatching();

            fileWatcher = new CustomTitleFileWatcher(localRulesFilePath);
            fileWatcher.Changed += FileWatcher_Changed;
            fileWatcher.Start();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private void StopWatching()
    {
        if(fileWatcher != null)
        {
            fileWatcher.Changed -= FileWatcher_Changed;
            fileWatcher.Stop();
            fileWatcher = null;
        }
    }

    private void FileWatcher_Changed(object sender, EventArgs e)
    {
        lock (cacheLock)
        {
            // Only the rules are reset; the path and watcher stay, and documents already in the
            // recent-file cache are kept.
            rules = null;
        }
    }

    private static Rule[] LoadRules(string path)
    {
        // Stays empty when the file doesn't exist, which yields an empty rule array.
        var lines = "";

        try
        {
            IOHelper.PerformIOActionWithRetry(() =>
            {
                if (File.Exists(path))
                    lines = File.ReadAllText(path, Encoding.UTF8);
            });

            // Lines starting with "#" are skipped, and a line needs a tab after its first
            // character, so one beginning with a tab is dropped.
            return lines.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries)
                       .Where(str => !str.StartsWith("#") && str.IndexOfAny(['\t']) > 0)
                       .Select(str =>
                       {
                           // StringSplitOptions.None keeps empty fields so columns stay in place;
                           // "app\t(.*)\t\t$1" gives a null name pattern and group replacement
                           // "$1".
                           var items = str.Split('\t', StringSplitOptions.None);
                           return new Rule
                           {
                               ProcessName = items[0].Trim(),
                               TitlePattern = items[1].Trim(),
                               NamePattern = GetOptionalField(items, 2),
                               GroupReplacement = GetOptionalField(items, 3),
                               NameReplacement = GetOptionalField(items, 4)
                           };
                       }).ToArray();
        }
        catch (Exception ex)
        {
            // Any read or parse failure leaves this file with no rules instead of breaking
            // lookups.
            ApplicationLog.WriteError(ex);
            return [];
        }
    }

    internal static string GetOptionalField(string[] items, int index)
    {
        if (items.Length <= index)
            return null;

        var item = items[index]?.Trim();
        if (item == null || string.IsNullOrEmpty(item))
            return null;

        return item;
    }

}
