/*
 * Tracks one VM run's live status in the run-status store and turns the commands found there into
 * pause, resume and cancel. The worker calls Phase and Progress, and both pass through Check
 * first. While paused, the worker blocks there; once cancelled, it gets an
 * OperationCanceledException there. A 300 ms timer takes commands and keeps the record fresh.
 * Every change and write to the snapshot happens under a lock on it, because the timer thread and
 * the worker thread both touch it.
 */
using System.Diagnostics;
using BackupManager.Core.Logging;
using BackupManager.Core.Monitoring;

namespace BackupManager.Core.VmBackup;

/// <summary>
/// One VM run in <see cref="RunStatusStore"/>: writes its progress and takes the pause/resume/cancel
/// commands sent to it (polled on a timer, so a cancel also reaches an export waiting on a host).
/// </summary>
internal sealed class VmRun : IDisposable
{
    private readonly RunStatusStore _store;
    private readonly RunSnapshot _run;
    private readonly CancellationTokenSource _cancel = new();
    private readonly Timer _timer;
    private readonly Stopwatch _phaseWatch = Stopwatch.StartNew();
    private DateTime _lastWrite;
    private volatile bool _paused;

    public VmRun(RunStatusStore store, RunSnapshot run)
    {
        _store = store;
        _run = run;
        _store.Begin(run);
        _lastWrite = DateTime.UtcNow;
        // Polls every 300 ms, starting 300 ms after construction, on a thread-pool thread.
        _timer = new Timer(_ => Poll(), null, 300, 300);
    }

    public CancellationToken Token => _cancel.Token;

    /// <summary>The bytes the run produced, for the operation record.</summary>
    public long Bytes { get; set; }

    public void Phase(RunPhase phase, bool canPause)
    {
        Check();
        lock (_run)
        {
            _run.Phase = phase;
            _run.CanPause = canPause;
            // -1 marks the percentage as unknown until the first Progress of this phase.
            _run.Percent = -1;
            _run.BytesDone = _run.BytesTotal = 0;
            _run.SpeedBytesPerSec = 0;
            _run.EtaSeconds = null;
            _phaseWatch.Restart();
            Write();
        }
    }

    public void Progress(long done, long total)
    {
        Check();
        lock (_run)
        {
            // The floor of one millisecond keeps a Progress call that comes right after Phase from
            // dividing by zero.
            var seconds = Math.Max(0.001, _phaseWatch.Elapsed.TotalSeconds);
            _run.BytesDone = done;
            _run.BytesTotal = total;
            _run.Percent = total > 0 ? 100.0 * done / total : -1;
            _run.SpeedBytesPerSec = done / seconds;
            // Example: 50 MB of 200 MB done after 5 s gives 25 %, 10 MB/s and an ETA of 15 s. With
            // nothing done yet, or with total not above done, the ETA is null.
            _run.EtaSeconds = done > 0 && total > done ? (total - done) / _run.SpeedBytesPerSec : null;
            // Writes at most about every 500 ms, but the final update (done >= total) is always
            // written.
            if (DateTime.UtcNow - _lastWrite > TimeSpan.FromMilliseconds(500) || done >= total) Write();
        }
    }

    /// <summary>Waits while paused; throws once a cancel has come.</summary>
    public void Check()
    {
        while (_paused && !_cancel.IsCancellationRequested) Thread.Sleep(200);
        _cancel.Token.ThrowIfCancellationRequested();
    }

    public void End(RunState state, string? message)
    {
        // Stops the timer before the final state goes to the store, so no more polls are started.
        _timer.Dispose();
        lock (_run) _store.End(_run, state, message);
    }

    public void Dispose()
    {
        _timer.Dispose();
        _cancel.Dispose();
    }

    private void Poll()
    {
        try
        {
            var command = _store.TakeCommand(_run.RunId);
            lock (_run)
            {
                // An ended run ignores commands and is not rewritten.
                if (!_run.IsActive) return;
                if (command == RunCommand.Cancel)
                {
                    _paused = false;
                    _run.State = RunState.Cancelling;
                    _cancel.Cancel();
                }
                else if (command == RunCommand.Pause && _run.CanPause) (_paused, _run.State) = (true, RunState.Paused);
                else if (command == RunCommand.Resume && _paused) (_paused, _run.State) = (false, RunState.Running);
                else if (DateTime.UtcNow - _lastWrite < TimeSpan.FromSeconds(30)) return;
                // Reached when a command took effect, or when nothing was written for 30 seconds;
                // a Pause that the phase does not allow only counts toward the second case.
                Write();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("VM run status: " + ex.Message, ex);
        }
    }

    private void Write()
    {
        _store.Update(_run);
        _lastWrite = DateTime.UtcNow;
    }
}
