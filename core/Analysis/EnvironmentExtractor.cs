using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

/// <summary>
/// What support needs first: the module versions and the CAD release, read from the
/// <c>[Base Initialize] &lt;Module&gt; &lt;Version&gt; on &lt;CAD release&gt;</c> lines, the span and
/// size of the logs, and the files that were not UTF-8.
/// </summary>
public static partial class EnvironmentExtractor
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    [GeneratedRegex(@"\[Base Initialize\] (?<module>\S+) (?<version>\S+) on (?<cad>.+)$", RegexOptions.CultureInvariant)]
    private static partial Regex BaseInitializeLine();

    /// <summary>The report of the entries; a module's latest <c>[Base Initialize]</c> line wins.</summary>
    public static EnvironmentReport Extract(IReadOnlyList<LogEntry> entries, int fileCount, IReadOnlyList<string>? nonUtf8Files)
    {
        // The entries come in time order, so a later line of the same module overwrites the earlier.
        var modules = new Dictionary<string, ModuleInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var match = BaseInitializeLine().Match(entry.Message);
            if (match.Success)
            {
                var module = new ModuleInfo(match.Groups["module"].Value, match.Groups["version"].Value, match.Groups["cad"].Value.Trim());
                modules[module.Name] = module;
            }
        }

        return new EnvironmentReport
        {
            From = entries.Count == 0 ? null : entries.Min(entry => entry.Timestamp),
            To = entries.Count == 0 ? null : entries.Max(entry => entry.Timestamp),
            FileCount = fileCount,
            EntryCount = entries.Count,
            Modules = [.. modules.Values.OrderBy(module => module.Name, StringComparer.OrdinalIgnoreCase)],
            NonUtf8Files = nonUtf8Files ?? [],
        };
    }

    /// <summary>The report as markdown, for the clipboard and the support bundle.</summary>
    public static string ToMarkdown(EnvironmentReport report)
    {
        var text = new StringBuilder("# PlantTools environment report\n\n");
        if (report.From is not { } from || report.To is not { } to)
        {
            text.Append("No log entries loaded.\n");
        }
        else
        {
            text.Append(CultureInfo.InvariantCulture, $"- Span: {from.ToString(TimeFormat, CultureInfo.InvariantCulture)} to {to.ToString(TimeFormat, CultureInfo.InvariantCulture)}\n");
            text.Append(CultureInfo.InvariantCulture, $"- Files: {report.FileCount}\n- Entries: {report.EntryCount}\n\n## Modules\n\n");
            if (report.Modules.Count == 0)
            {
                text.Append("No `[Base Initialize]` line found.\n");
            }
            else
            {
                text.Append("| Module | Version | CAD release |\n|---|---|---|\n");
                foreach (var module in report.Modules)
                {
                    text.Append(CultureInfo.InvariantCulture, $"| {module.Name} | {module.Version} | {module.CadRelease} |\n");
                }
            }
        }

        if (report.NonUtf8Files.Count > 0)
        {
            text.Append("\n## Files read as Windows-1252 (not UTF-8)\n\n");
            foreach (var file in report.NonUtf8Files)
            {
                text.Append(CultureInfo.InvariantCulture, $"- {file}\n");
            }
        }

        return text.ToString();
    }
}
