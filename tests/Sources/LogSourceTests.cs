/*
 * Checks that a folder of module logs and a zip holding the same files produce the same merged
 * entries. TwoTools writes the fixture files, each test opens a source over them, and
 * AssertEntries checks the order across files, the parsed fields, the continuation lines and the
 * run keys. The zip test first packs the folder's files into an archive in that same folder. It
 * then checks that the readme is listed as foreign and that two families are found.
 */
using System.IO.Compression;
using System.Text;
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;
using Xunit;

namespace FenroNor.PlantToolsLogWatcher.Tests.Sources;

public class LogSourceTests
{
    private const string Manager = "FenroNor.PlantTools.ServerManager.Sync.ProjectSync";

    /// <summary>
    /// Registering the code-pages provider makes Encoding.GetEncoding(1252) work on .NET Core,
    /// where it would otherwise throw. The rolled copy holds the earliest line, the Reports file
    /// the middle one and the live file the latest, so a correct time order has to interleave the
    /// files.
    /// </summary>
    private static TestLogs TwoTools()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var logs = new TestLogs();
        logs.Write("PlantToolsServerManager_2025.log.1",
            TestLogs.Line("09:00:00,100", "INFO", Manager, "Start", "[Base Initialize] PlantToolsServerManager 3.4.1.0 on Plant 3D 2025"));
        logs.Write("PlantToolsServerManager_2025.log",
            TestLogs.Line("09:00:02,000", "ERROR", Manager, "Pull", "Pull failed", "7")
            + "System.IO.IOException: locked\r\n   at ProjectSync.Pull()\r\n");
        // Written as Windows-1252, so the umlaut and ß are not valid UTF-8 bytes. The folder test
        // expects this file in NonUtf8Files, and the warn check expects the text still decoded
        // correctly.
        logs.Write("PlantToolsReports_Exe.log",
            TestLogs.Line("09:00:01,000", "WARN", "FenroNor.PlantTools.Reports.Export.Writer", "Save", "Größe überschritten"),
            Encoding.GetEncoding(1252));
        logs.Write("readme.txt", "not a log");
        return logs;
    }

    private static void AssertEntries(IReadOnlyList<LogEntry> entries, string root)
    {
        // Merged by timestamp across files: 09:00:00 from the rolled copy, 09:00:01 from Reports,
        // 09:00:02 from the live file.
        Assert.Equal(["09:00:00", "09:00:01", "09:00:02"], entries.Select(entry => entry.Timestamp.ToString("HH:mm:ss")));

        var error = entries[2];
        Assert.Equal(LogLevel.Error, error.Level);
        Assert.Equal(Manager, error.Logger);
        Assert.Equal("Pull", error.Method);
        Assert.Equal("7", error.Thread);
        Assert.Equal("Pull failed", error.Message);
        Assert.Equal("Sync", error.Component);
        Assert.Equal("ProjectSync ▸ Pull", error.ShortLocation);
        // The two lines after the error line, joined with LF instead of CRLF and without the final
        // newline.
        Assert.Equal("System.IO.IOException: locked\n   at ProjectSync.Pull()", error.Continuation);
        Assert.Equal(2, error.ContinuationLineCount);
        Assert.Equal("PlantToolsServerManager", error.Tool.DisplayName);
        // For the zip source, the expected path is the zip path combined with the entry name.
        Assert.Equal(Path.Combine(root, "PlantToolsServerManager_2025.log"), error.File.FullPath);
        Assert.Equal(1, error.LineNumber);
        // The rolled copy and the live file are one family and one module start.
        Assert.Equal(LogRunKey.For(entries[0]), LogRunKey.For(error));

        var warn = entries[1];
        Assert.Equal(LogLevel.Warn, warn.Level);
        Assert.Equal("Größe überschritten", warn.Message);
        Assert.True(warn.Tool.IsStandaloneExe);
    }

    [Fact]
    public void Folder_reads_both_tools_in_time_order()
    {
        using var logs = TwoTools();
        using var source = new DirectoryLogSource(logs.Folder);

        AssertEntries(source.ReadAll(), logs.Folder);
        Assert.Equal([logs.PathOf("PlantToolsReports_Exe.log")], source.NonUtf8Files);
        // The three log files; readme.txt is not counted.
        Assert.Equal(3, source.Families.Sum(family => family.FileCount));
    }

    [Fact]
    public void Zip_reads_the_same_and_names_its_other_file_foreign()
    {
        using var logs = TwoTools();
        var zip = Path.Combine(logs.Folder, "bundle.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // The zip is being created in the same folder, so it is excluded from its own
            // contents.
            foreach (var file in Directory.GetFiles(logs.Folder).Where(file => file != zip))
            {
                archive.CreateEntryFromFile(file, Path.GetFileName(file));
            }
        }

        using var source = new ZipBundleLogSource(zip);

        AssertEntries(source.ReadAll(), zip);
        Assert.Equal(["readme.txt"], source.ForeignFiles);
        Assert.Equal(2, source.Families.Count);
    }
}
