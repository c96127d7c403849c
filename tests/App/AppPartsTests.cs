/*
 * Tests the settings store and the log-level item, parts of the window that use no WPF type. The
 * settings test points XDG_CONFIG_HOME at a temporary folder so Load and Save touch a throwaway
 * file. It restores the variable in finally so later tests see the environment as before.
 */
using FenroNor.PlantToolsLogWatcher.App.Settings;
using FenroNor.PlantToolsLogWatcher.App.ViewModels;
using FenroNor.PlantToolsLogWatcher.Core.Config;
using Xunit;

namespace FenroNor.PlantToolsLogWatcher.Tests.App;

/// <summary>The window's parts that use no WPF type, compiled in from src/ by link.</summary>
public class AppPartsTests
{
    [Fact]
    public void Settings_save_sanitized_values_and_load_recent_bundles_first_without_duplicates()
    {
        using var home = new TestLogs();
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home.Folder);
        try
        {
            var settings = AppSettings.Load();
            // Invalid values are set on purpose. After saving and reloading, a NaN width falls
            // back to 1500, an infinite left edge becomes null and a 10 ms poll interval becomes
            // 750.
            settings.WindowWidth = double.NaN;
            settings.WindowLeft = double.PositiveInfinity;
            settings.PollIntervalMs = 10;
            settings.AddRecentBundle("a.zip");
            settings.AddRecentBundle("b.zip");
            // A case-insensitive repeat moves to the front instead of being added twice, so the
            // list reads A.ZIP, b.zip.
            settings.AddRecentBundle("A.ZIP");
            settings.Save();

            var loaded = AppSettings.Load();
            Assert.Equal(AppSettings.DefaultPath, loaded.LoadedFrom);
            Assert.StartsWith(home.Folder, loaded.LoadedFrom);
            Assert.Equal(1500, loaded.WindowWidth);
            Assert.Null(loaded.WindowLeft);
            Assert.Equal(750, loaded.PollIntervalMs);
            Assert.Equal(["A.ZIP", "b.zip"], loaded.RecentBundles);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
        }
    }

    [Fact]
    public void Level_item_sets_a_level_and_restores_it_through_the_writer()
    {
        using var folder = new TestLogs();
        var path = folder.Write("log4net.config", "<log4net><root><level value=\"WARN\" /></root></log4net>");
        var item = new LevelConfigItem(Log4NetConfigLocator.Read(path)!);

        // Lower-case input comes out as DEBUG. The item shows the writer's message and backup, and
        // Restore brings WARN back from that backup.
        item.SetLevelCommand.Execute("debug");
        Assert.Equal("DEBUG", item.CurrentLevel);
        Assert.True(item.ProducesDebug);
        Assert.True(item.HasBackup);
        Assert.Equal("Level set to DEBUG. Takes effect the next time the module starts.", item.Notice);

        item.RestoreCommand.Execute(null);
        Assert.Equal("WARN", item.CurrentLevel);
    }
}
