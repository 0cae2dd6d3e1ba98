/*
 * Runs a callback over and over on a thread-pool task. The tick runs at once on Start and then
 * after each interval, until Stop cancels the token. An exception from a tick is logged and the
 * loop goes on. Stop cancels the wait, waits up to 30 seconds for the task and clears it, so Start
 * can begin again with a new token.
 */
using BackupManager.Core.Logging;

namespace BackupManager.Core.VmBackup;

/// <summary>Calls an action now and then every interval on a background task until stopped.</summary>
internal sealed class VmLoop
{
    private readonly TimeSpan _interval;
    private readonly Action _tick;
    private CancellationTokenSource? _stop;
    private Task? _task;

    public VmLoop(TimeSpan interval, Action tick)
    {
        _interval = interval;
        _tick = tick;
    }

    public void Start()
    {
        // A second Start is ignored while a task exists.
        if (_task is not null) return;
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        _task = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    _tick();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("VM background task: " + ex.Message, ex);
                }
                try
                {
                    await Task.Delay(_interval, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        });
    }

    public void Stop()
    {
        _stop?.Cancel();
        _task?.Wait(TimeSpan.FromSeconds(30));
        _task = null;
    }
}
