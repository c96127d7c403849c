namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// The level of a log line, in rising severity. The values run from 0 to 6, so a level can index
/// a seven-slot array. A level word maps to the member of the same name, ignoring case.
/// </summary>
public enum LogLevel
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Last = 3,
    Warn = 4,
    Error = 5,
    Fatal = 6,
}
