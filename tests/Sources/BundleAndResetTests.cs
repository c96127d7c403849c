/*
 * Tests the support bundle round trip and the log reset on a folder holding two module logs and
 * one foreign text file. SupportBundleWriter.Create puts the logs under logs/, each located config
 * under configs/ by tool, and the environment, note and version as top-level files.
 * ZipBundleLogSource must then read the same entries from the zip as DirectoryLogSource reads from
 * the folder. LogFileCleaner.Preview counts what Reset deletes, and Reset leaves files that are
 * still held open.
 */
using System.IO.Compression;
using FenroNor.PlantToolsLogWatcher.Core.Config;
using FenroNor.PlantToolsLogWatcher.Core.Sources;
using Xunit;

namespace FenroNor.PlantToolsLogWatcher.Tests.Sources;

// The locator's roots are shared state: tests that set them run one after another.
[Collection("Log4NetConfigLocator.Roots")]
public class BundleAndResetTests
{
    private const string Logger = "FenroNor.PlantTools.Reports.Export.Writer";

    private static TestLogs TwoLogsAndOneOther()
    {
        var logs = new TestLogs();
        logs.Write("PlantToolsReports_Exe.log", TestLogs.Line("09:00:01,000", "WARN", Logger, "Save", "slow"));
        logs.Write("PlantToolsServerManager_2025.log", TestLogs.Line("09:00:02,000", "ERROR", Logger, "Pull", "failed"));
        // notes.txt is no supported log name, so the bundle leaves it out and the cleaner counts
        // it as foreign and keeps it.
        logs.Write("notes.txt", "not a log");
        return logs;
    }

    [Fact]
    public void Bundle_holds_logs_config_report_and_note_and_reads_back_like_the_folder()
    {
        using var logs = TwoLogsAndOneOther();
        using var other = new TestLogs();
        var config = other.PathOf("PlantToolsReports.bundle/Contents/log4net.config");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "<log4net />");
        // Only the temporary folder is searched for configs, so the bundle gets exactly one. The
        // roots are put back in finally even if Create throws.
        var (plugins, programs) = (Log4NetConfigLocator.PluginFolders, Log4NetConfigLocator.ProgramFolders);
        (Log4NetConfigLocator.PluginFolders, Log4NetConfigLocator.ProgramFolders) = ([other.Folder], []);
        SupportBundleResult result;
        try
        {
            result = SupportBundleWriter.Create(new SupportBundleRequest
            {
                SourceDirectory = logs.Folder,
                TargetZipPath = other.PathOf("bundle.zip"),
                IncludeLog4NetConfigs = true,
                EnvironmentMarkdown = "# Environment",
                Note = "crash on save",
                ToolVersion = "2.1.0.0",
            });
        }
        finally
        {
            (Log4NetConfigLocator.PluginFolders, Log4NetConfigLocator.ProgramFolders) = (plugins, programs);
        }

        Assert.Equal(other.PathOf("bundle.zip"), result.ZipPath);
        Assert.Equal(2, result.LogFileCount);
        Assert.Equal(1, result.ConfigFileCount);
        Assert.False(result.HasSkipped);
        // Megabytes is the zip's length over 1,048,576; a 524,288-byte zip would give 0.5.
        Assert.Equal(new FileInfo(result.ZipPath).Length / 1048576.0, result.Megabytes);
        using (var archive = ZipFile.OpenRead(result.ZipPath))
        {
            // Names are sorted ordinally. notes.txt is absent, so the foreign file stayed out of
            // the bundle.
            Assert.Equal(
                ["configs/PlantToolsReports/log4net.config", "environment.md", "logs/PlantToolsReports_Exe.log",
                 "logs/PlantToolsServerManager_2025.log", "note.txt", "version.txt"],
                archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
            string Text(string name) => new StreamReader(archive.GetEntry(name)!.Open()).ReadToEnd();
            Assert.Equal("<log4net />", Text("configs/PlantToolsReports/log4net.config"));
            Assert.Equal("# Environment", Text("environment.md"));
            Assert.Equal("crash on save", Text("note.txt"));
            Assert.Equal("2.1.0.0", Text("version.txt"));
        }

        using var folder = new DirectoryLogSource(logs.Folder);
        using var bundle = new ZipBundleLogSource(result.ZipPath);
        // Timestamp, message and tool match in order. ForeignFiles is empty because every entry
        // that is not a log is one of the bundle's own files.
        Assert.Equal(
            folder.ReadAll().Select(entry => (entry.Timestamp, entry.Message, entry.Tool)),
            bundle.ReadAll().Select(entry => (entry.Timestamp, entry.Message, entry.Tool)));
        Assert.Empty(bundle.ForeignFiles);
    }

    [Fact]
    public void Reset_deletes_only_the_log_files_the_preview_counted()
    {
        using var logs = TwoLogsAndOneOther();
        var logBytes = new FileInfo(logs.PathOf("PlantToolsReports_Exe.log")).Length
                       + new FileInfo(logs.PathOf("PlantToolsServerManager_2025.log")).Length;

        // Preview counts the two logs, gives their summed size over 1,048,576 and counts the text
        // file as foreign.
        var preview = LogFileCleaner.Preview(logs.Folder);
        Assert.False(preview.IsEmpty);
        Assert.Equal(2, preview.FileCount);
        Assert.Equal(logBytes / 1048576.0, preview.TotalMegabytes);
        Assert.Equal(1, preview.ForeignFileCount);

        var result = LogFileCleaner.Reset(logs.Folder);
        Assert.Equal(2, result.DeletedCount);
        Assert.Equal(logBytes, result.BytesFreed);
        Assert.Equal(0, result.SkippedCount);
        // Only the foreign file is left.
        Assert.Equal([logs.PathOf("notes.txt")], Directory.GetFiles(logs.Folder));

        // A second reset finds nothing to delete, and previewing a folder that does not exist
        // gives an empty preview.
        var again = LogFileCleaner.Reset(logs.Folder);
        Assert.False(again.AnythingDeleted);
        Assert.Equal(0, again.BytesFreed);
        Assert.True(LogFileCleaner.Preview(logs.PathOf("missing")).IsEmpty);
    }

    [Fact]
    public void Reset_keeps_a_log_file_a_module_holds_open()
    {
        using var logs = TwoLogsAndOneOther();
        var held = logs.PathOf("PlantToolsReports_Exe.log");
        // Shared as widely as a module may share it, delete included.
        using (new FileStream(held, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        {
            // Even with delete sharing, the held file goes into InUse and counts as skipped, while
            // the other log is deleted.
            var result = LogFileCleaner.Reset(logs.Folder);

            Assert.Equal(1, result.DeletedCount);
            Assert.Equal([held], result.InUse.Select(file => file.Path));
            Assert.Equal(1, result.SkippedCount);
            Assert.True(File.Exists(held));
        }
    }
}
