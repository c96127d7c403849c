using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Tailing;

public sealed class LogEntriesEventArgs(IReadOnlyList<LogEntry> entries, bool isInitialLoad) : EventArgs
{
    public IReadOnlyList<LogEntry> Entries { get; } = entries;

    /// <summary>The batch is the source's whole content, read because nothing had read it before.</summary>
    public bool IsInitialLoad { get; } = isInitialLoad;
}

public sealed class SourceChangedEventArgs(TailChange change, string filePath) : EventArgs
{
    public TailChange Change { get; } = change;
    public string FilePath { get; } = filePath;
}

public sealed class SourceErrorEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}
