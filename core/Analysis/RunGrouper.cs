using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

/// <summary>
/// Groups sessions into runs: one run per module start, except that the starts of different
/// tools within <see cref="HostWindowSeconds"/> of the group's first start are one run (the CAD
/// host loading its plug-ins together).
/// </summary>
public static class RunGrouper
{
    /// <summary>How long after a run's first start another tool's start still joins it.</summary>
    public const int HostWindowSeconds = 120;

    /// <summary>The runs of the sessions, newest first.</summary>
    public static IReadOnlyList<LogRun> Group(IReadOnlyList<Session> sessions)
    {
        var window = TimeSpan.FromSeconds(HostWindowSeconds);
        var parts = sessions
            .GroupBy(session => session.Key, StringComparer.Ordinal)
            .Select(part => new Part(part.Key, part.First().Tool, LogFileNaming.GetFamilyKey(part.First().Tool), [.. part]))
            .OrderBy(part => part.Start)
            .ThenBy(part => part.Key, StringComparer.Ordinal);

        var groups = new List<List<Part>>();
        foreach (var part in parts)
        {
            var last = groups.Count > 0 ? groups[^1] : null;
            // A tool that starts again within the window is a new run, not a second tool of this one.
            if (last is not null && part.Start - last[0].Start <= window && last.All(other => other.Family != part.Family))
            {
                last.Add(part);
            }
            else
            {
                groups.Add([part]);
            }
        }

        var runs = new List<LogRun>(groups.Count);
        var takenOver = new HashSet<string>(StringComparer.Ordinal);
        for (var i = groups.Count - 1; i >= 0; i--)
        {
            var group = groups[i];
            var groupSessions = group.SelectMany(part => part.Sessions).ToList();
            runs.Add(new LogRun
            {
                Id = group[0].Key,
                FileKeys = [.. group.Select(part => part.Key)],
                Tools = [.. group.Select(part => part.Tool)],
                Start = groupSessions.Min(session => session.Start),
                End = groupSessions.Max(session => session.End),
                IsActive = group.All(part => !takenOver.Contains(part.Family)),
                EntryCount = groupSessions.Sum(session => session.EntryCount),
                ErrorCount = groupSessions.Sum(session => session.ErrorCount),
            });
            takenOver.UnionWith(group.Select(part => part.Family));
        }

        return runs;
    }

    /// <summary>One module start with its sessions.</summary>
    private sealed record Part(string Key, ToolRef Tool, string Family, List<Session> Sessions)
    {
        public DateTime Start { get; } = Sessions.Min(session => session.Start);
    }
}
