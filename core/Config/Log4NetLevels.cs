namespace FenroNor.PlantToolsLogWatcher.Core.Config;

/// <summary>The level words log4net knows.</summary>
public static class Log4NetLevels
{
    // From the most severe to the least, as log4net ranks them; FINE ranks with DEBUG, so it is
    // listed after DEBUG and lets debug lines through as well.
    private static readonly string[] Words =
    [
        "OFF", "EMERGENCY", "FATAL", "ALERT", "CRITICAL", "SEVERE", "ERROR", "WARN", "NOTICE",
        "INFO", "DEBUG", "FINE", "TRACE", "FINER", "VERBOSE", "FINEST", "ALL"
    ];

    /// <summary>The level lets debug lines through: DEBUG or any level below it.</summary>
    public static bool ProducesDebug(string? level) =>
        level is not null && Array.IndexOf(Words, level.ToUpperInvariant()) >= Array.IndexOf(Words, "DEBUG");

    /// <summary>The word is a log4net level, in any case.</summary>
    internal static bool IsLevel(string word) => Words.Contains(word.ToUpperInvariant());
}
