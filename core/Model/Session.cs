namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// A stretch of one module start's entries with no long silence in it (see SessionBuilder).
/// </summary>
public sealed class Session
{
    public required ToolRef Tool { get; init; }

    /// <summary>The LogRunKey of the module start the session belongs to.</summary>
    public required string Key { get; init; }

    public required DateTime Start { get; init; }
    public required DateTime End { get; init; }
    public TimeSpan Duration => End - Start;
    public required SessionBoundary Boundary { get; init; }
    public required int EntryCount { get; init; }
    public required int ErrorCount { get; init; }

    /// <summary>How often the module had started again in its log before this session.</summary>
    public required int RestartCount { get; init; }
}
