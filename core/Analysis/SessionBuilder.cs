using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

/// <summary>
/// Cuts the entries into sessions: one for each module start (part of a log file family), cut
/// again where the module was silent for longer than <see cref="MaxGapMinutes"/>.
/// </summary>
public static class SessionBuilder
{
    /// <summary>More silence than this between two entries of one module start begins a new session.</summary>
    public const int MaxGapMinutes = 30;

    /// <summary>The sessions of the entries, in start order.</summary>
    public static IReadOnlyList<Session> Build(IReadOnlyList<LogEntry> entries)
    {
        var maxGap = TimeSpan.FromMinutes(MaxGapMinutes);
        var open = new Dictionary<string, Stretch>(StringComparer.Ordinal);
        var stretches = new List<Stretch>();
        foreach (var entry in entries)
        {
            var key = LogRunKey.For(entry);
            if (!open.TryGetValue(key, out var stretch) || entry.Timestamp - stretch.End > maxGap)
            {
                stretch = new Stretch(entry, key, stretch is null ? entry.PartBoundary : SessionBoundary.TimeGap);
                open[key] = stretch;
                stretches.Add(stretch);
            }

            stretch.End = entry.Timestamp > stretch.End ? entry.Timestamp : stretch.End;
            stretch.EntryCount++;
            stretch.ErrorCount += entry.Level >= LogLevel.Error ? 1 : 0;
        }

        // A family's parts in start order: a part's place among them is the number of restarts before it.
        var partStartsByFamily = stretches
            .GroupBy(stretch => stretch.Family, StringComparer.Ordinal)
            .ToDictionary(
                family => family.Key,
                family => family.Select(stretch => stretch.First.PartStart).Distinct().Order().ToList(),
                StringComparer.Ordinal);

        return [.. stretches
            .OrderBy(stretch => stretch.First.Timestamp)
            .Select(stretch => new Session
            {
                Tool = stretch.First.Tool,
                Key = stretch.Key,
                Start = stretch.First.Timestamp,
                End = stretch.End,
                Boundary = stretch.Boundary,
                EntryCount = stretch.EntryCount,
                ErrorCount = stretch.ErrorCount,
                RestartCount = partStartsByFamily[stretch.Family].IndexOf(stretch.First.PartStart),
            })];
    }

    /// <summary>A session while it is being collected.</summary>
    private sealed class Stretch(LogEntry first, string key, SessionBoundary boundary)
    {
        public LogEntry First { get; } = first;
        public string Key { get; } = key;
        public string Family { get; } = LogFileNaming.GetFamilyKey(first.Tool);
        public SessionBoundary Boundary { get; } = boundary;
        public DateTime End { get; set; } = first.Timestamp;
        public int EntryCount { get; set; }
        public int ErrorCount { get; set; }
    }
}
