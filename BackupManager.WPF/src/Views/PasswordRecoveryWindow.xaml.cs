/*
 * Lets a user reset the admin account's password after proving access to an emailed code, moving
 * through three panels: send, code entry and new password. Sending starts a fresh local recovery
 * session and asks the panel API to mail a code for its challenge. Verifying sends that challenge
 * with the typed code, then checks the panel's response locally against the same session. Only
 * when both checks pass is _verified set, which unlocks TrySave to write the password through
 * UserService and close with DialogResult true. The _busy flag from SetBusy blocks overlapping
 * send or verify calls, and each outcome is logged as activity.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BackupManager.Core.Localization;
using BackupManager.Core.Panel;
using BackupManager.Core.Users;
using BackupManager.Licensing;
using BackupManager.WPF.Common;
using BackupManager.WPF.Controls;

namespace BackupManager.WPF.Views
{
    public partial class PasswordRecoveryWindow : Window
    {
        /// <summary>
        /// Shortest accepted new password: TrySave rejects "abc" and accepts "abcd".
        /// </summary>
        private const int MinPasswordLength = 4;

        private readonly UserService _userService;
        private readonly PanelApiClient _panelApiClient;
        /// <summary>
        /// Replaced on every send, and verification always uses the challenge of the latest send,
        /// so a code mailed for an earlier request is checked against the newer challenge.
        /// </summary>
        private PasswordRecoverySession _session = PasswordRecoveryService.NewSession();
        /// <summary>
        /// Account the recovered password is written to; it stays null when FindAdmin finds none,
        /// which keeps sending and saving disabled.
        /// </summary>
        private UserAccount? _adminUser;
        /// <summary>
        /// Set only after both the panel and the local session accept the code; TrySave does
        /// nothing until then and clears it after a successful save.
        /// </summary>
        private bool _verified;
        private bool _busy;

        public PasswordRecoveryWindow(UserService userService, PanelApiClient panelApiClient)
        {
            InitializeComponent();
            _userService = userService;
            _panelApiClient = panelApiClient;
            _adminUser = FindAdmin();
            IntroText.Text = Loc.T("recovery.intro_1") + Loc.T("recovery.intro_2");

            // Without a target account the flow cannot start, so the send button is disabled here
            // and SetBusy keeps it disabled later.
            if (_adminUser == null)
            {
                SendButton.IsEnabled = false;
                ShowStatus(Loc.T("recovery.admin_not_found"), true);
            }
        }

        /// <summary>
        /// Prefers a user named admin, compared case-insensitively, whatever its role or active
        /// state; otherwise it takes the active Admin with the lowest Id. Example: with an inactive
        /// "Admin" and an active Admin "root", "Admin" is returned, which is why TrySave picks its
        /// final message by IsActive.
        /// </summary>
        private UserAccount? FindAdmin()
        {
            var users = _userService.GetAllUsers();
            // Once "admin" kullanici adi, yoksa ilk aktif Admin rolu.
            return users.FirstOrDefault(u => string.Equals(u.Username, "admin", System.StringComparison.OrdinalIgnoreCase))
                   ?? users.Where(u => u.Role == UserRole.Admin && u.IsActive).OrderBy(u => u.Id).FirstOrDefault();
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            await SendCodeAsync();
        }

        /// <summary>
        /// Resend takes the same path as the first send, so it also discards the current session
        /// and clears the code box.
        /// </summary>
        private async void ResendButton_Click(object sender, RoutedEventArgs e)
        {
            await SendCodeAsync();
        }

        private async System.Threading.Tasks.Task SendCodeAsync()
        {
            if (_busy || _adminUser == null) return;

            SetBusy(true, Loc.T("recovery.sending"));
            try
            {
                _session = PasswordRecoveryService.NewSession();
                var result = await _panelApiClient.RequestPasswordRecoveryAsync(_session.ChallengeText);

                // On failure the window stays on the send panel; the panel's error text, or a
                // fallback, is shown and logged as unsuccessful.
                if (!result.Success)
                {
                    _userService.LogActivity(null, Loc.T("recovery.log_actor"), "PasswordRecoveryRequestFailed",
                        result.Error ?? Loc.T("common.error"), false);
                    ShowStatus(result.Error ?? Loc.T("recovery.send_failed"), true);
                    return;
                }

                _userService.LogActivity(null, Loc.T("recovery.log_actor"), "PasswordRecoveryRequested",
                    Loc.T("recovery.code_sent_log"));
                // Swaps to the code panel and empties any earlier entry, so a resend starts with a
                // blank box.
                SendPanel.Visibility = Visibility.Collapsed;
                CodePanel.Visibility = Visibility.Visible;
                SentInfoText.Text = Loc.F("recovery.code_sent_info", result.MaskedEmail);
                CodeBox.Clear();
                CodeBox.Focus();
                HideStatus();
            }
            finally
            {
                // Runs on early returns too, so the buttons are re-enabled after a failed request.
                SetBusy(false);
            }
        }

        private async void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            await VerifyCodeAsync();
        }

        private async void CodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await VerifyCodeAsync();
            }
        }

        private async System.Threading.Tasks.Task VerifyCodeAsync()
        {
            if (_busy) return;

            var code = CodeBox.Text.Trim();
            // Trimmed input must be exactly five digits: " 01234 " passes, while "1234" or "12a45"
            // is rejected before any request is made.
            if (code.Length != 5 || !code.All(char.IsDigit))
            {
                ShowStatus(Loc.T("recovery.code_5_digits"), true);
                return;
            }

            SetBusy(true, Loc.T("recovery.verifying"));
            try
            {
                var result = await _panelApiClient.ConfirmPasswordRecoveryAsync(_session.ChallengeText, code);

                if (!result.Success)
                {
                    _userService.LogActivity(null, Loc.T("recovery.log_actor"), "PasswordRecoveryFailed",
                        result.Error ?? Loc.T("recovery.wrong_code_log"), false);
                    ShowStatus(result.Error ?? Loc.T("recovery.wrong_code"), true);
                    return;
                }

                // The panel's success alone is not enough: its response must also pass the local
                // check against the session that issued the challenge. Any status other than Valid
                // is shown in the words Describe returns.
                var status = PasswordRecoveryService.Verify(_session, result.Response);
                if (status != PasswordRecoveryStatus.Valid)
                {
                    _userService.LogActivity(null, Loc.T("recovery.log_actor"), "PasswordRecoveryFailed",
                        Loc.F("recovery.invalid_signature", status), false);
                    ShowStatus(PasswordRecoveryService.Describe(status), true);
                    return;
                }

                // Moves to the password panel and names the account being reset, so the user sees
                // whose password will change.
                _verified = true;
                CodePanel.Visibility = Visibility.Collapsed;
                PasswordPanel.Visibility = Visibility.Visible;
                IntroText.Text = Loc.T("recovery.email_verified");
                AdminInfoText.Text = Loc.F("recovery.set_password_for", _adminUser!.Username);
                _userService.LogActivity(null, Loc.T("recovery.log_actor"), "PasswordRecoveryVerified",
                    Loc.T("recovery.code_verified_log"));
                HideStatus();
                NewPasswordInput.FocusInput();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void ConfirmPasswordInput_EnterPressed(object? sender, System.EventArgs e)
        {
            TrySave();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            TrySave();
        }

        private void TrySave()
        {
            // Guards both save triggers, the button and Enter in the confirm box, until
            // verification has succeeded.
            if (!_verified || _adminUser == null) return;

            var newPassword = NewPasswordInput.Password;
            // Whitespace-only passwords are refused even when they are long enough.
            if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < MinPasswordLength)
            {
                ShowStatus(Loc.F("common.err_new_password_min", MinPasswordLength), true);
                return;
            }

            if (newPassword != ConfirmPasswordInput.Password)
            {
                ShowStatus(Loc.T("recovery.passwords_mismatch"), true);
                return;
            }

            // If ResetPassword throws, _verified stays true, so the user can correct the input and
            // try again without requesting a new code.
            try
            {
                _userService.ResetPassword(_adminUser.Id, newPassword);
                _userService.LogActivity(_adminUser.Id, _adminUser.Username, "PasswordRecovery", Loc.T("recovery.password_changed_log"));
            }
            catch (System.Exception ex)
            {
                ShowStatus(Loc.T("recovery.change_failed") + ex.Message, true);
                return;
            }

            // Cleared before the message box, so any further save attempt returns at the first
            // guard.
            _verified = false;
            AppMessageBox.Show(
                _adminUser.IsActive
                    ? Loc.F("recovery.done_ok", _adminUser.Username)
                    : Loc.F("recovery.done_inactive", _adminUser.Username),
                Loc.T("recovery.done_title"),
                MessageBoxButton.OK,
                MessageBoxImage.None);
            DialogResult = true;
            Close();
        }

        private void SetBusy(bool busy, string? message = null)
        {
            _busy = busy;
            // Send comes back only while an admin exists; Verify and Resend follow the busy state
            // alone.
            SendButton.IsEnabled = !busy && _adminUser != null;
            VerifyButton.IsEnabled = !busy;
            ResendButton.IsEnabled = !busy;
            // A message is shown only when entering the busy state; leaving it keeps whatever
            // status the caller last set.
            if (busy && message != null)
            {
                ShowStatus(message, false);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing through this button reports DialogResult false, as opposed to the true set
            // after a successful reset.
            DialogResult = false;
            Close();
        }

        private void ShowStatus(string message, bool isError)
        {
            StatusText.Text = message;
            // Brushes are looked up by resource key; error and info states use different
            // background and text brushes.
            StatusBox.Background = (System.Windows.Media.Brush)FindResource(isError ? "DangerLightBrush" : "AccentLightBrush");
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "DangerBrush" : "AccentDarkBrush");
            StatusBox.Visibility = Visibility.Visible;
        }

        private void HideStatus()
        {
            StatusBox.Visibility = Visibility.Collapsed;
        }

        private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // pressed, and that case is ignored.
                DragMove();
            }
            catch (System.InvalidOperationException)
            {
            }
        }
    }
}
