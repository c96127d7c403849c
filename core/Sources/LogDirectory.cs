namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>Where the modules write their logs.</summary>
public static class LogDirectory
{
    /// <summary>
    /// %APPDATA%\welriria\PlantTools\Logs, beside the vendor folder that the watcher's own
    /// settings use.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "welriria", "PlantTools", "Logs");
}
