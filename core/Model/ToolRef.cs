namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// The module that wrote a log file, as its file name tells it (see LogFileNaming).
/// </summary>
public sealed record ToolRef
{
    /// <summary>The module's name, for example "PlantToolsServerManager".</summary>
    public required string Id { get; init; }

    /// <summary>The host the module ran in: a CAD release such as "2025", "Exe", or empty.</summary>
    public string Variant { get; init; } = string.Empty;

    public string DisplayName => Id;

    /// <summary>Another variant of the same module writes into the same source.</summary>
    public bool HasVariantSibling { get; init; }

    /// <summary>The module ran as its own program rather than inside the CAD system.</summary>
    public bool IsStandaloneExe { get; init; }

    /// <summary>The shared log that modules write into when their own appender is not set up.</summary>
    public bool IsFallback { get; init; }
}
