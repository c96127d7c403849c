using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

/// <summary>
/// Timing correlation: how long one location (logger and method) kept writing on one thread of
/// one file before that thread moved on.
/// </summary>
public static class TimingExtractor
{
    /// <summary>The stretches of two or more entries, slowest first.</summary>
    public static IReadOnlyList<TimingRun> BuildRuns(IReadOnlyList<LogEntry> entries)
    {
        var runs = new List<TimingRun>();
        // Each file and thread is its own stream: another thread's lines in between end nothing.
        var open = new Dictionary<(LogFile File, string Thread), List<LogEntry>>();
        foreach (var entry in entries)
        {
            var stream = (entry.File, entry.Thread);
            if (open.TryGetValue(stream, out var stretch)
                && stretch[0].Logger == entry.Logger && stretch[0].Method == entry.Method)
            {
                stretch.Add(entry);
                continue;
            }

            Close(stretch, runs);
            open[stream] = [entry];
        }

        foreach (var stretch in open.Values)
        {
            Close(stretch, runs);
        }

        return [.. runs.OrderByDescending(run => run.Duration)];
    }

    private static void Close(List<LogEntry>? stretch, List<TimingRun> runs)
    {
        if (stretch is not { Count: > 1 })
        {
            return;
        }

        runs.Add(new TimingRun
        {
            Tool = stretch[0].Tool,
            Location = stretch[0].ShortLocation,
            Thread = stretch[0].Thread,
            Start = stretch[0].Timestamp,
            End = stretch[^1].Timestamp,
            EntryCount = stretch.Count,
        });
    }
}
