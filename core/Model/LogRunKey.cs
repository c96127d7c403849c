using System.Globalization;
using FenroNor.PlantToolsLogWatcher.Core.Sources;

namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// Names the module start ("part" of a log file family) an entry belongs to: the family and the
/// time of the part's first entry. A new module start gives a key that no run knows yet.
/// </summary>
public static class LogRunKey
{
    public static string For(LogEntry entry) =>
        LogFileNaming.GetFamilyKey(entry.Tool) + "@" + entry.PartStart.Ticks.ToString(CultureInfo.InvariantCulture);
}
