using System;
using BackupManager.Core.Localization;
using System.Drawing;               // Icon, SystemIcons
using System.IO;
using System.Windows;               // WPF Application (icon resource)
using System.Windows.Forms;

namespace BackupManager.WPF.Services;

/// <summary>
/// System-tray icon (WinForms NotifyIcon) with an Open/Exit menu.
/// Menu strings come from the Loc dictionaries and the menu flows right-to-left when the app language is RTL.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIconService(Action open, Action exit, string tooltip)
    {
        var menu = new ContextMenuStrip
        {
            RightToLeft = Loc.IsRtl ? RightToLeft.Yes : RightToLeft.No
        };

        menu.Items.Add(Loc.T("tray.open"), null, (_, _) => open());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T("tray.exit"), null, (_, _) => exit());

        // Visible is set at construction, so the icon appears as soon as the service is created.
        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = tooltip.Length > 63 ? tooltip[..63] : tooltip,   // NotifyIcon.Text limit is 63 chars
            ContextMenuStrip = menu,
            Visible = true
        };

        _icon.MouseDoubleClick += (_, e) =>
        {
            // Only a left double-click opens the window. The right button is left to the context
            // menu.
            if (e.Button == MouseButtons.Left) open();
        };
    }

    /// <summary>Balloon/tip popup from the system tray.</summary>
    public void ShowBalloon(string title, string text)
    {
        try
        {
            _icon.BalloonTipTitle = title;
            _icon.BalloonTipText = text;
            _icon.ShowBalloonTip(3000);   // 3s balloon
        }
        catch
        {
            // A notification failure must never disturb the caller.
        }
    }

    /// <summary>
    /// Falls back to the stock application icon when the resource is missing or cannot be read.
    /// </summary>
    private static Icon LoadIcon()
    {
        try
        {
            var stream = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/Ico/app-logo.ico"));
            if (stream is not null && stream.Stream is { } s)
            {
                using (s) return new Icon(s);
            }
        }
        catch
        {
            // Fall through to default icon.
        }

        return SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon does not linger in the tray.
        _icon.Visible = false;
        // This class created the menu, so it disposes it as well.
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
