using System.Xml;
using System.Xml.Linq;

namespace FenroNor.PlantToolsLogWatcher.Core.Config;

/// <summary>Finds and reads the installed modules' log4net configurations.</summary>
public static class Log4NetConfigLocator
{
    private const string FileName = "log4net.config";
    private const string BundleSuffix = ".bundle";

    /// <summary>
    /// The CAD system's plug-in folders, per user and per machine. Each
    /// <c>PlantTools*.bundle</c> folder in them is a module, searched through for its
    /// configuration. Tests point this elsewhere.
    /// </summary>
    internal static IReadOnlyList<string> PluginFolders { get; set; } =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "ApplicationPlugins")
    ];

    /// <summary>
    /// The vendor's program folder (the vendor name the settings use). Each folder in it is a
    /// program with its configuration beside the EXE. Tests point this elsewhere.
    /// </summary>
    internal static IReadOnlyList<string> ProgramFolders { get; set; } =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "welriria")
    ];

    /// <summary>Every module configuration in the plug-in and program folders, by tool name.</summary>
    public static IReadOnlyList<Log4NetConfig> FindAll()
    {
        var recursive = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
        var inBundles = PluginFolders.Where(Directory.Exists)
            .SelectMany(root => Directory.EnumerateDirectories(root, "PlantTools*" + BundleSuffix))
            .SelectMany(bundle => Directory.EnumerateFiles(bundle, FileName, recursive));
        var inPrograms = ProgramFolders.Where(Directory.Exists)
            .SelectMany(root => Directory.EnumerateDirectories(root))
            .Select(program => Path.Combine(program, FileName));

        return inBundles.Concat(inPrograms)
            .Select(Read)
            .OfType<Log4NetConfig>()
            .OrderBy(config => config.ToolName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The configuration in the file; null when the file is missing, cannot be read, or is no
    /// log4net configuration.
    /// </summary>
    public static Log4NetConfig? Read(string path)
    {
        try
        {
            var log4Net = FindLog4Net(XDocument.Load(path));
            if (log4Net is null)
            {
                return null;
            }

            var levels = LevelValues(log4Net).Select(value => value.Value.ToUpperInvariant()).Distinct().ToList();
            return new Log4NetConfig
            {
                ToolName = ToolNameOf(path),
                FilePath = path,
                EffectiveLevel = levels.Count == 1 ? levels[0] : null,
                IsMixed = levels.Count > 1,
                LastWriteTime = File.GetLastWriteTime(path),
                NeedsElevation = NeedsElevation(path)
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// The rule: a file under the system's temp folder is volatile. What lies there (an unpacked
    /// copy, a shadow copy) is cleared away, so a change to it would not last.
    /// </summary>
    public static bool IsVolatileConfig(string path) =>
        Path.GetFullPath(path).StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The &lt;log4net&gt; element: the root, or the child of a &lt;configuration&gt; root.</summary>
    internal static XElement? FindLog4Net(XDocument document) => document.Root?.Name.LocalName switch
    {
        "log4net" => document.Root,
        "configuration" => document.Root.Element("log4net"),
        _ => null
    };

    /// <summary>The value attributes of the level elements of &lt;root&gt; and each &lt;logger&gt;.</summary>
    internal static List<XAttribute> LevelValues(XElement log4Net) =>
        log4Net.Elements("root").Concat(log4Net.Elements("logger")).Elements("level").Attributes("value").ToList();

    /// <summary>
    /// The bundle folder the file lies in, without ".bundle"; outside a bundle (a program's
    /// folder), the folder the file lies in.
    /// </summary>
    private static string ToolNameOf(string path)
    {
        var folder = Directory.GetParent(Path.GetFullPath(path))!;
        for (var bundle = folder; bundle is not null; bundle = bundle.Parent)
        {
            if (bundle.Name.EndsWith(BundleSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return bundle.Name[..^BundleSuffix.Length];
            }
        }

        return folder.Name;
    }

    /// <summary>
    /// Opening the file for write (without changing it) is refused: no right to it, or it is
    /// read-only.
    /// </summary>
    private static bool NeedsElevation(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
