/*
 * Edits a job in a dialog bound to a JobEditViewModel, seeding both PasswordBox controls from it
 * and copying every password change back. The view model ends the dialog through RequestClose,
 * whose flag becomes DialogResult before closing.
 */
using System;
using System.Windows;
using System.Windows.Input;

using BackupManager.WPF.ViewModels;

namespace BackupManager.WPF.Views;

public partial class JobEditWindow : Window
{
    private readonly JobEditViewModel _viewModel;

    public JobEditWindow(JobEditViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        // Carga inicial de passwords (PasswordBox no admite binding directo)
        DbPasswordBox.Password = _viewModel.DbPassword;
        AltSavePasswordBox.Password = _viewModel.AltSavePassword;

        _viewModel.RequestClose += saved =>
        {
            DialogResult = saved;
            Close();
        };
    }

    private void DbPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.DbPassword = DbPasswordBox.Password;

    private void AltSavePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.AltSavePassword = AltSavePasswordBox.Password;

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left button is no longer pressed;
        // that case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }
}
