/*
 * Code-behind for the main log window. It turns clicks, drag-and-drop and dialog results into
 * calls on one MainViewModel, and feeds the view model's change events back into column sizing and
 * scrolling of TimelineGrid. The constructor builds the view model from the app settings and
 * restores the window placement. Initialize, reached from Loaded, creates the column sizer,
 * subscribes to the view model and opens the first source. Two flags coordinate the
 * dispatcher-queued scroll-to-end, and per-list anchor fields drive Shift-click ranges. Closing
 * saves the placement into the settings, detaches the handlers and disposes the view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FenroNor.PlantToolsLogWatcher.App.Settings;
using FenroNor.PlantToolsLogWatcher.App.ViewModels;
using FenroNor.PlantToolsLogWatcher.Core.Sources;
using Microsoft.Win32;

namespace FenroNor.PlantToolsLogWatcher.App.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly AppSettings _settings;
        /// <summary>
        /// Null until Initialize runs. ResizeColumns does nothing while it is null, so events
        /// raised before that cannot resize.
        /// </summary>
        private ColumnAutoSizer? _autoSizer;
        /// <summary>
        /// True while a scroll-to-end is queued on the dispatcher, so a burst of appends or list
        /// changes produces a single scroll.
        /// </summary>
        private bool _scrollQueued;
        /// <summary>
        /// Set by a fold change so that the next queued scroll-to-end is skipped once and the
        /// folded band stays where the reader clicked.
        /// </summary>
        private bool _keepFoldInView;

        /// <summary>
        /// Each anchor pair holds the index of the last plain or Ctrl click in its list (-1 means
        /// no anchor yet) and the state a later Shift-click applies to the whole range.
        /// </summary>
        private int _toolAnchorIndex = -1;
        private bool _toolAnchorState;
        private int _componentAnchorIndex = -1;
        private bool _componentAnchorState;
        private int _runAnchorIndex = -1;
        private bool _runAnchorState;

        public MainWindow()
        {
            InitializeComponent();

            // Settings are read first because both the view model and RestoreWindowPlacement need
            // them.
            _settings = App.CurrentSettings;
            _viewModel = new MainViewModel(_settings);
            DataContext = _viewModel;

            // Runs before the window is shown, because WindowStartupLocation only takes effect at
            // first show.
            RestoreWindowPlacement();

            Loaded += OnLoaded;
            Closing += OnClosing;

            DragOver += OnDragOver;
            Drop += OnDrop;
        }

        // -- startup -----------------------------------------------------------

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // No override is passed here, so a normal start opens the live log directory.
            Initialize();
        }

        /// <summary>
        /// Supplies the initial source.
        /// </summary>
        /// <param name="sourceOverride">
        /// A directory or zip archive to open instead of the live log directory.
        /// </param>
        public void Initialize(string? sourceOverride = null)
        {
            // The sizer needs the grid and column objects that InitializeComponent created.
            _autoSizer = new ColumnAutoSizer(TimelineGrid, ColTime, ColLevel, ColTool, ColComponent, ColLocation, ColThread);
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.EntriesAppended += OnEntriesAppended;
            _viewModel.RunFoldChanged += OnRunFoldChanged;

            // A failure to open is reported in a dialog and does not abort startup, so the
            // handlers stay attached and a later open can still work.
            try
            {
                // Null, empty and whitespace-only overrides all fall back to the live directory.
                if (string.IsNullOrWhiteSpace(sourceOverride))
                {
                    _viewModel.OpenLiveDirectory();
                }
                else
                {
                    _viewModel.OpenPath(sourceOverride);
                }
            }
            catch (Exception ex)
            {
                ShowError("The log directory could not be opened.", ex);
            }

            ResizeColumns();
        }

        /// <summary>True when a log source has been opened.</summary>
        public bool HasSource => !string.IsNullOrEmpty(_viewModel.SourceLabel);

        /// <summary>A plain text summary of the loaded state.</summary>
        public string SelfTestSummary =>
            "Source      : " + _viewModel.SourceLabel + Environment.NewLine +
            "Tools       : " + _viewModel.Tools.Count + Environment.NewLine +
            "Components  : " + _viewModel.Components.Count + Environment.NewLine +
            "Entries     : " + _viewModel.TotalEntryCount + Environment.NewLine +
            "Visible     : " + _viewModel.VisibleEntryCount + Environment.NewLine +
            "Error groups: " + _viewModel.ErrorGroupCount + " (from " + _viewModel.ErrorLineCount + " error lines)" + Environment.NewLine +
            "Sessions    : " + _viewModel.Sessions.Count + Environment.NewLine +
            "Runs        : " + _viewModel.Runs.Count + " (" + _viewModel.Runs.Count(r => r.IsHostGrouped) + " grouped, " + _viewModel.RunStarts.Count + " boundaries in view)" + Environment.NewLine +
            "Run filter  : " + _viewModel.RunSummaryText + Environment.NewLine +
            "Folded runs : " + _viewModel.FoldedRunCount + " (" + _viewModel.FoldedEntryCount + " entries), " + (_viewModel.CollapseOlderRuns ? "older runs folded" : "everything unfolded") + Environment.NewLine +
            "Timing runs : " + _viewModel.TimingRuns.Count + Environment.NewLine +
            "Level files : " + _viewModel.LevelConfigs.Count + Environment.NewLine +
            "Encoding    : " + _viewModel.EncodingText + Environment.NewLine +
            "Tool labels : " + string.Join(", ", _viewModel.Tools.Select(t => t.DisplayName));

        // -- view model events -------------------------------------------------

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a replaced VisibleEntries list resizes the columns. Appended entries arrive
            // through EntriesAppended and only trigger a scroll.
            if (e.PropertyName == nameof(MainViewModel.VisibleEntries))
            {
                ResizeColumns();
                ScrollToEndIfWanted();
            }
        }

        private void OnEntriesAppended(object? sender, EventArgs e)
        {
            ScrollToEndIfWanted();
        }

        /// <summary>
        /// Keeps the entry that triggered a fold visible when the list re-layouts around it, instead of letting
        /// the next scroll-to-end jump away to the newest entry.
        /// </summary>
        private void OnRunFoldChanged(object? sender, Core.Model.LogEntry band)
        {
            // Background priority runs the scroll after layout has regenerated the rows, so
            // ScrollIntoView finds the band's container.
            _keepFoldInView = true;
            Dispatcher.BeginInvoke(new Action(() => TimelineGrid.ScrollIntoView(band)), DispatcherPriority.Background);
        }

        private void ResizeColumns()
        {
            if (_autoSizer == null)
            {
                return;
            }

            // Deferred to Background priority so sizing happens after the grid has taken in the
            // new items. The lambda reads VisibleEntries when it runs, not when it was queued.
            Dispatcher.BeginInvoke(new Action(() => _autoSizer.Apply(_viewModel.VisibleEntries)), DispatcherPriority.Background);
        }

        private void ScrollToEndIfWanted()
        {
            // A second trigger while one scroll is already queued returns here, because the queued
            // callback will scroll to whatever the last entry is by then.
            if (_scrollQueued || !_viewModel.AutoScroll || _viewModel.VisibleEntries.Count == 0)
            {
                return;
            }

            _scrollQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared first so that triggers arriving after this point can queue a new scroll.
                _scrollQueued = false;

                // The fold flag is only cleared inside this callback, so it suppresses the first
                // queued scroll after the fold, however late that comes.
                if (_keepFoldInView)
                {
                    _keepFoldInView = false;
                    return;
                }

                // Checked again because AutoScroll or the list may have changed between queuing
                // and running.
                if (!_viewModel.AutoScroll || _viewModel.VisibleEntries.Count == 0)
                {
                    return;
                }

                // The last entry is read at run time, so entries appended while the scroll was
                // queued are included.
                object last = _viewModel.VisibleEntries[_viewModel.VisibleEntries.Count - 1];
                TimelineGrid.ScrollIntoView(last);
            }), DispatcherPriority.Background);
        }

        // -- tabs and actions --------------------------------------------------

        private void OnTabChecked(object sender, RoutedEventArgs e)
        {
            // The RadioButton's Tag must spell a WatcherView member. Enum.TryParse here is
            // case-sensitive, and a Tag that does not parse leaves the current view unchanged.
            if (sender is RadioButton rb && rb.Tag is string tag && Enum.TryParse(tag, out WatcherView view))
            {
                _viewModel.CurrentView = view;
            }
        }

        private void OnOpenLive(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reopens the default live path explicitly, whatever source is currently open.
                _viewModel.OpenLiveDirectory(LogDirectory.DefaultPath);
                ResizeColumns();
            }
            catch (Exception ex)
            {
                ShowError("The log directory could not be opened.", ex);
            }
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            // When the default log directory does not exist, InitialDirectory is null and the
            // dialog picks its own starting folder.
            var dialog = new OpenFolderDialog
            {
                Title = "Choose a log directory",
                InitialDirectory = Directory.Exists(LogDirectory.DefaultPath) ? LogDirectory.DefaultPath : null
            };

            // ShowDialog returns bool?, so only an explicit true proceeds. Cancel and closing the
            // dialog both return here.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                _viewModel.OpenLiveDirectory(dialog.FolderName);
                ResizeColumns();
            }
            catch (Exception ex)
            {
                ShowError("The chosen directory could not be opened.", ex);
            }
        }

        private void OnCreateSupportBundle(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save log bundle for support",
                Filter = "Log bundle (*.zip)|*.zip",
                DefaultExt = ".zip",
                AddExtension = true,
                FileName = _viewModel.SuggestBundleFileName(),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                OverwritePrompt = true
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // The dialog has already asked about overwriting, so the chosen path is passed on
                // unchanged.
                SupportBundleResult result = _viewModel.CreateSupportBundle(dialog.FileName);

                string summary =
                    result.LogFileCount + " log file(s)" +
                    (result.ConfigFileCount > 0 ? " and " + result.ConfigFileCount + " log4net configuration(s)" : string.Empty) +
                    " packed into" + Environment.NewLine + Environment.NewLine +
                    result.ZipPath + Environment.NewLine + Environment.NewLine +
                    result.Megabytes.ToString("0.##", CultureInfo.InvariantCulture) + " MB." + Environment.NewLine + Environment.NewLine +
                    "The bundle also holds the environment report, so support can see the module versions and the AutoCAD release straight away." + Environment.NewLine + Environment.NewLine +
                    "Note that log files contain project paths, project names and the Windows user name." + Environment.NewLine + Environment.NewLine +
                    "Open the containing folder now?";

                // Replace inserts the skipped-file note right after the size line. "MB." followed
                // by a newline occurs only there, because the earlier parts and the path contain
                // no such sequence.
                if (result.HasSkipped)
                {
                    summary = summary.Replace(
                        "MB." + Environment.NewLine,
                        "MB." + Environment.NewLine + Environment.NewLine +
                        result.Skipped.Count + " file(s) could not be read and were left out: " +
                        string.Join(", ", result.Skipped) + Environment.NewLine);
                }

                // Yes is the default button, so Enter opens the containing folder.
                if (MessageBox.Show(this, summary, "Zip for support", MessageBoxButton.YesNo, MessageBoxImage.Information,
                        MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    RevealInExplorer(result.ZipPath);
                }
            }
            catch (Exception ex)
            {
                ShowError("The log bundle could not be written.", ex);
            }
        }

        /// <summary>
        /// Opens Explorer with the file selected.
        /// </summary>
        private static void RevealInExplorer(string path)
        {
            try
            {
                // "/select," with the quoted path makes Explorer open the parent folder with the
                // file highlighted. The quotes keep paths with spaces or commas in one piece.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + path + "\"", UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // The zip is written regardless, so a failure to show it is not worth an error dialog.
            }
        }

        private void OnResetLogs(object sender, RoutedEventArgs e)
        {
            // The preview comes first so the user sees the count and size before anything is
            // deleted. If it fails, nothing is deleted.
            LogResetPreview preview;
            try
            {
                preview = _viewModel.PreviewReset();
            }
            catch (Exception ex)
            {
                ShowError("The log directory could not be examined.", ex);
                return;
            }

            // With nothing to delete the user only gets a notice, and no confirmation is asked.
            if (preview.IsEmpty)
            {
                MessageBox.Show(this,
                    "There are no log files to delete in" + Environment.NewLine + preview.DirectoryPath,
                    "Reset logs", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string prompt =
                "Delete " + preview.FileCount + " log file(s) (" +
                preview.TotalMegabytes.ToString("0.##", CultureInfo.InvariantCulture) + " MB) in" + Environment.NewLine + Environment.NewLine +
                preview.DirectoryPath + Environment.NewLine + Environment.NewLine +
                "This cannot be undone." + Environment.NewLine + Environment.NewLine +
                "Files that a running module still has open are kept - close AutoCAD and the PlantTools applications first to clear everything.";

            if (preview.ForeignFileCount > 0)
            {
                prompt += Environment.NewLine + Environment.NewLine +
                    preview.ForeignFileCount + " other file(s) in the folder are not PlantTools logs and stay untouched.";
            }

            // Cancel is the default button, and anything other than OK, including Escape, leaves
            // the files alone.
            if (MessageBox.Show(this, prompt, "Reset logs", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                    MessageBoxResult.Cancel) != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                // Columns are resized after the reset because the visible entries change.
                LogResetResult result = _viewModel.ResetLiveLogs();
                ResizeColumns();

                // Files kept because they were in use are listed by file name only, indented, one
                // per line.
                if (result.InUse.Count > 0)
                {
                    MessageBox.Show(this,
                        result.DeletedCount + " file(s) deleted." + Environment.NewLine + Environment.NewLine +
                        result.InUse.Count + " file(s) are still open in a running module and were kept:" + Environment.NewLine + Environment.NewLine +
                        string.Join(Environment.NewLine, result.InUse.Select(s => "   " + Path.GetFileName(s.Path))) + Environment.NewLine + Environment.NewLine +
                        "Close AutoCAD and the PlantTools applications, then reset again.",
                        "Reset logs", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                ShowError("The logs could not be reset.", ex);
            }
        }

        // -- drag and drop -----------------------------------------------------

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Uses the same check as OnDrop, so the cursor shows Copy only for items that a drop
            // would actually open.
            e.Effects = GetDroppedPath(e) == null ? DragDropEffects.None : DragDropEffects.Copy;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            string? path = GetDroppedPath(e);
            // Marked handled even when the item is rejected, so a rejected drop goes no further.
            e.Handled = true;

            if (path == null)
            {
                return;
            }

            try
            {
                _viewModel.OpenPath(path);
                ResizeColumns();
            }
            catch (Exception ex)
            {
                ShowError("The dropped item could not be opened.", ex);
            }
        }

        /// <summary>
        /// Only the first dropped item is considered. A directory is accepted as is. A file is
        /// accepted if it has a .zip extension (any case) or LogFileNaming accepts it, and anything
        /// else yields null.
        /// </summary>
        private static string? GetDroppedPath(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return null;
            }

            string[]? paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0)
            {
                return null;
            }

            string candidate = paths[0];
            if (Directory.Exists(candidate))
            {
                return candidate;
            }

            if (File.Exists(candidate) &&
                (string.Equals(Path.GetExtension(candidate), ".zip", StringComparison.OrdinalIgnoreCase) ||
                 LogFileNaming.IsSupportedLogFile(candidate)))
            {
                return candidate;
            }

            return null;
        }

        // -- tool filter -------------------------------------------------------

        private void OnToolRowClick(object sender, MouseButtonEventArgs e)
        {
            // Clicks that started on a button inside the row are left to that button, so the row
            // is not toggled as well.
            if (!(sender is FrameworkElement element) || !(element.Tag is ToolFilterItem tool) || IsFromButton(e))
            {
                return;
            }

            e.Handled = true;
            // The index is taken in the filtered list as shown, so a Shift range covers only
            // visible rows. It is -1 when the clicked tool is not in that list.
            IReadOnlyList<ToolFilterItem> tools = _viewModel.FilteredTools;
            int index = IndexOf(tools, tool);

            // Ctrl is checked first, so Ctrl+Shift solos. Soloing sets the anchor state to true,
            // so a following Shift-click enables the range.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _viewModel.SoloToolCommand.Execute(tool);
                _toolAnchorIndex = index;
                _toolAnchorState = true;
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _toolAnchorIndex >= 0 && index >= 0)
            {
                _viewModel.SetToolsEnabled(Range(tools, _toolAnchorIndex, index), _toolAnchorState);
            }
            else
            {
                // A plain click toggles the row and makes it the new anchor, remembering the state
                // it now has.
                tool.IsEnabled = !tool.IsEnabled;
                _toolAnchorIndex = index;
                _toolAnchorState = tool.IsEnabled;
            }
        }

        // -- component filter --------------------------------------------------

        private void OnComponentRowClick(object sender, MouseButtonEventArgs e)
        {
            // Same Ctrl, Shift and plain-click scheme as the tool rows, with its own anchor, so
            // ranges in one list do not leak into the other.
            if (!(sender is FrameworkElement element) || !(element.Tag is ComponentFilterItem component) || IsFromButton(e))
            {
                return;
            }

            e.Handled = true;
            IReadOnlyList<ComponentFilterItem> components = _viewModel.FilteredComponents;
            int index = IndexOf(components, component);

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _viewModel.SoloComponentCommand.Execute(component);
                _componentAnchorIndex = index;
                _componentAnchorState = true;
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _componentAnchorIndex >= 0 && index >= 0)
            {
                _viewModel.SetComponentsEnabled(Range(components, _componentAnchorIndex, index), _componentAnchorState);
            }
            else
            {
                component.IsEnabled = !component.IsEnabled;
                _componentAnchorIndex = index;
                _componentAnchorState = component.IsEnabled;
            }
        }

        // -- run filter --------------------------------------------------------

        private void OnRunRowClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement element) || !(element.Tag is RunFilterItem run) || IsFromButton(e))
            {
                return;
            }

            e.Handled = true;
            // Runs are indexed in the full Runs list rather than a filtered one.
            IReadOnlyList<RunFilterItem> runs = _viewModel.Runs;
            int index = IndexOf(runs, run);

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _viewModel.SoloRunCommand.Execute(run);
                _runAnchorIndex = index;
                _runAnchorState = true;
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _runAnchorIndex >= 0 && index >= 0)
            {
                _viewModel.SetRunsSelected(Range(runs, _runAnchorIndex, index), _runAnchorState);
            }
            else
            {
                // The toggle goes through the view model, and IsSelected is read afterwards to
                // record the resulting state as the anchor state.
                _viewModel.ToggleRun(run);
                _runAnchorIndex = index;
                _runAnchorState = run.IsSelected;
            }
        }

        private void OnClearRunFilter(object sender, MouseButtonEventArgs e)
        {
            _viewModel.ClearRunFilterCommand.Execute(null);
        }

        private void OnUnfoldAllRuns(object sender, MouseButtonEventArgs e)
        {
            _viewModel.UnfoldAllRunsCommand.Execute(null);
        }

        private void OnFoldOlderRuns(object sender, MouseButtonEventArgs e)
        {
            _viewModel.FoldOlderRunsCommand.Execute(null);
        }

        private void OnRunBandClick(object sender, MouseButtonEventArgs e)
        {
            // The band is identified by its DataContext, not its Tag. Clicks on anything else are
            // ignored.
            if (!(sender is FrameworkElement element) || !(element.DataContext is RunHeaderItem band))
            {
                return;
            }

            // Marked handled so the click does not bubble further once the fold has been toggled.
            e.Handled = true;
            _viewModel.ToggleRunFold(band.Run);
        }

        private void OnSelectNewestRun(object sender, MouseButtonEventArgs e)
        {
            _viewModel.SelectNewestRunCommand.Execute(null);
        }

        /// <summary>
        /// Selects whatever row is under the pointer before the context menu opens, so Copy acts on the line the
        /// reader right-clicked rather than whatever was selected last.
        /// </summary>
        private void OnTimelineRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the element that was hit to its DataGridRow. A
            // right-click on a header or empty space reaches null and leaves the selection
            // unchanged.
            DependencyObject? cell = e.OriginalSource as DependencyObject;
            while (cell != null && !(cell is DataGridRow))
            {
                cell = VisualTreeHelper.GetParent(cell);
            }

            if (cell is DataGridRow row && row.Item is Core.Model.LogEntry entry)
            {
                _viewModel.SelectedEntry = entry;
            }
        }

        private void OnToggleRunList(object sender, MouseButtonEventArgs e)
        {
            _viewModel.ToggleRunListCommand.Execute(null);
        }

        /// <summary>
        /// A click on a button inside a row must not also toggle the row. The search stops at the row's tagged
        /// border.
        /// </summary>
        private static bool IsFromButton(RoutedEventArgs e)
        {
            // ButtonBase covers Button, ToggleButton, CheckBox and RadioButton, so any of them
            // inside a row counts.
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source != null)
            {
                if (source is ButtonBase)
                {
                    return true;
                }

                // The first Border with a Tag marks the row boundary. Buttons above it lie outside
                // the row and must not count.
                if (source is Border border && border.Tag != null)
                {
                    return false;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return false;
        }

        /// <summary>
        /// Matches by reference identity, so a distinct but equal item is not found. Returns -1
        /// when the item is absent.
        /// </summary>
        private static int IndexOf<T>(IReadOnlyList<T> list, T item) where T : class
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (ReferenceEquals(list[i], item))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The order of the two indices does not matter, and the result is clamped to the list. For
        /// example, a=5, b=2 with Count 4 gives from 2 and to 3, yielding items 2 and 3. An empty
        /// list gives to -1 and yields nothing. Items are produced lazily, when the caller
        /// enumerates them.
        /// </summary>
        private static IEnumerable<T> Range<T>(IReadOnlyList<T> list, int a, int b)
        {
            int from = Math.Max(0, Math.Min(a, b));
            int to = Math.Min(list.Count - 1, Math.Max(a, b));
            for (int i = from; i <= to; i++)
            {
                yield return list[i];
            }
        }

        private void OnAllTools(object sender, MouseButtonEventArgs e)
        {
            _viewModel.SelectAllToolsCommand.Execute(null);
        }

        private void OnNoTools(object sender, MouseButtonEventArgs e)
        {
            _viewModel.SelectNoToolsCommand.Execute(null);
        }

        private void OnInvertTools(object sender, MouseButtonEventArgs e)
        {
            _viewModel.InvertToolsCommand.Execute(null);
        }

        private void OnAllComponents(object sender, MouseButtonEventArgs e)
        {
            _viewModel.SelectAllComponentsCommand.Execute(null);
        }

        private void OnNoComponents(object sender, MouseButtonEventArgs e)
        {
            _viewModel.SelectNoComponentsCommand.Execute(null);
        }

        // -- helpers -----------------------------------------------------------

        private void ShowError(string what, Exception ex)
        {
            // Puts the exception's message under the short description.
            MessageBox.Show(this, what + Environment.NewLine + Environment.NewLine + ex.Message,
                "PlantTools Log Watcher", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RestoreWindowPlacement()
        {
            // The thresholds reject missing (zero) or tiny stored sizes, and the window then keeps
            // its current size.
            if (_settings.WindowWidth > 400)
            {
                Width = _settings.WindowWidth;
            }
            if (_settings.WindowHeight > 300)
            {
                Height = _settings.WindowHeight;
            }

            // The stored position is used only if both values exist and the window would still
            // overlap the virtual screen. With a virtual screen from 0 to 1920 and Width 800, left
            // must lie between -800 and 1920. Otherwise, for example after a monitor was removed,
            // the window opens centred.
            if (_settings.WindowLeft is double left && _settings.WindowTop is double top &&
                left > SystemParameters.VirtualScreenLeft - Width &&
                top > SystemParameters.VirtualScreenTop - Height &&
                left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
                top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Maximized is applied after the normal bounds so that restoring the window returns to
            // those bounds.
            if (_settings.WindowMaximized)
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            _settings.WindowMaximized = WindowState == WindowState.Maximized;
            // Bounds are saved only in the Normal state, so a session that ends maximized or
            // minimized keeps the bounds stored before.
            if (WindowState == WindowState.Normal)
            {
                // A non-finite or zero size is not saved, and the previous value stays.
                if (double.IsFinite(Width) && Width > 0) { _settings.WindowWidth = Width; }
                if (double.IsFinite(Height) && Height > 0) { _settings.WindowHeight = Height; }
                // A non-finite position is saved as null, which makes the next start centre the
                // window.
                _settings.WindowLeft = double.IsFinite(Left) ? Left : null;
                _settings.WindowTop = double.IsFinite(Top) ? Top : null;
            }

            // The handlers are detached before the settings are saved and the view model is
            // disposed.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.EntriesAppended -= OnEntriesAppended;
            _viewModel.SaveSettings();
            _viewModel.Dispose();
        }
    }
}
