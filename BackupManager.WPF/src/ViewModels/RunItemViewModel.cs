using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Monitoring;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// One pipeline stage for the card's stepper. Kept as its own small type (not
/// a string) so the XAML can bind the "done/current/pending" state and the
/// accent color together off a single typed collection.
/// </summary>
public sealed partial class RunStepItem : ViewModelBase
{
    /// <summary>
    /// One of "done", "current", "failed" or "pending"; the XAML matches on these exact strings, so
    /// a new value needs a matching style there.
    /// </summary>
    private string _state;

    /// <summary>
    /// New steps start as "pending"; UpdateSteps sets the real state straight after building them.
    /// </summary>
    public RunStepItem(RunPhase phase, string label, string state = "pending")
    {
        Phase = phase;
        Label = label;
        _state = state;
    }

    public RunPhase Phase { get; }

    /// <summary>The translated phase name, shown under the dot.</summary>
    public string Label { get; }

    /// <summary>
    /// "done", "current", "failed" or "pending". The card uses "failed" (not
    /// "current") for the phase that was in progress when a run ends as
    /// Failed or Cancelled, so the stepper is never left showing a phase as
    /// still-active on an ended run.
    /// </summary>
    public string State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }
}

/// <summary>
/// One in-flight (or recently finished) backup run, rendered as a card. Holds
/// the pause/cancel commands for that specific run - controlling the helper
/// writes a command file the runner polls, exactly like the scheduled/manual
/// paths.
/// </summary>
public sealed class RunItemViewModel : ViewModelBase
{
    private readonly RunStatusStore _store;
    private readonly Func<bool> _canControl;
    private readonly Action<RunItemViewModel> _dismiss;
    /// <summary>
    /// Replaced on every Update; the computed properties (IsActive, CanPause, ShowResume...) read
    /// this field, not the snapshot passed to Apply.
    /// </summary>
    private RunSnapshot _snapshot;

    // The run's state when a pause/cancel command was last sent.
    // See Send()/Update() for why this matters.
    private RunState _stateAtCommand;

    // Raw 0..100 percent, or a negative value when indeterminate (job total
    // size unknown). Kept numeric rather than string-only so the XAML can
    // bind a ProgressBar's Value/IsIndeterminate cleanly.
    private double _percent;

    // Snapshot of the four CanX/IsActive values last passed to
    // RelayCommand.RaiseCanExecuteChanged() in Apply(), so repeated snapshots
    // that change nothing don't re-raise the event.
    private (bool pause, bool resume, bool cancel, bool active) _lastRaised;

    // While a command this user just issued is still travelling to the helper
    // (and until the snapshot reflects it), the buttons are held disabled for a
    // few seconds so a double-click can't queue a second command and the UI
    // gives immediate feedback instead of looking ignored. Set optimistically
    // on issue; a snapshot with a changed state clears it at once. The timer is
    // only a safety net for the case where the helper never writes one (it
    // died, or the runner has already moved on) so the buttons can't be stuck
    // disabled forever.
    private DateTime _pendingUntilUtc = DateTime.MinValue;

    public ObservableCollection<RunStepItem> Steps { get; } = new ObservableCollection<RunStepItem>();

    /// <summary>
    /// Apply runs last so every text, percent and step field is filled before the card is first
    /// bound.
    /// </summary>
    public RunItemViewModel(RunSnapshot snapshot, RunStatusStore store, Func<bool> canControl, Action<RunItemViewModel> dismiss)
    {
        _snapshot = snapshot;
        _store = store;
        _canControl = canControl;
        _dismiss = dismiss;

        PauseCommand = new RelayCommand(() => Send(RunCommand.Pause), () => CanPause);
        ResumeCommand = new RelayCommand(() => Send(RunCommand.Resume), () => CanResume);
        // Cancel goes through a Yes/No confirmation; pause and resume are sent at once.
        CancelCommand = new RelayCommand(ConfirmAndCancel, () => CanCancel);
        // No CanExecute, so dismissing is always enabled, including on a card that is still
        // active.
        DismissCommand = new RelayCommand(() => _dismiss(this));

        Apply(snapshot);
    }

    public Guid RunId => _snapshot.RunId;
    public Guid JobId => _snapshot.JobId;
    public string JobName => _snapshot.JobName;
    public bool IsFolder => _snapshot.JobType == JobType.Folder;
    public bool IsVm => _snapshot.IsVm;

    /// <summary>
    /// The snapshot's own target string, used by MonitorView to group the
    /// "right now" list by destination.
    /// </summary>
    public string TargetText => _snapshot.Target;

    /// <summary>
    /// Overwritten by the constructor's Apply; this value only holds until then.
    /// </summary>
    private string _stateKind = "running";
    public string StateKind
    {
        get => _stateKind;
        private set => SetProperty(ref _stateKind, value);
    }

    private string _stateText = "";
    public string StateText
    {
        get => _stateText;
        private set => SetProperty(ref _stateText, value);
    }

    private string _phaseText = "";
    public string PhaseText
    {
        get => _phaseText;
        private set => SetProperty(ref _phaseText, value);
    }

    private string _detailText = "";
    public string DetailText
    {
        get => _detailText;
        private set { if (SetProperty(ref _detailText, value)) OnPropertyChanged(nameof(HasDetail)); }
    }

    public bool HasDetail => _detailText.Length > 0;

    public double Percent
    {
        get => _percent;
        private set => SetProperty(ref _percent, value);
    }

    private bool _isIndeterminate = true;

    /// <summary>True while the job's total size isn't known. Never pretends
    /// to know a percentage it can't measure.</summary>
    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        private set { if (SetProperty(ref _isIndeterminate, value)) OnPropertyChanged(nameof(IsDeterminate)); }
    }

    public bool IsDeterminate => !_isIndeterminate;

    private string _percentText = "";
    public string PercentText
    {
        get => _percentText;
        private set => SetProperty(ref _percentText, value);
    }

    private string _sizeText = "";
    public string SizeText
    {
        get => _sizeText;
        private set => SetProperty(ref _sizeText, value);
    }

    private string _speedText = "—";
    public string SpeedText
    {
        get => _speedText;
        private set => SetProperty(ref _speedText, value);
    }

    private string _etaText = "";
    public string EtaText
    {
        get => _etaText;
        private set => SetProperty(ref _etaText, value);
    }

    private string _elapsedText = "";
    public string ElapsedText
    {
        get => _elapsedText;
        private set => SetProperty(ref _elapsedText, value);
    }

    private string _itemsText = "";
    public string ItemsText
    {
        get => _itemsText;
        private set { if (SetProperty(ref _itemsText, value)) OnPropertyChanged(nameof(HasItems)); }
    }

    public bool HasItems => _itemsText.Length > 0;

    private string _messageText = "";
    public string MessageText
    {
        get => _messageText;
        private set { if (SetProperty(ref _messageText, value)) OnPropertyChanged(nameof(HasMessage)); }
    }

    public bool HasMessage => _messageText.Length > 0;

    /// <summary>
    /// A stale snapshot counts as finished even if it still claims to be active, so its controls go
    /// away.
    /// </summary>
    public bool IsActive => _snapshot.IsActive && !_snapshot.IsStale;
    public bool IsFinished => !IsActive;

    public bool CanControl => _canControl();
    public bool ShowResume => IsActive && _snapshot.State == RunState.Paused;
    public bool ShowPause => IsActive && _snapshot.State != RunState.Paused;

    /// <summary>
    /// Reads the clock on each call. When the five seconds pass, nothing in this class re-raises;
    /// the next Apply or command requery picks up the change.
    /// </summary>
    private bool Pending => DateTime.UtcNow < _pendingUntilUtc;

    /// <summary>
    /// Needs both Running and the job's own CanPause flag; PauseUnavailable covers the case where
    /// only the flag is false.
    /// </summary>
    public bool CanPause
        => _canControl() && !Pending && _snapshot.State == RunState.Running && _snapshot.CanPause;

    public bool CanResume
        => _canControl() && !Pending && _snapshot.State == RunState.Paused;

    /// <summary>
    /// Cancel is offered from Running or Paused, not once Cancelling has started.
    /// </summary>
    public bool CanCancel
        => _canControl() && !Pending && _snapshot.State is RunState.Running or RunState.Paused;

    /// <summary>True when a running job reports that it can't be paused -
    /// drives the card's disabled-reason tooltip.</summary>
    public bool PauseUnavailable => IsActive && _snapshot.State == RunState.Running && !_snapshot.CanPause;

    public string PauseUnavailableText => IsVm ? Loc.T("vm.pause_unavailable") : Loc.T("monitor.pause_unavailable");

    public RelayCommand PauseCommand { get; }
    public RelayCommand ResumeCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand DismissCommand { get; }

    /// <summary>Applies a freshly-read snapshot for this same run (the list
    /// keeps one instance per run and just mutates it, so the card's bindings
    /// keep working without being torn down and rebuilt every tick).</summary>
    public void Update(RunSnapshot snapshot)
    {
        // A genuinely-arrived state - whatever it is, not just the one the user
        // asked for - means the helper has acted on whatever command was in
        // flight, so the buttons unfreeze immediately rather than waiting
        // out the timer. Comparing against the state at issue-time (captured in
        // Send()) is more precise than "a new snapshot arrived at all": a
        // resync replaying a stale pre-command snapshot still shows the old
        // state, so it can't be mistaken for the helper having responded.
        if (snapshot.State != _stateAtCommand)
        {
            _pendingUntilUtc = DateTime.MinValue;
        }

        // Assign before Apply. The computed properties raised at the end of Apply read _snapshot,
        // and the pending clear above must already be in place when CanX is evaluated.
        _snapshot = snapshot;
        Apply(snapshot);
    }

    /// <summary>Re-derives only the figures that depend on the wall clock
    /// between snapshot ticks (elapsed keeps counting while a snapshot is still
    /// valid).</summary>
    public void Tick()
    {
        if (IsActive)
        {
            // Finished cards are skipped, so they keep the elapsed time Apply froze at their last
            // UpdatedUtc.
            ElapsedText = MonitorFormat.Duration(DateTime.UtcNow - _snapshot.StartedUtc);
        }
    }

    private void Apply(RunSnapshot s)
    {
        // Same rule as IsActive, but taken from the parameter so every field below follows the
        // snapshot being applied.
        var active = s.IsActive && !s.IsStale;

        // Stale always shows as "failed", whatever state the last snapshot reported.
        StateKind = s.IsStale ? "failed" : s.State switch
        {
            RunState.Running => "running",
            RunState.Paused => "paused",
            RunState.Cancelling => "cancelling",
            RunState.Succeeded => "success",
            RunState.Cancelled => "cancelled",
            _ => "failed",
        };
        // The key comes from the enum name in lower case, e.g. RunState.Cancelling gives
        // "monitor.state_cancelling". Renaming an enum member needs a matching key.
        StateText = s.IsStale
            ? Loc.T("monitor.state_stale")
            : Loc.T("monitor.state_" + s.State.ToString().ToLowerInvariant());
        // Cancelling keeps its phase label even when the snapshot doesn't count it as active, so
        // the card shows what is being wound down.
        PhaseText = (active || s.State == RunState.Cancelling)
            ? Loc.T("monitor.phase_" + s.Phase.ToString().ToLowerInvariant())
            : "";
        var detail = s.Detail ?? "";
        // Which destination inside a multi-destination job is currently moving:
        // the engine reports "2/5" against one "Copying" phase that runs five
        // times over, and without this the card would show the same phase
        // label for all five copies.
        if (s.Phase == RunPhase.Copying && s.DestinationCount > 1)
        {
            // For example, index 2 of count 5 formats the destination text with 2, 5 and the
            // engine's own detail.
            detail = Loc.F("monitor.destination", s.DestinationIndex, s.DestinationCount, detail);
        }
        DetailText = active ? detail : "";

        if (active)
        {
            // A negative percent means the total is unknown. The bar goes indeterminate and its
            // value is clamped to 0, since a ProgressBar cannot take a negative value.
            IsIndeterminate = s.Percent < 0;
            Percent = Math.Max(0, s.Percent);
            // Invariant culture with "0.#": 42.37 gives "42.4%" and 50 gives "50%", always with a
            // dot.
            PercentText = s.Percent < 0 ? "" : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}%", s.Percent);
        }
        else
        {
            // A finished/cancelled card shows whatever it reached - full for a
            // success, whatever the last reading was otherwise.
            IsIndeterminate = false;
            // Success is forced to 100 even if the last reading was lower; other endings keep the
            // last non-negative reading.
            Percent = s.State == RunState.Succeeded ? 100 : Math.Max(0, s.Percent);
            PercentText = s.State == RunState.Succeeded ? "100%" : (s.Percent >= 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}%", s.Percent) : "");
        }

        // With a known total this shows "done / total", with no total just the bytes done, and "—"
        // when nothing is known.
        SizeText = s.BytesTotal > 0
            ? MonitorFormat.Size(s.BytesDone) + " / " + MonitorFormat.Size(s.BytesTotal)
            : (s.BytesDone > 0 ? MonitorFormat.Size(s.BytesDone) : "—");
        SpeedText = active ? MonitorFormat.Speed(s.SpeedBytesPerSec) : "—";
        // For example, 10 GB done of 10 GB total shows "finishing" instead of a near-zero ETA
        // while the final work runs.
        var allDone = s.BytesTotal > 0 && s.BytesDone >= s.BytesTotal;
        EtaText = active
            ? (s.State == RunState.Paused ? Loc.T("monitor.state_paused")
               : allDone ? Loc.T("monitor.eta_finishing") // all bytes are written; only final verification/metadata work remains
               : MonitorFormat.Eta(s.EtaSeconds))
            : "—";
        // A dead card keeps the elapsed time it reached, rather than continuing to tick as its final snapshot ages.
        var finalUtc = active ? DateTime.UtcNow : s.UpdatedUtc;
        ElapsedText = MonitorFormat.Duration(finalUtc - s.StartedUtc);
        // Parts of a multi-part archive get their own wording rather than the
        // per-file count.
        ItemsText = s.Phase == RunPhase.Scanning && s.ItemsDone > 0
            ? Loc.F("monitor.files_scanned", s.ItemsDone)
            : s.ItemsAreParts && s.ItemsTotal > 1
                ? Loc.F("monitor.parts_count", s.ItemsDone, s.ItemsTotal)
                : s.ItemsTotal > 1
                    ? Loc.F("monitor.files_count", s.ItemsDone, s.ItemsTotal)
                    : "";
        // Stale text wins; an active run shows no message; a finished run shows its own message,
        // or nothing when null.
        MessageText = s.IsStale ? Loc.T("monitor.stale_msg") : (s.IsActive ? "" : (s.Message ?? ""));

        UpdateSteps(s);

        // These are computed with no backing field, so SetProperty never raises them; they must be
        // raised on every Apply.
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(IsFinished));
        OnPropertyChanged(nameof(ShowResume));
        OnPropertyChanged(nameof(ShowPause));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(PauseUnavailable));
        OnPropertyChanged(nameof(CanControl));
        // Called after the notifications above so the command requery sees the new snapshot.
        RaiseIfControlChanged();
    }

    /// <summary>
    /// Only raises RelayCommand.RaiseCanExecuteChanged() when at least one of
    /// the CanX/IsActive booleans actually differs from what was last raised,
    /// so repeatedly applying snapshots that change nothing doesn't
    /// re-invalidate the bound buttons on every pass.
    /// </summary>
    private void RaiseIfControlChanged()
    {
        // _lastRaised starts as all false, so the first Apply raises only if some control is
        // available.
        var current = (CanPause, CanResume, CanCancel, IsActive);
        if (current == _lastRaised)
        {
            return;
        }

        _lastRaised = current;
        RelayCommand.RaiseCanExecuteChanged();
    }

    private void UpdateSteps(RunSnapshot s)
    {
        // A null plan is treated as empty, which clears the stepper.
        var plan = s.Plan ?? new List<RunPhase>();
        // Rebuild only when the phase sequence changes, so the same step items, and their
        // bindings, survive ordinary ticks.
        if (Steps.Count != plan.Count || !Steps.Select(x => x.Phase).SequenceEqual(plan))
        {
            Steps.Clear();
            foreach (var phase in plan)
            {
                Steps.Add(new RunStepItem(phase, Loc.T("monitor.phase_" + phase.ToString().ToLowerInvariant())));
            }
        }

        // -1 when the current phase isn't in the plan; then every step shows "pending" unless the
        // run succeeded.
        var currentIndex = plan.IndexOf(s.Phase);
        for (var i = 0; i < Steps.Count; i++)
        {
            // Succeeded marks every step done, whatever phase the last snapshot reported.
            Steps[i].State = s.State == RunState.Succeeded
                ? "done"
                : currentIndex < 0
                    ? "pending"
                    : i < currentIndex
                        ? "done"
                        : i == currentIndex
                            // "current" must never stay green on a dead run: a
                            // stale, Cancelled or Failed run marks the phase it was
                            // in as "failed"; any other inactive run shows it as
                            // "pending".
                            ? (s.IsActive && !s.IsStale ? "current" : s.IsStale || s.State == RunState.Cancelled || s.State == RunState.Failed ? "failed" : "pending")
                            : "pending";
        }
    }

    private void Send(RunCommand command)
    {
        // Update compares new snapshots against this to tell a real response from a replayed old
        // state.
        _stateAtCommand = _snapshot.State;
        // Holds the buttons disabled for 5 seconds, or until a snapshot with a different state
        // arrives.
        _pendingUntilUtc = DateTime.UtcNow.AddSeconds(5);
        _store.SendCommand(RunId, command);
        // Pending has no backing property, so the button states and commands have to be told about
        // the change here.
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(CanCancel));
        RelayCommand.RaiseCanExecuteChanged();
    }

    private void ConfirmAndCancel()
    {
        // No is the default button, so pressing Enter on the prompt does not cancel the run.
        if (AppMessageBox.Show(Loc.F("monitor.cancel_confirm", JobName), Loc.T("monitor.cancel_confirm_title"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            Send(RunCommand.Cancel);
        }
    }
}
