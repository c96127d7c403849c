namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// Entries where the same location logs the same message apart from its variable parts.
/// </summary>
public sealed class ErrorGroup
{
    /// <summary>The message of the group's first entry.</summary>
    public required string Message { get; init; }

    public required string Location { get; init; }
    public required LogLevel Level { get; init; }
    public required int Count { get; init; }
    public required DateTime FirstSeen { get; init; }
    public required DateTime LastSeen { get; init; }
    public required IReadOnlyList<ToolRef> Tools { get; init; }

    /// <summary>The group's entries counted in equal slices of the loaded time span.</summary>
    public required IReadOnlyList<int> Histogram { get; init; }
}
