using System.Diagnostics;

namespace Mosaic.App.Session;

/// <summary>
/// Passes progress on at most every 50 ms, plus each stage's first and last step, so a run over
/// thousands of cells does not flood the UI thread with updates it cannot show.
/// </summary>
public sealed class ThrottledProgress(IProgress<SessionProgress> inner) : IProgress<SessionProgress>
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(50);

    // Reports may come from several indexing threads at once.
    private readonly object _lock = new();
    private long _last;
    private SessionProgress? _previous;

    /// <inheritdoc />
    public void Report(SessionProgress value)
    {
        lock (_lock)
        {
            bool due = _previous?.Stage != value.Stage || value.Done >= value.Total
                       || Stopwatch.GetElapsedTime(_last) >= Interval;
            if (!due) return;
            _last = Stopwatch.GetTimestamp();
            _previous = value;
        }

        inner.Report(value);
    }
}
