/*
 * Shows a given username and its temporary password, and copies the password text to the clipboard
 * on request.
 */
using System.Windows;

namespace BackupManager.WPF.Views;

/// <summary>Shows a reset account's temporary password once.</summary>
public partial class TempPasswordWindow : Window
{
    public TempPasswordWindow(string username, string temporaryPassword)
    {
        InitializeComponent();
        IntroText.Text = "Temporary password for " + username + ":";
        PasswordBox.Text = temporaryPassword;
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(PasswordBox.Text);
}
