using System;
using System.Windows;
using FenroNor.PlantToolsLogWatcher.App.Settings;
using FenroNor.PlantToolsLogWatcher.App.Views;
using FenroNor.PlantToolsLogWatcher.Core.Config;

namespace FenroNor.PlantToolsLogWatcher.App;

/// <summary>
/// Interaction logic for App.xaml.
///
/// Beyond the normal interactive start-up there are two command-line modes:
///
/// <c>--selftest [path]</c>
///     Builds the main window off-screen, optionally reads a file, prints a summary,
///     and exits, so the app can be checked without a visible window.
///
/// <c>--set-level &lt;config path&gt; &lt;level&gt;</c>
///     Writes the pending log level change and exits. It runs before any window or
///     theme is set up, and reports its outcome through the exit code.
/// </summary>
public partial class App : Application
{
    /// <summary>Command-line switch that selects the level-writing helper mode.</summary>
    public const string SetLevelSwitch = "--set-level";
    public const string SelfTestSwitch = "--selftest";

    /// <summary>Exit code reported when the helper could not write the file. Continues after 0 and 1.</summary>
    public const int ExitCodeSetLevelFailed = 2;

    /// <summary>Exit code reported when the helper was started without its two required arguments.</summary>
    public const int ExitCodeBadArguments = 3;

    /// <summary>The settings loaded at start-up.</summary>
    public static AppSettings CurrentSettings { get; private set; } = new AppSettings();

    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        string[] args = e.Args;

        // The helper does no WPF at all, so it is dispatched before resources, themes
        // or a main window are set up.
        if (args.Length > 0 && string.Equals(args[0], SetLevelSwitch, StringComparison.OrdinalIgnoreCase))
        {
            // Without the return the helper would fall through into loading settings and creating
            // a window, so the process would never exit on the helper's status code.
            RunSetLevelHelper(args);
            return;
        }

        // The base start-up runs only for the interactive and self-test paths; the helper above
        // skips it.
        base.OnStartup(e);

        // Settings are loaded before the theme is applied, because the DarkMode flag decides which
        // palette goes in.
        CurrentSettings = AppSettings.Load();
        ApplyTheme(CurrentSettings.DarkMode);

        var window = new MainWindow();

        if (args.Length > 0 && string.Equals(args[0], SelfTestSwitch, StringComparison.OrdinalIgnoreCase))
        {
            // The window is never assigned to MainWindow or shown here, so the self-test stays
            // off-screen.
            RunSelfTest(window, args.Length > 1 ? args[1] : null);
            return;
        }

        MainWindow = window;
        window.Show();
    }

    /// <summary>
    /// Swaps the colour dictionary. The palette is kept as the first merged dictionary,
    /// so a swap replaces it in place rather than stacking palettes on top of one another.
    /// </summary>
    public static void ApplyTheme(bool dark)
    {
        if (Current is null)
        {
            return;
        }

        var palette = new ResourceDictionary
        {
            Source = new Uri($"Themes/{(dark ? "Dark" : "Light")}.xaml", UriKind.Relative),
        };

        // Index 0 is taken to be the palette. Any other dictionary added to the merged list first
        // would be overwritten by this swap.
        if (Current.Resources.MergedDictionaries.Count > 0)
        {
            Current.Resources.MergedDictionaries[0] = palette;
        }
        else
        {
            Current.Resources.MergedDictionaries.Add(palette);
        }
    }

    /// <summary>
    /// The <c>--set-level</c> entry point. Synchronous and file-only, with no WPF here.
    /// </summary>
    private void RunSetLevelHelper(string[] args)
    {
        // Three entries are needed: the switch itself plus its two arguments. Anything shorter
        // exits with 3 without touching a file.
        if (args.Length < 3)
        {
            Shutdown(ExitCodeBadArguments);
            return;
        }

        LevelWriteResult result = Log4NetLevelWriter.SetLevel(args[1], args[2], requireLevelElement: true);
        // Any outcome other than success maps to the single failure code 2, and the details of the
        // result are not reported.
        Shutdown(result.Success ? 0 : ExitCodeSetLevelFailed);
    }

    /// <summary>
    /// Exercises the main window without showing it.
    ///
    /// <c>Initialize()</c> is given the file named on the command line, if any, and the
    /// summary printed is read back off the window.
    /// </summary>
    private void RunSelfTest(Window window, string? sourceOverride = null)
    {
        try
        {
            // Measure, Arrange and UpdateLayout give the unshown window a real layout pass at
            // 1600×1000, so sizes that depend on layout exist before Initialize runs.
            window.Measure(new Size(1600, 1000));
            window.Arrange(new Rect(0, 0, 1600, 1000));
            window.UpdateLayout();

            // The test drives the window's own load entry point rather than repeating its
            // sequence, and the summary it prints is read back off the window.
            if (window is MainWindow mainWindow)
            {
                mainWindow.Initialize(sourceOverride);
                mainWindow.UpdateLayout();

                // A failure is reported only when a path was given. With no path, an empty window
                // still passes.
                if (!string.IsNullOrWhiteSpace(sourceOverride) && !mainWindow.HasSource)
                {
                    Console.Error.WriteLine($"Self test failed: nothing could be read from {sourceOverride}");
                    Shutdown(1);
                    return;
                }

                Console.Out.WriteLine("Self test passed: window built, source read and analysed.");
                Console.Out.WriteLine(mainWindow.SelfTestSummary);
            }
            else
            {
                Console.Out.WriteLine("Self test passed: window built and rendered.");
            }

            Shutdown(0);
        }
        catch (Exception ex)
        {
            // Any exception, including those thrown by Initialize, becomes exit code 1 rather than
            // an unhandled crash.
            Console.Error.WriteLine($"Self test failed: {ex}");
            Shutdown(1);
        }
    }
}
