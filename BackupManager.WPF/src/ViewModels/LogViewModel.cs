/*
 * Shows the tail of the application log, newest entry first, optionally narrowed by a
 * case-insensitive substring filter. Refresh re-reads up to 1000 entries from the reader each time
 * it runs, filters them and replaces the contents of Lines. It runs when the owner access signals
 * a change, when the filter text changes and when the refresh command executes; the constructor
 * does not load anything itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BackupManager.WPF.Common;
using BackupManager.WPF.Services;

namespace BackupManager.WPF.ViewModels;

/// <summary>
/// Shows the most recent lines of the application log file, newest first, with a text filter.
/// </summary>
public class LogViewModel : ViewModelBase
{
    private readonly LogFileReader _reader;

    public LogViewModel(LogFileReader reader, OwnerAccess owner)
    {
        _reader = reader;
        owner.Changed += () =>
        {
            Refresh();
        };

        RefreshCommand = new RelayCommand(Refresh);
    }

    public ObservableCollection<LogLine> Lines { get; } = new();

    private string _filterText = "";
    public string FilterText
    {
        get => _filterText;
        set
        {
            // Only a real change to the filter text triggers a re-read of the log.
            if (SetProperty(ref _filterText, value))
                Refresh();
        }
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string LogFilePath => _reader.LogFilePath;

    public RelayCommand RefreshCommand { get; }

    public void Refresh(object? _ = null)
    {
        IsLoading = true;
        try
        {
            // The filter is applied after taking 1000 entries, so a filter shows matches from
            // those entries only.
            var read = _reader.ReadTail(1000);
            IEnumerable<LogLine> filtered = read;

            if (!string.IsNullOrWhiteSpace(FilterText))
            {
                // An entry matches if its message, level, source or event code contains the text;
                // for example, "error" matches a Level of "Error".
                filtered = read.Where(l =>
                    l.Message.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ||
                    l.Level.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ||
                    l.Source.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ||
                    l.EventCode.Contains(FilterText, StringComparison.OrdinalIgnoreCase));
            }

            Lines.Clear();
            // The entries are added in reverse order, so the last entry returned by ReadTail
            // appears at the top.
            foreach (var l in filtered.Reverse()) Lines.Add(l);
        }
        finally
        {
            // Cleared even if reading throws; the exception still propagates to the caller.
            IsLoading = false;
        }
    }
}
