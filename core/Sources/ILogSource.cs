using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>A place log files are read from: a live folder or a support bundle.</summary>
public interface ILogSource : IDisposable
{
    /// <summary>The files can still grow, so the source can be watched.</summary>
    bool IsLive { get; }

    /// <summary>The folder's full path, or the archive's path.</summary>
    string Location { get; }

    /// <summary>The tools' file families found in the source.</summary>
    IReadOnlyList<LogFamily> Families { get; }

    /// <summary>The files that were not valid UTF-8 and were read as Windows-1252.</summary>
    IReadOnlyList<string> NonUtf8Files { get; }
}

/// <summary>One tool's log file and its rolled copies.</summary>
public sealed record LogFamily(string Key, ToolRef Tool, int FileCount);
