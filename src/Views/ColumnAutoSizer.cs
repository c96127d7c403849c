using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.App.Views;

/// <summary>
/// Sizes the session grid's columns for the text they actually contain, once per load.
///
/// The tool, component, location and thread columns are sized for the longest value
/// found among the entries, and every column is kept within its own minimum and
/// maximum width.
/// </summary>
public sealed class ColumnAutoSizer
{
    /// <summary>Padding allowance per cell: left inset, right inset and the sort-glyph allowance.</summary>
    private const double CellPadding = 18.0;

    /// <summary>
    /// Number of entries sampled. Past this point the longest values among the first
    /// entries stand for the rest.
    /// </summary>
    private const int SampleLimit = 5000;

    private static readonly (double Min, double Max) TimeBounds = (74, 130);

    private static readonly (double Min, double Max) LevelBounds = (46, 70);

    private static readonly (double Min, double Max) ToolBounds = (92, 230);

    private static readonly (double Min, double Max) ComponentBounds = (84, 210);

    private static readonly (double Min, double Max) LocationBounds = (112, 300);

    private static readonly (double Min, double Max) ThreadBounds = (48, 120);

    private readonly DataGrid _grid;
    private readonly DataGridColumn _time;
    private readonly DataGridColumn _level;
    private readonly DataGridColumn _tool;
    private readonly DataGridColumn _component;
    private readonly DataGridColumn _location;
    private readonly DataGridColumn _thread;

    /// <summary>
    /// Resolved once from the grid's font rather than per measurement.
    /// </summary>
    private Typeface? _monoTypeface;
    private double _fontSize = 11.5;
    private double _pixelsPerDip = 1.0;

    public ColumnAutoSizer(
        DataGrid grid,
        DataGridColumn time,
        DataGridColumn level,
        DataGridColumn tool,
        DataGridColumn component,
        DataGridColumn location,
        DataGridColumn thread)
    {
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        _time = time;
        _level = level;
        _tool = tool;
        _component = component;
        _location = location;
        _thread = thread;
    }

    /// <summary>
    /// Sizes every column for <paramref name="entries" />. A <c>null</c> list leaves the
    /// widths as they are; an empty one sizes the columns for representative names.
    /// </summary>
    public void Apply(IReadOnlyList<LogEntry>? entries)
    {
        if (entries is null)
        {
            return;
        }

        EnsureTypeface();

        // Fixed references for the time and level columns.
        string longestTime = "00:00:00,000";
        // Fixed strings are used because these columns hold fixed-format values. Sampling the
        // entries for them would add nothing.
        string longestLevel = "DEBUG";

        // The longest known name per column, chosen by length, so only the final
        // value per column is measured.
        string longestTool = string.Empty;
        string longestComponent = string.Empty;
        string longestLocation = string.Empty;
        string longestThread = string.Empty;

        // Only the first SampleLimit entries are scanned. A longer value after entry 5000 is
        // ignored, and the column's Max clips it anyway.
        int count = Math.Min(entries.Count, SampleLimit);
        for (int i = 0; i < count; i++)
        {
            LogEntry entry = entries[i];

            // Longest reads candidate.Length, so every sampled entry must supply non-null tool
            // name, component, location and thread.
            Longest(ref longestTool, entry.Tool.DisplayName);
            Longest(ref longestComponent, entry.Component);
            Longest(ref longestLocation, entry.ShortLocation);
            Longest(ref longestThread, entry.Thread);
        }

        // With nothing sampled, size for representative names instead.
        if (count == 0)
        {
            // These names apply only to an empty list. A non-empty list whose values are all empty
            // strings still measures as empty, so those columns fall to their minimum.
            longestTool = "PlantToolsServerManager";
            longestComponent = "PlantProjectCollaboration";
            longestLocation = "ConfigsBase ▸ FromXmlFileInZip";
            longestThread = ".NET TP Worker";
        }

        // The thread is shown in brackets, so the brackets are measured with it.
        longestThread = "[" + longestThread + "]";

        SetWidth(_time, longestTime, TimeBounds);
        SetWidth(_level, longestLevel, LevelBounds);
        SetWidth(_tool, longestTool, ToolBounds);
        SetWidth(_component, longestComponent, ComponentBounds);
        SetWidth(_location, longestLocation, LocationBounds);
        SetWidth(_thread, longestThread, ThreadBounds);
    }

    private static void Longest(ref string current, string candidate)
    {
        // A strict comparison keeps the first value seen when lengths tie. Length is only a proxy
        // for rendered width, so a shorter but wider string can lose.
        if (candidate.Length > current.Length)
        {
            current = candidate;
        }
    }

    private void SetWidth(DataGridColumn? column, string text, (double Min, double Max) bounds)
    {
        if (column is null)
        {
            return;
        }

        double measured = Measure(text) + CellPadding;
        // The width is rounded up, then clamped to the column's bounds. For example, 140.3
        // measured plus 18 padding gives 158.3, ceiled to 159, which is within Tool (92–230) and
        // is kept. For Level, 40 plus 18 gives 58, so 58 is kept.
        double width = Math.Max(bounds.Min, Math.Min(bounds.Max, Math.Ceiling(measured)));
        column.Width = new DataGridLength(width);
    }

    private double Measure(string text)
    {
        // An empty string measures as 0, so the column gets its minimum width through the clamp in
        // SetWidth.
        if (string.IsNullOrEmpty(text) || _monoTypeface is null)
        {
            return 0;
        }

        var formatted = new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            _monoTypeface,
            _fontSize,
            Brushes.Black,
            _pixelsPerDip);

        // Trailing spaces are counted so that text ending in whitespace is not cut short.
        return formatted.WidthIncludingTrailingWhitespace;
    }

    private void EnsureTypeface()
    {
        // The font, size and DPI are captured once on first use. Later changes to the grid's font
        // or DPI are not picked up.
        if (_monoTypeface is not null)
        {
            return;
        }

        _monoTypeface = new Typeface(_grid.FontFamily, _grid.FontStyle, _grid.FontWeight, _grid.FontStretch);
        // A non-positive font size falls back to the same 11.5 used by the field's initial value.
        _fontSize = _grid.FontSize > 0 ? _grid.FontSize : 11.5;
        _pixelsPerDip = VisualTreeHelper.GetDpi(_grid).PixelsPerDip;
    }
}
