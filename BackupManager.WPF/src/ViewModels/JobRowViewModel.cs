/*
 * Each row wraps one backup job and works out its display flags from two inputs: a starting flag
 * set by the list, and an optional run item attached later. Assigning a run moves the change
 * subscription from the old run to the new one, clears the starting flag and re-announces every
 * flag. After that, each IsActive change on the attached run re-announces them as well.
 */
using BackupManager.Core.Models;
using BackupManager.WPF.Common;

namespace BackupManager.WPF.ViewModels;

public sealed record LicenseFact(string Label, string Value);

// Eine Zeile in der Dienste-Liste.
// "Jetzt ausführen" bleibt während des Phasenstarts *und* solange der Lauf aktiv ist gesperrt.
public sealed class JobRowViewModel : ViewModelBase
{
    public JobRowViewModel(BackupJob job) => Job = job;
    public BackupJob Job { get; }

    private RunItemViewModel? _run;
    public RunItemViewModel? Run
    {
        get => _run;
        set
        {
            var oldRun = _run;
            // The old run is captured first because SetProperty overwrites the field; an unchanged
            // assignment returns early and leaves subscriptions alone.
            if (!SetProperty(ref _run, value)) return;
            if (oldRun is not null) oldRun.PropertyChanged -= OnRunChanged;
            if (value is not null) value.PropertyChanged += OnRunChanged;
            if (value is not null) IsStarting = false; // Lauf da -> Startinfo weg
            Raise();
        }
    }

    // gesetzt direkt nach dem Starten, bis die erste Statusinfo (Startup-Phase) kommt
    private bool _isStarting;
    public bool IsStarting
    {
        get => _isStarting;
        set
        {
            if (SetProperty(ref _isStarting, value)) Raise();
        }
    }

    public bool HasRun => _run is not null;
    /// <summary>
    /// Example: starting is true and the attached run is active, so this is false and ShowLive
    /// takes over; with no run yet, the starting indicator shows.
    /// </summary>
    public bool ShowStarting => _isStarting && (_run is null || !_run.IsActive);
    public bool ShowStatus => ShowStarting || _run is not null;
    public bool IsRunning => ShowStarting || _run?.IsActive == true;
    public bool CanRun => !IsRunning;
    public bool ShowLive => !ShowStarting && _run?.IsActive == true;
    /// <summary>
    /// True only for an attached run that has finished, and never while the starting indicator is
    /// shown.
    /// </summary>
    public bool ShowResult => !ShowStarting && _run is { IsActive: false };

    public void Refresh() => Raise();

    private void OnRunChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RunItemViewModel.IsActive)) Raise();
    }

    /// <summary>
    /// The flags are computed and have no setters, so every change to their inputs has to notify
    /// all seven by hand.
    /// </summary>
    private void Raise()
    {
        OnPropertyChanged(nameof(HasRun));
        OnPropertyChanged(nameof(ShowStarting));
        OnPropertyChanged(nameof(ShowStatus));
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(CanRun));
        OnPropertyChanged(nameof(ShowLive));
        OnPropertyChanged(nameof(ShowResult));
    }
}
