namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>
/// Packs a log folder for support. The archive holds <c>logs/</c> (the folder's log files),
/// <c>configs/</c> (the modules' log4net configurations), <c>environment.md</c>,
/// <c>note.txt</c> and <c>version.txt</c>.
/// </summary>
public static class SupportBundleWriter
{
    internal const string LogsFolder = "logs/";
    internal const string ConfigsFolder = "configs/";
    internal const string EnvironmentFile = "environment.md";
    internal const string NoteFile = "note.txt";
    internal const string VersionFile = "version.txt";

    /// <summary>Whether an archive entry is one that the writer adds beside the logs.</summary>
    internal static bool IsOwnFile(string entryName) =>
        entryName.StartsWith(ConfigsFolder, StringComparison.OrdinalIgnoreCase)
        || entryName.Equals(EnvironmentFile, StringComparison.OrdinalIgnoreCase)
        || entryName.Equals(NoteFile, StringComparison.OrdinalIgnoreCase)
        || entryName.Equals(VersionFile, StringComparison.OrdinalIgnoreCase);
}
