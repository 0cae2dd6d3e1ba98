/*
 * Displays a title and a block of detail text. The title drags the window, one button copies the
 * text to the clipboard and another closes the dialog.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace BackupManager.WPF.Views
{
    public partial class DetailDialogWindow : Window
    {
        public DetailDialogWindow(string title, string details)
        {
            InitializeComponent();
            DialogTitleText.Text = title;
            DetailsTextBox.Text = details;
        }

        private void DialogTitleText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard errors are swallowed, so a failed copy leaves the dialog open with no
                // message.
                Clipboard.SetText(DetailsTextBox.Text);
            }
            catch
            {
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
