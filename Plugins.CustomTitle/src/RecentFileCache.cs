using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Holds the document of the last window asked about (process id and title), so that the same
/// window is not looked up again; a question about another window clears it.
/// </summary>
public class RecentFileCache
{
    private const int MaxJumpListFileRetries = 3;

    private int? processId;
    private string windowTitle;
    private DocumentInfo document;
    private int jumpListFileRetries;

    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        if (processId == application.ProcessId && windowTitle == application.WindowTitle)
            return document;

        processId = application.ProcessId;
        windowTitle = application.WindowTitle;
        document = null;
        jumpListFileRetries = 0;
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
    {
        processId = application.ProcessId;
        windowTitle = application.WindowTitle;
        document = documentInfo;
    }

    /// <summary>
    /// Counts a jump-list miss for the cached window when asked to, and tells whether the misses
    /// have passed the limit.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool countMiss)
    {
        if (countMiss)
            jumpListFileRetries++;

        return jumpListFileRetries > MaxJumpListFileRetries;
    }
}
