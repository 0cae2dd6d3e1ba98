using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BackupManager.Core.Localization;
using BackupManager.Core.Monitoring;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// The "Live progress" tab on the VM page — watches the newest VM run (persisted to the
/// run-status DB), shows phase/percent/size/remaining/speed/ETA/elapsed, and drives the
/// monitored VM job's pause / resume / cancel-checkpoint buttons via the DB's command channel.
///
/// Polled once a second, capped by <see cref="RecentWindow"/>
/// so a stale/completed run doesn't linger on the tab.
/// </summary>
public sealed class VmRunProgressViewModel : ViewModelBase
{
    // A run older than this is considered finished/irrelevant and won't surface on this tab.
    private static readonly TimeSpan RecentWindow = TimeSpan.FromMinutes(15);

    private readonly RunStatusStore _store;
    private readonly DispatcherTimer _timer;
    // Skip the (cheap) change-notification pass entirely when nothing in GetRecent's newest row
    // has changed since the last tick (see Apply()) — the monitor is open at all times on the
    // VM page, so this runs ~every second regardless.
    private RunSnapshot? _lastApplied;
    private Guid _runId;

    public VmRunProgressViewModel(RunStatusStore store)
    {
        _store = store;

        // CanExecute reads the Can* properties, so button state changes only when Apply updates
        // them and CanExecuteChanged is raised.
        PauseCommand = new RelayCommand(
            execute: () => Send(RunCommand.Pause),
            canExecute: () => CanPause);
        ResumeCommand = new RelayCommand(
            execute: () => Send(RunCommand.Resume),
            canExecute: () => CanResume);
        CancelCommand = new RelayCommand(
            execute: () =>
            {
                // The default is No, so pressing Enter on the prompt does not cancel the run.
                if (AppMessageBox.Show(
                        Loc.T("vm.progress_cancel_confirm"),
                        Loc.T("monitor.cancel_confirm_title"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    Send(RunCommand.Cancel);
                }
            },
            canExecute: () => CanCancel);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each tick fires PollAsync without awaiting it in the timer. Store failures are caught
        // inside PollAsync, so a failed read only skips that tick and never reaches the
        // dispatcher.
        _timer.Tick += async (_, _) => await PollAsync();
        _timer.Start();
    }

    public RelayCommand PauseCommand { get; }
    public RelayCommand ResumeCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Static hint text shown under a disabled pause button.</summary>
    public string PauseUnavailableText { get; } = Loc.T("vm.pause_unavailable");

    public bool HasRun { get => _hasRun; private set => SetProperty(ref _hasRun, value); }
    private bool _hasRun;

    /// <summary>True while the run is Running/Paused and not Stale — drives the indeterminate
    /// bar and the pause/resume/cancel buttons.</summary>
    public bool IsActive { get => _isActive; private set => SetProperty(ref _isActive, value); }
    private bool _isActive;

    public bool IsIndeterminate { get => _isIndeterminate; private set { if (SetProperty(ref _isIndeterminate, value)) OnPropertyChanged(nameof(IsDeterminate)); } }
    private bool _isIndeterminate = true;

    public bool IsDeterminate => !_isIndeterminate;

    public double Percent { get => _percent; private set => SetProperty(ref _percent, value); }
    private double _percent;

    public string PercentText { get => _percentText; private set => SetProperty(ref _percentText, value); }
    private string _percentText = "";

    public string PhaseText { get => _phaseText; private set => SetProperty(ref _phaseText, value); }
    private string _phaseText = "";

    public string DetailText { get => _detailText; private set { if (SetProperty(ref _detailText, value)) OnPropertyChanged(nameof(HasDetail)); } }
    private string _detailText = "";
    public bool HasDetail => _detailText.Length > 0;

    public string StateText { get => _stateText; private set => SetProperty(ref _stateText, value); }
    private string _stateText = "";

    public string SizeText { get => _sizeText; private set => SetProperty(ref _sizeText, value); }
    private string _sizeText = "—";

    public string RemainingText { get => _remainingText; private set => SetProperty(ref _remainingText, value); }
    private string _remainingText = "—";

    public string SpeedText { get => _speedText; private set => SetProperty(ref _speedText, value); }
    private string _speedText = "—";

    public string EtaText { get => _etaText; private set => SetProperty(ref _etaText, value); }
    private string _etaText = "—";

    public string ElapsedText { get => _elapsedText; private set => SetProperty(ref _elapsedText, value); }
    private string _elapsedText = "—";

    public string MessageText { get => _messageText; private set { if (SetProperty(ref _messageText, value)) OnPropertyChanged(nameof(HasMessage)); } }
    private string _messageText = "";
    public bool HasMessage => _messageText.Length > 0;

    public bool CanPause { get => _canPause; private set => SetProperty(ref _canPause, value); }
    private bool _canPause;

    public bool CanResume { get => _canResume; private set => SetProperty(ref _canResume, value); }
    private bool _canResume;

    public bool CanCancel { get => _canCancel; private set => SetProperty(ref _canCancel, value); }
    private bool _canCancel;

    public bool PauseUnavailable { get => _pauseUnavailable; private set => SetProperty(ref _pauseUnavailable, value); }
    private bool _pauseUnavailable;

    public async Task PollAsync()
    {
        RunSnapshot? row = null;
        try
        {
            // The store read runs off the UI thread. Among VM rows in the recent window, the
            // newest StartedUtc wins. No match gives null, which Apply treats as "no run".
            row = await Task.Run(() =>
                _store.GetRecent(RecentWindow)
                      .Where(s => s.IsVm)
                      .OrderByDescending(s => s.StartedUtc)
                      .FirstOrDefault());
        }
        catch
        {
            // On a failed read the tab keeps showing the last applied state until a later tick
            // succeeds.
            return;
        }
        Apply(row);
    }

    private void Apply(RunSnapshot? s)
    {
        // Nothing has changed since the last applied row — just keep an actively-animating
        // elapsed timer's wall-clock fresh (it's derived from Now at render time, not stored).
        // Deliberately does NOT re-check CanPause/CanResume/CanCancel here: those are derived
        // purely from s.State/s.IsActive/s.IsStale/s.CanPause. All but IsStale feed s.UpdatedUtc
        // (RunStatusStore stamps it on both insert and update); IsStale is worked out at
        // each read from UpdatedUtc's age, so it is compared too. An unchanged UpdatedUtc and
        // IsStale mean every value those three depend on is unchanged too, so the buttons'
        // bindings are not re-evaluated every tick while nothing about progress has changed.
        if (s is not null && _lastApplied is not null && _lastApplied.UpdatedUtc == s.UpdatedUtc && _lastApplied.IsStale == s.IsStale)
        {
            if (s.IsActive && !s.IsStale)
                ElapsedText = MonitorFormat.Duration(DateTime.UtcNow - s.StartedUtc);
            return;
        }

        // Avoid re-applying (and re-raising CanExecuteChanged on every button, every tick) while
        // there's still nothing to show at all.
        if (s is null && _lastApplied is null) return;
        // This is recorded before the null branch, so once a run has dropped out, later empty
        // ticks hit the early return above.
        _lastApplied = s;

        HasRun = s is not null;
        if (s is null)
        {
            IsActive = false;
            CanCancel = CanResume = CanPause = false;
            PauseUnavailable = false;
            RaiseIfControlChanged();
            return;
        }

        // A stale row counts as inactive even when its state still says Running, so all three
        // buttons disable for it.
        var isActive = s.IsActive && !s.IsStale;
        IsActive = isActive;
        _runId = s.RunId;

        StateText = s.IsStale
            ? Loc.T("monitor.state_stale")
            : Loc.T("monitor.state_" + s.State.ToString().ToLowerInvariant());

        // A Failed run keeps its real phase name, so the user sees where it stopped. Every other
        // inactive state shows "finished".
        PhaseText = !isActive && s.State != RunState.Failed
            ? Loc.T("monitor.phase_finished")
            : Loc.T("monitor.phase_" + s.Phase.ToString().ToLowerInvariant());

        DetailText = isActive ? (s.Detail ?? "") : "";

        if (isActive)
        {
            // A negative Percent means progress is unknown: the bar goes indeterminate, the value
            // clamps to 0 and the text is empty. Invariant culture keeps "." as the separator,
            // e.g. 37.5 gives "37.5%" and 42 gives "42%".
            IsIndeterminate = s.Percent < 0;
            Percent = Math.Max(0, s.Percent);
            PercentText = s.Percent >= 0 ? s.Percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : "";
        }
        else
        {
            IsIndeterminate = false;
            // Succeeded always shows 100%, even if the last recorded percent was lower.
            Percent = s.State == RunState.Succeeded ? 100 : Math.Max(0, s.Percent);
            PercentText = s.State == RunState.Succeeded ? "100%" : (s.Percent >= 0 ? s.Percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : "");
        }

        // With an unknown total (0), only bytes done are shown, or "—" when nothing is done yet.
        SizeText = s.BytesTotal > 0
            ? $"{MonitorFormat.Size(s.BytesDone)} / {MonitorFormat.Size(s.BytesTotal)}"
            : (s.BytesDone > 0 ? MonitorFormat.Size(s.BytesDone) : "—");
        // When done reaches the total this shows "0". With an unknown total it shows "—" unless
        // the run succeeded.
        RemainingText = s.BytesTotal > 0 && s.BytesDone < s.BytesTotal
            ? MonitorFormat.Size(s.BytesTotal - s.BytesDone)
            : (s.State == RunState.Succeeded || s.BytesTotal > 0 ? "0" : "—");
        SpeedText = isActive ? MonitorFormat.Speed(s.SpeedBytesPerSec) : "—";
        // When bytes done reach the total but the run is still active, ETA shows "finishing"
        // instead of a number.
        var allBytesDone = s.BytesTotal > 0 && s.BytesDone >= s.BytesTotal;
        EtaText = isActive
            ? (s.State == RunState.Paused
                ? Loc.T("monitor.state_paused")
                : (allBytesDone ? Loc.T("monitor.eta_finishing") : MonitorFormat.Eta(s.EtaSeconds)))
            : "—";

        // Active runs measure elapsed time up to now. Ended runs measure up to their last status
        // write, so the time freezes.
        var end = isActive ? DateTime.UtcNow : s.UpdatedUtc;
        ElapsedText = MonitorFormat.Duration(end - s.StartedUtc);

        MessageText = s.IsStale
            ? Loc.T("monitor.stale_msg")
            : (isActive ? "" : (s.Message ?? ""));

        CanPause = isActive && s.State == RunState.Running && s.CanPause;
        CanResume = isActive && s.State == RunState.Paused;
        CanCancel = isActive && s.State is RunState.Running or RunState.Paused;
        // This drives the hint under the pause button: the run is going, but this job cannot
        // pause.
        PauseUnavailable = isActive && s.State == RunState.Running && !s.CanPause;

        RaiseIfControlChanged();
    }

    /// <summary>
    /// Re-evaluates CanExecute on the three control buttons, but only when their value actually
    /// changed since the last evaluation — not on every successful poll. Avoids the WPF binding
    /// re-evaluation work that was happening on every tick (the monitor tab is open basically
    /// whenever the VM page is visible, and polling never stops).
    /// </summary>
    private (bool pause, bool resume, bool cancel) _lastRaised = (false, false, false);
    private void RaiseIfControlChanged()
    {
        var now = (CanPause, CanResume, CanCancel);
        if (now == _lastRaised) return;
        _lastRaised = now;
        RelayCommand.RaiseCanExecuteChanged();
    }

    private void Send(RunCommand command)
    {
        // Guid.Empty means no row has been applied yet, so there is no run to address.
        if (_runId == Guid.Empty) return;
        _store.SendCommand(_runId, command);
        // reflect immediately rather than waiting for the next poll tick
        CanPause = CanResume = CanCancel = false;
        RaiseIfControlChanged();
    }
}
