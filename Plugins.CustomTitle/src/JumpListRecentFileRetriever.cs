using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds the full path of a window's document in the user's automatic jump lists, the recent
/// files that Windows keeps for each application.
/// </summary>
public class JumpListRecentFileRetriever
{
    /// <summary>
    /// Parsed jump lists by file; a file is parsed again only when its last-write time changes.
    /// </summary>
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new();

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// The path of the most recently used entry whose file name is the document group name, or
    /// null; canCache is false when the jump lists could not be read.
    /// </summary>
    public (string recentFilePath, bool canCache) GetRecentFilePathDocument(string documentGroupName, int processId)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            var recentFilePath = Directory.GetFiles(folder, "*.automaticDestinations-ms")
                .SelectMany(file => Load(file).AutomaticDestination.DestListEntries)
                .Where(e => string.Equals(e.Path[(e.Path.LastIndexOfAny(['\\', '/']) + 1)..], documentGroupName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.LastModified)
                .Select(e => e.Path)
                .FirstOrDefault();
            return (recentFilePath, true);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            return (null, false);
        }
    }

    private AutomaticDestinationWithTimestamp Load(string file)
    {
        var lastWriteTime = File.GetLastWriteTimeUtc(file);
        if (!jumpLists.TryGetValue(file, out var jumpList) || jumpList.Timestamp != lastWriteTime)
            jumpLists[file] = jumpList = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), lastWriteTime);

        return jumpList;
    }
}
