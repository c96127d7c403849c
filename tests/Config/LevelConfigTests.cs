/*
 * Tests reading, locating and rewriting log4net level settings in XML files kept in temporary
 * folders. Config builds a file with a root level and one logger level, plus CRLF line ends, a
 * comment, and a single-quoted attribute wrapped across lines. Comparing bytes therefore proves
 * that a write changes only the level values. The collection attribute makes these tests run one
 * after another with other tests that change the locator's static root folders.
 */
using System.Text;
using FenroNor.PlantToolsLogWatcher.Core.Config;
using Xunit;

namespace FenroNor.PlantToolsLogWatcher.Tests.Config;

[Collection("Log4NetConfigLocator.Roots")]
public class LevelConfigTests
{
    private static string Config(string rootLevel, string loggerLevel) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<configuration>\r\n  <log4net>\r\n"
        + "    <!-- WARN keeps the log small; DEBUG for support. -->\r\n"
        + "    <appender name=\"File\" type=\"log4net.Appender.RollingFileAppender\">\r\n"
        + "      <file value=\"PlantToolsReports.log\"/>\r\n    </appender>\r\n"
        + $"    <root>\r\n      <level value=\"{rootLevel}\"/>\r\n      <appender-ref ref=\"File\" />\r\n    </root>\r\n"
        + $"    <logger name=\"FenroNor.PlantTools.Reports\"><level\r\n        value='{loggerLevel}' /></logger>\r\n"
        + "  </log4net>\r\n</configuration>\r\n";

    /// <summary>
    /// UTF-8 with a byte-order mark, so the test can check that a rewrite keeps the BOM.
    /// </summary>
    private static readonly UTF8Encoding WithBom = new(true);

    [Fact]
    public void Setting_a_level_changes_only_the_values_and_the_backup_restores_them()
    {
        using var folder = new TestLogs();
        var path = folder.Write("log4net.config", Config("WARN", "WARN"), WithBom);

        // Both WARN values become DEBUG. The expected bytes are the BOM followed by the same text
        // with only the values changed, and the .bak file holds the original text.
        var result = Log4NetLevelWriter.SetLevel(path, "debug", createBackup: true);

        Assert.True(result.Success);
        Assert.True(result.Changed);
        Assert.Equal("Level set to DEBUG. Takes effect the next time the module starts.", result.Message);
        Assert.Equal([.. WithBom.GetPreamble(), .. WithBom.GetBytes(Config("DEBUG", "DEBUG"))], File.ReadAllBytes(path));
        Assert.Equal(Config("WARN", "WARN"), File.ReadAllText(path + ".bak"));
        var config = Log4NetConfigLocator.Read(path)!;
        Assert.Equal("DEBUG", config.EffectiveLevel);
        Assert.False(config.IsMixed);
        Assert.True(Log4NetLevels.ProducesDebug(config.EffectiveLevel));

        // Setting the level the file already has reports no change and leaves the first backup
        // alone, so it still holds WARN.
        var again = Log4NetLevelWriter.SetLevel(path, "DEBUG", createBackup: true);
        Assert.True(again.Success);
        Assert.False(again.Changed);
        Assert.Equal(Config("WARN", "WARN"), File.ReadAllText(path + ".bak"));

        Assert.True(Log4NetLevelWriter.RestoreBackup(path).Success);
        Assert.Equal("WARN", Log4NetConfigLocator.Read(path)!.EffectiveLevel);
        Assert.False(Log4NetLevels.ProducesDebug("WARN"));
    }

    [Fact]
    public void Writes_that_cannot_be_done_are_refused_and_leave_the_file()
    {
        using var folder = new TestLogs();
        var noLevel = "<log4net>\n  <root>\n    <appender-ref ref=\"File\" />\n  </root>\n</log4net>\n";
        var path = folder.Write("log4net.config", noLevel);

        // Three refusals: no level element while one is required, an unknown level name, and a
        // restore with no backup. The file keeps its exact text through all three.
        Assert.False(Log4NetLevelWriter.SetLevel(path, "DEBUG", requireLevelElement: true).Success);
        Assert.False(Log4NetLevelWriter.SetLevel(path, "LOUD").Success);
        Assert.False(Log4NetLevelWriter.RestoreBackup(path).Success);
        Assert.Equal(noLevel, File.ReadAllText(path));

        // Without the requirement, the missing level goes into <root>, and <root> into an empty
        // configuration.
        Assert.True(Log4NetLevelWriter.SetLevel(path, "INFO").Changed);
        // The new element is placed right after the root tag with no added whitespace, and the
        // rest keeps its line feeds.
        Assert.Equal(noLevel.Replace("<root>", "<root><level value=\"INFO\" />"), File.ReadAllText(path));
        folder.Write("empty.config", "<log4net />");
        Assert.True(Log4NetLevelWriter.SetLevel(folder.PathOf("empty.config"), "ERROR").Success);
        // The self-closing tag is opened up, with the space before the slash kept, to hold a new
        // root.
        Assert.Equal("<log4net ><root><level value=\"ERROR\" /></root></log4net>", File.ReadAllText(folder.PathOf("empty.config")));
    }

    [Fact]
    public void Read_tells_mixed_levels_and_gives_null_for_what_is_no_log4net_configuration()
    {
        using var folder = new TestLogs();

        // Root WARN and logger debug disagree, so there is no single effective level:
        // EffectiveLevel is null and IsMixed is true.
        var mixed = Log4NetConfigLocator.Read(folder.Write("log4net.config", Config("WARN", "debug")))!;
        Assert.Null(mixed.EffectiveLevel);
        Assert.True(mixed.IsMixed);

        // Read returns null for a file without a log4net element, for malformed XML and for a
        // missing path.
        Assert.Null(Log4NetConfigLocator.Read(folder.Write("app.config", "<configuration><appSettings /></configuration>")));
        Assert.Null(Log4NetConfigLocator.Read(folder.Write("broken.config", "<log4net><root>")));
        Assert.Null(Log4NetConfigLocator.Read(folder.PathOf("missing.config")));
    }

    [Fact]
    public void FindAll_finds_the_modules_configurations_in_plugin_bundles_and_program_folders()
    {
        using var folder = new TestLogs();
        void Place(string relative)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(folder.PathOf(relative))!);
            folder.Write(relative, Config("INFO", "INFO"));
        }

        Place("plugins/PlantToolsReports.bundle/Contents/Win64/log4net.config");
        Place("plugins/OtherVendor.bundle/log4net.config");
        Place("programs/PlantToolsBatch/log4net.config");
        var (plugins, programs) = (Log4NetConfigLocator.PluginFolders, Log4NetConfigLocator.ProgramFolders);
        // The roots are redirected to the temporary folder, one of which does not exist. The
        // expected result skips the other vendor's bundle, finds the module's config several
        // folders deep, and names the program folder's config after that folder.
        Log4NetConfigLocator.PluginFolders = [folder.PathOf("plugins"), folder.PathOf("absent")];
        Log4NetConfigLocator.ProgramFolders = [folder.PathOf("programs")];
        try
        {
            var found = Log4NetConfigLocator.FindAll();

            Assert.Equal(["PlantToolsBatch", "PlantToolsReports"], found.Select(config => config.ToolName));
            Assert.Equal(folder.PathOf("plugins/PlantToolsReports.bundle/Contents/Win64/log4net.config"), found[1].FilePath);
        }
        finally
        {
            (Log4NetConfigLocator.PluginFolders, Log4NetConfigLocator.ProgramFolders) = (plugins, programs);
        }
    }
}
