/*
 * Collects a new account's details and checks them; on Save it fills the Result properties and
 * closes with DialogResult true, so the caller reads them after ShowDialog returns true.
 */
using System.Windows;
using BackupManager.Core.Users;

namespace BackupManager.WPF.Views;

/// <summary>Asks for a new account's name, password and role; the caller creates it.</summary>
public partial class UserEditWindow : Window
{
    public UserEditWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => UsernameBox.Focus();
    }

    public string ResultUsername { get; private set; } = "";
    public string ResultDisplayName { get; private set; } = "";
    public string ResultPassword { get; private set; } = "";
    public UserRole ResultRole { get; private set; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The username needs a non-space character, but a password of spaces is accepted; only an
        // empty one is rejected.
        if (string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrEmpty(PasswordInput.Password))
        {
            StatusText.Text = "Enter a username and a password.";
            return;
        }
        if (PasswordInput.Password != ConfirmInput.Password)
        {
            StatusText.Text = "The passwords do not match.";
            return;
        }
        ResultUsername = UsernameBox.Text.Trim();
        // A blank display name falls back to the trimmed username, so "  ann " gives "ann" for
        // both.
        ResultDisplayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? ResultUsername : DisplayNameBox.Text.Trim();
        ResultPassword = PasswordInput.Password;
        // Only the second role entry (index 1) gives Admin; any other index, including -1 for no
        // selection, gives User.
        ResultRole = RoleBox.SelectedIndex == 1 ? UserRole.Admin : UserRole.User;
        DialogResult = true;
    }
}
