/*
 * Holds the window, filter and polling options and moves them between JSON and memory. Load tries
 * the settings file next to the executable first, then the per-user default, and otherwise returns
 * fresh defaults with LoadedFrom null. Save writes to LoadedFrom or the default path, stamping the
 * schema version and running Sanitize first, then records the target in LoadedFrom. File-system
 * failures on read or write leave the app running on whatever values it already has.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenroNor.PlantToolsLogWatcher.App.Settings;

/// <summary>
/// Persisted configuration for the log watcher. Stored in
/// %APPDATA%\auxalia\PlantToolsLogWatcher\settings.json, or alongside the EXE
/// when a settings.json is already present there (portable mode).
/// </summary>
public sealed class AppSettings
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Shared by read and write; null-valued properties such as an unset WindowLeft are left out of
    /// the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public bool DarkMode { get; set; } = true;
    public double WindowWidth { get; set; } = 1500;
    public double WindowHeight { get; set; } = 900;

    /// <summary>Window position. Null when no position has been stored.</summary>
    public double? WindowLeft { get; set; }

    /// <summary>Window position. Null when no position has been stored.</summary>
    public double? WindowTop { get; set; }

    public bool WindowMaximized { get; set; }
    public string? LastDirectory { get; set; }
    public List<string> RecentBundles { get; set; } = new();
    /// <summary>
    /// On load a stored list replaces these defaults; a file without the property keeps them.
    /// </summary>
    public List<string> VisibleLevels { get; set; } = new() { "Error", "Warn", "Info", "Debug" };
    public bool UseRegex { get; set; }
    public int PollIntervalMs { get; set; } = 750;
    public int AnalysisIntervalMs { get; set; } = 1000;
    public int ContextLines { get; set; } = 20;
    public bool StartWatchingOnLaunch { get; set; } = true;
    public bool AutoScroll { get; set; } = true;
    public bool CollapseOlderRuns { get; set; } = true;
    public bool RunListExpanded { get; set; }

    /// <summary>Absolute path this settings instance was loaded from (or would be saved to).</summary>
    [JsonIgnore]
    public string? LoadedFrom { get; private set; }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "welriria", "PlantToolsLogWatcher", "settings.json");

    /// <summary>
    /// Null when the process path or its directory is unknown, which makes Load skip straight to
    /// the default path.
    /// </summary>
    public static string? PortablePath
    {
        get
        {
            var directory = Path.GetDirectoryName(Environment.ProcessPath);
            return directory is null ? null : Path.Combine(directory, "settings.json");
        }
    }

    public static AppSettings Load()
    {
        var portable = PortablePath;
        if (portable is not null && File.Exists(portable))
        {
            // A portable file that exists but cannot be read or parsed falls through to the
            // default path rather than failing.
            var settings = TryRead(portable);
            if (settings is not null)
            {
                settings.LoadedFrom = portable;
                return settings;
            }
        }
        var fromDefault = TryRead(DefaultPath);
        if (fromDefault is not null)
        {
            fromDefault.LoadedFrom = DefaultPath;
            return fromDefault;
        }
        // LoadedFrom stays null so the first Save writes to DefaultPath.
        return new AppSettings { LoadedFrom = null };
    }

    public void Save()
    {
        var target = LoadedFrom ?? DefaultPath;
        try
        {
            var directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Stamping and sanitizing change this live instance, not just the written copy, so the
            // running app sees the corrected values too.
            SchemaVersion = CurrentSchemaVersion;
            Sanitize();
            File.WriteAllText(target, JsonSerializer.Serialize(this, JsonOptions));
            // Set only after a successful write, so later saves keep going to the same file.
            LoadedFrom = target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Settings are a convenience; never block the UI over a write failure.
        }
    }

    /// <summary>
    /// Resets out-of-range or non-finite values to their defaults before saving.
    /// </summary>
    private void Sanitize()
    {
        if (!double.IsFinite(WindowWidth) || WindowWidth <= 0) WindowWidth = 1500;
        if (!double.IsFinite(WindowHeight) || WindowHeight <= 0) WindowHeight = 900;
        if (WindowLeft is double left && !double.IsFinite(left)) WindowLeft = null;
        if (WindowTop is double top && !double.IsFinite(top)) WindowTop = null;
        // Values below the floor are reset to the default, not to the floor: a 50 ms poll interval
        // becomes 750.
        if (PollIntervalMs < 100) PollIntervalMs = 750;
        if (AnalysisIntervalMs < 250) AnalysisIntervalMs = 1000;
        if (ContextLines < 0) ContextLines = 20;
    }

    /// <summary>
    /// Removes any case-insensitive duplicate, puts the path first and trims to max: with [A, B],
    /// adding "b" gives [b, A]. A max of zero or less empties the list.
    /// </summary>
    public void AddRecentBundle(string path, int max = 8)
    {
        RecentBundles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentBundles.Insert(0, path);
        while (RecentBundles.Count > max)
            RecentBundles.RemoveAt(RecentBundles.Count - 1);
    }

    private static AppSettings? TryRead(string path)
    {
        try
        {
            // A missing file, an unreadable file or malformed JSON all give null; a file deleted
            // between the check and the read raises an IOException, which is caught as well.
            return !File.Exists(path)
                ? null
                : JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
