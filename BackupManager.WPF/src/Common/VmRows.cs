/*
 * Rows and small item view models that the VM backup page binds to: hosts, machines, jobs,
 * history, summary figures, guide steps, destination choices and schedule options. Most are plain
 * settable properties that raise no change notification, so a changed value reaches the screen
 * only when the row is rebound or replaced. VmGuideStep and VmDestItemViewModel derive from
 * ViewModelBase, and only their IsDone, IsCurrent and IsSelected notify. CanRestore and CanSelect
 * are worked out from other properties on each read.
 */
using BackupManager.Core.Models;

namespace BackupManager.WPF.Common;

/// <summary>A VM host row on the VM backup page.</summary>
public sealed class VmHostRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public bool LastOk { get; set; }
}

/// <summary>A virtual machine row.</summary>
public sealed class VmRow
{
    public string Id { get; set; } = "";
    public string HostId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Power { get; set; } = "";
    /// <summary>
    /// IsOn is set on its own; nothing here keeps it in step with the Power text.
    /// </summary>
    public bool IsOn { get; set; }
    public string Os { get; set; } = "";
    public string Size { get; set; } = "";
    public string LastBackup { get; set; } = "";
}

/// <summary>A VM backup job row.</summary>
public sealed class VmJobRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string VmName { get; set; } = "";
    public string Schedule { get; set; } = "";
    public string ScheduleText { get; set; } = "";
    public string Destination { get; set; } = "";
    public string DestinationsText { get; set; } = "";
    public int Retention { get; set; }
    public bool Enabled { get; set; }
    public string LastResult { get; set; } = "";
    public bool Archive { get; set; }
    public bool DeleteExport { get; set; }
}

/// <summary>A VM operation (backup or restore) history row.</summary>
public sealed class VmHistoryRow
{
    public string Id { get; set; } = "";
    public string HostId { get; set; } = "";
    public string VmName { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Type { get; set; } = "";
    public string Start { get; set; } = "";
    public string Duration { get; set; } = "";
    public string Size { get; set; } = "";
    public string Speed { get; set; } = "";
    public string Status { get; set; } = "";
    public string Error { get; set; } = "";
    /// <summary>
    /// CanRestore compares Kind and Status exactly and case-sensitively, so "succeeded" gives
    /// false, and a path of only spaces counts as unknown; it raises no PropertyChanged when these
    /// change.
    /// </summary>
    public string? BackupPath { get; set; }

    /// <summary>A succeeded backup whose files are known can be restored.</summary>
    public bool CanRestore => Kind == "Backup" && Status == "Succeeded" && !string.IsNullOrWhiteSpace(BackupPath);
}

/// <summary>One figure of the page's summary strip.</summary>
public sealed class VmStatItem
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>One step of the getting-started guide.</summary>
public sealed class VmGuideStep : ViewModelBase
{
    private bool _isDone;
    /// <summary>
    /// Both flags go through SetProperty, so setting the same value again raises no
    /// PropertyChanged.
    /// </summary>
    private bool _isCurrent;

    public int Index { get; set; }
    public int TargetTab { get; set; }
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Tip { get; set; } = "";
    /// <summary>
    /// Starts as an empty array, so a step with no points still binds without null checks.
    /// </summary>
    public string[] Points { get; set; } = Array.Empty<string>();
    public bool IsDone { get => _isDone; set => SetProperty(ref _isDone, value); }
    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }
}

/// <summary>An upload destination that a VM job may send its archive to.</summary>
public sealed class VmDestItemViewModel : ViewModelBase
{
    private bool _isSelected;

    public RemoteDestination Kind { get; set; }
    public StorageTargetKind? DialogKind { get; set; }
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string IconKey { get; set; } = "";
    public string StatusText { get; set; } = "";
    public bool IsConfigured { get; set; }
    public bool IsLicensed { get; set; }
    /// <summary>
    /// Worked out on each read and never notified, so a binding does not update when IsConfigured
    /// or IsLicensed change later; IsSelected can still be set true while this is false.
    /// </summary>
    public bool CanSelect => IsConfigured && IsLicensed;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}

/// <summary>A value with its display label, for the schedule pickers.</summary>
public sealed class ScheduleOption<T>
{
    /// <summary>
    /// Starts as default(T), which is null for a reference type until Value is set.
    /// </summary>
    public T Value { get; set; } = default!;
    public string Label { get; set; } = "";
}
