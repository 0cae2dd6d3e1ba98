/*
 * Lets a user change their own password, and in forced mode hides Cancel and shows a warning
 * notice. Every edit calls Password_Changed, which clears any error and refreshes a three-item
 * checklist and a four-segment strength meter; both are display only. Saving, from the button or
 * Enter in the confirm field, runs TrySave. TrySave checks everything again and only then calls
 * ChangeOwnPassword and closes with DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupManager.Core.Localization;
using BackupManager.Core.Users;

namespace BackupManager.WPF.Views
{
    public partial class ChangePasswordWindow : Window
    {
        /// <summary>
        /// The same limit drives the save check, its error message and the first checklist rule.
        /// </summary>
        private const int MinPasswordLength = 4;
        private readonly UserService _userService;
        private readonly UserAccount _user;
        private readonly Border[] _strengthSegments;

        public ChangePasswordWindow(UserService userService, UserAccount user, bool isForced = false)
        {
            InitializeComponent();

            _userService = userService;
            _user = user;

            // The order matters because segment i lights when i is below the score, so Seg1 lights
            // first.
            _strengthSegments = [Seg1, Seg2, Seg3, Seg4];

            if (isForced)
            {
                // Forced change: the Cancel button is removed and a notice is shown.
                CancelButton.Visibility = Visibility.Collapsed;
                ForcedNoticeText.Text = Loc.T("change_password.forced_notice");
                NoticeBorder.Background = GetBrush("WarningLightBrush");
                ForcedNoticeText.Foreground = GetBrush("WarningBrush");
            }

            Loaded += (_, _) => CurrentPassword.FocusInput();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e) => TrySave();

        private void ConfirmPassword_EnterPressed(object? sender, EventArgs e) => TrySave();

        private void TrySave()
        {
            var currentPassword = CurrentPassword.Password;
            var newPassword = NewPassword.Password;
            var confirmPassword = ConfirmPassword.Password;

            // Checks run in this order and stop at the first failure, each showing its message and
            // focusing the field to correct. The current password is verified before anything
            // about the new one is reported.
            if (!_userService.VerifyPassword(_user, currentPassword))
            {
                ShowError(Loc.T("change_password.err_current_wrong"));
                CurrentPassword.FocusInput();
                return;
            }

            // Whitespace-only input is rejected here although the checklist rule counts length
            // alone; for example, four spaces tick the rule but fail on save.
            if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < MinPasswordLength)
            {
                ShowError(Loc.F("common.err_new_password_min", MinPasswordLength));
                NewPassword.FocusInput();
                return;
            }

            if (newPassword != confirmPassword)
            {
                ShowError(Loc.T("change_password.err_repeat_mismatch"));
                ConfirmPassword.FocusInput();
                return;
            }

            if (newPassword == currentPassword)
            {
                ShowError(Loc.T("change_password.err_same_as_current"));
                NewPassword.FocusInput();
                return;
            }

            _userService.ChangeOwnPassword(_user, newPassword);

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Password_Changed(object sender, EventArgs e)
        {
            // Any edit in any field hides the last error, so the banner only ever describes the
            // most recent save attempt.
            ErrorBanner.Visibility = Visibility.Collapsed;

            UpdateRules();
            UpdateStrength();
        }

        private void UpdateRules()
        {
            string current = CurrentPassword.Password;
            string next = NewPassword.Password;
            string confirm = ConfirmPassword.Password;

            SetRule(Rule1Mark, next.Length >= MinPasswordLength);
            // Both rules need a non-empty new password; otherwise an empty new password and an
            // empty confirm would count as matching.
            SetRule(Rule2Mark, next.Length > 0 && next == confirm);
            SetRule(Rule3Mark, next.Length > 0 && next != current);
        }

        private void SetRule(TextBlock mark, bool ok)
        {
            mark.Text = ok ? "✓" : "○";
            mark.Foreground = GetBrush(ok ? "SuccessBrush" : "TextMutedBrush");
        }

        private void UpdateStrength()
        {
            string password = NewPassword.Password;

            // Scores 0 to 4, one point each for length 8 or more, mixed case, a digit and a
            // symbol. For example, "Abcdef1!" scores 4 (strong), and "abc" scores 0 and is raised
            // to 1. "Ab1!x" earns 3 but is cut to 1 by the length-6 cap, and an empty password
            // stays at 0.
            int score = 0;
            if (password.Length > 0)
            {
                if (password.Length >= 8) score++;
                if (password.Any(char.IsLower) && password.Any(char.IsUpper)) score++;
                if (password.Any(char.IsDigit)) score++;
                if (password.Any(c => !char.IsLetterOrDigit(c))) score++;

                score = Math.Max(score, 1);

                // Anything under 6 characters is too weak to count as more than weak.
                if (password.Length < 6) score = 1;
            }

            // A score of 0, from an empty field, gives no label and the muted colour.
            var (label, brushKey) = score switch
            {
                1 => (Loc.T("change_password.strength_weak"), "DangerBrush"),
                2 => (Loc.T("change_password.strength_fair"), "WarningBrush"),
                3 => (Loc.T("change_password.strength_good"), "InfoBrush"),
                4 => (Loc.T("change_password.strength_strong"), "SuccessBrush"),
                _ => (string.Empty, "TextMutedBrush"),
            };

            // Lights the first score segments in the level colour and resets the rest, so a
            // falling score also clears segments.
            for (int i = 0; i < _strengthSegments.Length; i++)
                _strengthSegments[i].Background = i < score ? GetBrush(brushKey) : GetBrush("BorderBrush2");

            StrengthText.Text = label;
            StrengthText.Foreground = GetBrush(brushKey);
        }

        private Brush GetBrush(string key) => (Brush)FindResource(key);

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBanner.Visibility = Visibility.Visible;
        }
    }
}
