/*
 * Collects a feedback message and submits it through the panel API client, together with the
 * current license key and hardware id. The constructor fills the kind list with localized labels,
 * each tagged with a fixed kind code. The send handler validates the input and reads the license,
 * then awaits the submission between SetBusy(true) and SetBusy(false). The _sending flag set by
 * SetBusy blocks a second send while one is in flight. On success the form is locked and the send
 * button hidden, and CancelButton_Click later reads that to pick the dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Licensing;
using BackupManager.Core.Panel;

namespace BackupManager.WPF.Views;

public partial class FeedbackWindow : Window
{
    private readonly PanelApiClient _panelApiClient;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Changed only through SetBusy; true while a submission is being awaited.
    /// </summary>
    private bool _sending;

    public FeedbackWindow(PanelApiClient panelApiClient, LicenseService licenseService)
    {
        InitializeComponent();

        _panelApiClient = panelApiClient;
        _licenseService = licenseService;

        // Each pair is the kind code sent to the server and the localization key for its label.
        // The code is stored in Tag, so the value sent does not depend on the display language.
        foreach (var (kind, key) in new[]
        {
            ("problem", "feedback.kind_problem"),
            ("suggestion", "feedback.kind_suggestion"),
            ("question", "feedback.kind_question"),
            ("other", "feedback.kind_other"),
        })
        {
            KindBox.Items.Add(new ComboBoxItem { Content = Loc.T(key), Tag = kind });
        }

        // The first entry, "problem", is the default kind.
        KindBox.SelectedIndex = 0;

        Loaded += (_, _) => SubjectBox.Focus();
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry guard that also catches a click queued before SetBusy disabled the button.
        if (_sending)
        {
            return;
        }

        var message = MessageInput.Text.Trim();
        var subject = SubjectBox.Text.Trim();

        // Length is checked after trimming, so "  abcd  " counts as 4 characters and is rejected.
        if (message.Length < 5)
        {
            ShowStatus(Loc.T("feedback.err_short"), isError: true);
            MessageInput.Focus();
            return;
        }

        // Without a license key nothing is submitted and the busy state is never entered.
        var licenseKey = _licenseService.GetStatus().License?.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            ShowStatus(Loc.T("feedback.err_no_license"), isError: true);
            return;
        }

        // Falls back to "other" when nothing is selected or the tag is not a string.
        var kind = (KindBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "other";

        SetBusy(true);
        try
        {
            var result = await _panelApiClient.SubmitFeedbackAsync(
                licenseKey,
                _licenseService.CurrentHardwareId,
                kind,
                subject,
                message,
                ContactBox.Text.Trim());

            if (result.Success)
            {
                AppLog.Info("desktop.feedback.sent", new object[] { kind });
                ShowStatus(Loc.T("feedback.sent_ok"), isError: false);
                SendButton.Visibility = Visibility.Collapsed;
                CancelButton.Content = Loc.T("common.close");
                // Inputs are disabled so the sent feedback cannot be edited and sent again.
                SubjectBox.IsEnabled = MessageInput.IsEnabled = ContactBox.IsEnabled = KindBox.IsEnabled = false;
            }
            else
            {
                AppLog.Warn("desktop.feedback.failed", new object[] { result.Message });
                ShowStatus(Loc.F("feedback.err_failed", result.Message), isError: true);
            }
        }
        finally
        {
            // Runs whatever the outcome of the request, so the send button is always re-enabled
            // and its label restored.
            SetBusy(false);
        }
    }

    /// <summary>Header drag; ignores clicks on the close button.</summary>
    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        // A drag starts only from plain layout elements such as Border, StackPanel, Grid or
        // TextBlock. Buttons and input boxes report other source types, so clicks on them are
        // ignored, and so are double clicks.
        if (e.ClickCount > 1
            || e.OriginalSource is not (Border or StackPanel or Grid or TextBlock))
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // Mouse left the window before the drag could start.
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // True once the send button is hidden, which happens only after a successful send. It is
        // false when the user cancels before sending.
        DialogResult = SendButton.Visibility != Visibility.Visible;
        Close();
    }

    private void SetBusy(bool busy)
    {
        _sending = busy;
        SendButton.IsEnabled = !busy;
        SendButton.Content = busy ? Loc.T("feedback.sending") : Loc.T("feedback.send");
    }

    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "DangerBrush" : "SuccessBrush");
        StatusBanner.Background = (System.Windows.Media.Brush)FindResource(isError ? "DangerLightBrush" : "SuccessLightBrush");
        StatusBanner.Visibility = Visibility.Visible;
    }
}
