using Mosaic.App.Model;
using Mosaic.Core;

namespace Mosaic.App.Session;

/// <summary>
/// Runs a session's work off the UI thread, one piece at a time. A newer preview request cancels
/// the one before it, which then answers <c>null</c>, so a slider drag ends on its last position.
/// </summary>
public sealed class SessionScheduler(MosaicSession session) : IDisposable
{
    // Held by whatever is using the session, which is not safe to share between threads.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _lock = new();
    private CancellationTokenSource? _current;

    /// <summary>Brings the session up to date with <paramref name="project"/>.</summary>
    /// <returns>The outcome, or <c>null</c> when a newer request or <see cref="Stop"/> overtook this one.</returns>
    public async Task<PreviewOutcome?> RequestAsync(Project project, IProgress<SessionProgress>? progress)
    {
        var mine = new CancellationTokenSource();
        lock (_lock)
        {
            _current?.Cancel();
            _current = mine;
        }

        try
        {
            // ConfigureAwait(false) throughout: the gate is released off the UI thread, so Drain may
            // block that thread without deadlocking.
            await _gate.WaitAsync(mine.Token).ConfigureAwait(false);
            try
            {
                var outcome = await Task.Run(() => session.Run(project, progress, mine.Token), mine.Token)
                    .ConfigureAwait(false);
                return mine.IsCancellationRequested ? null : outcome;
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception) when (mine.IsCancellationRequested)
        {
            // Whatever an overtaken run ended in, the newer one speaks for it.
            return null;
        }
        finally
        {
            lock (_lock)
            {
                if (_current == mine) _current = null;
            }

            mine.Dispose();
        }
    }

    /// <summary>Writes the current mosaic at full size, after any run in progress.</summary>
    public async Task<RenderResult> ExportAsync(string path, IProgress<SessionProgress>? progress,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => session.Export(path, progress, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Cancels the preview run in progress, if any; its request answers <c>null</c>.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            _current?.Cancel();
        }
    }

    /// <summary>Stops the preview and waits for the session to fall idle.</summary>
    /// <returns>Whether it did within <paramref name="timeout"/>.</returns>
    public bool Drain(TimeSpan timeout)
    {
        Stop();
        if (!_gate.Wait(timeout)) return false;
        _gate.Release();
        return true;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Stop();
        _gate.Dispose();
    }
}
