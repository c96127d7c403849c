namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// The file an entry was read from. For a bundle it is the archive's path and the entry's name.
/// </summary>
public sealed record LogFile(string FullPath);
