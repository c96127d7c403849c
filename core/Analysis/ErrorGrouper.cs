using System.Text.RegularExpressions;
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

/// <summary>
/// Groups the entries where the same location logs the same message apart from its variable
/// parts: quoted text, paths, GUIDs, hex ids and numbers.
/// </summary>
public static partial class ErrorGrouper
{
    /// <summary>How many equal slices of the loaded time span a group's histogram has.</summary>
    public const int HistogramSlices = 24;

    // Quoted text first, so that a quoted path or number counts as one part; a single quote right
    // after a letter is an apostrophe ("can't"), not a quote.
    [GeneratedRegex("""
        "[^"]*"|(?<!\w)'[^']*'|[A-Za-z]:\\[^\s"']*|\\\\[^\s"']+|\b[0-9A-Fa-f]{8}(?:-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\b|\b0x[0-9A-Fa-f]+\b|\d+
        """, RegexOptions.CultureInvariant)]
    private static partial Regex VariablePart();

    /// <summary>The groups of the entries at or above <paramref name="minimumLevel"/>, most frequent first.</summary>
    public static IReadOnlyList<ErrorGroup> Group(IReadOnlyList<LogEntry> entries, LogLevel minimumLevel)
    {
        if (entries.Count == 0)
        {
            return [];
        }

        var from = entries.Min(entry => entry.Timestamp);
        var spanTicks = (entries.Max(entry => entry.Timestamp) - from).Ticks;
        return [.. entries
            .Where(entry => entry.Level >= minimumLevel)
            .GroupBy(entry => entry.ShortLocation + "\n" + VariablePart().Replace(entry.Message, "*"), StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .Select(group =>
            {
                var histogram = new int[HistogramSlices];
                foreach (var entry in group)
                {
                    // The last moment of the span belongs to the last slice.
                    var slice = spanTicks == 0 ? 0 : (entry.Timestamp - from).Ticks * HistogramSlices / spanTicks;
                    histogram[Math.Min(HistogramSlices - 1, (int)slice)]++;
                }

                var first = group.First();
                return new ErrorGroup
                {
                    Message = first.Message,
                    Location = first.ShortLocation,
                    Level = group.Max(entry => entry.Level),
                    Count = group.Count(),
                    FirstSeen = group.Min(entry => entry.Timestamp),
                    LastSeen = group.Max(entry => entry.Timestamp),
                    Tools = [.. group.Select(entry => entry.Tool).DistinctBy(LogFileNaming.GetFamilyKey)],
                    Histogram = histogram,
                };
            })];
    }
}
