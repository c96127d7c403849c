using System.Globalization;

namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// One module start, or the starts of several tools that began within a short time of each
/// other (see RunGrouper).
/// </summary>
public sealed class LogRun
{
    /// <summary>The key of the run's first start; it stays the same while entries are appended.</summary>
    public required string Id { get; init; }

    /// <summary>The LogRunKeys of the starts in the run.</summary>
    public required IReadOnlyList<string> FileKeys { get; init; }

    public required IReadOnlyList<ToolRef> Tools { get; init; }

    public required DateTime Start { get; init; }
    public required DateTime End { get; init; }
    public TimeSpan Duration => End - Start;

    /// <summary>Several tools' starts grouped by their start time.</summary>
    public bool IsHostGrouped => FileKeys.Count > 1;

    /// <summary>No newer run has taken over its tools.</summary>
    public required bool IsActive { get; init; }

    public required int EntryCount { get; init; }
    public required int ErrorCount { get; init; }
    public bool IsClean => ErrorCount == 0;

    /// <summary>The start time, as the rail and the run header show it.</summary>
    public string DisplayName => Start.ToString("dd/MM HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>The tool's name, or the number of tools and their names.</summary>
    public string ToolSummary => Tools.Count == 1
        ? Tools[0].DisplayName
        : Tools.Count + " tools: " + string.Join(", ", Tools.Select(tool => tool.DisplayName));
}
