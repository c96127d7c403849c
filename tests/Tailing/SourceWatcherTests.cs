/*
 * Exercises SourceWatcher as it runs after an initial ReadAll over a DirectoryLogSource. Watching
 * writes the files, reads them once, starts the watcher with a 20 ms poll interval and feeds its
 * three events into blocking collections. Each test can then wait on those collections with a
 * timeout. The tests cover appended and split lines, a new file, truncation versus rotation, a
 * failing read that does not stop watching, and silence after dispose.
 */
using System.Collections.Concurrent;
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;
using FenroNor.PlantToolsLogWatcher.Core.Tailing;
using Xunit;

namespace FenroNor.PlantToolsLogWatcher.Tests.Tailing;

public class SourceWatcherTests
{
    private const string Log = "PlantToolsServerManager.log";
    private const string Logger = "FenroNor.PlantTools.ServerManager.Sync.ProjectSync";

    /// <summary>The watcher as the program starts it: after ReadAll, polling the folder.</summary>
    private sealed class Watching : IDisposable
    {
        public readonly TestLogs Logs = new();
        /// <summary>
        /// Blocking collections let the test thread wait, with a timeout, for events raised by the
        /// watcher on whatever thread it uses.
        /// </summary>
        public readonly BlockingCollection<LogEntry> Entries = [];
        public readonly BlockingCollection<TailChange> Changes = [];
        public readonly BlockingCollection<Exception> Errors = [];
        public readonly IReadOnlyList<LogEntry> Initial;
        public readonly SourceWatcher Watcher;
        private readonly DirectoryLogSource _source;

        public Watching(string firstLines, string? rolledLines = null)
        {
            Logs.Write(Log, firstLines);
            if (rolledLines is not null)
            {
                // The optional rolled copy is written before the first read, so the initial state
                // already holds a two-file family.
                Logs.Write(Log + ".1", rolledLines);
            }

            _source = new DirectoryLogSource(Logs.Folder);
            // The initial read happens before Start, and the tests compare the run keys of later
            // entries against these.
            Initial = _source.ReadAll();
            Watcher = new SourceWatcher(_source, TimeSpan.FromMilliseconds(20));
            Watcher.EntriesAdded += (_, e) => { foreach (var entry in e.Entries) Entries.Add(entry); };
            Watcher.SourceChanged += (_, e) => Changes.Add(e.Change);
            Watcher.Error += (_, e) => Errors.Add(e.Exception);
            Watcher.Start();
        }

        public LogEntry Next()
        {
            // Waits up to five seconds, then fails the test with a message instead of hanging.
            Assert.True(Entries.TryTake(out var entry, TimeSpan.FromSeconds(5)), "no entry arrived");
            return entry;
        }

        public void Dispose()
        {
            // The watcher is disposed first, so polling stops before the source and the folder go
            // away.
            Watcher.Dispose();
            _source.Dispose();
            Logs.Dispose();
        }
    }

    private static string Line(string time, string message) => TestLogs.Line(time, "INFO", Logger, "Pull", message);

    [Fact]
    public void Appended_lines_arrive_once_and_a_line_written_in_two_parts_as_one_entry()
    {
        using var w = new Watching(Line("09:00:00,000", "first"));
        var half = Line("09:00:01,000", "second");
        // The first 20 characters end inside the date and time prefix. The 100 ms pause spans
        // several 20 ms polls, so the watcher sees a partial line and must still deliver one whole
        // entry once the rest arrives.
        w.Logs.Append(Log, half[..20]);
        Thread.Sleep(100);
        w.Logs.Append(Log, half[20..] + "   at Pull()\r\n");

        var second = w.Next();
        Assert.Equal("second", second.Message);
        w.Logs.Append(Log, Line("09:00:02,000", "third"));
        Assert.Equal("third", w.Next().Message);
        Assert.Equal("   at Pull()", second.Continuation);
        // Appended lines keep the run key of the lines read at start.
        Assert.Equal(LogRunKey.For(w.Initial[0]), LogRunKey.For(second));
        // No entry is left over, so each line arrived exactly once.
        Assert.Empty(w.Entries);
    }

    [Fact]
    public void A_new_log_file_arrives()
    {
        using var w = new Watching(Line("09:00:00,000", "first"));
        w.Logs.Write("PlantToolsReports_Exe.log", Line("09:00:05,000", "report"));

        var entry = w.Next();
        Assert.Equal("report", entry.Message);
        Assert.True(entry.Tool.IsStandaloneExe);
    }

    [Fact]
    public void A_cleared_file_is_a_truncation_and_starts_a_new_part()
    {
        using var w = new Watching(Line("09:00:00,000", "first") + Line("09:00:01,000", "second"));
        // Overwriting with shorter text shrinks the live file.
        w.Logs.Write(Log, Line("10:00:00,000", "again"));

        var entry = w.Next();
        Assert.Equal(TailChange.Truncation, w.Changes.Take());
        Assert.Equal(SessionBoundary.LogRestart, entry.PartBoundary);
        Assert.DoesNotContain(LogRunKey.For(entry), w.Initial.Select(LogRunKey.For));
    }

    [Fact]
    public void A_cleared_file_beside_an_older_larger_rolled_copy_is_a_truncation()
    {
        // Ten lines from 08:00:00 to 08:00:09 make the rolled copy larger than the cleared live
        // file. The test expects a truncation all the same, not a rotation.
        var older = string.Concat(Enumerable.Range(0, 10).Select(i => Line($"08:00:0{i},000", $"old {i}")));
        using var w = new Watching(Line("09:00:00,000", "first") + Line("09:00:01,000", "second"), older);
        w.Logs.Write(Log, Line("10:00:00,000", "again"));

        var entry = w.Next();
        Assert.Equal("again", entry.Message);
        Assert.Equal(TailChange.Truncation, w.Changes.Take());
        Assert.Equal(SessionBoundary.LogRestart, entry.PartBoundary);
        Assert.DoesNotContain(LogRunKey.For(entry), w.Initial.Select(LogRunKey.For));
        Assert.Empty(w.Entries);
    }

    [Fact]
    public void A_rolled_file_is_a_rotation_and_goes_on_in_the_same_part()
    {
        using var w = new Watching(Line("09:00:00,000", "first") + Line("09:00:01,000", "second"));
        // Moving the live file to .1 and writing a new one is the rotation case. The new entry
        // keeps the initial run key.
        File.Move(w.Logs.PathOf(Log), w.Logs.PathOf(Log + ".1"));
        w.Logs.Write(Log, Line("09:00:02,000", "rolled"));

        var entry = w.Next();
        Assert.Equal("rolled", entry.Message);
        Assert.Equal(TailChange.Rotation, w.Changes.Take());
        Assert.Equal(LogRunKey.For(w.Initial[0]), LogRunKey.For(entry));
        Assert.Empty(w.Entries);
    }

    [Fact]
    public void A_read_that_fails_raises_error_and_watching_goes_on()
    {
        using var w = new Watching(Line("09:00:00,000", "first"));
        // A log file whose target is gone cannot be opened.
        File.CreateSymbolicLink(w.Logs.PathOf("PlantToolsReports.log"), w.Logs.PathOf("gone"));

        Assert.True(w.Errors.TryTake(out var error, TimeSpan.FromSeconds(5)));
        Assert.IsAssignableFrom<IOException>(error);
        // Removing the broken link lets the next polls succeed.
        File.Delete(w.Logs.PathOf("PlantToolsReports.log"));
        w.Logs.Append(Log, Line("09:00:01,000", "after"));
        Assert.Equal("after", w.Next().Message);
    }

    [Fact]
    public void Nothing_arrives_after_dispose()
    {
        using var w = new Watching(Line("09:00:00,000", "first"));
        w.Watcher.Dispose();
        w.Logs.Append(Log, Line("09:00:01,000", "late"));

        // 300 ms spans about fifteen poll intervals.
        Assert.False(w.Entries.TryTake(out _, TimeSpan.FromMilliseconds(300)));
    }
}
