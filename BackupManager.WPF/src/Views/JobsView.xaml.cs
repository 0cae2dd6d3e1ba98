/*
 * Code-behind for a user control that only loads its XAML components.
 */
using System.Windows.Controls;

namespace BackupManager.WPF.Views;

public partial class JobsView : UserControl
{
    public JobsView()
    {
        InitializeComponent();
    }
}
