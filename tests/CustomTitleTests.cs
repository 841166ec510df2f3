/*
 * Drives the custom-title retriever through a PluginHost over a new data folder per test, asking
 * the host's CustomTitleRetreiver for a window's document by process, title and process id. Rules
 * are tab-separated lines in that folder's CustomTitleRules.txt. The tests cover how start-up sets
 * up that file, how a rule maps a title to names, that an edit of the file takes effect while the
 * host runs, and the full path read from a jump list when setting f34 is on.
 */
using System.Resources;
using System.Text;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    /// <summary>
    /// Read from the plug-in assembly's own resources, so the test follows the shipped initial
    /// rules instead of holding a copy of them.
    /// </summary>
    private static readonly string InitialRules = new ResourceManager("Plugins.CustomTitle.Resource", typeof(CustomTitlePlugin).Assembly).GetString("InitialRules");

    /// <summary>
    /// Ends with a newline too: Rules("a", "b") gives a, newline, b, newline.
    /// </summary>
    private static string Rules(params string[] lines) => string.Join(Environment.NewLine, lines) + Environment.NewLine;

    private static DocumentInfo Document(PluginHost host, string process, string title, int processId = 1)
    {
        return host.Get<CustomTitleRetreiver>().GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = processId });
    }

    [Fact]
    public void Start_WritesTheInitialRulesAndMovesACustomizedOldDefaultFile()
    {
        // An empty folder gets the initial rules written. An f33 file whose text differs from them
        // becomes CustomTitleRules.txt with its text kept. An f33 file equal to them is removed,
        // and an existing CustomTitleRules.txt is left as it was.
        var fresh = TestData.DataDir();
        using (new PluginHost(fresh))
            Assert.Equal(InitialRules, File.ReadAllText(Path.Combine(fresh, "CustomTitleRules.txt")));

        var customized = TestData.DataDir(("f33", "notepad\t(.*)"));
        using (new PluginHost(customized))
        {
            Assert.False(File.Exists(Path.Combine(customized, "f33")));
            Assert.Equal("notepad\t(.*)", File.ReadAllText(Path.Combine(customized, "CustomTitleRules.txt")));
        }

        var untouched = TestData.DataDir(("f33", InitialRules), ("CustomTitleRules.txt", "mine"));
        using (new PluginHost(untouched))
        {
            Assert.False(File.Exists(Path.Combine(untouched, "f33")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(untouched, "CustomTitleRules.txt")));
        }
    }

    [Fact]
    public void GetDocument_AppliesTheRulesOfTheWindowsProcess()
    {
        // The fields are process, title pattern, document pattern and replacement, and a line
        // starting with # is no rule. For winword the blank document pattern leaves both names to
        // Doc: $1, giving Doc: report.docx. For excel the group takes budget.xlsx from the first
        // pattern and the document takes budget from the second.
        using var host = new PluginHost(TestData.DataDir(("CustomTitleRules.txt", Rules(
            "#calc\t(.*)",
            "notepad\t(.*) - Notepad",
            "winword\t^(.*) - Word$\t\tDoc: $1",
            "excel\t^(.*) - Excel\t^(.*)\\.xlsx - Excel"))));

        // Notepad matches the rule written for notepad, so process names are compared regardless
        // of case.
        var notepad = Document(host, "Notepad", "todo.txt - Notepad");
        Assert.Equal(("todo.txt", "todo.txt", "ApplicationWindow"), (notepad.DocumentGroupName, notepad.DocumentName, notepad.DocumentType));
        // A repeated process and title return the very same object, so results are kept per title.
        Assert.Same(notepad, Document(host, "Notepad", "todo.txt - Notepad"));
        var word = Document(host, "winword", "report.docx - Word");
        Assert.Equal(("Doc: report.docx", "Doc: report.docx"), (word.DocumentGroupName, word.DocumentName));
        var excel = Document(host, "excel", "budget.xlsx - Excel");
        Assert.Equal(("budget.xlsx", "budget"), (excel.DocumentGroupName, excel.DocumentName));
        // Rules are picked by process: a title that fits the notepad pattern still gives null
        // under another process.
        Assert.Null(Document(host, "code", "todo.txt - Notepad"));
        Assert.Null(Document(host, "#calc", "42"));
    }

    [Fact]
    public void GetDocument_FollowsAnEditOfTheRulesFile()
    {
        var dataDir = TestData.DataDir(("CustomTitleRules.txt", Rules("notepad\t(.*) - Notepad")));
        using var host = new PluginHost(dataDir);
        Assert.Equal("a.txt", Document(host, "notepad", "a.txt - Notepad").DocumentGroupName);

        File.WriteAllText(Path.Combine(dataDir, "CustomTitleRules.txt"), Rules("notepad\t(.*) - Notepad\t\tEdited $1"));

        // The edit is picked up in the background, so this polls every 50 ms for up to 100 tries.
        // Each try needs a new title, because a title seen before returns its kept document.
        var title = Enumerable.Range(0, 100).Select(i => $"{i}.txt - Notepad")
            .FirstOrDefault(t => { Thread.Sleep(50); return Document(host, "notepad", t).DocumentGroupName.StartsWith("Edited"); });
        Assert.NotNull(title);
    }

    /// <summary>
    /// A jump list with the given recent files (path, last use), in the DestList format of version 3.
    /// </summary>
    private static void WriteJumpList(string path, params (string path, DateTime lastUse)[] entries)
    {
        // Header: version, entry count, 24 zero bytes. Each entry: 100 zero bytes, last use as an
        // 8-byte UTC file time, 20 zero bytes, path length in characters, the UTF-16 path, then 4
        // zero bytes. For C:\Docs\report.docx (19 characters) an entry is 130 + 38 + 4 = 172
        // bytes.
        var destList = new MemoryStream();
        var writer = new BinaryWriter(destList);
        writer.Write(3);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            writer.Write(new byte[100]);
            writer.Write(entry.lastUse.ToFileTimeUtc());
            writer.Write(new byte[20]);
            writer.Write((ushort)entry.path.Length);
            writer.Write(Encoding.Unicode.GetBytes(entry.path));
            writer.Write(new byte[4]);
        }
        using var root = RootStorage.Create(path);
        using var stream = root.CreateStream("DestList");
        stream.Write(destList.ToArray());
    }

    [Fact]
    public void GetDocument_WithJumpListsOn_GivesTheRecentFilesFullPath()
    {
        var appData = TestData.DataDir();
        var jumpLists = Directory.CreateDirectory(Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations")).FullName;
        WriteJumpList(Path.Combine(jumpLists, "word.automaticDestinations-ms"),
            (@"C:\Old\report.docx", TestData.Day.AddDays(-2)),
            (@"C:\Docs\report.docx", TestData.Day),
            (@"C:\Docs\notes.docx", TestData.Day.AddDays(1)));
        // On Unix, .NET takes the application-data folder from XDG_CONFIG_HOME, so pointing it at
        // appData lets the plug-in find the jump list. The variable is process-wide, so finally
        // restores it.
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        try
        {
            using var host = new PluginHost(TestData.DataDir(("settings.json", new { f34 = true }), ("CustomTitleRules.txt", Rules("winword\t(.*) - Word"))));

            var document = Document(host, "winword", "report.docx - Word", 42);

            // Of the two report.docx entries, the one last used on Day wins over the one from two
            // days earlier. notes.docx is newer but has another name. The group name stays the
            // title's match.
            Assert.Equal(("report.docx", @"C:\Docs\report.docx"), (document.DocumentGroupName, document.DocumentName));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }
    }
}
