/*
 * Temporary folder with a "ptlw-" prefix. Tests create files in it with Write and Append and build
 * log lines with Line. Dispose deletes the folder and everything in it.
 */
using System.Text;

namespace FenroNor.PlantToolsLogWatcher.Tests;

/// <summary>A temporary folder that tests write module log files into.</summary>
internal sealed class TestLogs : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("ptlw-").FullName;

    /// <summary>One log line in the modules' format.</summary>
    public static string Line(string time, string level, string logger, string method, string message, string thread = "1") =>
        $"13/12/2026 {time} {level,-5} {logger} ==> {method} --> [{thread}] {message}\r\n";

    public string PathOf(string name) => Path.Combine(Folder, name);

    public string Write(string name, string text, Encoding? encoding = null)
    {
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(PathOf(name), text, encoding ?? new UTF8Encoding(false));
        return PathOf(name);
    }

    public void Append(string name, string text) => File.AppendAllText(PathOf(name), text);

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
