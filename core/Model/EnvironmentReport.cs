namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// What support needs to see first: the modules with their versions and the CAD release, the
/// time span and size of the logs, and the files that were not UTF-8.
/// </summary>
public sealed class EnvironmentReport
{
    public static EnvironmentReport Empty { get; } = new();

    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public int FileCount { get; init; }
    public int EntryCount { get; init; }
    public IReadOnlyList<ModuleInfo> Modules { get; init; } = [];
    public IReadOnlyList<string> NonUtf8Files { get; init; } = [];
}

/// <summary>A module as its <c>[Base Initialize]</c> line states it.</summary>
public sealed record ModuleInfo(string Name, string Version, string CadRelease);
