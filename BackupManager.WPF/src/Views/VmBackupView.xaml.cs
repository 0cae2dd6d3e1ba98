/*
 * Shows and hides the in-page job wizard: the open button resets the view model's step and error
 * and then shows the panel, and the view model's JobEditorClose event collapses it.
 */
using System.Windows;
using System.Windows.Controls;
using BackupManager.WPF.ViewModels;

namespace BackupManager.WPF.Views;

/// <summary>VM backup page (VmBackupViewModel); the job wizard opens in place and closes on JobEditorClose.</summary>
public partial class VmBackupView : UserControl
{
    public VmBackupView()
    {
        InitializeComponent();
        // The handler moves with the DataContext, so a replaced view model can no longer close
        // this view's wizard.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is VmBackupViewModel old) old.JobEditorClose -= CloseWizard;
            if (e.NewValue is VmBackupViewModel vm) vm.JobEditorClose += CloseWizard;
        };
    }

    private void OpenWizard_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is VmBackupViewModel vm)
        {
            vm.CurrentStep = 0;
            vm.ValidationError = null;
        }
        WizardPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Dispatcher.Invoke lets JobEditorClose be raised from any thread.
    /// </summary>
    private void CloseWizard() => Dispatcher.Invoke(() => WizardPanel.Visibility = Visibility.Collapsed);
}
