/*
 * Turns view-model and log-model values into WPF brushes, visibilities, star widths, bar heights
 * and display strings for XAML bindings. Level, duration and restart colors come from
 * MainViewModel.LevelBrush or from application resources with hard-coded fallbacks, so a missing
 * resource still yields a brush. BoolToVisibilityConverter is the only one that converts back; the
 * others throw on ConvertBack. RunStartConverter is the only multi-value converter and hands its
 * lookup to RunStartConverterHelper.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using FenroNor.PlantToolsLogWatcher.App.ViewModels;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.App.Converters;

public sealed class LevelToStripeConverter : IValueConverter
{
    /// <summary>
    /// Only the five listed levels get a stripe; any other LogLevel value, or a non-LogLevel input
    /// such as null, gives a transparent brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is LogLevel level
            ? level switch
            {
                LogLevel.Error or LogLevel.Warn or LogLevel.Last or LogLevel.Info or LogLevel.Debug
                    => MainViewModel.LevelBrush(level),
                _ => Brushes.Transparent
            }
            : Brushes.Transparent;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true counts; null, false or a non-bool value all read as false.
        var flag = value is true;
        // The "invert" parameter, matched case-insensitively, flips the result, so false shows and
        // true collapses.
        if (parameter is string s && s.Equals("invert", StringComparison.OrdinalIgnoreCase))
            flag = !flag;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only Visible maps back to true; Hidden and Collapsed both give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v == Visibility.Visible;
}

public sealed class DurationToWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var seconds = value is TimeSpan t ? t.TotalSeconds : 0;
        double scale = 20; // seconds that fill the whole bar track
        // The parameter overrides the scale only if it parses with invariant culture to a positive
        // number; otherwise 20 stays.
        if (parameter is string s
            && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            && parsed > 0)
            scale = parsed;
        // The fraction is clamped to 0.01..1 so even a zero or missing duration draws a sliver:
        // with the default scale, 5 s gives 0.25*, 30 s gives 1*, and 0 s gives 0.01*.
        var fraction = Math.Max(0.01, Math.Min(1.0, seconds / scale));
        return new GridLength(fraction, GridUnitType.Star);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class DurationToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var seconds = value is TimeSpan t ? t.TotalSeconds : 0.0;
        // Thresholds are checked from the top: 16 s gives the Warn brush, 10 s the Last brush, 3 s
        // the accent.
        if (seconds >= 15)
            return MainViewModel.LevelBrush(LogLevel.Warn);
        if (seconds >= 8)
            return MainViewModel.LevelBrush(LogLevel.Last);
        // Teal is used when there is no current application or AccentBrush is missing or not a
        // Brush.
        return Application.Current?.TryFindResource("AccentBrush") as Brush
               ?? Brushes.Teal;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class SessionToBrushConverter : IValueConverter
{
    /// <summary>
    /// A non-int gives gray, zero or fewer restarts the OK brush (green if that resource is
    /// absent), and any positive count the Warn brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not int restarts
            ? Brushes.Gray
            : restarts <= 0
                ? Application.Current?.TryFindResource("OkBrush") as Brush ?? Brushes.Green
                : MainViewModel.LevelBrush(LogLevel.Warn);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class SessionBoundaryConverter : IValueConverter
{
    /// <summary>
    /// An unknown enum value or a non-SessionBoundary input gives an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is SessionBoundary boundary
            ? boundary switch
            {
                SessionBoundary.LogFile => "from the log file",
                SessionBoundary.BaseInitialize => "from [Base Initialize]",
                SessionBoundary.LogRestart => "from a log file restart",
                SessionBoundary.TimeGap => "from a time gap",
                _ => string.Empty
            }
            : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

internal static class RunStartConverterHelper
{
    public static RunHeaderItem? Find(object?[] values)
    {
        // Needs at least two values, the row's LogEntry first and the run map second; anything
        // else, including unset binding values, returns null.
        if (values is not { Length: >= 2 } || values[0] is not LogEntry entry
            || values[1] is not IReadOnlyDictionary<LogEntry, RunHeaderItem> map)
            return null;
        // The lookup uses the dictionary's own key comparer; a row that starts no run is absent
        // from the map and gives null.
        return map.TryGetValue(entry, out var header) ? header : null;
    }
}

public sealed class RunToBrushConverter : IValueConverter
{
    /// <summary>
    /// Any nonzero run, negative included, gets the Warn brush; zero or a non-int value gets the OK
    /// brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int run && run != 0
            ? MainViewModel.LevelBrush(LogLevel.Warn)
            : Application.Current?.TryFindResource("OkBrush") as Brush ?? Brushes.Green;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class HistogramToBarsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not IReadOnlyList<int> counts || counts.Count == 0)
            return Array.Empty<double>();
        var max = counts.Max();
        // When every count is zero or negative, each bar gets height 1 so the row still shows and
        // no division by zero occurs.
        if (max <= 0)
            return counts.Select(_ => 1.0).ToList();
        // Bars scale to a tallest height of 18 with a floor of 1: counts [0, 5, 10] give max 10
        // and heights [1, 9, 18].
        return counts
            .Select(c => Math.Max(1.0, (double)c / max * 18.0))
            .ToList();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class ToolListConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not IReadOnlyList<ToolRef> tools ? string.Empty : string.Join(", ", tools.Select(t => t.DisplayName));

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Gives a timeline row its run header: the row's entry and <see cref="MainViewModel.RunStarts"/>
/// in, the <see cref="RunHeaderItem"/> out, or null for a row that starts no run. The run band
/// takes it as its DataContext, which OnRunBandClick reads.
/// </summary>
public sealed class RunStartConverter : IMultiValueConverter
{
    public object? Convert(object?[] values, Type targetType, object parameter, CultureInfo culture) =>
        RunStartConverterHelper.Find(values);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
