/*
 * Code-behind for the service view that copies the password box into ServiceViewModel, since
 * PasswordBox.Password cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using BackupManager.WPF.ViewModels;

namespace BackupManager.WPF.Views
{
    public partial class ServiceView : UserControl
    {
        public ServiceView() => InitializeComponent();

        /// <summary>
        /// Runs on each keystroke; when the DataContext is not a ServiceViewModel, the value is
        /// dropped.
        /// </summary>
        private void ServicePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is ServiceViewModel vm && sender is PasswordBox pb)
            {
                vm.ServicePassword = pb.Password;
            }
        }
    }
}
