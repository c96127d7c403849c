namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>What starts a session.</summary>
public enum SessionBoundary
{
    /// <summary>The beginning of the log file.</summary>
    LogFile,

    /// <summary>A <c>[Base Initialize]</c> line: a module that appends to its file started again.</summary>
    BaseInitialize,

    /// <summary>The file was cleared and written afresh by a module restart.</summary>
    LogRestart,

    /// <summary>More than a fixed time passed since the entry before.</summary>
    TimeGap,
}
