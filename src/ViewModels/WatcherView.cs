namespace FenroNor.PlantToolsLogWatcher.App.ViewModels;

/// <summary>
/// The fixed set of analysis views the command bar can switch between.
/// </summary>
public enum WatcherView
{
    /// <summary>
    /// The values are explicit, so a persisted or bound number keeps selecting the same view.
    /// </summary>
    Timeline = 0,

    Errors = 1,

    Sessions = 2,

    Timing = 3,

    Level = 4,

    Environment = 5,
}
