using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.App.ViewModels;

public sealed class ToolFilterItem : ObservableObject
{
    private bool _isEnabled = true;
    private int _errorCount;
    private int _warnCount;
    private int _otherCount;

    public required ToolRef Tool { get; init; }

    public required string Key { get; init; }

    /// <summary>Color of the tool.</summary>
    public Brush HueBrush { get; init; } = Brushes.Gray;

    /// <summary>Display name of the tool.</summary>
    public string DisplayName => Tool.DisplayName;

    public string ToolId => Tool.Id;

    /// <summary>Variant of the tool.</summary>
    public string Variant => Tool.Variant;

    /// <summary>Whether the variant is shown to tell the tool apart.</summary>
    public bool ShowsVariant => Tool.HasVariantSibling || Tool.IsStandaloneExe || Tool.IsFallback;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => Set(ref _isEnabled, value);
    }

    public int ErrorCount
    {
        get => _errorCount;
        // HasErrors is derived, so it is raised only when the count really changed.
        set { if (Set(ref _errorCount, value)) OnPropertyChanged(nameof(HasErrors)); }
    }

    public int WarnCount
    {
        get => _warnCount;
        set { if (Set(ref _warnCount, value)) OnPropertyChanged(nameof(HasWarnings)); }
    }

    public int OtherCount
    {
        get => _otherCount;
        set => Set(ref _otherCount, value);
    }

    public bool HasErrors => _errorCount > 0;

    public bool HasWarnings => _warnCount > 0;

    public override string ToString() => DisplayName;
}

public sealed class ComponentFilterItem : ObservableObject
{
    private bool _isEnabled = true;
    private int _count;
    private int _toolCount;

    public required string Name { get; init; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => Set(ref _isEnabled, value);
    }

    public int Count
    {
        get => _count;
        set => Set(ref _count, value);
    }

    /// <summary>Number of different tools under this entry.</summary>
    public int ToolCount
    {
        get => _toolCount;
        // IsShared follows from ToolCount, so it is raised alongside it only on a real change.
        set { if (Set(ref _toolCount, value)) OnPropertyChanged(nameof(IsShared)); }
    }

    /// <summary>Present in more than one tool.</summary>
    public bool IsShared => _toolCount > 1;

    public override string ToString() => Name;
}

public sealed class RunFilterItem : ObservableObject
{
    /// <summary>
    /// Set by the required init of Run before any use, so the null-forgiving start value is never
    /// read.
    /// </summary>
    private LogRun _run = null!;
    private bool _isSelected;

    /// <summary>The run shown by this entry. <see cref="Update"/> replaces
    /// it with a newer instance; this object is kept.</summary>
    public required LogRun Run
    {
        get => _run;
        init => _run = value;
    }

    /// <summary>Key of the run, see <see cref="LogRun.Id"/>.</summary>
    public string Id => Run.Id;

    public string DisplayName => Run.DisplayName;

    public string ToolSummary => Run.ToolSummary;

    /// <summary>See <see cref="LogRun.IsHostGrouped"/>.</summary>
    public bool IsHostGrouped => Run.IsHostGrouped;

    public bool IsActive => Run.IsActive;

    public int ErrorCount => Run.ErrorCount;

    public int EntryCount => Run.EntryCount;

    public bool IsClean => Run.IsClean;

    public TimeSpan Duration => Run.Duration;

    public IReadOnlyList<Brush> ToolHues { get; init; } = Array.Empty<Brush>();

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>Takes over data from a currently computed run instead of
    /// replacing this object. <see cref="IsSelected"/> stays untouched,
    /// it is an interactive filter state, not run data.</summary>
    public void Update(LogRun run)
    {
        // Same instance means nothing changed; a null run is ignored so the getters never
        // dereference null.
        if (run is null || ReferenceEquals(run, _run)) return;

        // Id and ToolHues are not raised: Id is taken as the stable key of this entry and the hues
        // are fixed at init.
        _run = run;
        OnPropertyChanged(nameof(Run));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ToolSummary));
        OnPropertyChanged(nameof(IsHostGrouped));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(ErrorCount));
        OnPropertyChanged(nameof(EntryCount));
        OnPropertyChanged(nameof(IsClean));
        OnPropertyChanged(nameof(Duration));
    }

    public override string ToString() => DisplayName;
}

public sealed class LevelFilterItem : ObservableObject
{
    private bool _isEnabled = true;
    private int _count;

    public required LogLevel Level { get; init; }

    public required string Caption { get; init; }

    public required Brush SwatchBrush { get; init; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => Set(ref _isEnabled, value);
    }

    public int Count
    {
        get => _count;
        set => Set(ref _count, value);
    }

    public override string ToString() => Caption;
}
