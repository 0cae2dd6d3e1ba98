/*
 * Login dialog that collects a username and password and passes the password to
 * LoginViewModel.TryLogin. On success it exposes the account through LoggedInUser and closes with
 * DialogResult true. An account flagged to change its password must first complete a forced
 * ChangePasswordWindow, otherwise the dialog closes with false. The window refuses to close until
 * CloseWithResult or a language switch sets _allowClose. A PasswordBox and a plain TextBox mirror
 * each other under the _syncing guard so the eye toggle can reveal the password, and light or dark
 * form themes are applied by rewriting window resource brushes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BackupManager.Core.Localization;
using BackupManager.Core.Panel;
using BackupManager.Core.Users;
using BackupManager.Core.Utils;
using BackupManager.WPF.Common;
using BackupManager.WPF.Services;
using BackupManager.WPF.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.WPF.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _viewModel;
        private readonly UserService _userService;
        /// <summary>
        /// While this is false, the Closing handler cancels every close, including the title-bar
        /// close. Only CloseWithResult and a language switch set it.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Set while the Windows-login button writes the username, so the resulting text change
        /// does not hide the hint that the button then shows.
        /// </summary>
        private bool _prefillingUsername;
        /// <summary>
        /// Re-entrancy guard for the two password boxes. Copying text into one box raises that
        /// box's change event, which would otherwise copy the text back again in an endless loop.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Null until a login succeeds. It is set back to null if the forced password change is not
        /// completed.
        /// </summary>
        public UserAccount? LoggedInUser { get; private set; }

        public LoginWindow(UserService userService, CurrentUserContext currentUserContext)
        {
            InitializeComponent();
            CurrentLangText.Text = CurrentLanguageNativeName();
            _userService = userService;
            _viewModel = new LoginViewModel(userService, currentUserContext);
            DataContext = _viewModel;
            // The theme is applied once on load, using the toggle's initial state.
            // ThemeToggle_Click applies it again whenever the toggle changes.
            Loaded += (_, _) =>
            {
                UsernameTextBox.Focus();
                ApplyFormTheme();
            };

            Closing += (_, e) =>
            {
                if (!_allowClose)
                    e.Cancel = true;
            };
        }

        /// <summary>
        /// Shows the native name of the current language, matched by code without regard to case.
        /// It falls back to the raw language code if nothing matches or if reading the language
        /// list throws.
        /// </summary>
        private static string CurrentLanguageNativeName()
        {
            try
            {
                return Loc.Languages
                    .FirstOrDefault(l => string.Equals(l.Code, Loc.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
                    ?.NativeName
                       ?? Loc.CurrentLanguage;
            }
            catch
            {
                return Loc.CurrentLanguage;
            }
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            TryLogin();
        }

        /// <summary>
        /// Enter in another field moves focus to the password box while that box is empty, rather
        /// than trying a login with no password.
        /// </summary>
        private void InputField_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (string.IsNullOrEmpty(PasswordBox.Password))
                {
                    PasswordBox.Focus();
                    return;
                }

                TryLogin();
            }
        }

        /// <summary>
        /// The Caps Lock indicator is refreshed on every key press here. Enter is marked handled so
        /// it does not travel further up the element tree after the login attempt.
        /// </summary>
        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            UpdateCapsLock(true);
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                TryLogin();
            }
        }

        /// <summary>
        /// Besides mirroring the text into RevealBox, this shows the placeholder only while the box
        /// is empty. Any typed password hides the Windows hint. The Caps Lock warning appears only
        /// if keyboard focus is inside this window.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncing)
                return;
            _syncing = true;
            RevealBox.Text = PasswordBox.Password;
            _syncing = false;

            PasswordHint.Visibility = string.IsNullOrEmpty(PasswordBox.Password)
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (!string.IsNullOrEmpty(PasswordBox.Password))
                WindowsHintText.Visibility = Visibility.Collapsed;
            UpdateCapsLock(IsKeyboardFocusWithin);
        }

        /// <summary>
        /// Mirrors text the other way while the password is revealed, so PasswordBox always holds
        /// what TryLogin reads.
        /// </summary>
        private void RevealBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncing)
                return;
            _syncing = true;
            PasswordBox.Password = RevealBox.Text;
            _syncing = false;
            PasswordHint.Visibility = string.IsNullOrEmpty(PasswordBox.Password)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Swaps which of the two boxes is visible. Both hold the same text, so nothing is lost,
        /// and the caret moves to the end of the revealed text.
        /// </summary>
        private void EyeBtn_Click(object sender, RoutedEventArgs e)
        {
            var show = EyeBtn.IsChecked == true;
            RevealBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            PasswordBox.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            if (show)
            {
                RevealBox.Focus();
                RevealBox.CaretIndex = RevealBox.Text.Length;
            }
            else
            {
                PasswordBox.Focus();
            }
        }

        private void UpdateCapsLock(bool focused)
        {
            // Keyboard.IsKeyToggled reads the current Caps Lock state, so the warning is correct
            // even if Caps Lock was switched on before the window opened.
            CapsLockText.Visibility = focused && Keyboard.IsKeyToggled(Key.CapsLock)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Any edit the user makes to the username hides the Windows hint, since the field may no
        /// longer hold the prefilled account name.
        /// </summary>
        private void UsernameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_prefillingUsername)
                return;
            WindowsHintText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Prefills the username with the current Windows account name, trying Environment.UserName
        /// first and then the USERNAME variable. If neither gives a name, nothing changes. The
        /// password still has to be typed.
        /// </summary>
        private void WindowsLogin_Click(object sender, RoutedEventArgs e)
        {
            var name = Environment.UserName;
            if (string.IsNullOrWhiteSpace(name))
                name = Environment.GetEnvironmentVariable("USERNAME");
            if (string.IsNullOrWhiteSpace(name))
                return;
            _prefillingUsername = true;
            _viewModel.Username = name;
            _prefillingUsername = false;
            WindowsHintText.Visibility = Visibility.Visible;
            FocusPassword();
        }

        /// <summary>
        /// Focuses whichever password box is visible under the eye toggle.
        /// </summary>
        private void FocusPassword()
        {
            if (EyeBtn.IsChecked == true)
            {
                RevealBox.Focus();
                RevealBox.CaretIndex = RevealBox.Text.Length;
            }
            else
            {
                PasswordBox.Focus();
            }
        }

        private void ClearPassword()
        {
            PasswordBox.Clear();
            RevealBox.Clear();
        }

        /// <summary>
        /// The password is always read from PasswordBox, which mirroring keeps equal to RevealBox.
        /// After a failed attempt the password is cleared and refocused, but the username is kept.
        /// </summary>
        private void TryLogin()
        {
            WindowsHintText.Visibility = Visibility.Collapsed;
            var success = _viewModel.TryLogin(PasswordBox.Password);

            if (success)
            {
                LoggedInUser = _viewModel.LoggedInUser;

                // Any result other than true from the forced change dialog, such as a cancel,
                // discards the user and closes the whole login dialog with false.
                if (LoggedInUser?.MustChangePassword == true)
                {
                    var change = new ChangePasswordWindow(_userService, LoggedInUser, isForced: true)
                    {
                        Owner = this
                    };
                    if (change.ShowDialog() != true)
                    {
                        LoggedInUser = null;
                        CloseWithResult(false);
                        return;
                    }
                }

                CloseWithResult(true);
                return;
            }

            ClearPassword();
            FocusPassword();
        }

        /// <summary>
        /// The recovery dialog gets its PanelApiClient from the app's service container. Only a
        /// true result resets the password field and hint.
        /// </summary>
        private void RecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            var recovery = new PasswordRecoveryWindow(_userService, App.Services.GetRequiredService<PanelApiClient>())
            {
                Owner = this
            };
            if (recovery.ShowDialog() == true)
            {
                WindowsHintText.Visibility = Visibility.Collapsed;
                ClearPassword();
                FocusPassword();
            }
        }

        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            ApplyFormTheme();
        }

        /// <summary>
        /// A checked toggle selects the dark palette. Both branches write the same set of resource
        /// keys, so switching themes fully replaces the previous palette. The placeholder, hint and
        /// security text get their foregrounds directly rather than through resources.
        /// </summary>
        private void ApplyFormTheme()
        {
            if (ThemeToggle.IsChecked == true)
            {
                Resources["FieldBgBrush"] = new SolidColorBrush(Color.FromRgb(14, 27, 61));
                Resources["FieldBorderBrush"] = new SolidColorBrush(Color.FromRgb(42, 58, 106));
                Resources["FormTitleBrush"] = new SolidColorBrush(Color.FromRgb(244, 245, 250));
                Resources["FormMutedBrush"] = new SolidColorBrush(Color.FromRgb(169, 180, 208));
                Resources["FormIconBrush"] = new SolidColorBrush(Color.FromRgb(169, 180, 208));
                Resources["FormDividerBrush"] = new SolidColorBrush(Color.FromRgb(42, 58, 106));
                Resources["WinBtnBgBrush"] = new SolidColorBrush(Color.FromRgb(14, 27, 61));
                Resources["WinBtnBorderBrush"] = new SolidColorBrush(Color.FromRgb(42, 58, 106));
                Resources["WinBtnFgBrush"] = new SolidColorBrush(Color.FromRgb(244, 245, 250));
                Resources["WindowsHintBgBrush"] = new SolidColorBrush(Color.FromRgb(18, 34, 74));
                Resources["WindowsHintFgBrush"] = new SolidColorBrush(Color.FromRgb(147, 180, 255));
                Resources["CardBgBrush2"] = new SolidColorBrush(Color.FromRgb(12, 27, 69));
                Resources["LabelBrush"] = new SolidColorBrush(Color.FromRgb(244, 245, 250));
                Resources["FormBgBrush"] = new LinearGradientBrush(
                    Color.FromRgb(6, 15, 42), Color.FromRgb(12, 27, 69), 45);
                Resources["FormDots"] = CreateDotBrush(Color.FromArgb(26, 91, 155, 255));
                UsernamePlaceholder.Foreground = new SolidColorBrush(Color.FromRgb(169, 180, 208));
                PasswordHint.Foreground = new SolidColorBrush(Color.FromRgb(169, 180, 208));
                SecurityText.Foreground = new SolidColorBrush(Color.FromRgb(169, 180, 208));
                ThemePasswordFieldInputs();
                return;
            }

            Resources["FieldBgBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            Resources["FieldBorderBrush"] = new SolidColorBrush(Color.FromRgb(211, 216, 228));
            Resources["FormTitleBrush"] = new SolidColorBrush(Color.FromRgb(31, 33, 48));
            Resources["FormMutedBrush"] = new SolidColorBrush(Color.FromRgb(90, 96, 114));
            Resources["FormIconBrush"] = new SolidColorBrush(Color.FromRgb(90, 96, 114));
            Resources["FormDividerBrush"] = new SolidColorBrush(Color.FromRgb(227, 230, 239));
            Resources["WinBtnBgBrush"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            Resources["WinBtnBorderBrush"] = new SolidColorBrush(Color.FromRgb(227, 230, 239));
            Resources["WinBtnFgBrush"] = new SolidColorBrush(Color.FromRgb(31, 33, 48));
            Resources["WindowsHintBgBrush"] = new SolidColorBrush(Color.FromRgb(232, 239, 255));
            Resources["WindowsHintFgBrush"] = new SolidColorBrush(Color.FromRgb(29, 78, 216));
            Resources["CardBgBrush2"] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            Resources["LabelBrush"] = new SolidColorBrush(Color.FromRgb(31, 33, 48));
            Resources["FormBgBrush"] = new LinearGradientBrush(
                Color.FromRgb(244, 245, 250), Color.FromRgb(238, 241, 247), 45);
            Resources["FormDots"] = CreateDotBrush(Color.FromArgb(15, 47, 107, 255));
            UsernamePlaceholder.Foreground = new SolidColorBrush(Color.FromRgb(90, 96, 114));
            PasswordHint.Foreground = new SolidColorBrush(Color.FromRgb(90, 96, 114));
            SecurityText.Foreground = new SolidColorBrush(Color.FromRgb(90, 96, 114));
            ThemePasswordFieldInputs();
        }

        /// <summary>
        /// Assigns the password boxes' text and caret brushes directly from the resources just
        /// written. FormAccentBrush is not set by ApplyFormTheme, so it keeps whatever value the
        /// window's resources already give it.
        /// </summary>
        private void ThemePasswordFieldInputs()
        {
            var titleBrush = (Brush)Resources["FormTitleBrush"];
            var accent = (Brush)Resources["FormAccentBrush"];
            PasswordBox.Foreground = titleBrush;
            PasswordBox.CaretBrush = accent;
            RevealBox.Foreground = titleBrush;
            RevealBox.CaretBrush = accent;
        }

        /// <summary>
        /// Walks the visual tree depth-first and returns every element of type T, including matches
        /// nested inside other matches.
        /// </summary>
        private static IEnumerable<T> VisualDescendants<T>(DependencyObject parent) where T : DependencyObject
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    yield return match;

                foreach (var descendant in VisualDescendants<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Each 16×16 tile holds one dot of radius 1.3 at (8,8), so dots repeat every 16 units.
        /// Absolute units keep the dot size fixed whatever the size of the area being filled.
        /// Freezing makes the brush immutable.
        /// </summary>
        private static DrawingBrush CreateDotBrush(Color color)
        {
            var drawing = new GeometryDrawing
            {
                Brush = new SolidColorBrush(color),
                Geometry = new EllipseGeometry(new Point(8, 8), 1.3, 1.3)
            };
            drawing.Freeze();
            var brush = new DrawingBrush
            {
                Drawing = drawing,
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 16, 16),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 16, 16),
                ViewboxUnits = BrushMappingMode.Absolute
            };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The menu is rebuilt on every click so the check mark follows the current language. The
        /// popup's open state is flipped, so a second click closes it.
        /// </summary>
        private void LanguagePill_Click(object sender, MouseButtonEventArgs e)
        {
            LangItems.Children.Clear();
            foreach (var l in Loc.Languages)
            {
                var isCurrent = string.Equals(l.Code, Loc.CurrentLanguage, StringComparison.OrdinalIgnoreCase);
                var item = new Button
                {
                    Content = isCurrent ? "✓  " + l.NativeName : l.NativeName,
                    Tag = l.Code,
                    Style = (Style)Resources["LangItemButton"]
                };
                item.Click += LanguageMenuItem_Click;
                LangItems.Children.Add(item);
            }

            LangPopup.IsOpen = !LangPopup.IsOpen;
        }

        /// <summary>
        /// The button's Tag carries the language code. Choosing the current language only closes
        /// the popup. _allowClose is set before the restart so the restart can close this window,
        /// and it is reset if ChangeLanguageAndRestart returns false.
        /// </summary>
        private void LanguageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: string code })
                return;
            LangPopup.IsOpen = false;
            if (string.Equals(code, Loc.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
                return;
            _allowClose = true;
            if (!LanguageService.ChangeLanguageAndRestart(code))
                _allowClose = false;
        }

        /// <summary>
        /// Maps the clicked element's Tag to a URL, a caption and an error key. An unknown tag
        /// gives an empty URL, and the method returns without doing anything.
        /// </summary>
        private void Contact_Click(object sender, MouseButtonEventArgs e)
        {
            var (url, title, errorKey) = (sender as FrameworkElement)?.Tag as string switch
            {
                "support_bale" => (ContactInfo.SupportBaleUrl, Loc.T("login.bale_support"), "login.bale_bot_open_failed"),
                "bale_bot" => (ContactInfo.BaleBotUrl, Loc.T("login.bale_bot"), "login.bale_bot_open_failed"),
                "support_email" => (ContactInfo.SupportEmailUrl + ContactInfo.SupportEmail, Loc.T("login.support_email"), "login.contact_open_failed"),
                _ => ("", "", "")
            };

            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                // The shell opens the URL with its default handler. A failure shows a warning with
                // the URL and the exception message instead of crashing.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(this,
                    $"{Loc.T(errorKey)}\n{url}\n{ex.Message}",
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        private void ExitTraffic_Click(object sender, MouseButtonEventArgs e) => CloseWithResult(false);
        private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseWithResult(false);
        private void MinimizeTraffic_Click(object sender, MouseButtonEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// _allowClose is set first because assigning DialogResult on a modal window already starts
        /// closing it, and the Closing handler would otherwise cancel that close.
        /// </summary>
        private void CloseWithResult(bool result)
        {
            _allowClose = true;
            DialogResult = result;
            Close();
        }

        /// <summary>
        /// DragMove throws InvalidOperationException when the left mouse button is not pressed.
        /// That exception is swallowed so a stray call is simply ignored.
        /// </summary>
        private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
