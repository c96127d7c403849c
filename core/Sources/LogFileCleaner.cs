namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>What a reset of a log folder would delete.</summary>
public sealed class LogResetPreview
{
    public required string DirectoryPath { get; init; }

    /// <summary>The log files a reset would delete.</summary>
    public int FileCount { get; init; }

    public double TotalMegabytes { get; init; }

    /// <summary>The other files in the folder, which a reset leaves alone.</summary>
    public int ForeignFileCount { get; init; }

    public bool IsEmpty => FileCount == 0;
}

/// <summary>What a reset of a log folder did.</summary>
public sealed class LogResetResult
{
    public int DeletedCount { get; init; }
    public long BytesFreed { get; init; }
    public double MegabytesFreed => BytesFreed / LogFileCleaner.BytesPerMegabyte;
    public bool AnythingDeleted => DeletedCount > 0;

    /// <summary>The log files that were kept: those in <see cref="InUse"/> and those this user may not delete.</summary>
    public int SkippedCount { get; init; }

    /// <summary>The log files a running module still holds open, kept.</summary>
    public IReadOnlyList<LogFileInUse> InUse { get; init; } = [];
}

/// <summary>A log file that a running module holds open.</summary>
public sealed record LogFileInUse(string Path);

/// <summary>
/// Empties a log folder of the modules' log files (LogFileNaming decides which they are);
/// every other file stays.
/// </summary>
public static class LogFileCleaner
{
    internal const double BytesPerMegabyte = 1024 * 1024;

    /// <summary>Counts what a reset would delete; a folder that does not exist is empty.</summary>
    public static LogResetPreview Preview(string directoryPath)
    {
        var files = Directory.Exists(directoryPath) ? Directory.GetFiles(directoryPath) : [];
        var logs = files.Where(LogFileNaming.IsSupportedLogFile).ToList();
        return new LogResetPreview
        {
            DirectoryPath = Path.GetFullPath(directoryPath),
            FileCount = logs.Count,
            TotalMegabytes = logs.Sum(path => new FileInfo(path).Length) / BytesPerMegabyte,
            ForeignFileCount = files.Length - logs.Count,
        };
    }

    /// <summary>Deletes the folder's log files, keeping those a module holds or this user may not delete.</summary>
    public static LogResetResult Reset(string directoryPath)
    {
        var logs = Directory.Exists(directoryPath)
            ? Directory.GetFiles(directoryPath).Where(LogFileNaming.IsSupportedLogFile)
            : [];
        var deleted = 0;
        var bytes = 0L;
        var denied = 0;
        var inUse = new List<LogFileInUse>();
        foreach (var path in logs)
        {
            try
            {
                // File.Delete alone succeeds on a held file wherever the holder shares delete
                // access (and always on Linux), and the module then writes on into a file no one
                // sees; an exclusive open fails while anyone still holds the file.
                long length;
                using (var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    length = probe.Length;
                }

                File.Delete(path);
                deleted++;
                bytes += length;
            }
            catch (UnauthorizedAccessException)
            {
                denied++;
            }
            catch (IOException)
            {
                inUse.Add(new LogFileInUse(path));
            }
        }

        return new LogResetResult
        {
            DeletedCount = deleted,
            BytesFreed = bytes,
            SkippedCount = denied + inUse.Count,
            InUse = inUse,
        };
    }
}
