namespace FenroNor.PlantToolsLogWatcher.Core.Config;

/// <summary>The outcome of setting a level or restoring a backup.</summary>
public sealed class LevelWriteResult
{
    public string FilePath { get; init; } = string.Empty;

    public bool Success { get; init; }

    /// <summary>The file's content changed; false when it already had the level.</summary>
    public bool Changed { get; init; }

    public string? NewLevel { get; init; }

    /// <summary>The module reads its configuration when it starts, so a change waits for that.</summary>
    public bool RestartRequired { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>The system refused the write for lack of rights.</summary>
    public bool ElevationRequired { get; init; }

    public static LevelWriteResult Failed(string path, string message) => new() { FilePath = path, Message = message };
}
