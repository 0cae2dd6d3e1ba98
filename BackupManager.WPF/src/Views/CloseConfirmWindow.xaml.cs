/*
 * Asks how closing the main window should behave. Tray or Exit end with DialogResult true and
 * store the choice and the Remember checkbox state. Cancel or Escape return false and leave Choice
 * at Ask and Remember false. The constructor only shows the running-job warning and swaps the exit
 * text when the background service is stopped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BackupManager.Core.Localization;
using BackupManager.WPF.Services;

namespace BackupManager.WPF.Views
{
    public partial class CloseConfirmWindow : Window
    {
        public CloseConfirmWindow(bool jobRunning = false, bool serviceRunning = true)
        {
            InitializeComponent();

            if (jobRunning)
                JobWarning.Visibility = Visibility.Visible;

            // When the background service is stopped, only the exit description changes.
            if (!serviceRunning)
                ExitDescText.Text = Loc.T("close_confirm.exit_desc_no_service");
        }

        /// <summary>
        /// Stays Ask unless Tray or Exit was picked, so it still has a defined value after a
        /// cancel.
        /// </summary>
        public string Choice { get; private set; } = CloseBehaviors.Ask;
        public bool Remember { get; private set; }

        private void Finish(string choice)
        {
            Choice = choice;
            // Remember is read only on a real choice; a cancelled dialog always reports false.
            Remember = RememberCheck.IsChecked == true;
            DialogResult = true;
        }

        private void Tray_Click(object sender, RoutedEventArgs e)
        {
            Finish(CloseBehaviors.Tray);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Finish(CloseBehaviors.Exit);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                DialogResult = false;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Checkbox presses are excluded as well, so clicking the checkbox toggles it instead
            // of starting a drag.
            if (e.OriginalSource is DependencyObject origin && IsInsideButtonOrCheckBox(origin))
                return;

            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static bool IsInsideButtonOrCheckBox(DependencyObject d)
        {
            while (d is not null)
            {
                if (d is ButtonBase || d is CheckBox)
                    return true;
                d = VisualTreeHelper.GetParent(d);
            }
            return false;
        }
    }
}
