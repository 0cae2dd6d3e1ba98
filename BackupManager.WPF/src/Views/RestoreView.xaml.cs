/*
 * Code-behind for the restore view that keeps its log box scrolled to the newest text.
 */
using System.Windows.Controls;

namespace BackupManager.WPF.Views
{
    /// <summary>
    /// Restore view - basic implementation.
    /// </summary>
    public partial class RestoreView : UserControl
    {
        public RestoreView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on every text change, so each appended line is scrolled into view.
        /// </summary>
        private void LogBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            LogBox.ScrollToEnd();
        }
    }
}
