using FenroNor.PlantToolsLogWatcher.Core.Sources;

namespace FenroNor.PlantToolsLogWatcher.Core.Tailing;

/// <summary>
/// Polls a live log folder and hands on what was written since the source's last read. Events
/// are raised through the SynchronizationContext captured at <see cref="Start"/>, so handlers
/// may change UI collections.
/// </summary>
public sealed class SourceWatcher : IDisposable
{
    private readonly DirectoryLogSource _source;
    private readonly TimeSpan _interval;
    private readonly object _gate = new();
    private Timer? _timer;
    private SynchronizationContext? _context;
    private bool _disposed;

    public SourceWatcher(DirectoryLogSource source, TimeSpan interval)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _interval = interval;
    }

    public event EventHandler<LogEntriesEventArgs>? EntriesAdded;

    public event EventHandler<SourceChangedEventArgs>? SourceChanged;

    public event EventHandler<SourceErrorEventArgs>? Error;

    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _timer is not null)
            {
                return;
            }

            _context = SynchronizationContext.Current;
            // One-shot timer, re-armed after each poll, so polls never overlap.
            _timer = new Timer(_ => Poll(), null, _interval, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Poll()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                var initial = !_source.HasBeenRead;
                var (entries, changes) = initial ? ([.. _source.ReadAll()], []) : _source.ReadChanges();
                foreach (var (change, path) in changes)
                {
                    Raise(() => SourceChanged?.Invoke(this, new SourceChangedEventArgs(change, path)));
                }

                if (entries.Count > 0 || initial)
                {
                    Raise(() => EntriesAdded?.Invoke(this, new LogEntriesEventArgs(entries, initial)));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Raise(() => Error?.Invoke(this, new SourceErrorEventArgs(ex)));
            }

            _timer?.Change(_interval, Timeout.InfiniteTimeSpan);
        }
    }

    private void Raise(Action raise)
    {
        if (_context is null)
        {
            raise();
        }
        else
        {
            _context.Post(_ =>
            {
                // A batch still queued when the watcher is disposed is dropped.
                if (!_disposed)
                {
                    raise();
                }
            }, null);
        }
    }
}
