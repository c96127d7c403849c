/*
 * Holds every entry read from a log directory or a zipped bundle, indexes them into tool,
 * component, level and run rails, and rebuilds the visible list from those rails plus the search
 * and column filters. Opening a source resets all state, reads everything once and runs
 * Recalculate. After that, watcher batches go through AppendEntries, which adds matching rows in
 * place unless a new run appeared. Filter changes funnel into a 150 ms debounce that calls
 * ApplyFilter. Run grouping, rail sorting and the error, timing and environment analyses wait for
 * a background-priority timer whose interval grows with the cost of its last pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using FenroNor.PlantToolsLogWatcher.App.Settings;
using FenroNor.PlantToolsLogWatcher.Core.Analysis;
using FenroNor.PlantToolsLogWatcher.Core.Config;
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;
using FenroNor.PlantToolsLogWatcher.Core.Tailing;

namespace FenroNor.PlantToolsLogWatcher.App.ViewModels
{
    /// <summary>
    /// The whole window in one model. Heavy derived facts - error groups, timing runs, the
    /// environment report - are rebuilt off the entry stream and published as plain
    /// snapshots, so the filter box can react per keystroke without re-deriving anything.
    /// </summary>
    public sealed class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The whole loaded stream, in the order batches arrived. ApplyFilter, the analyses and the
        /// copy commands all walk it, and only Reset clears it.
        /// </summary>
        private readonly List<LogEntry> _all = [];
        /// <summary>
        /// Tool rail rows keyed by LogFileNaming's family key, compared case-insensitively, so
        /// entries whose tools map to the same key share one row. Matches and HueOf look tools up
        /// by that same key.
        /// </summary>
        private readonly Dictionary<string, ToolFilterItem> _toolsByKey = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Component rows are keyed by the exact component name (ordinal), so names that differ
        /// only in case become separate rows.
        /// </summary>
        private readonly Dictionary<string, ComponentFilterItem> _componentsByName = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps a file key to its run and is rebuilt from scratch in RebuildRuns. RunOf resolves an
        /// entry's run through it, so an entry whose file key is absent belongs to no run.
        /// </summary>
        private readonly Dictionary<string, LogRun> _runByFileKey = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of the ticked rail rows. SyncRunSelection and RebuildRuns keep it equal to the rows'
        /// IsSelected flags, and a non-empty set is what turns the run filter on in Matches.
        /// </summary>
        private readonly HashSet<string> _selectedRunIds = new(StringComparer.OrdinalIgnoreCase);
        private readonly AppSettings _settings;
        /// <summary>
        /// Restarted on every filter request, so a burst of changes ends in one ApplyFilter 150 ms
        /// after the last of them.
        /// </summary>
        private readonly DispatcherTimer _filterDebounce;

        // The background indexes - error grouping, timing correlation, sessionization - walk the
        // whole loaded stream, so under sustained live appends they are batched on a timer that
        // backs off with the cost of the last pass. Nothing they feed (rail counts, run bounds)
        // needs to be visible on the same frame as the append.
        private readonly DispatcherTimer _analysisThrottle;
        /// <summary>
        /// Maps the entry that carries each run's header to that header. Keys compare by reference,
        /// so the header sits on that exact entry object whatever LogEntry's own equality says.
        /// Each filter pass clears and refills it.
        /// </summary>
        private readonly Dictionary<LogEntry, RunHeaderItem> _runStarts = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Run id to the header created for it in the current pass. AcceptIntoView uses it to tell
        /// whether a run already has its header, and to add hidden entries to a folded one.
        /// </summary>
        private readonly Dictionary<string, RunHeaderItem> _headersByRunId = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-run fold answers that outlive filter passes: true means shown in full, false means
        /// folded. They win over the CollapseOlderRuns posture, are pruned when their run
        /// disappears, and are dropped by SetRunFolding and Reset.
        /// </summary>
        private readonly Dictionary<string, bool> _runFoldOverrides = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Component name to the distinct tool display names seen with it; this is the source of
        /// each component row's ToolCount.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _toolsByComponent = new(StringComparer.Ordinal);
        /// <summary>
        /// Both level arrays are indexed by the integer value of LogLevel, so every level must map
        /// to 0..6. The counts are totals over the loaded stream and ignore all filters.
        /// </summary>
        private readonly int[] _levelCounts = new int[7];
        /// <summary>
        /// Per-level switch read by Matches. Levels with no row in the Levels rail stay true from
        /// the constructor onward, so they are never filtered out.
        /// </summary>
        private readonly bool[] _levelEnabled = new bool[7];
        private BulkObservableCollection<LogEntry> _visibleEntries = [];
        private ILogSource? _source;
        private DirectoryLogSource? _liveSource;
        private SourceWatcher? _watcher;
        private LogEntry? _selectedEntry;
        private WatcherView _currentView = WatcherView.Timeline;
        private string _searchText = string.Empty;
        private bool _useRegex;
        private string _toolFilterText = string.Empty;
        private string _componentFilterText = string.Empty;
        private string _colTime = string.Empty;
        private string _colTool = string.Empty;
        private string _colComponent = string.Empty;
        private string _colLocation = string.Empty;
        private string _colMessage = string.Empty;
        private string _colThread = string.Empty;
        private string _sourceLabel = string.Empty;
        private string _statusText = string.Empty;
        private bool _isWatching;
        private string _encodingText = string.Empty;
        private bool _isDarkMode = true;
        private bool _autoScroll = true;
        private bool _collapseOlderRuns = true;
        private bool _isRunListExpanded;
        private bool _followNewestRun;
        private string? _newestRunId;
        private int _matchedCount;
        private int _foldedLineCount;
        private string _lastNotice = string.Empty;
        /// <summary>
        /// While set, RequestFilterRefresh does nothing. Bulk edits set it around loops of per-row
        /// changes so that they end with a single refresh.
        /// </summary>
        private bool _suppressFilterRefresh;
        /// <summary>
        /// The search pattern compiled by the latest ApplyFilter, or null for plain search or an
        /// invalid pattern. Matches on the append path and the filtered extract reuse it until the
        /// next pass.
        /// </summary>
        private Regex? _activeRegex;
        private EnvironmentReport _environment = EnvironmentReport.Empty;
        private bool _disposed;
        /// <summary>
        /// _analysisDirty asks the throttle tick to rebuild runs and analyses. _railDirty asks it
        /// only to re-sort the tool and component rails after IndexEntries changed their counts.
        /// </summary>
        private bool _analysisDirty;
        private bool _railDirty;

        /// <summary>
        /// Raised when entries were appended to the view, or when <see cref="AutoScroll"/> is switched on,
        /// so the window can scroll to the tail of <see cref="VisibleEntries"/>.
        /// </summary>
        public event EventHandler? EntriesAppended;

        public MainViewModel(AppSettings settings)
        {
            // A null settings object fails at once. Every later read and write goes through this
            // reference, so changes land in the same object that SaveSettings persists.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _isDarkMode = settings.DarkMode;
            _autoScroll = settings.AutoScroll;
            _useRegex = settings.UseRegex;
            _isRunListExpanded = settings.RunListExpanded;
            _collapseOlderRuns = settings.CollapseOlderRuns;

            // Only these four levels get a rail row, a count and a checkbox backed by settings.
            Levels = new ObservableCollection<LevelFilterItem>
            {
                new() { Level = LogLevel.Error, Caption = "Errors", SwatchBrush = Brush("#E4575D") },
                new() { Level = LogLevel.Warn, Caption = "Warnings", SwatchBrush = Brush("#DE9B32") },
                new() { Level = LogLevel.Info, Caption = "Info", SwatchBrush = Brush("#6C8B9C") },
                new() { Level = LogLevel.Debug, Caption = "Debug", SwatchBrush = Brush("#8B96D0") },
            };

            // Every level starts enabled so that levels with no rail row pass Matches; the loop
            // below then overwrites the four rail levels from settings.
            for (var i = 0; i < _levelEnabled.Length; i++)
            {
                _levelEnabled[i] = true;
            }

            foreach (var level in Levels)
            {
                // A level is enabled only if its enum name appears in the saved list, compared
                // case-insensitively; SaveSettings writes the same names back.
                level.IsEnabled = settings.VisibleLevels.Contains(level.Level.ToString(), StringComparer.OrdinalIgnoreCase);
                _levelEnabled[(int)level.Level] = level.IsEnabled;
                // The handler updates _levelEnabled before asking for a refresh. So even under
                // _suppressFilterRefresh, as in ClearFilters, the array stays in step with the
                // checkbox.
                level.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(LevelFilterItem.IsEnabled) && sender is LevelFilterItem item)
                    {
                        _levelEnabled[(int)item.Level] = item.IsEnabled;
                        RequestFilterRefresh();
                    }
                };
            }

            // 150 ms debounce keeps typing in sync with huge logs.
            _filterDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // Stopping inside the tick makes the debounce fire once; the next RequestFilterRefresh
            // starts it again.
            _filterDebounce.Tick += (_, _) =>
            {
                _filterDebounce.Stop();
                ApplyFilter();
            };

            // Background priority lets input and rendering run before the tick. The starting
            // interval is the configured value with a 250 ms floor; RunPendingAnalyses later
            // stretches it.
            _analysisThrottle = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(Math.Max(250, _settings.AnalysisIntervalMs)),
            };
            _analysisThrottle.Tick += (_, _) => RunPendingAnalyses();

            // Commands wrap private methods. Those that take a row (SoloTool, SoloComponent,
            // SoloRun) receive it as the command parameter and ignore a parameter of any other
            // type.
            ToggleThemeCommand = new RelayCommand(() => IsDarkMode = !IsDarkMode);
            ToggleWatchingCommand = new RelayCommand(ToggleWatching);
            RefreshCommand = new RelayCommand(ReloadSource);
            ClearFiltersCommand = new RelayCommand(ClearFilters);
            SelectAllToolsCommand = new RelayCommand(() => SetAllTools(true));
            SelectNoToolsCommand = new RelayCommand(() => SetAllTools(false));
            InvertToolsCommand = new RelayCommand(InvertTools);
            SelectAllComponentsCommand = new RelayCommand(() => SetAllComponents(true));
            SelectNoComponentsCommand = new RelayCommand(() => SetAllComponents(false));
            SoloToolCommand = new RelayCommand(SoloTool);
            SoloComponentCommand = new RelayCommand(SoloComponent);
            SoloRunCommand = new RelayCommand(SoloRun);
            ClearRunFilterCommand = new RelayCommand(ClearRunFilter);
            SelectNewestRunCommand = new RelayCommand(SelectNewestRun);
            ToggleRunListCommand = new RelayCommand(() => IsRunListExpanded = !IsRunListExpanded);
            UnfoldAllRunsCommand = new RelayCommand(() => SetRunFolding(collapseOlder: false));
            FoldOlderRunsCommand = new RelayCommand(() => SetRunFolding(collapseOlder: true));
            ShowOnlySelectedRunCommand = new RelayCommand(ShowOnlySelectedRun);
            CopyEntryCommand = new RelayCommand(CopySelectedEntryWithContext);
            CopyEnvironmentCommand = new RelayCommand(CopyEnvironmentReport);
            CopyExtractCommand = new RelayCommand(CopyFilteredExtract);
            ShowOnlySelectedComponentCommand = new RelayCommand(ShowOnlySelectedComponent);
            ShowOnlySelectedToolCommand = new RelayCommand(ShowOnlySelectedTool);
        }

        public ObservableCollection<LevelFilterItem> Levels { get; }

        public BulkObservableCollection<ToolFilterItem> Tools { get; } = [];

        public BulkObservableCollection<ComponentFilterItem> Components { get; } = [];

        public BulkObservableCollection<Session> Sessions { get; } = [];

        /// <summary>The rail's runs, newest first - the set the run filter selects from.</summary>
        public BulkObservableCollection<RunFilterItem> Runs { get; } = [];

        public BulkObservableCollection<ErrorGroup> ErrorGroups { get; } = [];

        public BulkObservableCollection<TimingRun> TimingRuns { get; } = [];

        public BulkObservableCollection<LevelConfigItem> LevelConfigs { get; } = [];

        /// <summary>The rows the list actually shows - the filtered, may-grow stream.</summary>
        public BulkObservableCollection<LogEntry> VisibleEntries
        {
            get => _visibleEntries;
            // The setter swaps in a whole new collection rather than editing the old one.
            // ApplyFilter uses it for a single list reset, while the append path edits the current
            // instance in place.
            private set => Set(ref _visibleEntries, value);
        }

        /// <summary>
        /// The environment report derived from the loaded entries - the record the Environment
        /// view and its markdown report are filled from.
        /// </summary>
        public EnvironmentReport Environment
        {
            get => _environment;
            private set
            {
                if (Set(ref _environment, value))
                {
                    // A replaced report changes the rendered markdown.
                    OnPropertyChanged(nameof(EnvironmentMarkdown));
                }
            }
        }

        /// <summary>
        /// <see cref="Environment"/> as the markdown report.
        /// </summary>
        public string EnvironmentMarkdown => EnvironmentExtractor.ToMarkdown(_environment);

        /// <summary>The tool rail narrowed by its own filter box, most-erroring first.</summary>
        public IReadOnlyList<ToolFilterItem> FilteredTools =>
            string.IsNullOrWhiteSpace(_toolFilterText)
                ? [.. Tools]
                : Tools.Where(tool => tool.DisplayName.Contains(_toolFilterText, StringComparison.OrdinalIgnoreCase)).ToList();

        /// <summary>The component rail narrowed by its own filter box, busiest first.</summary>
        public IReadOnlyList<ComponentFilterItem> FilteredComponents =>
            string.IsNullOrWhiteSpace(_componentFilterText)
                ? [.. Components]
                : Components.Where(component => component.Name.Contains(_componentFilterText, StringComparison.OrdinalIgnoreCase)).ToList();

        public WatcherView CurrentView
        {
            get => _currentView;
            set
            {
                // Each Is*Visible flag derives from _currentView, so all six are raised on any
                // change of view.
                if (Set(ref _currentView, value))
                {
                    OnPropertyChanged(nameof(IsTimelineVisible));
                    OnPropertyChanged(nameof(IsErrorsVisible));
                    OnPropertyChanged(nameof(IsSessionsVisible));
                    OnPropertyChanged(nameof(IsTimingVisible));
                    OnPropertyChanged(nameof(IsLevelVisible));
                    OnPropertyChanged(nameof(IsEnvironmentVisible));
                }
            }
        }

        public bool IsTimelineVisible => _currentView == WatcherView.Timeline;
        public bool IsErrorsVisible => _currentView == WatcherView.Errors;
        public bool IsSessionsVisible => _currentView == WatcherView.Sessions;
        public bool IsTimingVisible => _currentView == WatcherView.Timing;
        public bool IsLevelVisible => _currentView == WatcherView.Level;
        public bool IsEnvironmentVisible => _currentView == WatcherView.Environment;

        /// <summary>The entry shown in the detail pane - the click's entry, or the keyboard caret's.</summary>
        public LogEntry? SelectedEntry
        {
            get => _selectedEntry;
            set
            {
                // HasSelectedEntry, the level brush and the run chip all derive from the
                // selection, so each is raised when it changes.
                if (Set(ref _selectedEntry, value))
                {
                    OnPropertyChanged(nameof(HasSelectedEntry));
                    OnPropertyChanged(nameof(SelectedEntryLevelBrush));
                    OnPropertyChanged(nameof(SelectedEntryRun));
                }
            }
        }

        public bool HasSelectedEntry => _selectedEntry is not null;

        /// <summary>
        /// With no selection the brush falls back to the Info colour.
        /// </summary>
        public Brush SelectedEntryLevelBrush => LevelBrush(_selectedEntry?.Level ?? LogLevel.Info);

        /// <summary>The detail pane's run chip subject - null when the entry belongs to no run.</summary>
        public LogRun? SelectedEntryRun => _selectedEntry is null ? null : RunOf(_selectedEntry);

        /// <summary>
        /// The run headers the list draws between rows: which run header sits on which entry.
        /// Rebuilt on every filter pass.
        /// </summary>
        public IReadOnlyDictionary<LogEntry, RunHeaderItem> RunStarts => _runStarts;

        /// <summary>
        /// Whether runs default to folded - the rail's "Fold older" posture. The newest run is
        /// exempt, and a per-run fold clicked in the headline flips its own answer.
        /// </summary>
        public bool CollapseOlderRuns => _collapseOlderRuns;

        /// <summary>Runs folded by the current pass - the headline hint's count.</summary>
        public int FoldedRunCount => _headersByRunId.Values.Count(header => header.IsCollapsed);

        /// <summary>Entries the folded runs are hiding - the hint next to the count.</summary>
        public int FoldedEntryCount => _headersByRunId.Values.Where(header => header.IsCollapsed).Sum(header => header.HiddenCount);

        /// <summary>Whether the rail's run filter is active.</summary>
        public bool HasRunFilter => _selectedRunIds.Count > 0;

        /// <summary>
        /// Whether the run filter follows the newest run as runs start. Choosing runs by hand or
        /// clearing the run filter turns it off; the newest-run button and clearing all filters
        /// turn it on.
        /// </summary>
        public bool IsFollowingNewestRun => _followNewestRun;

        public bool IsRunListExpanded
        {
            get => _isRunListExpanded;
            set
            {
                if (Set(ref _isRunListExpanded, value))
                {
                    // Only the rail's expansion is stored on the settings object here; the
                    // settings are written out when SaveSettings calls Save.
                    _settings.RunListExpanded = value;
                }
            }
        }

        /// <summary>The header caption: the selected run's name, or how many runs are selected.</summary>
        public string RunFilterText
        {
            get
            {
                // Examples: no ticked runs gives an empty caption. One ticked run gives that row's
                // DisplayName, or "1 run" if no row is found ticked. Three ticked runs give "3
                // runs".
                if (_selectedRunIds.Count == 0)
                {
                    return string.Empty;
                }

                return _selectedRunIds.Count == 1
                    ? (Runs.FirstOrDefault(run => run.IsSelected)?.DisplayName ?? "1 run")
                    : _selectedRunIds.Count + " runs";
            }
        }

        /// <summary>The rail's footer line: the posture and the size of the run set.</summary>
        public string RunSummaryText
        {
            get
            {
                // Examples with 8 runs: no selection and 2 folded gives "all 8 runs · 2 folded".
                // Following the newest gives "newest of 8". Three ticked by hand gives "3 of 8
                // selected".
                if (Runs.Count == 0)
                {
                    return "no runs";
                }

                if (_selectedRunIds.Count == 0)
                {
                    var folded = FoldedRunCount;
                    return folded > 0
                        ? $"all {Runs.Count} runs · {folded} folded"
                        : $"all {Runs.Count} runs";
                }

                return _followNewestRun
                    ? $"newest of {Runs.Count}"
                    : $"{_selectedRunIds.Count} of {Runs.Count} selected";
            }
        }

        /// <summary>The run an entry belongs to - null when its file belongs to no run.</summary>
        public LogRun? RunOf(LogEntry entry) =>
            entry is not null && _runByFileKey.TryGetValue(LogRunKey.For(entry), out var run) ? run : null;

        /// <summary>
        /// Selects or deselects the given runs. Choosing runs by hand stops following the
        /// newest run.
        /// </summary>
        public void SetRunsSelected(IEnumerable<RunFilterItem>? runs, bool selected)
        {
            // Null is ignored. The rows' IsSelected flags are set first and SyncRunSelection then
            // copies them into _selectedRunIds, so the rows remain the source of truth.
            if (runs is null)
            {
                return;
            }

            foreach (var run in runs)
            {
                run.IsSelected = selected;
            }

            // Any manual choice ends following, even one that re-selects the newest run.
            _followNewestRun = false;
            SyncRunSelection();
        }

        /// <summary>Flips one run's rail checkbox - a click in the rail list.</summary>
        public void ToggleRun(RunFilterItem? run)
        {
            if (run is null)
            {
                return;
            }

            run.IsSelected = !run.IsSelected;
            _followNewestRun = false;
            SyncRunSelection();
        }

        /// <summary>Ticks exactly one run in the rail list - the row's "show only this run".</summary>
        private void SoloRun(object? parameter)
        {
            if (parameter is not RunFilterItem run)
            {
                return;
            }

            // Rows are compared by reference, so exactly the passed row stays ticked. A row that
            // is not in Runs leaves every row unticked, which clears the run filter.
            foreach (var each in Runs)
            {
                each.IsSelected = each == run;
            }

            _followNewestRun = false;
            SyncRunSelection();
        }

        private void SelectNewestRun()
        {
            // The flag is set before the selection so that SyncRunSelection raises
            // IsFollowingNewestRun with its new value.
            _followNewestRun = true;
            ApplyNewestRunSelection();
            SyncRunSelection();
        }

        /// <summary>
        /// Points the selection at the newest run and says whether anything changed. An
        /// unchanged newest run updates nothing, so a polling tick that re-verifies it costs
        /// the UI nothing.
        /// </summary>
        private bool ApplyNewestRunSelection()
        {
            // With no runs nothing is selected and false is returned. Following stays on, but no
            // run filter applies until a run appears.
            if (Runs.Count == 0)
            {
                return false;
            }

            // Runs[0] is taken as the newest run, the same row RebuildRuns records as
            // _newestRunId.
            var newest = Runs[0];
            var changed = false;
            foreach (var run in Runs)
            {
                var selected = run == newest;
                if (run.IsSelected != selected)
                {
                    run.IsSelected = selected;
                    changed = true;
                }
            }

            // Also true when the rows already match but _selectedRunIds lags behind them. For
            // example, the newest row alone is ticked but the id set still holds an older id or is
            // empty. Callers then rebuild the id set.
            return changed || _selectedRunIds.Count != 1 || !_selectedRunIds.Contains(newest.Id);
        }

        private void ShowOnlySelectedRun()
        {
            var run = SelectedEntryRun;
            if (run is null)
            {
                return;
            }

            // Records an explicit unfolded answer for this run, so soloing an older run under
            // "fold older" shows its entries in full rather than as a one-liner.
            _runFoldOverrides[run.Id] = true;
            // The rail row is found by id, case-insensitively. If the run has no row, the override
            // stays but the selection is left untouched.
            var item = Runs.FirstOrDefault(row => string.Equals(row.Id, run.Id, StringComparison.OrdinalIgnoreCase));
            if (item is not null)
            {
                SoloRun(item);
            }
        }

        /// <summary>Drops the run filter and stops following the newest run.</summary>
        private void ClearRunFilter()
        {
            // The button answers "show everything": it un-follows the newest run and un-selects
            // every row, since an empty selection shows every run.
            _followNewestRun = false;
            // With nothing selected there is nothing to refilter. Only the follow flag changed, so
            // just the two properties that read it are raised.
            if (_selectedRunIds.Count == 0)
            {
                OnPropertyChanged(nameof(IsFollowingNewestRun));
                OnPropertyChanged(nameof(RunSummaryText));
                return;
            }

            foreach (var run in Runs)
            {
                run.IsSelected = false;
            }

            SyncRunSelection();
        }

        /// <summary>Whether a run's entries currently show in full - `false` is the displayed one-liner.</summary>
        public bool IsRunUnfolded(LogRun? run)
        {
            // A missing run counts as unfolded, matching AcceptIntoView, which always shows
            // entries outside any run.
            if (run is null)
            {
                return true;
            }

            // An override wins. Otherwise a run is unfolded when older runs are not being folded,
            // or when it is the newest run. Example: posture fold-older, run B newest, run A
            // without an override: A folds and B shows.
            return _runFoldOverrides.TryGetValue(run.Id, out var unfolded)
                ? unfolded
                : !_collapseOlderRuns || string.Equals(run.Id, _newestRunId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The headline's "fold / unfold": the run's own answer layered over the rail's posture.
        /// An older run opens with one click, without unfolding every other run.
        /// </summary>
        public void ToggleRunFold(LogRun? run)
        {
            if (run is null)
            {
                return;
            }

            // Turns the run's current answer around and stores it as an explicit override, so the
            // choice survives later passes and a change of newest run.
            _runFoldOverrides[run.Id] = !IsRunUnfolded(run);
            // Filters at once rather than through the debounce, because the header lookup below
            // needs the freshly rebuilt _runStarts.
            ApplyFilter();

            // Finds the entry that now carries this run's header. If none of the run's entries
            // passed the filter there is no header, and no event is raised.
            var header = _runStarts
                .Where(pair => string.Equals(pair.Value.Run.Id, run.Id, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Key)
                .FirstOrDefault();
            if (header is not null)
            {
                RunFoldChanged?.Invoke(this, header);
            }
        }

        /// <summary>
        /// Raised by ToggleRunFold with the header entry of the run just folded or unfolded.
        /// </summary>
        public event EventHandler<LogEntry>? RunFoldChanged;

        /// <summary>Sets the whole-list posture - the rail's "Unfold all" / "Fold older runs".</summary>
        private void SetRunFolding(bool collapseOlder)
        {
            // The posture is stored in settings and every per-run override is dropped, so the new
            // posture applies to all runs alike.
            _collapseOlderRuns = collapseOlder;
            _settings.CollapseOlderRuns = collapseOlder;
            _runFoldOverrides.Clear();
            OnPropertyChanged(nameof(CollapseOlderRuns));
            ApplyFilter();
        }

        private void SyncRunSelection()
        {
            // Rebuilds the id set from the ticked rows, raises every property that reads it, and
            // asks for a debounced filter pass.
            _selectedRunIds.Clear();
            foreach (var run in Runs.Where(run => run.IsSelected))
            {
                _selectedRunIds.Add(run.Id);
            }

            OnPropertyChanged(nameof(HasRunFilter));
            OnPropertyChanged(nameof(RunFilterText));
            OnPropertyChanged(nameof(RunSummaryText));
            OnPropertyChanged(nameof(IsFollowingNewestRun));
            RequestFilterRefresh();
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Search and column filters only request a debounced pass. Set returns false for
                // an unchanged value, so retyping the same text queues nothing.
                if (Set(ref _searchText, value))
                {
                    RequestFilterRefresh();
                }
            }
        }

        public bool UseRegex
        {
            get => _useRegex;
            set
            {
                if (Set(ref _useRegex, value))
                {
                    RequestFilterRefresh();
                }
            }
        }

        public string ToolFilterText
        {
            get => _toolFilterText;
            set
            {
                // The rails' own filter boxes narrow only the rail lists; they never affect which
                // entries Matches accepts.
                if (Set(ref _toolFilterText, value))
                {
                    OnPropertyChanged(nameof(FilteredTools));
                }
            }
        }

        public string ComponentFilterText
        {
            get => _componentFilterText;
            set
            {
                if (Set(ref _componentFilterText, value))
                {
                    OnPropertyChanged(nameof(FilteredComponents));
                }
            }
        }

        public string ColumnFilterTime
        {
            get => _colTime;
            set
            {
                if (Set(ref _colTime, value))
                {
                    RequestFilterRefresh();
                }
            }
        }

        public string ColumnFilterTool
        {
            get => _colTool;
            set
            {
                if (Set(ref _colTool, value))
                {
                    RequestFilterRefresh();
                }
            }
        }

        public string ColumnFilterComponent
        {
            get => _colComponent;
            set
            {
                if (Set(ref _colComponent, value))
                {
                    RequestFilterRefresh();
                }
            }
        }

        public string ColumnFilterLocation
        {
            get => _colLocation;
            set
            {
                if (Set(ref _colLocation, value))
                {
                    RequestFilterRefresh();
                }
            }
        }

        public string ColumnFilterMessage
        {
            get => _colMessage;
            set
            {
                if (Set(ref _colMessage, value))
                {
                    RequestFilterRefresh();
                }
            }
        }

        public string ColumnFilterThread
        {
            get => _colThread;
            set
            {
                if (Set(ref _colThread, value))
                {
                    RequestFilterRefresh();
                }
            }
        }

        /// <summary>The chip next to Watching - the open directory or bundle.</summary>
        public string SourceLabel
        {
            get => _sourceLabel;
            private set => Set(ref _sourceLabel, value);
        }

        /// <summary>The bottom status line, rebuilt on every filter pass.</summary>
        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value);
        }

        /// <summary>"UTF-8" or "UTF-8 · 2× Windows-1252" - the reader settles files it cannot read as UTF-8.</summary>
        public string EncodingText
        {
            get => _encodingText;
            private set => Set(ref _encodingText, value);
        }

        public bool IsWatching
        {
            get => _isWatching;
            private set
            {
                // WatchStateText and the toggle glyph both read _isWatching, so both are raised
                // with it.
                if (Set(ref _isWatching, value))
                {
                    OnPropertyChanged(nameof(WatchStateText));
                    OnPropertyChanged(nameof(WatchToggleText));
                }
            }
        }

        /// <summary>The top bar's chip text: watching, paused, or a read-only archive.</summary>
        public string WatchStateText =>
            _source is null ? "No source" :
            _source.IsLive ? (_isWatching ? "Watching" : "Paused") :
            "Archive";

        /// <summary>The top bar's toggle button glyph: ▶ to resume, ❙❙ to pause.</summary>
        public string WatchToggleText => _isWatching ? "❙❙" : "▶";

        /// <summary>
        /// False when no source is open.
        /// </summary>
        public bool IsLiveSource => _source?.IsLive == true;

        /// <summary>Dark or light theme - applied at once and stored in the settings.</summary>
        public bool IsDarkMode
        {
            get => _isDarkMode;
            set
            {
                // The theme is applied immediately. The stored flag is saved to disk with the rest
                // of the settings in SaveSettings.
                if (Set(ref _isDarkMode, value))
                {
                    _settings.DarkMode = value;
                    App.ApplyTheme(value);
                }
            }
        }

        /// <summary>The top bar's toggle - follow new lines live.</summary>
        public bool AutoScroll
        {
            get => _autoScroll;
            set
            {
                if (Set(ref _autoScroll, value))
                {
                    _settings.AutoScroll = value;
                    // Switching auto-scroll on raises EntriesAppended so the view jumps to the
                    // tail right away, without waiting for the next batch.
                    if (value)
                    {
                        EntriesAppended?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        public int TotalEntryCount => _all.Count;

        /// <summary>
        /// Counts rows in the list after folded runs collapse to their header entry.
        /// MatchedEntryCount counts every entry that passed Matches, folded or not.
        /// </summary>
        public int VisibleEntryCount => _visibleEntries.Count;

        public int MatchedEntryCount => _matchedCount;

        public int FoldedLineCount
        {
            get => _foldedLineCount;
            private set => Set(ref _foldedLineCount, value);
        }

        /// <summary>The last notice line - bundle, reset, clipboard and read messages.</summary>
        public string LastNotice
        {
            get => _lastNotice;
            private set => Set(ref _lastNotice, value);
        }

        public int ErrorGroupCount => ErrorGroups.Count;

        /// <summary>
        /// Counts Error and every higher level over the whole stream, recomputed on each read.
        /// </summary>
        public int ErrorLineCount => _all.Count(entry => entry.Level >= LogLevel.Error);

        public RelayCommand ToggleThemeCommand { get; }

        public RelayCommand ToggleWatchingCommand { get; }

        public RelayCommand RefreshCommand { get; }

        public RelayCommand ClearFiltersCommand { get; }

        public RelayCommand SelectAllToolsCommand { get; }

        public RelayCommand SelectNoToolsCommand { get; }

        public RelayCommand InvertToolsCommand { get; }

        public RelayCommand SelectAllComponentsCommand { get; }

        public RelayCommand SelectNoComponentsCommand { get; }

        public RelayCommand SoloToolCommand { get; }

        public RelayCommand SoloComponentCommand { get; }

        public RelayCommand SoloRunCommand { get; }

        public RelayCommand ClearRunFilterCommand { get; }

        public RelayCommand SelectNewestRunCommand { get; }

        public RelayCommand ToggleRunListCommand { get; }

        public RelayCommand UnfoldAllRunsCommand { get; }

        public RelayCommand FoldOlderRunsCommand { get; }

        public RelayCommand ShowOnlySelectedRunCommand { get; }

        public RelayCommand CopyEntryCommand { get; }

        public RelayCommand CopyEnvironmentCommand { get; }

        public RelayCommand CopyExtractCommand { get; }

        public RelayCommand ShowOnlySelectedComponentCommand { get; }

        public RelayCommand ShowOnlySelectedToolCommand { get; }

        /// <summary>Opens the local log directory and starts watching, when the setting asks for it.</summary>
        public void OpenLiveDirectory(string? path = null)
        {
            // Path choice: the argument, else the last directory in settings, else the default
            // location.
            var location = path ?? _settings.LastDirectory ?? LogDirectory.DefaultPath;
            // Any running watcher and the open source are torn down before the new source is
            // created.
            StopWatching();
            DisposeSource();

            var live = new DirectoryLogSource(location);
            _liveSource = live;
            _source = live;
            // The source's own Location is stored, not the raw argument.
            _settings.LastDirectory = live.Location;

            // Reset must come before LoadFrom. LoadFrom appends to _all and the index
            // dictionaries, so without Reset the old source's entries would stay mixed in.
            Reset();
            LoadFrom(live.ReadAll());
            SourceLabel = live.Location;
            UpdateSourceState();

            // Watching starts only when the setting asks for it. ResetLiveLogs rewrites this
            // setting for the duration of its call to keep the user's watch state.
            if (_settings.StartWatchingOnLaunch)
            {
                StartWatching();
            }
        }

        /// <summary>Opens a support bundle archive, read-only.</summary>
        public void OpenBundle(string archivePath)
        {
            StopWatching();
            DisposeSource();

            var bundle = new ZipBundleLogSource(archivePath);
            // Clearing _liveSource makes StartWatching return early, so an archive is never
            // watched.
            _liveSource = null;
            _source = bundle;
            _settings.AddRecentBundle(archivePath);

            Reset();
            LoadFrom(bundle.ReadAll());

            // The foreign-file suffix is added only when the archive held files outside the tool
            // families. The notice sums the file counts of all families.
            var foreign = bundle.ForeignFiles.Count > 0
                ? $" · {bundle.ForeignFiles.Count} file(s) in the archive are not PlantTools logs"
                : string.Empty;

            SourceLabel = archivePath;
            LastNotice = $"{bundle.Families.Count} tool(s), {bundle.Families.Sum(family => family.FileCount)} file(s) read{foreign}";
            UpdateSourceState();
        }

        /// <summary>Opens whatever the user dropped or chose - a directory, a .log or a .zip.</summary>
        public void OpenPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Tries a directory first, then a file. A .zip in any case opens as a bundle; any
            // other existing file opens its containing directory live, so dropping one log shows
            // every log beside it.
            if (Directory.Exists(path))
            {
                OpenLiveDirectory(path);
                return;
            }

            if (File.Exists(path))
            {
                if (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    OpenBundle(path);
                    return;
                }

                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    OpenLiveDirectory(directory);
                    return;
                }
            }

            // Reached for a path that is neither an existing directory nor an existing file, or
            // for a file path with no directory part.
            LastNotice = "Cannot open: " + path;
        }

        /// <summary>Packs the open live directory into a bundle and says where it landed.</summary>
        public SupportBundleResult CreateSupportBundle(string targetZipPath, string? note = null)
        {
            // Both guards throw rather than return, so callers may only offer bundling while a
            // live directory is open.
            if (_source is null)
            {
                throw new InvalidOperationException("No source is open.");
            }

            if (!_source.IsLive)
            {
                throw new InvalidOperationException("An archive cannot be packed again - open the live directory first.");
            }

            // The embedded markdown is the report as it stands now. On the append path RunAnalyses
            // waits for the throttle, so the report can trail the newest live entries.
            var result = SupportBundleWriter.Create(new SupportBundleRequest
            {
                SourceDirectory = _source.Location,
                TargetZipPath = targetZipPath,
                IncludeLog4NetConfigs = true,
                // The bundle carries the environment report it was captured with.
                EnvironmentMarkdown = EnvironmentMarkdown,
                Note = note,
                ToolVersion = ToolVersion,
            });

            // Optional parts appear only when non-zero. Example: 12 logs, 2 configurations, 3.456
            // MB and none skipped gives "Bundle written: name.zip · 12 log file(s), 2
            // configuration(s) · 3.46 MB".
            LastNotice = $"Bundle written: {Path.GetFileName(result.ZipPath)} · {result.LogFileCount} log file(s)"
                         + (result.ConfigFileCount > 0 ? $", {result.ConfigFileCount} configuration(s)" : string.Empty)
                         + $" · {result.Megabytes.ToString("0.##", CultureInfo.InvariantCulture)} MB"
                         + (result.HasSkipped ? $" · {result.Skipped.Count} file(s) could not be read" : string.Empty);
            return result;
        }

        /// <summary>What the save dialog suggests - the documented bundle file name.</summary>
        public string SuggestBundleFileName() => SupportBundleWriter.SuggestFileName(DateTime.Now);

        /// <summary>
        /// Falls back to a fixed string when the assembly carries no version.
        /// </summary>
        public static string ToolVersion =>
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "2.0.0.0";

        /// <summary>
        /// The housekeeping button - empties the open live log directory and reopens it,
        /// keeping the watching state the user had.
        /// </summary>
        public LogResetResult ResetLiveLogs()
        {
            if (_source is null || !_source.IsLive)
            {
                throw new InvalidOperationException("Only a live log directory can be reset.");
            }

            var location = _source.Location;
            // The watch state is captured before StopWatching sets it to false.
            var watching = _isWatching;

            // The watcher and the source are torn down before LogFileCleaner touches the
            // directory, so this model does not poll the files while they are deleted.
            StopWatching();
            DisposeSource();

            var result = LogFileCleaner.Reset(location);

            // OpenLiveDirectory starts watching when this setting says so - keep the posture the
            // user had, not the one a fresh launch would have, and give the setting back after.
            var startWatchingOnLaunch = _settings.StartWatchingOnLaunch;
            // The finally block puts the setting back even if reopening throws, so the user's
            // launch preference is not left overwritten.
            _settings.StartWatchingOnLaunch = watching;
            try
            {
                OpenLiveDirectory(location);
            }
            finally
            {
                _settings.StartWatchingOnLaunch = startWatchingOnLaunch;
            }

            // The result is also returned so the caller's dialog can show its own counts.
            LastNotice = BuildResetNotice(result);
            return result;
        }

        /// <summary>What the current live log directory looks like right now - the confirm dialog's count and size.</summary>
        public LogResetPreview PreviewReset()
        {
            if (_source is null || !_source.IsLive)
            {
                throw new InvalidOperationException("Only a live log directory can be reset.");
            }

            return LogFileCleaner.Preview(_source.Location);
        }

        private static string BuildResetNotice(LogResetResult result)
        {
            // Nothing deleted and nothing skipped means the directory held no log files.
            if (!result.AnythingDeleted && result.SkippedCount == 0)
            {
                return "Nothing to reset - the directory held no log files.";
            }

            // Example: 4 deleted, 2.5 MB freed, 3 skipped of which 2 are in use. This gives "4 log
            // file(s) deleted, 2.5 MB freed." then the in-use sentence for 2 files, then a
            // permission sentence for the remaining 1.
            var notice = $"{result.DeletedCount} log file(s) deleted";
            if (result.BytesFreed > 0)
            {
                notice += $", {result.MegabytesFreed.ToString("0.##", CultureInfo.InvariantCulture)} MB freed";
            }
            notice += ".";

            var inUse = result.InUse.Count;
            if (inUse > 0)
            {
                notice += $" {inUse} file(s) are still open in a running module and were kept - close AutoCAD or the EXE and reset again to include them.";
            }

            // SkippedCount includes the in-use files, so only the difference is reported as
            // permission failures.
            var skippedOther = result.SkippedCount - inUse;
            if (skippedOther > 0)
            {
                notice += $" {skippedOther} file(s) could not be deleted for lack of permission.";
            }

            return notice;
        }

        /// <summary>Re-reads the open live directory, or re-opens an archive.</summary>
        public void ReloadSource()
        {
            // A live directory is re-read through OpenLiveDirectory, which stops watching and
            // restarts it only when StartWatchingOnLaunch is set. Any other open source is
            // reopened as a bundle.
            if (_source is DirectoryLogSource)
            {
                OpenLiveDirectory(_source.Location);
            }
            else if (_source is not null)
            {
                OpenBundle(_source.Location);
            }
        }

        public void StartWatching()
        {
            // Needs a live directory source and does nothing when already watching, so repeated
            // calls never stack watchers.
            if (_liveSource is null || _isWatching)
            {
                return;
            }

            // The poll interval has a 100 ms floor whatever the settings say.
            _watcher = new SourceWatcher(_liveSource, TimeSpan.FromMilliseconds(Math.Max(100, _settings.PollIntervalMs)));
            // Handlers are attached before Start, so the watcher has its subscribers from its
            // first poll.
            _watcher.EntriesAdded += OnEntriesAdded;
            _watcher.SourceChanged += OnSourceChanged;
            _watcher.Error += OnSourceError;
            _watcher.Start();
            IsWatching = true;
        }

        public void StopWatching()
        {
            if (_watcher is not null)
            {
                // Handlers come off before Dispose, so nothing the watcher raises afterwards
                // reaches this model.
                _watcher.EntriesAdded -= OnEntriesAdded;
                _watcher.SourceChanged -= OnSourceChanged;
                _watcher.Error -= OnSourceError;
                _watcher.Dispose();
                _watcher = null;
            }

            // IsWatching goes false even when no watcher existed, which keeps the chip and toggle
            // consistent after a source change.
            IsWatching = false;
        }

        private void ToggleWatching()
        {
            if (_isWatching)
            {
                StopWatching();
            }
            else
            {
                StartWatching();
            }
        }

        private void OnEntriesAdded(object? sender, LogEntriesEventArgs e)
        {
            // The initial-load batch is skipped. The model fills itself from ReadAll when the
            // source opens, so only later batches are appended.
            if (e.IsInitialLoad)
            {
                return;
            }

            AppendEntries(e.Entries);
        }

        private void OnSourceChanged(object? sender, Core.Tailing.SourceChangedEventArgs e)
        {
            // Truncation and rotation get their own wording; any other change kind shows its enum
            // name.
            var kind = e.Change switch
            {
                TailChange.Truncation => "Module restart detected (log file was cleared)",
                TailChange.Rotation => "Rotation detected",
                _ => e.Change.ToString(),
            };

            LastNotice = kind + ": " + Path.GetFileName(e.FilePath);
        }

        private void OnSourceError(object? sender, SourceErrorEventArgs e)
        {
            LastNotice = "Read error: " + e.Exception.Message;
        }

        private void UpdateSourceState()
        {
            OnPropertyChanged(nameof(IsLiveSource));
            OnPropertyChanged(nameof(WatchStateText));
        }

        private void DisposeSource()
        {
            // _liveSource only ever points at the same object as _source, so disposing _source
            // once covers both.
            _source?.Dispose();
            _source = null;
            _liveSource = null;
        }

        private void Reset()
        {
            // Clears every index, selection, fold override and derived collection. Search, column
            // and level filters are kept, but per-tool and per-component checkboxes go with their
            // rows.
            _all.Clear();
            _toolsByKey.Clear();
            _componentsByName.Clear();
            _runByFileKey.Clear();
            _selectedRunIds.Clear();
            _runStarts.Clear();
            _headersByRunId.Clear();
            _runFoldOverrides.Clear();
            _newestRunId = null;
            _matchedCount = 0;
            _toolsByComponent.Clear();
            Array.Clear(_levelCounts);
            // Stopping the throttle and clearing both dirty flags means a tick queued for the old
            // source does no work.
            _analysisThrottle.Stop();
            _analysisDirty = false;
            _railDirty = false;
            _followNewestRun = false;
            Tools.Clear();
            Components.Clear();
            Sessions.Clear();
            Runs.Clear();
            ErrorGroups.Clear();
            TimingRuns.Clear();
            FoldedLineCount = 0;
            // The selection is cleared through its setter so the detail pane's dependent
            // properties are raised.
            SelectedEntry = null;
            OnPropertyChanged(nameof(HasRunFilter));
            OnPropertyChanged(nameof(RunFilterText));
        }

        private void LoadFrom(IReadOnlyList<LogEntry> entries)
        {
            // Indexing and the full recalculation run once for the whole read rather than per
            // entry.
            _all.AddRange(entries);
            IndexEntries(entries);
            Recalculate();
        }

        private void AppendEntries(IReadOnlyList<LogEntry> entries)
        {
            if (entries.Count == 0)
            {
                return;
            }

            _all.AddRange(entries);
            IndexEntries(entries);

            // RebuildRuns runs only when the batch touches a file key with no run yet. If it
            // reports a change, the run headers, newest run or run filter may have moved, so a
            // full pass replaces the incremental one.
            if (OpensUnknownRun(entries) && RebuildRuns())
            {
                // The new entries and their run headers come out of the full filter pass below,
                // so there is nothing to insert or recount by hand.
                SortRailLists();
                // On this path the analyses run synchronously instead of waiting for the throttle,
                // since a full filter pass follows anyway.
                RunAnalyses();
                ApplyFilter();
                EntriesAppended?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Incremental path: each new entry goes through the same Matches and AcceptIntoView as
            // a full pass, reusing the last pass's headers. A new entry of a folded run only
            // raises that header's HiddenCount.
            var matched = new List<LogEntry>(entries.Count);
            foreach (var entry in entries)
            {
                if (Matches(entry))
                {
                    _matchedCount++;
                    if (AcceptIntoView(entry))
                    {
                        matched.Add(entry);
                    }
                }
            }

            AppendVisible(matched);

            // The background indexes and the rail's ordering are batched on the throttle timer,
            // so their cost stays off the append.
            RequestAnalysis();
            UpdateStatus();
            // The view is told to scroll only when a row was actually added.
            if (matched.Count > 0)
            {
                EntriesAppended?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Whether the batch holds an entry whose file belongs to no known run - a sign that a
        /// new run has started.
        /// </summary>
        private bool OpensUnknownRun(IReadOnlyList<LogEntry> entries)
        {
            foreach (var entry in entries)
            {
                // Stops at the first unknown key; one is enough to trigger a run rebuild.
                if (!_runByFileKey.ContainsKey(LogRunKey.For(entry)))
                {
                    return true;
                }
            }

            return false;
        }

        private void AppendVisible(List<LogEntry> matched)
        {
            if (matched.Count == 0)
            {
                return;
            }

            // A live batch is usually in timestamp order and newer than the whole view - one
            // range append, no scan.
            if (IsInOrderAfterTail(matched))
            {
                _visibleEntries.AddRange(matched);
                return;
            }

            // Otherwise each matched entry finds its slot by scan.
            foreach (var entry in matched)
            {
                InsertInOrder(entry);
            }
        }

        private bool IsInOrderAfterTail(List<LogEntry> matched)
        {
            // Example: a view ending at 10:00:05 and a batch of 10:00:05, 10:00:06 is appended as
            // one range. A batch starting at 10:00:04, or one that goes backwards inside itself,
            // falls back to per-entry insertion. An empty view accepts any sorted batch.
            var tail = _visibleEntries.Count;
            if (tail > 0 && _visibleEntries[tail - 1].Timestamp > matched[0].Timestamp)
            {
                return false;
            }

            for (var i = 1; i < matched.Count; i++)
            {
                if (matched[i - 1].Timestamp > matched[i].Timestamp)
                {
                    return false;
                }
            }

            return true;
        }

        private void InsertInOrder(LogEntry entry)
        {
            var count = _visibleEntries.Count;
            // Equal timestamps count as in order, so ties keep arrival order at the end.
            if (count == 0 || _visibleEntries[count - 1].Timestamp <= entry.Timestamp)
            {
                _visibleEntries.Add(entry);
                return;
            }

            // Scans back from the tail past every newer row and inserts after the last row that is
            // not newer, so cost grows with how far back the entry lands. Example: rows at 1, 3
            // and 5 with an entry at 4 give position 2, between 3 and 5.
            var position = count;
            while (position > 0 && _visibleEntries[position - 1].Timestamp > entry.Timestamp)
            {
                position--;
            }

            _visibleEntries.Insert(position, entry);
        }

        private void IndexEntries(IReadOnlyList<LogEntry> entries)
        {
            foreach (var entry in entries)
            {
                // The first entry with a new family key creates its rail row. The hue index is the
                // number of tools already known, cycling through the ten hues, so the eleventh
                // tool reuses the first hue.
                var key = LogFileNaming.GetFamilyKey(entry.Tool);
                if (!_toolsByKey.TryGetValue(key, out var tool))
                {
                    tool = new ToolFilterItem { Tool = entry.Tool, Key = key, HueBrush = Brush(ToolHues[_toolsByKey.Count % ToolHues.Length]) };
                    // Each row's own checkbox change requests a filter pass; bulk commands
                    // suppress these and refresh once.
                    tool.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(ToolFilterItem.IsEnabled))
                        {
                            RequestFilterRefresh();
                        }
                    };
                    _toolsByKey[key] = tool;
                    Tools.Add(tool);
                    OnPropertyChanged(nameof(FilteredTools));
                }

                // Error and above count as errors, Warn as warnings, and every other level goes to
                // OtherCount.
                if (entry.Level >= LogLevel.Error)
                {
                    tool.ErrorCount++;
                }
                else if (entry.Level == LogLevel.Warn)
                {
                    tool.WarnCount++;
                }
                else
                {
                    tool.OtherCount++;
                }

                if (!_componentsByName.TryGetValue(entry.Component, out var component))
                {
                    component = new ComponentFilterItem { Name = entry.Component };
                    component.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(ComponentFilterItem.IsEnabled))
                        {
                            RequestFilterRefresh();
                        }
                    };
                    _componentsByName[entry.Component] = component;
                    Components.Add(component);
                    OnPropertyChanged(nameof(FilteredComponents));
                }

                component.Count++;
                // Sums the continuation lines of every loaded entry, filtered or not; only Reset
                // sets it back to zero.
                FoldedLineCount += entry.ContinuationLineCount;
                _levelCounts[(int)entry.Level]++;
                if (!_toolsByComponent.TryGetValue(entry.Component, out var owners))
                {
                    owners = new HashSet<string>(StringComparer.Ordinal);
                    _toolsByComponent[entry.Component] = owners;
                }

                // The same component can live in several tools - the count changes only when a
                // new tool joins, never per entry.
                if (owners.Add(entry.Tool.DisplayName))
                {
                    // Example: a component seen under tools A, A, B ends with ToolCount 2, set
                    // twice, once per new tool.
                    component.ToolCount = owners.Count;
                }
            }

            UpdateLevelCounts();
            // The rails are not re-sorted here; _railDirty leaves the sort to Recalculate or the
            // throttle tick.
            _railDirty = true;
        }

        private void UpdateLevelCounts()
        {
            foreach (var level in Levels)
            {
                level.Count = _levelCounts[(int)level.Level];
            }
        }

        private void SortRailLists()
        {
            _railDirty = false;

            // Tools sort by error count descending, then by name case-insensitively. Components
            // sort by entry count descending, then by name ordinally. A list is replaced only when
            // the order actually differs, so a stable order causes no reset.
            var sortedTools = Tools.OrderByDescending(tool => tool.ErrorCount).ThenBy(tool => tool.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
            if (!Tools.SequenceEqual(sortedTools))
            {
                Tools.ReplaceAll(sortedTools);
                OnPropertyChanged(nameof(FilteredTools));
            }

            var sortedComponents = Components.OrderByDescending(component => component.Count).ThenBy(component => component.Name, StringComparer.Ordinal).ToList();
            if (!Components.SequenceEqual(sortedComponents))
            {
                Components.ReplaceAll(sortedComponents);
                OnPropertyChanged(nameof(FilteredComponents));
            }
        }

        private void Recalculate()
        {
            // Order matters. RebuildRuns must fill _runByFileKey before ApplyFilter, because
            // Matches and AcceptIntoView resolve runs through it. ApplyFilter runs last so it sees
            // the final run set and fold posture.
            UpdateLevelCounts();
            RebuildRuns();
            SortRailLists();
            RunAnalyses();
            // The level configuration list is reloaded only here, on a full load, not on appends.
            LoadLevelConfigs();
            ApplyFilter();
        }

        /// <summary>
        /// Rebuilds the heavy derived facts - error groups, timing runs and the environment
        /// report - from the whole loaded stream.
        /// </summary>
        private void RunAnalyses()
        {
            // Called directly by full loads and run changes as well as by the throttle. Clearing
            // the flag means a later tick with nothing new to do returns early.
            _analysisDirty = false;
            ErrorGroups.ReplaceAll(ErrorGrouper.Group(_all, LogLevel.Error));

            TimingRuns.ReplaceAll(TimingExtractor.BuildRuns(_all));

            // The file count sums the open source's families, and is 0 when no source is open.
            var fileCount = _source?.Families.Sum(family => family.FileCount) ?? 0;
            Environment = EnvironmentExtractor.Extract(_all, fileCount, _source?.NonUtf8Files);
            // Example: two non-UTF-8 files give "UTF-8 · 2× Windows-1252".
            EncodingText = Environment.NonUtf8Files.Count == 0
                ? "UTF-8"
                : "UTF-8 · " + Environment.NonUtf8Files.Count + "× Windows-1252";

            OnPropertyChanged(nameof(TotalEntryCount));
            OnPropertyChanged(nameof(ErrorGroupCount));
            OnPropertyChanged(nameof(ErrorLineCount));
        }

        /// <summary>
        /// Asks for the analyses to be recalculated. Batches arrive many times a second under a
        /// live watch, so the background indexes run on a timer; <see cref="RunPendingAnalyses"/>
        /// stretches the interval with the pass cost, so the UI thread stays free a meaningful
        /// share of the time.
        /// </summary>
        private void RequestAnalysis()
        {
            _analysisDirty = true;
            // Unlike the filter debounce, a running timer is left alone, so a steady stream of
            // batches cannot keep postponing the analyses.
            if (!_analysisThrottle.IsEnabled)
            {
                _analysisThrottle.Start();
            }
        }

        private void RunPendingAnalyses()
        {
            _analysisThrottle.Stop();
            // Nothing is done after Dispose or when neither flag is set; the timer stays stopped
            // until the next request.
            if (_disposed || (!_analysisDirty && !_railDirty))
            {
                return;
            }

            var start = Stopwatch.GetTimestamp();
            if (_railDirty)
            {
                SortRailLists();
            }

            if (_analysisDirty)
            {
                // A changed run set makes the visible stream stale, so it is refiltered at once,
                // before the analyses.
                if (RebuildRuns())
                {
                    ApplyFilter();
                }

                RunAnalyses();
            }

            // Wait four times the cost of the last pass, with the configured
            // responsiveness as the floor and a ten-second ceiling.
            var cost = Stopwatch.GetElapsedTime(start);
            var floor = Math.Max(250, _settings.AnalysisIntervalMs);
            // Example: with a 250 ms floor, a 400 ms pass gives 1600 ms and a 30 ms pass gives 250
            // ms. A 3 s pass would give 12 s and is capped at 10 s. The new interval applies when
            // the next request starts the timer.
            _analysisThrottle.Interval = TimeSpan.FromMilliseconds(Math.Min(10000, Math.Max(floor, cost.TotalMilliseconds * 4)));
        }

        /// <summary>
        /// Cuts the stream into sessions, groups them into runs and maps every file key to its
        /// run. Returns whether the visible stream has to be filtered again.
        /// </summary>
        private bool RebuildRuns()
        {
            // Sessions and runs are rebuilt from the whole stream each time. The file-key map is
            // refilled from scratch so that keys of vanished runs drop out.
            var sessions = SessionBuilder.Build(_all);
            Sessions.ReplaceAll(sessions);
            var runs = RunGrouper.Group(sessions);

            _runByFileKey.Clear();
            foreach (var run in runs)
            {
                foreach (var key in run.FileKeys)
                {
                    // If two runs list the same file key, the later run in the list wins.
                    _runByFileKey[key] = run;
                }
            }

            // When the run set is unchanged, only the rows' data is updated.
            if (RunsUnchanged(runs))
            {
                // Same ids in the same order: existing rows are updated in place, keeping their
                // instances and IsSelected flags.
                for (var i = 0; i < runs.Count; i++)
                {
                    Runs[i].Update(runs[i]);
                }
            }
            else
            {
                // A new row set carries the selection over by id, and each row gets its tools'
                // hues through HueOf.
                Runs.ReplaceAll(runs.Select(run => new RunFilterItem
                {
                    Run = run,
                    IsSelected = _selectedRunIds.Contains(run.Id),
                    ToolHues = run.Tools.Select(HueOf).ToList(),
                }));
            }

            var selectedBefore = _selectedRunIds.Count;
            // Ids of runs that no longer exist are dropped; losing a selected run changes the
            // filter, so it marks the result as changed.
            _selectedRunIds.RemoveWhere(id => !Runs.Any(run => string.Equals(run.Id, id, StringComparison.OrdinalIgnoreCase)));
            var changed = _selectedRunIds.Count != selectedBefore;

            // Stale fold overrides are pruned as well; that alone does not mark a change.
            _runFoldOverrides.Keys
                .Where(id => !Runs.Any(run => string.Equals(run.Id, id, StringComparison.OrdinalIgnoreCase)))
                .ToList()
                .ForEach(id => _runFoldOverrides.Remove(id));

            // Under "fold older runs" a new newest run changes which runs fold.
            var newest = Runs.Count > 0 ? Runs[0].Id : null;
            // A new newest run matters only under fold-older, where it decides which run shows
            // unfolded. Example: run C appears above B, so B now folds and C shows in full.
            if (!string.Equals(newest, _newestRunId, StringComparison.OrdinalIgnoreCase))
            {
                _newestRunId = newest;
                if (_collapseOlderRuns)
                {
                    changed = true;
                }
            }

            // Following the newest run means the filter's selection moves with the module's
            // lifecycle: a run that has just started takes over from the one it replaced, without
            // the user pressing anything.
            if (_followNewestRun && ApplyNewestRunSelection())
            {
                // When following, the id set is rebuilt from the rows so the filter moves to the
                // new newest run.
                _selectedRunIds.Clear();
                foreach (var run in Runs.Where(run => run.IsSelected))
                {
                    _selectedRunIds.Add(run.Id);
                }

                changed = true;
            }

            OnPropertyChanged(nameof(HasRunFilter));
            OnPropertyChanged(nameof(RunFilterText));
            OnPropertyChanged(nameof(RunSummaryText));
            OnPropertyChanged(nameof(IsFollowingNewestRun));
            OnPropertyChanged(nameof(SelectedEntryRun));
            // The properties are raised unconditionally; callers use the return value to decide
            // whether to refilter.
            return changed;
        }

        private bool RunsUnchanged(IReadOnlyList<LogRun> runs)
        {
            // Compares counts, then ids position by position and case-insensitively; the same runs
            // in a new order count as changed.
            if (runs.Count != Runs.Count)
            {
                return false;
            }

            for (var i = 0; i < runs.Count; i++)
            {
                if (!string.Equals(runs[i].Id, Runs[i].Id, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        private Brush HueOf(ToolRef tool)
        {
            // A tool whose family key has no rail row gets a gray hue.
            return !_toolsByKey.TryGetValue(LogFileNaming.GetFamilyKey(tool), out var item)
                ? Brushes.Gray
                : item.HueBrush;
        }

        private void LoadLevelConfigs()
        {
            LevelConfigs.ReplaceAll(Log4NetConfigLocator.FindAll().Select(config => new LevelConfigItem(config)));
        }

        private void RequestFilterRefresh()
        {
            if (_suppressFilterRefresh)
            {
                return;
            }

            // Stop then Start restarts the 150 ms window, so only the last change in a burst leads
            // to a pass.
            _filterDebounce.Stop();
            _filterDebounce.Start();
        }

        /// <summary>
        /// Rebuilds the visible filtered stream - the per-keystroke pass.
        /// </summary>
        public void ApplyFilter()
        {
            Regex? regex = null;
            // The pattern is compiled once per pass, case-insensitive and culture-invariant, and
            // only in regex mode with non-empty text.
            if (_useRegex && _searchText.Length > 0)
            {
                try
                {
                    regex = new Regex(_searchText, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                }
                catch (ArgumentException)
                {
                    // An invalid pattern while typing applies no search filter.
                    regex = null;
                }
            }

            _activeRegex = regex;

            // The headers, header map and matched count start from zero every pass, so fold counts
            // and header positions always reflect the current filter.
            _runStarts.Clear();
            _headersByRunId.Clear();
            _matchedCount = 0;
            var matched = new List<LogEntry>();
            // Entries are visited in _all's order, and the first matched entry of each run becomes
            // its header entry.
            foreach (var entry in _all)
            {
                if (Matches(entry))
                {
                    _matchedCount++;
                    if (AcceptIntoView(entry))
                    {
                        matched.Add(entry);
                    }
                }
            }

            // A fresh collection replaces the old one, so the list resets once.
            VisibleEntries = new BulkObservableCollection<LogEntry>(matched);
            // RunStarts returns the same dictionary instance after being refilled, so it has to be
            // raised explicitly for the view to redraw headers.
            OnPropertyChanged(nameof(RunStarts));
            UpdateStatus();
            OnPropertyChanged(nameof(VisibleEntryCount));
            OnPropertyChanged(nameof(MatchedEntryCount));
            OnPropertyChanged(nameof(RunSummaryText));
        }

        /// <summary>
        /// The first visible entry of each run carries its header; further entries of a folded
        /// run are counted into that header and hidden.
        /// </summary>
        private bool AcceptIntoView(LogEntry entry)
        {
            var run = RunOf(entry);
            if (run is null)
            {
                // Entries outside any run are always shown.
                return true;
            }

            if (_headersByRunId.TryGetValue(run.Id, out var header))
            {
                if (!header.IsCollapsed)
                {
                    return true;
                }

                // A folded run's later entries are counted into its header and kept out of the
                // list.
                header.HiddenCount++;
                return false;
            }

            var collapsed = !IsRunUnfolded(run);
            header = new RunHeaderItem { Run = run, IsCollapsed = collapsed };
            // The header's own entry counts as hidden too. Example: a folded run with five matched
            // entries leaves one row in the list with HiddenCount 5; an unfolded run shows all
            // five with HiddenCount 0.
            header.HiddenCount = collapsed ? 1 : 0;
            _headersByRunId[run.Id] = header;
            _runStarts[entry] = header;
            return true;
        }

        private bool Matches(LogEntry entry)
        {
            // An entry with no resolved run never matches a run filter.
            if (_selectedRunIds.Count > 0)
            {
                var run = RunOf(entry);
                if (run is null || !_selectedRunIds.Contains(run.Id))
                {
                    return false;
                }
            }

            // The checks go from cheapest to most costly and end with the search text; the first
            // failing check rejects the entry.
            if (!_levelEnabled[(int)entry.Level])
            {
                return false;
            }

            var familyKey = LogFileNaming.GetFamilyKey(entry.Tool);
            // A tool or component with no rail row is not filtered out by this check.
            if (_toolsByKey.TryGetValue(familyKey, out var tool) && !tool.IsEnabled)
            {
                return false;
            }

            if (_componentsByName.TryGetValue(entry.Component, out var component) && !component.IsEnabled)
            {
                return false;
            }

            // Column filters stack with AND.
            if (!Hit(entry.Timestamp.ToString("HH:mm:ss,fff", CultureInfo.InvariantCulture), _colTime))
            {
                return false;
            }

            if (!Hit(entry.Tool.DisplayName, _colTool))
            {
                return false;
            }

            if (!Hit(entry.Component, _colComponent))
            {
                return false;
            }

            if (!Hit(entry.ShortLocation, _colLocation))
            {
                return false;
            }

            if (!Hit(entry.Message, _colMessage))
            {
                return false;
            }

            if (!Hit(entry.Thread, _colThread))
            {
                return false;
            }

            // Regex search tests five fields; plain search also tests the continuation text. In
            // regex mode with an invalid pattern neither branch rejects, so no search filter
            // applies.
            if (_searchText.Length > 0)
            {
                if (_activeRegex is not null)
                {
                    if (!_activeRegex.IsMatch(entry.Message)
                        && !_activeRegex.IsMatch(entry.Logger)
                        && !_activeRegex.IsMatch(entry.Method)
                        && !_activeRegex.IsMatch(entry.Component)
                        && !_activeRegex.IsMatch(entry.Tool.DisplayName))
                    {
                        return false;
                    }
                }
                else if (!_useRegex
                         && !entry.Message.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                         && !entry.Logger.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                         && !entry.Method.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                         && !entry.Component.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                         && !entry.Tool.DisplayName.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                         && !(entry.Continuation?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An empty filter passes everything; otherwise this is a case-insensitive substring test.
        /// The time column is tested against its "HH:mm:ss,fff" text, so "10:42" matches
        /// 10:42:07,120 and also 09:10:42,000.
        /// </summary>
        private static bool Hit(string value, string filter) =>
            filter.Length == 0 || value.Contains(filter, StringComparison.OrdinalIgnoreCase);

        private void ClearFilters()
        {
            // Backing fields are written directly and row changes run under suppression, so
            // clearing every filter queues no debounced passes; one ApplyFilter at the end covers
            // it all.
            _suppressFilterRefresh = true;
            try
            {
                _searchText = string.Empty;
                _colTime = _colTool = _colComponent = _colLocation = _colMessage = _colThread = string.Empty;
                _toolFilterText = _componentFilterText = string.Empty;
                foreach (var tool in Tools)
                {
                    tool.IsEnabled = true;
                }

                foreach (var component in Components)
                {
                    component.IsEnabled = true;
                }

                foreach (var level in Levels)
                {
                    level.IsEnabled = true;
                }

                // Clearing the filters returns to following the newest run.
                _followNewestRun = true;
                // The id set is cleared and then refilled from the rows once they point at the
                // newest run. With no runs it stays empty and no run filter applies.
                _selectedRunIds.Clear();
                ApplyNewestRunSelection();
                foreach (var run in Runs.Where(run => run.IsSelected))
                {
                    _selectedRunIds.Add(run.Id);
                }
            }
            finally
            {
                _suppressFilterRefresh = false;
            }

            // Every property whose backing field changed above is raised by hand, since none of
            // their setters ran.
            OnPropertyChanged(nameof(HasRunFilter));
            OnPropertyChanged(nameof(RunFilterText));
            OnPropertyChanged(nameof(RunSummaryText));
            OnPropertyChanged(nameof(IsFollowingNewestRun));
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(ColumnFilterTime));
            OnPropertyChanged(nameof(ColumnFilterTool));
            OnPropertyChanged(nameof(ColumnFilterComponent));
            OnPropertyChanged(nameof(ColumnFilterLocation));
            OnPropertyChanged(nameof(ColumnFilterMessage));
            OnPropertyChanged(nameof(ColumnFilterThread));
            OnPropertyChanged(nameof(ToolFilterText));
            OnPropertyChanged(nameof(ComponentFilterText));
            OnPropertyChanged(nameof(FilteredTools));
            OnPropertyChanged(nameof(FilteredComponents));
            ApplyFilter();
        }

        public void SetToolsEnabled(IEnumerable<ToolFilterItem>? tools, bool enabled)
        {
            if (tools is null)
            {
                return;
            }

            // The rows change under suppression, so the whole set costs one debounced pass instead
            // of one per row; the same pattern recurs in the other bulk commands below.
            _suppressFilterRefresh = true;
            try
            {
                foreach (var tool in tools)
                {
                    tool.IsEnabled = enabled;
                }
            }
            finally
            {
                _suppressFilterRefresh = false;
            }

            RequestFilterRefresh();
        }

        public void SetComponentsEnabled(IEnumerable<ComponentFilterItem>? components, bool enabled)
        {
            if (components is null)
            {
                return;
            }

            _suppressFilterRefresh = true;
            try
            {
                foreach (var component in components)
                {
                    component.IsEnabled = enabled;
                }
            }
            finally
            {
                _suppressFilterRefresh = false;
            }

            RequestFilterRefresh();
        }

        private void SetAllTools(bool enabled) => SetToolsEnabled(Tools, enabled);

        private void SetAllComponents(bool enabled) => SetComponentsEnabled(Components, enabled);

        private void InvertTools()
        {
            _suppressFilterRefresh = true;
            try
            {
                foreach (var tool in Tools)
                {
                    // Every row is flipped, so all disabled becomes all enabled and a mixed set
                    // swaps sides.
                    tool.IsEnabled = !tool.IsEnabled;
                }
            }
            finally
            {
                _suppressFilterRefresh = false;
            }

            RequestFilterRefresh();
        }

        private void SoloTool(object? parameter)
        {
            if (parameter is not ToolFilterItem tool)
            {
                return;
            }

            _suppressFilterRefresh = true;
            try
            {
                foreach (var current in Tools)
                {
                    // Reference comparison: only the passed row stays enabled.
                    current.IsEnabled = current == tool;
                }
            }
            finally
            {
                _suppressFilterRefresh = false;
            }

            RequestFilterRefresh();
        }

        private void SoloComponent(object? parameter)
        {
            if (parameter is not ComponentFilterItem component)
            {
                return;
            }

            _suppressFilterRefresh = true;
            try
            {
                foreach (var current in Components)
                {
                    current.IsEnabled = current == component;
                }
            }
            finally
            {
                _suppressFilterRefresh = false;
            }

            RequestFilterRefresh();
        }

        private void ShowOnlySelectedComponent()
        {
            if (_selectedEntry is null)
            {
                return;
            }

            // Matched by exact component name, the same ordinal key the component index uses.
            var item = Components.FirstOrDefault(component => string.Equals(component.Name, _selectedEntry.Component, StringComparison.Ordinal));
            if (item is not null)
            {
                SoloComponent(item);
            }
        }

        private void ShowOnlySelectedTool()
        {
            if (_selectedEntry is null)
            {
                return;
            }

            // Matched by family key, so the soloed row covers every tool in the entry's family.
            var key = LogFileNaming.GetFamilyKey(_selectedEntry.Tool);
            var item = Tools.FirstOrDefault(tool => string.Equals(tool.Key, key, StringComparison.OrdinalIgnoreCase));
            if (item is not null)
            {
                SoloTool(item);
            }
        }

        /// <summary>
        /// Copies the selected entry with the configured number of surrounding lines, half
        /// before and half after it.
        /// </summary>
        private void CopySelectedEntryWithContext()
        {
            if (_selectedEntry is null)
            {
                return;
            }

            // Context comes from the whole stream, not the filtered view, so neighbouring lines
            // hidden by filters are included. An entry not found in _all copies nothing.
            var index = _all.IndexOf(_selectedEntry);
            if (index < 0)
            {
                return;
            }

            // Takes half the configured count on each side with integer division, clamped to the
            // stream bounds. Example: 10 context lines at index 3 give rows 0 to 8; 7 lines give 3
            // before and 3 after.
            var span = Math.Max(0, _settings.ContextLines);
            var start = Math.Max(0, index - (span / 2));
            var end = Math.Min(_all.Count - 1, index + (span / 2));

            var builder = new StringBuilder();
            builder.Append("Entry from ").Append(_selectedEntry.File.FullPath)
                .Append(", line ").Append(_selectedEntry.LineNumber).AppendLine();
            builder.Append("Tool ").Append(_selectedEntry.Tool.DisplayName)
                .Append(" · component ").Append(_selectedEntry.Component).AppendLine();
            builder.AppendLine();

            for (var i = start; i <= end; i++)
            {
                var entry = _all[i];
                // The selected entry and its continuation lines are marked with ">> "; the others
                // are indented to the same width.
                builder.Append(i == index ? ">> " : "   ")
                    .Append(entry.Timestamp.ToString("dd/MM/yyyy HH:mm:ss,fff", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(entry.Level.ToString().ToUpperInvariant().PadRight(5)).Append(' ')
                    .Append(entry.Logger).Append(" ==> ").Append(entry.Method)
                    .Append(" --> [").Append(entry.Thread).Append("] ")
                    .Append(entry.Message).AppendLine();
                if (entry.HasContinuation)
                {
                    foreach (var line in entry.Continuation!.Split('\n'))
                    {
                        builder.Append(i == index ? ">> " : "   ").Append(line).AppendLine();
                    }
                }
            }

            SetClipboard(builder.ToString(), $"Entry copied with {end - start} context lines.");
        }

        /// <summary>
        /// Copies the environment report for the source open in the window.
        /// </summary>
        private void CopyEnvironmentReport()
        {
            SetClipboard(EnvironmentExtractor.ToMarkdown(Environment), "Environment report copied.");
        }

        /// <summary>
        /// Copies the currently filtered entries as a plain text extract.
        /// </summary>
        private void CopyFilteredExtract()
        {
            // Uses Matches without AcceptIntoView, so entries hidden by folded runs are included.
            // The search regex is the one compiled by the last ApplyFilter.
            var matched = _all.Where(Matches).ToList();
            var builder = new StringBuilder();
            builder.Append("# Extract from ").Append(SourceLabel).AppendLine();
            builder.Append("# ").Append(matched.Count).Append(" of ").Append(_all.Count)
                .Append(" entries, filtered").AppendLine();
            builder.AppendLine("# Times are local to the machine that wrote the log, without a time zone.");
            builder.AppendLine();
            foreach (var entry in matched)
            {
                // The level is padded to six characters, followed by timestamp, logger, method,
                // thread and message; any continuation text is appended as is.
                builder.Append(entry.Level.ToString().ToUpperInvariant().PadRight(6)).Append(' ')
                    .Append(entry.Timestamp.ToString("dd/MM/yyyy HH:mm:ss,fff", CultureInfo.InvariantCulture)).Append("  ")
                    .Append(entry.Logger).Append(" ==> ").Append(entry.Method)
                    .Append(" --> [").Append(entry.Thread).Append("] ")
                    .Append(entry.Message).AppendLine();
                if (entry.HasContinuation)
                {
                    builder.AppendLine(entry.Continuation);
                }
            }

            SetClipboard(builder.ToString(), $"{matched.Count} entries copied.");
        }

        /// <summary>
        /// Puts text on the clipboard and reports the outcome on the notice line.
        /// </summary>
        private void SetClipboard(string text, string successNotice)
        {
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened;
                // that case becomes a notice instead of an error.
                Clipboard.SetText(text);
                LastNotice = successNotice;
            }
            catch (ExternalException)
            {
                LastNotice = "The clipboard is currently held by another program.";
            }
        }

        private void UpdateStatus()
        {
            const string Fmt = "N0";
            // Counts use "N0" with the invariant culture; for example 12345 becomes "12,345".
            var status = $"Entries {_all.Count.ToString(Fmt, CultureInfo.InvariantCulture)} · filtered {_matchedCount.ToString(Fmt, CultureInfo.InvariantCulture)} · folded lines {_foldedLineCount.ToString(Fmt, CultureInfo.InvariantCulture)}";
            var folded = FoldedRunCount;
            if (folded > 0)
            {
                // The status line says how many runs are folded and how many entries they hide.
                status += $" · {folded} folded runs ({FoldedEntryCount.ToString(Fmt, CultureInfo.InvariantCulture)} entries)";
            }

            StatusText = status;
            OnPropertyChanged(nameof(VisibleEntryCount));
            OnPropertyChanged(nameof(MatchedEntryCount));
        }

        public static Brush LevelBrush(LogLevel level)
        {
            // Fatal shares Error's colour and Trace shares Debug's; every other level falls back
            // to the colour of the Info rail row.
            return level switch
            {
                LogLevel.Error or LogLevel.Fatal => Brush("#E4575D"),
                LogLevel.Warn => Brush("#DE9B32"),
                LogLevel.Debug or LogLevel.Trace => Brush("#8B96D0"),
                _ => Brush("#6C8B9C"),
            };
        }

        /// <summary>
        /// Hues are handed out in the order tools first appear, cycling after the tenth.
        /// </summary>
        private static readonly string[] ToolHues =
        [
            "#5B8FA8", "#A8735B", "#6B8F6B", "#8F6B8F", "#6B8F8F", "#A88F5B", "#7B7BA8", "#8F8F6B", "#A85B6B", "#5B7BA8",
        ];

        private static Brush Brush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush can no longer be modified and may be shared across threads, so one
            // instance serves every row that uses it.
            brush.Freeze();
            return brush;
        }

        /// <summary>Persists the small UI settings (levels, search mode); called on window close.</summary>
        public void SaveSettings()
        {
            // Levels are stored by enum name, the form the constructor reads back
            // case-insensitively.
            _settings.VisibleLevels = Levels.Where(level => level.IsEnabled).Select(level => level.Level.ToString()).ToList();
            _settings.UseRegex = _useRegex;
            _settings.Save();
        }

        public void Dispose()
        {
            // A second call returns at once. Both timers stop before the watcher and source go,
            // and _disposed makes any throttle tick still queued return early.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _filterDebounce.Stop();
            _analysisThrottle.Stop();
            StopWatching();
            DisposeSource();
        }
    }
}
