namespace FenroNor.PlantToolsLogWatcher.Core.Config;

/// <summary>A module's log4net configuration file as the Level view shows it.</summary>
public sealed class Log4NetConfig
{
    /// <summary>The module's bundle or program folder name, without ".bundle".</summary>
    public required string ToolName { get; init; }

    public required string FilePath { get; init; }

    /// <summary>
    /// The one level the file sets, upper-case; null when it sets none, or several that differ.
    /// </summary>
    public string? EffectiveLevel { get; init; }

    /// <summary>The root and the loggers set levels that differ.</summary>
    public bool IsMixed { get; init; }

    public DateTime LastWriteTime { get; init; }

    /// <summary>This user cannot write the file, so a change needs elevated rights.</summary>
    public bool NeedsElevation { get; init; }
}
