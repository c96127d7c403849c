namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// One log line, <c>dd/MM/yyyy HH:mm:ss,fff LEVEL Logger ==> Method --> [Thread] Message</c>, with
/// the lines that follow it up to the next entry (stack traces) as its continuation. Entries are
/// compared by reference. No string member is ever null.
/// </summary>
public sealed class LogEntry
{
    private string? _component;
    private string? _shortLocation;

    public required DateTime Timestamp { get; init; }
    public required LogLevel Level { get; init; }
    public string Logger { get; init; } = string.Empty;
    public string Method { get; init; } = string.Empty;
    public string Thread { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public required ToolRef Tool { get; init; }
    public required LogFile File { get; init; }

    /// <summary>The 1-based line of the file the entry starts on.</summary>
    public int LineNumber { get; init; }

    /// <summary>The first entry of the module start (part of its log) this entry belongs to.</summary>
    public DateTime PartStart { get; init; }

    /// <summary>How that module start shows in the log.</summary>
    public SessionBoundary PartBoundary { get; init; }

    /// <summary>The lines after the entry, joined by '\n'; null when there are none.</summary>
    public string? Continuation { get; private set; }

    public bool HasContinuation => Continuation is not null;

    public int ContinuationLineCount { get; private set; }

    /// <summary>The logger's namespace segment just before its class name.</summary>
    public string Component => _component ??= SegmentBeforeLast(Logger);

    /// <summary>"Class ▸ Method".</summary>
    public string ShortLocation => _shortLocation ??= LastSegment(Logger) + " ▸ " + Method;

    /// <summary>Adds a line that belongs to this entry, also when it arrives in a later read.</summary>
    public void AppendContinuation(string line)
    {
        Continuation = Continuation is null ? line : Continuation + "\n" + line;
        ContinuationLineCount++;
    }

    private static string LastSegment(string logger)
    {
        var dot = logger.LastIndexOf('.');
        return dot < 0 ? logger : logger[(dot + 1)..];
    }

    private static string SegmentBeforeLast(string logger)
    {
        var last = logger.LastIndexOf('.');
        if (last <= 0)
        {
            return string.Empty;
        }

        var before = logger.LastIndexOf('.', last - 1);
        return logger[(before + 1)..last];
    }
}
