/*
 * Shows one backup history record in a dialog bound to a HistoryItemViewModel built from that
 * record. It offers actions on the raw model: copy the file path, copy a text report, or open the
 * backup's folder in Explorer. The constructor picks the status icon from the success flag and
 * disables the folder button when no file path was recorded. Clipboard and shell failures are
 * swallowed, so the dialog never fails because of them. BuildReport assembles the report from
 * localized line templates, one per field, and ends with the full message.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.WPF.Common;
using BackupManager.WPF.ViewModels;

namespace BackupManager.WPF.Views;

public partial class HistoryDetailWindow : Window
{
    /// <summary>
    /// The raw record is kept for the copy and folder actions; the view model serves only the
    /// bindings.
    /// </summary>
    private readonly BackupHistory _model;
    private readonly HistoryItemViewModel _item;

    public HistoryDetailWindow(BackupHistory model)
    {
        InitializeComponent();
        _model = model;
        _item = new HistoryItemViewModel(model);
        DataContext = _item;
        StatusIcon.Data = (System.Windows.Media.Geometry)FindResource(model.Success ? "IconCheckCircle" : "IconXCircle");
        OpenFolderButton.IsEnabled = !string.IsNullOrWhiteSpace(model.FilePath);
    }

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        // Double clicks and presses that start on any button are not turned into a drag.
        if (e.ClickCount > 1 || e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase)
        {
            return;
        }
        try { DragMove(); }
        catch (InvalidOperationException) { /* drag could not start */ }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marked handled during the preview phase so Escape does not also reach child
            // controls.
            e.Handled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void CopyPath_Click(object sender, RoutedEventArgs e) => TryCopy(_model.FilePath);

    /// <summary>
    /// Only after a successful copy does the label switch to a copied notice; a timer restores it
    /// two seconds later.
    /// </summary>
    private void CopyReport_Click(object sender, RoutedEventArgs e)
    {
        if (TryCopy(BuildReport()))
        {
            CopyReportText.Text = Loc.T("hist.copied");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) =>
            {
                // Stopping inside the first tick makes the timer fire exactly once.
                timer.Stop();
                CopyReportText.Text = Loc.T("hist.copy_report");
            };
            timer.Start();
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var filePath = _model.FilePath;
            // If the file exists, Explorer opens its folder with the file selected. The quotes
            // keep a path with spaces as one argument.
            if (File.Exists(filePath))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true });
            }
            else
            {
                // When the file is gone, open its folder if that still exists; otherwise tell the
                // user the file is missing.
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"") { UseShellExecute = true });
                }
                else
                {
                    AppMessageBox.Show(this, Loc.T("hist.file_missing"), Loc.T("hist.details_title"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        catch { /* opening the folder is a best-effort convenience */ }
    }

    private static bool TryCopy(string? text)
    {
        // Null or empty text returns false without touching the clipboard, so no copied notice
        // appears.
        if (string.IsNullOrEmpty(text)) return false;
        try
        {
            // The clipboard can be held by another process and make this throw; any exception is
            // reported as false.
            Clipboard.SetText(text);
            return true;
        }
        catch { return false; }
    }

    private string BuildReport()
    {
        var m = _model;
        var sb = new StringBuilder();
        sb.AppendLine(Loc.F("history.d_job_name", m.JobName));
        sb.AppendLine(Loc.F("history.d_db_folder", m.DatabaseName));
        sb.AppendLine(Loc.F("history.d_overall", m.Success ? Loc.T("common.success") : Loc.T("common.failure")));
        sb.AppendLine(Loc.F("history.d_compression", m.CompressionSuccess ? Loc.T("common.success") : Loc.T("common.failure")));
        // When Uploaded is false the line reads not-done whatever UploadSuccess holds.
        sb.AppendLine(Loc.F("history.d_upload", m.Uploaded
            ? (m.UploadSuccess ? Loc.T("common.success") : Loc.T("common.failure"))
            : Loc.T("history.not_done")));
        // An empty error stage is shown as "-".
        sb.AppendLine(Loc.F("history.d_error_stage", string.IsNullOrEmpty(m.ErrorStage) ? "-" : m.ErrorStage));
        sb.AppendLine(Loc.F("history.d_file_path", m.FilePath));
        sb.AppendLine(Loc.F("history.d_file_size", DisplayFormat.Size(m.FileSize)));
        sb.AppendLine(Loc.F("history.d_start", m.StartTime));
        sb.AppendLine(Loc.F("history.d_end", m.EndTime));
        sb.AppendLine(Loc.F("history.d_duration", m.Duration));
        // This template takes two values, the count of deleted files and the freed bytes formatted
        // as a size.
        sb.AppendLine(Loc.F("history.d_retention", m.RetentionDeletedFiles, DisplayFormat.Size(m.RetentionFreedBytes)));
        // A blank line separates the field summary from the full message text.
        sb.AppendLine();
        sb.AppendLine(Loc.T("history.d_full_message"));
        sb.AppendLine(m.Message);
        return sb.ToString();
    }
}
