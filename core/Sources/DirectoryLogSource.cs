using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Tailing;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>
/// The modules' live log folder. Files that a module holds open are read too. Reading stops at
/// the last whole line, so a line that is still being written comes with a later read.
/// </summary>
public sealed class DirectoryLogSource : ILogSource
{
    private readonly object _gate = new();
    private readonly Dictionary<string, FileCursor> _cursors = new(StringComparer.OrdinalIgnoreCase);

    public DirectoryLogSource(string path)
    {
        Location = Path.GetFullPath(path);
    }

    public bool IsLive => true;

    public string Location { get; }

    public IReadOnlyList<LogFamily> Families
    {
        get { lock (_gate) return LogFileReader.FamiliesOf(_cursors.Values); }
    }

    public IReadOnlyList<string> NonUtf8Files
    {
        get { lock (_gate) return [.. _cursors.Values.Where(cursor => cursor.IsNonUtf8).Select(cursor => cursor.Path)]; }
    }

    /// <summary>Whether ReadAll has run, so that a watcher knows its first batch is not the initial load.</summary>
    internal bool HasBeenRead { get; private set; }

    /// <summary>Every entry of every log file in the folder, in timestamp order.</summary>
    public IReadOnlyList<LogEntry> ReadAll()
    {
        lock (_gate)
        {
            _cursors.Clear();
            HasBeenRead = true;
            return LogFileReader.ReadFamilies(ListLogFiles(), path => path, ReadFrom0, final: false, _cursors);
        }
    }

    /// <summary>
    /// What was written since the last read, new log files included, in timestamp order, and the
    /// files that were cleared or rolled in the meantime.
    /// </summary>
    internal (List<LogEntry> Entries, List<(TailChange Change, string Path)> Changes) ReadChanges()
    {
        lock (_gate)
        {
            var entries = new List<LogEntry>();
            var changes = new List<(TailChange, string)>();
            foreach (var live in _cursors.Values.Where(cursor => LogFileNaming.GetRollNumber(cursor.Path) == 0).ToList())
            {
                var length = LengthOf(live.Path);
                if (length >= live.Offset)
                {
                    continue;
                }

                // log4net rolled the file when its first copy now is the file that was read; an
                // older copy that was already there leaves it a restart.
                var rolled = live.Path + ".1";
                if (LengthOf(rolled) >= live.Offset && BeginsWith(rolled, live.Head))
                {
                    changes.Add((TailChange.Rotation, live.Path));
                    Roll(live);
                }
                else
                {
                    live.Offset = 0;
                    live.LineNumber = 0;
                    live.Last = null;
                    live.Family.RestartPending = true;
                    changes.Add((TailChange.Truncation, live.Path));
                }
            }

            foreach (var gone in _cursors.Keys.Where(path => !File.Exists(path)).ToList())
            {
                _cursors.Remove(gone);
            }

            // Files of a family not seen before are read like a first read; a new file of a
            // known family (a rolled copy) goes on with that family's part.
            var unknown = ListLogFiles().Where(path => !_cursors.ContainsKey(path))
                .Select(path => (Path: path, Family: FamilyOf(path))).ToList();
            var joined = unknown.Where(file => file.Family is not null)
                .Select(file => new FileCursor(file.Path, file.Path, file.Family!)).ToList();
            var fresh = new Dictionary<string, FileCursor>(StringComparer.OrdinalIgnoreCase);
            entries.AddRange(LogFileReader.ReadFamilies(
                unknown.Where(file => file.Family is null).Select(file => file.Path), path => path, ReadFrom0, final: false, fresh));

            foreach (var cursor in _cursors.Values.Concat(joined)
                         .OrderByDescending(cursor => LogFileNaming.GetRollNumber(cursor.Path)).ToList())
            {
                var bytes = ReadFrom(cursor.Path, cursor.Offset);
                LogFileReader.Read(cursor, bytes, final: false, entries);
            }

            foreach (var cursor in joined.Concat(fresh.Values))
            {
                _cursors[cursor.Path] = cursor;
            }

            return (LogFileReader.Ordered(entries), changes);
        }
    }

    public void Dispose()
    {
        lock (_gate) _cursors.Clear();
    }

    /// <summary>
    /// log4net rolled <c>x.log</c> to <c>x.log.1</c>, <c>x.log.1</c> to <c>x.log.2</c> and so on:
    /// each cursor moves with its file, and the live file starts afresh in the same part.
    /// </summary>
    private void Roll(FileCursor live)
    {
        var livePath = live.Path;
        var family = _cursors.Values.Where(cursor => cursor.Family == live.Family)
            .OrderByDescending(cursor => LogFileNaming.GetRollNumber(cursor.Path)).ToList();
        foreach (var cursor in family)
        {
            _cursors.Remove(cursor.Path);
            var roll = LogFileNaming.GetRollNumber(cursor.Path);
            cursor.Path = roll == 0 ? livePath + ".1" : cursor.Path[..cursor.Path.LastIndexOf('.')] + "." + (roll + 1);
            _cursors[cursor.Path] = cursor;
        }

        _cursors[livePath] = new FileCursor(livePath, livePath, live.Family);
    }

    private FamilyState? FamilyOf(string path)
    {
        var key = LogFileNaming.GetFamilyKey(LogFileNaming.DescribeAll([path])[path]);
        return _cursors.Values.FirstOrDefault(cursor => LogFileNaming.GetFamilyKey(cursor.Family.Tool) == key)?.Family;
    }

    private List<string> ListLogFiles() =>
        Directory.Exists(Location)
            ? [.. Directory.EnumerateFiles(Location).Where(LogFileNaming.IsSupportedLogFile)]
            : [];

    private static long LengthOf(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? info.Length : -1;
    }

    private static bool BeginsWith(string path, byte[] head)
    {
        using var stream = LogFileReader.OpenShared(path);
        var bytes = new byte[head.Length];
        return stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false) == bytes.Length && bytes.AsSpan().SequenceEqual(head);
    }

    private static byte[] ReadFrom0(string path) => ReadFrom(path, 0);

    private static byte[] ReadFrom(string path, long offset)
    {
        using var stream = LogFileReader.OpenShared(path);
        if (offset >= stream.Length)
        {
            return [];
        }

        stream.Position = offset;
        var bytes = new byte[stream.Length - offset];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
