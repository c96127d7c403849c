/*
 * Wraps one log4net config for the UI, showing its effective level, backup state and file facts,
 * and offering two commands that change the file on disk. SetLevel first tries a direct write
 * through Log4NetLevelWriter. If that reports that elevation is needed, it reruns this executable
 * elevated with --set-level. Restore puts back the .bak copy. Both commands hold IsBusy while they
 * run, which disables both commands, then post a Notice and call Reload so the derived properties
 * match the file on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using FenroNor.PlantToolsLogWatcher.Core.Config;

namespace FenroNor.PlantToolsLogWatcher.App.ViewModels;

/// <summary>
/// One used log4net.config: current level and the actions on it.
/// </summary>
public sealed class LevelConfigItem : ObservableObject
{
    /// <summary>
    /// Reload replaces this with a freshly read config. Every derived property reads from it, so
    /// their change events must be raised whenever it is swapped.
    /// </summary>
    private Log4NetConfig _config;
    private string? _notice;
    private bool _isBusy;

    public LevelConfigItem(Log4NetConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));

        // A parameter that is not a string becomes null, which SetLevel ignores. The command stays
        // disabled while busy and for volatile configs.
        SetLevelCommand = new RelayCommand(
            parameter => SetLevel(parameter as string),
            _ => !_isBusy && CanChange);
        RestoreCommand = new RelayCommand(
            Restore,
            () => !_isBusy && HasBackup);
    }

    public RelayCommand SetLevelCommand { get; }
    public RelayCommand RestoreCommand { get; }

    public string ToolName => _config.ToolName;

    public string FilePath => _config.FilePath;

    /// <summary>
    /// With no single effective level, this shows "mixed" if the config is flagged mixed, otherwise
    /// "unknown".
    /// </summary>
    public string CurrentLevel => _config.EffectiveLevel ?? (_config.IsMixed ? "mixed" : "unknown");

    public bool ProducesDebug => Log4NetLevels.ProducesDebug(_config.EffectiveLevel);

    public string LastWriteText => _config.LastWriteTime.ToString("yyyy-MM-dd HH:mm");

    public bool NeedsElevation => _config.NeedsElevation;

    public bool IsVolatile => Log4NetConfigLocator.IsVolatileConfig(_config.FilePath);

    public bool CanChange => !IsVolatile;

    /// <summary>
    /// This checks the disk on every read, so the UI only sees a new .bak after Reload raises the
    /// change.
    /// </summary>
    public bool HasBackup => File.Exists(_config.FilePath + ".bak");

    public string? Notice
    {
        get => _notice;
        private set => Set(ref _notice, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Command states are re-evaluated only on a real transition, once when work starts and
            // once when it ends.
            if (Set(ref _isBusy, value))
            {
                SetLevelCommand.RaiseCanExecuteChanged();
                RestoreCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private void SetLevel(string? level)
    {
        if (string.IsNullOrWhiteSpace(level)) return;

        IsBusy = true;
        try
        {
            // Try directly first; fall back to the elevated helper when
            // the write needs elevated rights.
            var result = Log4NetLevelWriter.SetLevel(_config.FilePath, level, createBackup: true);

            // Only an elevation-required result takes the elevated path; any other failure goes
            // straight to Notice.
            if (result.ElevationRequired)
            {
                result = SetLevelElevated(level);
            }

            Notice = result.Success ? result.Message : "Failed: " + result.Message;
            // Reloads even after a failure, so the shown level always reflects the file rather
            // than the request.
            Reload();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Routes the write to a separate elevated instance of this program
    /// through its --set-level mode and waits for it. The change takes
    /// effect the next time the module starts.
    /// </summary>
    private LevelWriteResult SetLevelElevated(string level)
    {
        var ownPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(ownPath))
        {
            return LevelWriteResult.Failed(_config.FilePath, "The path of this program is not known.");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = ownPath,
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = true
        };
        // ArgumentList passes each item as a separate argument, so a path with spaces reaches the
        // helper intact.
        startInfo.ArgumentList.Add("--set-level");
        startInfo.ArgumentList.Add(_config.FilePath);
        startInfo.ArgumentList.Add(level);

        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return LevelWriteResult.Failed(_config.FilePath, "The helper could not be started.");
            }

            // Waits at most 30 seconds. A helper still running after that is reported as failed
            // but is left running.
            process.WaitForExit(30000);
            if (!process.HasExited)
            {
                return LevelWriteResult.Failed(_config.FilePath, "The helper did not respond.");
            }

            if (process.ExitCode != 0)
            {
                return LevelWriteResult.Failed(
                    _config.FilePath,
                    "The helper reported an error (code " + process.ExitCode + ").");
            }

            // The helper only returns an exit code, so the success result is built here, with the
            // level upper-cased ("debug" becomes "DEBUG").
            return new LevelWriteResult
            {
                FilePath = _config.FilePath,
                Success = true,
                Changed = true,
                NewLevel = level.ToUpperInvariant(),
                RestartRequired = true,
                Message = "Level set to " + level.ToUpperInvariant()
                          + ". Takes effect the next time the module starts."
            };
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws this when the elevation prompt is refused, and it is reported
            // as declined.
            return LevelWriteResult.Failed(_config.FilePath, "The elevation request was declined.");
        }
    }

    private void Restore()
    {
        IsBusy = true;
        try
        {
            var result = Log4NetLevelWriter.RestoreBackup(_config.FilePath);

            if (result.ElevationRequired)
            {
                // Restore has no elevated fallback, so it only reports the need.
                Notice = "Restoring needs elevated rights.";
            }
            else
            {
                Notice = result.Success ? result.Message : "Failed: " + result.Message;
            }

            Reload();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Reload()
    {
        var reread = Log4NetConfigLocator.Read(_config.FilePath);
        // If the re-read fails, the previous config is kept, so the UI keeps its last values
        // instead of clearing.
        if (reread is not null)
        {
            _config = reread;
        }

        OnPropertyChanged(nameof(CurrentLevel));
        OnPropertyChanged(nameof(ProducesDebug));
        OnPropertyChanged(nameof(LastWriteText));
        OnPropertyChanged(nameof(HasBackup));
        // The first successful write can create the .bak, so the restore command must re-query
        // HasBackup.
        RestoreCommand.RaiseCanExecuteChanged();
    }

    public override string ToString() => ToolName + ": " + CurrentLevel;
}
