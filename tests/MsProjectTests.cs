/*
 * Asks MsProjectRetriever for the document of a made-up window and captures what it writes to
 * standard error. This checks which processes it handles and that a failed connection is logged
 * rather than thrown.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.MsProject;

namespace Tests;

public class MsProjectTests
{
    /// <summary>
    /// The retriever's answer for a window, and what it logged meanwhile.
    /// </summary>
    private static (DocumentInfo, string) Ask(string process, string title)
    {
        using var host = new PluginHost(TestData.DataDir());
        var retriever = host.DocumentRetrievers.OfType<MsProjectRetriever>().Single();
        var log = new StringWriter();
        // Standard error is swapped for a StringWriter and restored in finally, so a throwing
        // GetDocument cannot leave the console redirected.
        var standardError = Console.Error;
        Console.SetError(log);
        try
        {
            return (retriever.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = 7 }), log.ToString());
        }
        finally
        {
            Console.SetError(standardError);
        }
    }

    [Fact]
    public void GetDocument_OfAnotherProcess_DoesNotAskMsProject()
    {
        // For a process other than winproj, the retriever returns null before attempting anything,
        // so nothing is logged.
        var (document, log) = Ask("notepad", "Plan.mpp - Project");

        Assert.Null(document);
        Assert.Empty(log);
    }

    [Fact]
    public void GetDocument_WhereMsProjectCannotBeReached_GivesNothing()
    {
        // The retriever cannot reach MS Project from the test, so it logs the COMException and
        // returns null.
        var (document, log) = Ask("winproj", "Plan.mpp - Project");

        Assert.Null(document);
        Assert.Contains("COMException", log);
    }
}
