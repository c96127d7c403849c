namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// Consecutive entries that one location writes on one thread of one file: how long the work
/// at that location took.
/// </summary>
public sealed class TimingRun
{
    public required ToolRef Tool { get; init; }
    public required string Location { get; init; }
    public required string Thread { get; init; }
    public required DateTime Start { get; init; }
    public required DateTime End { get; init; }
    public TimeSpan Duration => End - Start;
    public required int EntryCount { get; init; }
}
