/*
 * Inserts placeholder tokens into the notification template text boxes when the SettingsViewModel
 * asks for it. Each token goes at the caret of the box named by the view model's
 * SelectedTemplateTarget. The constructor moves the InsertPlaceholderRequested subscription to
 * each new view model on every DataContext change.
 */
using System.Windows;
using System.Windows.Controls;
using BackupManager.WPF.ViewModels;

namespace BackupManager.WPF.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
            // ViewModel her part etiketi tıklandığında bu event'i tetikler;
            // imleç o etiketin seçili olan metin kutusundaki konumuna yerleştirilir.
            DataContextChanged += (_, e) =>
            {
                // Unsubscribing the old view model first keeps one handler per view and stops a
                // replaced view model from calling into this view.
                if (e.OldValue is SettingsViewModel oldVm) oldVm.InsertPlaceholderRequested -= OnInsertPlaceholderRequested;
                if (e.NewValue is SettingsViewModel newVm) newVm.InsertPlaceholderRequested += OnInsertPlaceholderRequested;
            };
        }

        private void OnInsertPlaceholderRequested(object? sender, string token)
        {
            if (DataContext is not SettingsViewModel vm) return;

            // Only the four known target keys map to a box; any other value, including null,
            // leaves every text unchanged.
            var target = vm.SelectedTemplateTarget switch
            {
                "backupSuccess" => TxtBackupSuccessTemplate,
                "backupFailed" => TxtBackupFailedTemplate,
                "uploadSuccess" => TxtUploadSuccessTemplate,
                "uploadFailed" => TxtUploadFailedTemplate,
                _ => null
            };
            if (target == null) return;

            // The token is inserted at the selection start, and any selected text stays after it.
            // Example: text "Done" with caret 4 and token "ab" becomes "Doneab" with caret 6.
            // Setting Text resets the caret, so it is placed again afterwards.
            var caret = target.SelectionStart;
            target.Text = target.Text.Insert(caret, token);
            target.CaretIndex = caret + token.Length;
            target.Focus();
        }
    }
}
