using System.Windows.Controls;

namespace BackupManager.WPF.Views
{
    /// <summary>
    /// Storage paths view - basic implementation.
    /// </summary>
    public partial class StoragePathsView : UserControl
    {
        public StoragePathsView()
        {
            // The code-behind only loads the XAML; this view defines no event handlers.
            InitializeComponent();
        }
    }
}
