using System.Globalization;

using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.App.ViewModels;

/// <summary>
/// One placeholder row in the entry list that stands in for a run of log
/// entries. <see cref="IsCollapsed"/> distinguishes the folded
/// "▶ Run … · N entries folded · click to open" state from the open "▼ Run …" state.
/// </summary>
public sealed class RunHeaderItem : ObservableObject
{
    /// <summary>
    /// Label text depends on this count, so a change must also raise a change notification for
    /// Label.
    /// </summary>
    private int _hiddenCount;

    public required LogRun Run { get; init; }
    public required bool IsCollapsed { get; init; }

    public int HiddenCount
    {
        get => _hiddenCount;
        set
        {
            // Label is only re-announced when Set reports the value actually changed.
            if (Set(ref _hiddenCount, value))
                OnPropertyChanged(nameof(Label));
        }
    }

    public string Chevron => IsCollapsed ? "▶" : "▼";

    public string Label
    {
        get
        {
            var text = $"Run {Run.DisplayName} · {Run.ToolSummary}";
            if (Run.IsHostGrouped) text += " · grouped by start time";
            // The count is formatted with the invariant culture, so 12345 always shows as "12,345"
            // whatever the user's locale.
            if (IsCollapsed)
                text += $" · {HiddenCount.ToString("N0", CultureInfo.InvariantCulture)} entries folded · click to open";
            return text;
        }
    }
}
