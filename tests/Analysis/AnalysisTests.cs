/*
 * Tests the analysis layer on logs that TestLogs writes to a temporary folder and
 * DirectoryLogSource reads back. SessionBuilder cuts the entries into sessions, and RunGrouper
 * merges those sessions into runs. ErrorGrouper clusters errors by the shape of their message,
 * TimingExtractor pairs one method's lines on one thread, and EnvironmentExtractor renders a
 * Markdown report. Each test builds and disposes its own folder; HostStart is the fixture shared
 * by the run test and the report test.
 */
using System.Text;
using FenroNor.PlantToolsLogWatcher.Core.Analysis;
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;
using Xunit;

namespace FenroNor.PlantToolsLogWatcher.Tests.Analysis;

public class AnalysisTests
{
    private const string Sync = "FenroNor.PlantTools.ServerManager.Sync.ProjectSync";
    private const string Export = "FenroNor.PlantTools.Reports.Export.Writer";

    /// <summary>
    /// Two tools that the CAD host starts together, then the server manager alone again an hour
    /// later in the same file; the reports log is Windows-1252.
    /// </summary>
    private static TestLogs HostStart()
    {
        // Registering the code-pages provider is what makes Encoding.GetEncoding(1252) available
        // on .NET, which the reports file below needs.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var logs = new TestLogs();
        // Three server manager lines: a start at 09:00, an error at 09:05, and a second start an
        // hour later with a newer version. The report test expects only the newer version to
        // survive.
        logs.Write("PlantToolsServerManager_2025.log",
            TestLogs.Line("09:00:00,000", "INFO", Sync, "Start", "[Base Initialize] PlantToolsServerManager 3.4.1.0 on Plant 3D 2025")
            + TestLogs.Line("09:05:00,000", "ERROR", Sync, "Pull", "Pull failed")
            + TestLogs.Line("10:00:00,000", "INFO", Sync, "Start", "[Base Initialize] PlantToolsServerManager 3.4.2.0 on Plant 3D 2025"));
        // Written as Windows-1252 so the umlauts become bytes that are not UTF-8, which is why the
        // report test expects this file among the source's NonUtf8Files.
        logs.Write("PlantToolsReports_2025.log",
            TestLogs.Line("09:00:05,000", "INFO", Export, "Start", "[Base Initialize] PlantToolsReports 2.0.0.0 on Plant 3D 2025")
            + TestLogs.Line("09:01:00,000", "WARN", Export, "Save", "Größe überschritten"),
            Encoding.GetEncoding(1252));
        return logs;
    }

    /// <summary>
    /// The source is disposed on return, and callers go on using the entries it returned.
    /// </summary>
    private static IReadOnlyList<LogEntry> Read(TestLogs logs)
    {
        using var source = new DirectoryLogSource(logs.Folder);
        return source.ReadAll();
    }

    /// <summary>
    /// HostStart yields three sessions: each file opens one with a LogFile boundary, and the 10:00
    /// re-initialize opens a third with a BaseInitialize boundary and RestartCount 1. The two 09:00
    /// starts, five seconds apart, group into one host run, while the restart forms its own run, so
    /// there are two runs.
    /// </summary>
    [Fact]
    public void Starts_within_seconds_form_one_run_and_a_restart_a_newer_one()
    {
        using var logs = HostStart();
        var entries = Read(logs);

        var sessions = SessionBuilder.Build(entries);
        var runs = RunGrouper.Group(sessions);

        Assert.Equal([SessionBoundary.LogFile, SessionBoundary.LogFile, SessionBoundary.BaseInitialize], sessions.Select(session => session.Boundary));
        Assert.Equal([0, 0, 1], sessions.Select(session => session.RestartCount));
        Assert.Equal(2, runs.Count);

        // The newer run comes first and is keyed by the last entry, the 10:00 start, which still
        // counts as active.
        var restart = runs[0];
        Assert.Equal(LogRunKey.For(entries[^1]), restart.Id);
        Assert.False(restart.IsHostGrouped);
        Assert.True(restart.IsActive);

        // Worked numbers: server manager start and error plus reports start and warning make 4
        // entries and 1 error, and the span from 09:00:00 to the 09:05:00 error gives 5 minutes.
        // Tools are listed in start order.
        var host = runs[1];
        Assert.Equal(LogRunKey.For(entries[0]), host.Id);
        Assert.True(host.IsHostGrouped);
        Assert.Equal(["PlantToolsServerManager", "PlantToolsReports"], host.Tools.Select(tool => tool.DisplayName));
        Assert.Equal((4, 1), (host.EntryCount, host.ErrorCount));
        Assert.Equal(TimeSpan.FromMinutes(5), host.Duration);
        // The server manager started again, so the newer run has taken over from this one.
        Assert.False(host.IsActive);
    }

    /// <summary>
    /// The two starts are 30 seconds apart, well within the window that joined the host starts.
    /// Because the same tool starts twice, each start still gets its own run.
    /// </summary>
    [Fact]
    public void Same_tool_restarting_within_the_window_is_a_new_run()
    {
        using var logs = new TestLogs();
        logs.Write("PlantToolsReports_2025.log",
            TestLogs.Line("09:00:00,000", "INFO", Export, "Start", "[Base Initialize] PlantToolsReports 2.0.0.0 on Plant 3D 2025")
            + TestLogs.Line("09:00:30,000", "INFO", Export, "Start", "[Base Initialize] PlantToolsReports 2.0.0.0 on Plant 3D 2025"));

        Assert.Equal(2, RunGrouper.Group(SessionBuilder.Build(Read(logs))).Count);
    }

    /// <summary>
    /// The gaps are 25 and 35 minutes, and only the 35-minute gap cuts a TimeGap session, giving
    /// sizes 2 and 1. No start marker separates the sessions, so both stay in one run of 3 entries.
    /// </summary>
    [Fact]
    public void A_long_silence_cuts_a_time_gap_session_but_no_new_run()
    {
        using var logs = new TestLogs();
        logs.Write("PlantToolsReports_2025.log",
            TestLogs.Line("09:00:00,000", "INFO", Export, "Save", "a")
            + TestLogs.Line("09:25:00,000", "INFO", Export, "Save", "b")
            + TestLogs.Line("10:00:00,000", "INFO", Export, "Save", "c"));

        var sessions = SessionBuilder.Build(Read(logs));

        Assert.Equal([SessionBoundary.LogFile, SessionBoundary.TimeGap], sessions.Select(session => session.Boundary));
        Assert.Equal([2, 1], sessions.Select(session => session.EntryCount));
        Assert.Equal(3, Assert.Single(RunGrouper.Group(sessions)).EntryCount);
    }

    /// <summary>
    /// The four timeouts differ only in a decimal or hex number, quoting and a drive, UNC or bare
    /// path, and the two later errors differ in quoted text and a GUID. That gives two shapes. With
    /// Error as the floor, the WARN timeout drops out while FATAL stays, so the first group counts
    /// 3 and keeps the first message's text.
    /// </summary>
    [Fact]
    public void Errors_that_differ_in_variable_parts_form_one_group()
    {
        using var logs = new TestLogs();
        logs.Write("PlantToolsReports_2025.log",
            TestLogs.Line("09:00:00,000", "INFO", Export, "Start", "loaded")
            + TestLogs.Line("09:00:01,000", "ERROR", Export, "Save", @"Timeout after 30 ms on 'C:\a.db'")
            + TestLogs.Line("09:00:02,000", "FATAL", Export, "Save", @"Timeout after 4500 ms on D:\b\c.db")
            + TestLogs.Line("09:00:03,000", "WARN", Export, "Save", "Timeout after 1 ms on 'x'")
            + TestLogs.Line("09:00:04,000", "ERROR", Export, "Save", @"Timeout after 0x1F ms on \\srv\share\x.db")
            + TestLogs.Line("09:23:00,000", "ERROR", Export, "Save", "Can't write 'a' for 3f2504e0-4f89-11d3-9a0c-0305e82c3301")
            + TestLogs.Line("09:24:00,000", "ERROR", Export, "Save", "Can't write 'b' for 9a8b7c6d-1111-2222-3333-abcdefabcdef"));

        var groups = ErrorGrouper.Group(Read(logs), LogLevel.Error);

        Assert.Equal(2, groups.Count);
        Assert.Equal(@"Timeout after 30 ms on 'C:\a.db'", groups[0].Message);
        Assert.Equal(3, groups[0].Count);
        // All three counted timeouts fall within the first seconds of the loaded span, so they
        // share slice 0.
        Assert.Equal(3, groups[0].Histogram[0]);
        // The last moment of the loaded span falls into the last slice.
        Assert.Equal(2, groups[1].Histogram[^1]);
        Assert.Equal(ErrorGrouper.HistogramSlices, groups[1].Histogram.Count);
    }

    /// <summary>
    /// Thread 5 logs Load at 09:00:00 and again at 09:00:09.5, giving one run of 9.5 seconds with
    /// two entries. The thread 6 line in between does not break it. After Save on thread 5, the
    /// lone Load at 09:00:20 yields no second run.
    /// </summary>
    [Fact]
    public void A_method_logging_on_one_thread_gives_a_timing_run()
    {
        using var logs = new TestLogs();
        logs.Write("PlantToolsReports_2025.log",
            TestLogs.Line("09:00:00,000", "INFO", Export, "Load", "begin", "5")
            + TestLogs.Line("09:00:02,000", "INFO", Export, "Other", "meanwhile", "6")
            + TestLogs.Line("09:00:09,500", "INFO", Export, "Load", "end", "5")
            + TestLogs.Line("09:00:10,000", "INFO", Export, "Save", "next", "5")
            + TestLogs.Line("09:00:20,000", "INFO", Export, "Load", "again", "5"));

        var run = Assert.Single(TimingExtractor.BuildRuns(Read(logs)));

        // Location joins the logger's last name segment and the method.
        Assert.Equal("Writer ▸ Load", run.Location);
        Assert.Equal(TimeSpan.FromSeconds(9.5), run.Duration);
        Assert.Equal(2, run.EntryCount);
    }

    [Fact]
    public void The_report_names_each_module_and_the_windows_1252_file()
    {
        using var logs = HostStart();
        using var source = new DirectoryLogSource(logs.Folder);
        var entries = source.ReadAll();

        var markdown = EnvironmentExtractor.ToMarkdown(EnvironmentExtractor.Extract(entries, 2, source.NonUtf8Files));

        Assert.Contains("| PlantToolsServerManager | 3.4.2.0 | Plant 3D 2025 |", markdown);
        Assert.Contains("| PlantToolsReports | 2.0.0.0 | Plant 3D 2025 |", markdown);
        Assert.DoesNotContain("3.4.1.0", markdown);
        Assert.Contains("- " + logs.PathOf("PlantToolsReports_2025.log"), markdown);
        Assert.Contains("No log entries", EnvironmentExtractor.ToMarkdown(EnvironmentReport.Empty));
    }
}
