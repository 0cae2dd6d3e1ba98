/*
 * Shows a modal message dialog with up to three buttons, and the caller maps each button to a
 * MessageBoxResult. The constructor fills in the texts and picks the icon and colours from the
 * dialog kind. It reveals the optional second and third buttons and chooses one button to be the
 * default and take focus. Every way of closing (a button, the corner button or Escape) goes
 * through Finish. Finish records the mapped value in Result and sets DialogResult to true, so
 * callers read Result, not DialogResult, to learn the choice.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BackupManager.WPF.Services;

namespace BackupManager.WPF.Views
{
    public partial class AppDialogWindow : Window
    {
        private readonly MessageBoxResult _primaryResult;
        private readonly MessageBoxResult _secondaryResult;
        private readonly MessageBoxResult _tertiaryResult;
        /// <summary>
        /// Any result the caller leaves out is default(MessageBoxResult), which is None; this one
        /// is returned for the corner button and for Escape.
        /// </summary>
        private readonly MessageBoxResult _closeResult;

        public AppDialogWindow(
            string title,
            string message,
            AppDialogKind kind,
            MessageBoxResult primaryResult,
            string primaryText,
            MessageBoxResult secondaryResult = default,
            string? secondaryText = null,
            MessageBoxResult tertiaryResult = default,
            string? tertiaryText = null,
            MessageBoxResult closeResult = default,
            bool primaryIsDanger = false,
            bool focusSecondary = false)
        {
            InitializeComponent();

            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;

            _primaryResult = primaryResult;
            _secondaryResult = secondaryResult;
            _tertiaryResult = tertiaryResult;
            _closeResult = closeResult;

            ApplyKind(kind);

            PrimaryButton.Content = primaryText;
            if (primaryIsDanger)
                PrimaryButton.Style = (Style)FindResource("SolidDangerButton");

            // The secondary and tertiary buttons are only made visible when text is supplied; with
            // null text their result is never returned.
            if (secondaryText is not null)
            {
                SecondaryButton.Content = secondaryText;
                SecondaryButton.Visibility = Visibility.Visible;
            }

            if (tertiaryText is not null)
            {
                TertiaryButton.Content = tertiaryText;
                TertiaryButton.Visibility = Visibility.Visible;
            }

            // Enter activates the IsDefault button. The secondary button gets it only when it was
            // asked for and has text, so a missing button can never be the default.
            if (focusSecondary && secondaryText is not null)
                SecondaryButton.IsDefault = true;
            else
                PrimaryButton.IsDefault = true;

            // Focus waits for Loaded because the buttons cannot take keyboard focus before the
            // window is shown; the same condition keeps focus and default on one button.
            Loaded += (_, _) =>
            {
                if (focusSecondary && secondaryText is not null)
                    SecondaryButton.Focus();
                else
                    PrimaryButton.Focus();
            };
        }

        public MessageBoxResult Result { get; private set; }

        private void ApplyKind(AppDialogKind kind)
        {
            string icon;
            string accentKey;
            string lightKey;

            switch (kind)
            {
                case AppDialogKind.Success:
                    icon = "IconCheckCircle";
                    accentKey = "SuccessBrush";
                    lightKey = "SuccessLightBrush";
                    break;
                case AppDialogKind.Warning:
                    icon = "IconAlert";
                    accentKey = "WarningBrush";
                    lightKey = "WarningLightBrush";
                    break;
                case AppDialogKind.Error:
                    icon = "IconXCircle";
                    accentKey = "DangerBrush";
                    lightKey = "DangerLightBrush";
                    break;
                case AppDialogKind.Question:
                    icon = "IconHelpCircle";
                    accentKey = "AccentBrush";
                    lightKey = "AccentLightBrush";
                    break;
                default:
                    icon = "IconInfo";
                    accentKey = "InfoBrush";
                    lightKey = "InfoLightBrush";
                    break;
            }

            // Each key must resolve to a Geometry or Brush resource; otherwise FindResource throws
            // while the dialog is being built.
            KindIcon.Data = (Geometry)FindResource(icon);
            KindIcon.Stroke = (Brush)FindResource(accentKey);
            KindBadge.Background = (Brush)FindResource(lightKey);
        }

        private void Finish(MessageBoxResult result)
        {
            // Result is set first so the value is in place before assigning DialogResult closes
            // the dialog.
            Result = result;
            DialogResult = true;
        }

        private void Primary_Click(object sender, RoutedEventArgs e) => Finish(_primaryResult);

        private void Secondary_Click(object sender, RoutedEventArgs e) => Finish(_secondaryResult);

        private void Tertiary_Click(object sender, RoutedEventArgs e) => Finish(_tertiaryResult);

        private void Corner_Click(object sender, RoutedEventArgs e) => Finish(_closeResult);

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape gives the same result as the corner button and is marked handled so it goes
            // no further.
            if (e.Key == Key.Escape)
            {
                Finish(_closeResult);
                e.Handled = true;
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses that start on a button, or on any element inside one, are left to the button
            // so that dragging does not swallow its click.
            if (e.OriginalSource is DependencyObject origin && IsInsideButton(origin))
                return;

            // DragMove throws InvalidOperationException when the left button is no longer pressed;
            // that case is ignored.
            try { DragMove(); }
            catch (InvalidOperationException) { }
        }

        private static bool IsInsideButton(DependencyObject d)
        {
            // Walks up the visual tree from the clicked element until it finds a ButtonBase or
            // runs out of parents.
            while (d is not null)
            {
                if (d is System.Windows.Controls.Primitives.ButtonBase)
                    return true;
                d = VisualTreeHelper.GetParent(d);
            }
            return false;
        }
    }
}
