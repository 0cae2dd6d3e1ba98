/*
 * Opens a modal detail dialog when a log grid row is clicked. The dialog text comes from that
 * row's LogLine: its timestamp, level, message and raw line, each placed in a localized template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BackupManager.Core.Localization;
using BackupManager.WPF.Services;

namespace BackupManager.WPF.Views
{
    public partial class LogView : UserControl
    {
        public LogView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rows whose item is not a LogLine are ignored. A missing timestamp shows as "-", and a
        /// present one is written as year/month/day with 24-hour time.
        /// </summary>
        private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row && row.Item is LogLine line)
            {
                var details =
                    $"{Loc.F("log.d_time", line.Timestamp?.ToString("yyyy/MM/dd HH:mm:ss") ?? "-")}\n" +
                    $"{Loc.F("log.d_level", line.Level)}\n\n" +
                    $"{Loc.F("log.d_message", line.Message)}\n\n" +
                    $"{Loc.F("log.d_raw", line.Raw)}";
                // The app's main window owns the dialog, so the dialog stays above that window
                // while it is open.
                var dialog = new DetailDialogWindow(Loc.T("log.details_title"), details)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                dialog.ShowDialog();
            }
        }
    }
}
