using System.IO.Compression;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>
/// A support bundle or any zip of log files, read-only: the module logs in it are read like a
/// folder's, at any depth of the archive.
/// </summary>
public sealed class ZipBundleLogSource : ILogSource
{
    private readonly Dictionary<string, FileCursor> _cursors = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _foreign = [];

    public ZipBundleLogSource(string zipPath)
    {
        Location = Path.GetFullPath(zipPath);
    }

    public bool IsLive => false;

    public string Location { get; }

    public IReadOnlyList<LogFamily> Families => LogFileReader.FamiliesOf(_cursors.Values);

    public IReadOnlyList<string> NonUtf8Files => [.. _cursors.Values.Where(cursor => cursor.IsNonUtf8).Select(cursor => cursor.File.FullPath)];

    /// <summary>What in the archive is neither a module log nor one of the bundle's own files.</summary>
    public IReadOnlyList<string> ForeignFiles => _foreign;

    public IReadOnlyList<LogEntry> ReadAll()
    {
        _cursors.Clear();
        _foreign.Clear();
        using var archive = ZipFile.OpenRead(Location);
        var files = archive.Entries.Where(entry => !entry.FullName.EndsWith('/')).ToList();
        _foreign.AddRange(files
            .Where(entry => !LogFileNaming.IsSupportedLogFile(entry.Name) && !SupportBundleWriter.IsOwnFile(entry.FullName))
            .Select(entry => entry.FullName));

        var byName = files.Where(entry => LogFileNaming.IsSupportedLogFile(entry.Name))
            .ToDictionary(entry => entry.FullName, StringComparer.OrdinalIgnoreCase);
        return LogFileReader.ReadFamilies(
            byName.Keys,
            name => Path.Combine(Location, name),
            name =>
            {
                using var stream = byName[name].Open();
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            },
            final: true,
            _cursors);
    }

    public void Dispose()
    {
        _cursors.Clear();
    }
}
