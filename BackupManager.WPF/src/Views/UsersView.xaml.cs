using System.Windows.Controls;

namespace BackupManager.WPF.Views;

/// <summary>Users page (UsersViewModel): accounts, permissions, activity log and network credential profiles.</summary>
public partial class UsersView : UserControl
{
    public UsersView() => InitializeComponent();
}
