using System.Text.RegularExpressions;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>
/// The one rule for which files are the modules' logs and which tool and variant a file belongs
/// to (the README states it):
/// <c>&lt;Tool&gt;[_&lt;Variant&gt;].log</c>, where the tool's name starts with "PlantTools",
/// and log4net's rolled copies <c>.log.1</c>, <c>.log.2</c>, … belong to the same family. The
/// variant "Exe" is the standalone program; the bare "PlantTools.log" is the shared fallback log.
/// </summary>
public static partial class LogFileNaming
{
    private const string FallbackName = "PlantTools";

    [GeneratedRegex(@"^(?<tool>PlantTools[A-Za-z0-9]*)(?:_(?<variant>[A-Za-z0-9]+))?\.log(?:\.(?<roll>\d+))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NamePattern();

    public static bool IsSupportedLogFile(string path) => NamePattern().IsMatch(Path.GetFileName(path));

    /// <summary>The family a tool's files share: the tool and its variant, without case.</summary>
    public static string GetFamilyKey(ToolRef tool) =>
        (tool.Variant.Length == 0 ? tool.Id : tool.Id + "_" + tool.Variant).ToLowerInvariant();

    /// <summary>
    /// log4net's roll number: 0 for the live file, N for <c>.log.N</c> (the higher, the older).
    /// </summary>
    public static int GetRollNumber(string path)
    {
        var match = NamePattern().Match(Path.GetFileName(path));
        return match.Success && match.Groups["roll"].Success ? int.Parse(match.Groups["roll"].Value) : 0;
    }

    /// <summary>
    /// The tool of every supported file among <paramref name="paths"/>, keyed by path. A tool
    /// that writes under more than one variant in the same place has a variant sibling.
    /// </summary>
    public static Dictionary<string, ToolRef> DescribeAll(IEnumerable<string> paths)
    {
        var tools = new Dictionary<string, ToolRef>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            var match = NamePattern().Match(Path.GetFileName(path));
            if (!match.Success)
            {
                continue;
            }

            var id = match.Groups["tool"].Value;
            var variant = match.Groups["variant"].Value;
            tools[path] = new ToolRef
            {
                Id = id,
                Variant = variant,
                IsStandaloneExe = variant.Equals("Exe", StringComparison.OrdinalIgnoreCase),
                IsFallback = id.Equals(FallbackName, StringComparison.OrdinalIgnoreCase),
            };
        }

        var variantsById = tools.Values
            .GroupBy(tool => tool.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(tool => tool.Variant.ToLowerInvariant()).Distinct().Count(), StringComparer.OrdinalIgnoreCase);
        foreach (var path in tools.Keys.ToList())
        {
            if (variantsById[tools[path].Id] > 1)
            {
                tools[path] = tools[path] with { HasVariantSibling = true };
            }
        }

        return tools;
    }
}
