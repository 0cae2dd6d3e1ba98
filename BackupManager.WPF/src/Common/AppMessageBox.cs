/*
 * Maps MessageBox-style arguments onto AppDialogWindow. The image picks a dialog kind and the
 * button set picks which buttons and results the window gets. defaultResult only decides whether
 * the second button takes focus. Closing the window without pressing a button gives No for YesNo,
 * Cancel for YesNoCancel and OKCancel, and OK otherwise.
 */
using System.Windows;
using BackupManager.Core.Localization;
using BackupManager.WPF.Services;
using BackupManager.WPF.Views;

namespace BackupManager.WPF.Common;

/// <summary>MessageBox-like calls shown through the app's own <see cref="AppDialogWindow"/>.</summary>
public static class AppMessageBox
{
    public static MessageBoxResult Show(string message, string title, MessageBoxButton button, MessageBoxImage image,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(null, message, title, button, image, defaultResult);

    public static MessageBoxResult Show(Window? owner, string message, string title, MessageBoxButton button, MessageBoxImage image,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => ShowDialog(owner, message, title, KindOf(image), button, defaultResult);

    public static MessageBoxResult ShowSuccess(string message, string title)
        => ShowDialog(null, message, title, AppDialogKind.Success, MessageBoxButton.OK, MessageBoxResult.None);

    /// <summary>
    /// Hand and Exclamation share values with Error and Warning, so they map the same way. None,
    /// Information and Asterisk all become Info.
    /// </summary>
    private static AppDialogKind KindOf(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => AppDialogKind.Error,
        MessageBoxImage.Warning => AppDialogKind.Warning,
        MessageBoxImage.Question => AppDialogKind.Question,
        _ => AppDialogKind.Info
    };

    private static MessageBoxResult ShowDialog(Window? owner, string message, string title, AppDialogKind kind,
        MessageBoxButton button, MessageBoxResult defaultResult)
    {
        // Captions are looked up on every call, so they follow a language change.
        string ok = Loc.T("common.ok"), yes = Loc.T("common.yes"), no = Loc.T("common.no"), cancel = Loc.T("common.cancel");
        // OK and any unknown button set fall to the single OK button.
        var dialog = button switch
        {
            MessageBoxButton.YesNo => new AppDialogWindow(title, message, kind, MessageBoxResult.Yes, yes,
                MessageBoxResult.No, no, closeResult: MessageBoxResult.No, focusSecondary: defaultResult == MessageBoxResult.No),
            MessageBoxButton.YesNoCancel => new AppDialogWindow(title, message, kind, MessageBoxResult.Yes, yes,
                MessageBoxResult.No, no, MessageBoxResult.Cancel, cancel, MessageBoxResult.Cancel,
                focusSecondary: defaultResult == MessageBoxResult.No),
            MessageBoxButton.OKCancel => new AppDialogWindow(title, message, kind, MessageBoxResult.OK, ok,
                MessageBoxResult.Cancel, cancel, closeResult: MessageBoxResult.Cancel, focusSecondary: defaultResult == MessageBoxResult.Cancel),
            _ => new AppDialogWindow(title, message, kind, MessageBoxResult.OK, ok, closeResult: MessageBoxResult.OK)
        };
        // With no owner given, the active window is used, or else the main window.
        owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        // A window that is not visible is not made the owner; the dialog is centred on the screen
        // instead.
        if (owner is { IsVisible: true } && !ReferenceEquals(owner, dialog)) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        // Read after ShowDialog returns, so this is the result set when the window closed.
        return dialog.Result;
    }
}
