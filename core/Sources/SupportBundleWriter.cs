using System.Globalization;
using System.IO.Compression;
using System.Text;
using FenroNor.PlantToolsLogWatcher.Core.Config;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>What a support bundle is made of.</summary>
public sealed class SupportBundleRequest
{
    /// <summary>The live log folder whose log files are packed.</summary>
    public required string SourceDirectory { get; init; }

    public required string TargetZipPath { get; init; }

    /// <summary>Also pack the log4net configurations the locator finds.</summary>
    public bool IncludeLog4NetConfigs { get; init; }

    public string EnvironmentMarkdown { get; init; } = string.Empty;

    /// <summary>The user's note; no <c>note.txt</c> is written without one.</summary>
    public string? Note { get; init; }

    /// <summary>The program's version, so support knows which build packed the logs.</summary>
    public string ToolVersion { get; init; } = string.Empty;
}

/// <summary>What a support bundle ended up holding.</summary>
public sealed class SupportBundleResult
{
    public required string ZipPath { get; init; }
    public int LogFileCount { get; init; }
    public int ConfigFileCount { get; init; }

    /// <summary>The size of the written zip.</summary>
    public double Megabytes { get; init; }

    /// <summary>The files that could not be read and were left out, by full path.</summary>
    public IReadOnlyList<string> Skipped { get; init; } = [];

    public bool HasSkipped => Skipped.Count > 0;
}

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

    /// <summary>The documented bundle file name: <c>PlantToolsLogs_yyyy-MM-dd_HHmmss.zip</c>.</summary>
    public static string SuggestFileName(DateTime time) =>
        "PlantToolsLogs_" + time.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture) + ".zip";

    /// <summary>Writes the bundle, replacing a file already at the target (the save dialog asked).</summary>
    public static SupportBundleResult Create(SupportBundleRequest request)
    {
        var zipPath = Path.GetFullPath(request.TargetZipPath);
        var skipped = new List<string>();
        var logCount = 0;
        var configCount = 0;
        using (var archive = new ZipArchive(new FileStream(zipPath, FileMode.Create), ZipArchiveMode.Create))
        {
            var logFiles = Directory.EnumerateFiles(request.SourceDirectory)
                .Where(LogFileNaming.IsSupportedLogFile)
                .Order(StringComparer.OrdinalIgnoreCase);
            foreach (var path in logFiles)
            {
                logCount += TryAdd(archive, path, LogsFolder + Path.GetFileName(path), skipped);
            }

            if (request.IncludeLog4NetConfigs)
            {
                // A module can have a configuration in its plug-in folder and in its program
                // folder: the second one gets a numbered folder of its own.
                var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var config in Log4NetConfigLocator.FindAll())
                {
                    var folder = config.ToolName;
                    for (var n = 2; !folders.Add(folder); n++)
                    {
                        folder = config.ToolName + "_" + n;
                    }

                    configCount += TryAdd(archive, config.FilePath, ConfigsFolder + folder + "/log4net.config", skipped);
                }
            }

            AddText(archive, EnvironmentFile, request.EnvironmentMarkdown);
            if (!string.IsNullOrWhiteSpace(request.Note))
            {
                AddText(archive, NoteFile, request.Note);
            }

            AddText(archive, VersionFile, request.ToolVersion);
        }

        return new SupportBundleResult
        {
            ZipPath = zipPath,
            LogFileCount = logCount,
            ConfigFileCount = configCount,
            Megabytes = new FileInfo(zipPath).Length / LogFileCleaner.BytesPerMegabyte,
            Skipped = skipped,
        };
    }

    /// <summary>Copies one file into the archive; 1 when it was added, 0 when it could not be read.</summary>
    private static int TryAdd(ZipArchive archive, string path, string entryName, List<string> skipped)
    {
        try
        {
            // Shared opening reads the files that a running module holds open.
            using var source = LogFileReader.OpenShared(path);
            using var target = archive.CreateEntry(entryName).Open();
            source.CopyTo(target);
            return 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            skipped.Add(path);
            return 0;
        }
    }

    private static void AddText(ZipArchive archive, string entryName, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(entryName).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
}
