/*
 * Keeps a masked PasswordBox (Input) and a plain TextBox (RevealBox) holding the same text, shows
 * one of them at a time by the toggle, and raises PasswordChanged once for each change from either
 * box or the setter. While _syncing is set, writing one box from the other makes its change
 * handler return early, so the two boxes don't echo each other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BackupManager.WPF.Controls;

/// <summary>A password input with a show/hide toggle.</summary>
public partial class PasswordField : UserControl
{
    private bool _syncing;

    public PasswordField()
    {
        InitializeComponent();
    }

    /// <summary>Raised when Enter is pressed in the field.</summary>
    public event EventHandler? EnterPressed;

    /// <summary>Raised whenever the password text changes.</summary>
    public event EventHandler? PasswordChanged;

    public string Password
    {
        get => Input.Password;
        set
        {
            _syncing = true;
            // Null becomes empty text, and PasswordChanged is raised even when the new value
            // equals the old one.
            Input.Password = value ?? "";
            RevealBox.Text = value ?? "";
            _syncing = false;
            PasswordChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void FocusInput()
    {
        // Focus goes to whichever box is visible, so after the toggle the caret lands in the box
        // now shown.
        if (RevealBox.Visibility == Visibility.Visible) RevealBox.Focus();
        else Input.Focus();
    }

    private void Input_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        _syncing = true;
        RevealBox.Text = Input.Password;
        _syncing = false;
        PasswordChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RevealBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        _syncing = true;
        Input.Password = RevealBox.Text;
        _syncing = false;
        PasswordChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled keeps later handlers on the route from acting on it.
        e.Handled = true;
        EnterPressed?.Invoke(this, EventArgs.Empty);
    }

    private void RevealButton_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable; only true reveals the text, and both false and null keep it
        // masked.
        var reveal = RevealButton.IsChecked == true;
        RevealBox.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
        Input.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible;
        FocusInput();
    }
}
