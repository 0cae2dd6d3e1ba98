/*
 * Edits one backup destination, chosen by the kind passed to the constructor: FTP/SFTP, private
 * cloud, Google Drive or network share. The constructor copies the saved settings into that kind's
 * panel. Save and Test both rebuild a settings object from the fields through the matching TryRead
 * method, which reports the first problem in the status box. Save and Disable write through the
 * settings service and close the dialog with a true result. Test and Google sign-in run
 * asynchronously under the _busy flag, and the Close button cancels the token shared by Drive
 * sign-in and the cloud tests.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Storage;
using BackupManager.Core.Transfer;
using BackupManager.WPF.Common;
using BackupManager.WPF.Services;
using Microsoft.Win32;
using Renci.SshNet;

namespace BackupManager.WPF.Views;

/// <summary>
/// Destination setup dialog (FTP/SFTP, private cloud, Google Drive or network share).
/// Loads everything from StorageTargetSettingsService and saves the panel fields of the chosen destination.
/// Click Disable -> confirmation -> Disable. Test checks the connection or path accessibility of the destination.
/// </summary>
public partial class StorageTargetDialog : Window
{
	/// <summary>
	/// Severity passed to ShowStatus, which maps it to a background and text brush pair; Info uses
	/// the accent colours.
	/// </summary>
	private enum Kind
	{
		Info,
		Success,
		Warning,
		Error
	}

	/// <summary>
	/// Fixed at construction; every branching method treats any value other than Ftp, PrivateCloud
	/// or GoogleDrive as the network share.
	/// </summary>
	private readonly StorageTargetKind _kind;
	private readonly StorageTargetSettingsService _targets;
	private readonly StorageInfoService _storageInfo;
	/// <summary>
	/// Set through SetBusy while an async sign-in or test runs; each click handler returns at once
	/// while it is true, so a second operation cannot overlap the first.
	/// </summary>
	private bool _busy;
	// Google Drive OAuth session state — refresh token and the account holding it are not edited
	// manually (value is taken from the auto-redirect flow); folder name editing still exists through DriveFolderBox.
	private string _driveRefresh = "";
	private string _driveEmail = "";
	private string _driveFolderId = "";
	/// <summary>
	/// Cancelled only in CloseButton_Click; its token goes to Drive sign-in and to the private
	/// cloud and Drive tests, but not to the FTP, SFTP or share checks.
	/// </summary>
	private readonly CancellationTokenSource _closeCts = new();

	public StorageTargetDialog(StorageTargetKind kind, StorageTargetSettingsService targets, StorageInfoService storageInfo)
	{
		// Must run before any named control is touched below.
		InitializeComponent();
		_kind = kind;
		_targets = targets;
		_storageInfo = storageInfo;

		// Assigned in every branch, then used after the branches for the state badge and Disable
		// button visibility.
		bool enabled;
		if (kind == StorageTargetKind.Ftp)
		{
			FtpSettings settings = targets.GetFtp();
			enabled = settings.Enabled;

			TitleText.Text = Loc.T("storage_target.title_ftp");
			SubtitleText.Text = Loc.T("storage_target.subtitle_ftp");
			HeaderIcon.Data = (System.Windows.Media.Geometry)FindResource("IconCloud");

			FtpPanel.Visibility = Visibility.Visible;
			FtpHostBox.Text = settings.Host;
			FtpPortBox.Text = settings.Port.ToString();
			FtpUserBox.Text = settings.Username;
			FtpPasswordInput.Password = settings.Password;
			FtpPathBox.Text = settings.RemotePath;
			// Setting IsChecked here can raise UseSftpCheck_Changed, but _loading is still true,
			// so the saved port is not swapped.
			UseSftpCheck.IsChecked = settings.UseSftp;
			UseSslCheck.IsChecked = settings.UseSsl;
		}
		else if (kind == StorageTargetKind.PrivateCloud)
		{
			PrivateCloudSettings s = targets.GetPrivateCloud();
			enabled = s.Enabled;

			TitleText.Text = Loc.T("pcloud.title");
			SubtitleText.Text = Loc.T("pcloud.subtitle");
			HeaderIcon.Data = (System.Windows.Media.Geometry)FindResource("IconCloud");

			PrivateCloudPanel.Visibility = Visibility.Visible;
			PcEndpointBox.Text = s.Endpoint;
			PcBucketBox.Text = s.Bucket;
			PcRegionBox.Text = s.Region;
			PcAccessBox.Text = s.AccessKey;
			PcSecretInput.Password = s.SecretKey;
			PcPrefixBox.Text = s.PathPrefix;
			PcPathStyleCheck.IsChecked = s.UsePathStyle;
		}
		else if (kind == StorageTargetKind.GoogleDrive)
		{
			GoogleDriveSettings gd = targets.GetGoogleDrive();
			enabled = gd.Enabled;

			TitleText.Text = Loc.T("gdrive.title");
			SubtitleText.Text = Loc.T("gdrive.subtitle");
			HeaderIcon.Data = (System.Windows.Media.Geometry)FindResource("IconCloud");

			DrivePanel.Visibility = Visibility.Visible;
			// The OAuth results are kept in fields rather than controls; ReadDrive reads them
			// back, and RefreshDriveState shows them.
			_driveRefresh = gd.RefreshToken;
			_driveEmail = gd.AccountEmail;
			_driveFolderId = gd.FolderId;
			DriveFolderBox.Text = gd.FolderName;
			DriveClientIdBox.Text = gd.ClientId;
			DriveClientSecretInput.Password = gd.ClientSecret;
			// The hint depends on whether the saved settings already hold a usable client, as
			// judged by GoogleDriveAuth.HasClient.
			DriveClientHint.Text = GoogleDriveAuth.HasClient(gd)
				? Loc.T("gdrive.client_hint_default")
				: Loc.T("gdrive.client_hint_required");
			RefreshDriveState();
		}
		else
		{
			ShareSettings share = targets.GetShare();
			enabled = share.Enabled;

			TitleText.Text = Loc.T("storage_target.title_share");
			SubtitleText.Text = Loc.T("storage_target.subtitle_share");
			HeaderIcon.Data = (System.Windows.Media.Geometry)FindResource("IconServer");

			SharePanel.Visibility = Visibility.Visible;
			SharePathBox.Text = share.Path;
			ShareUserBox.Text = share.Username;
			SharePasswordInput.Password = share.Password;
		}

		// The Disable button appears only for a destination that is currently enabled.
		ShowState(enabled);
		DisableButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

		// Read-only for users without edit rights.
		if (!targets.CanEdit)
		{
			SaveButton.IsEnabled = false;
			DisableButton.IsEnabled = false;
			DriveConnectButton.IsEnabled = false;
			DriveDisconnectButton.IsEnabled = false;
			ShowStatus(Loc.T("storage_target.view_only"), Kind.Warning);
		}
		// Cleared last, after all controls are filled, so later SFTP toggles come from the user.
		_loading = false;
	}

	/// <summary>Load the panel's FTP/SFTP settings and validate — save and test both use 
	/// the same FtpSettings validation logic (no I/O, so no extra exceptions are caught).</summary>
	private bool TryReadFtp(out FtpSettings ftp)
	{
		// Enabled is always true because saving through this dialog turns the destination on; a
		// blank remote path becomes "/".
		ftp = new FtpSettings
		{
			Enabled = true,
			Host = FtpHostBox.Text.Trim(),
			Username = FtpUserBox.Text.Trim(),
			Password = FtpPasswordInput.Password,
			RemotePath = string.IsNullOrWhiteSpace(FtpPathBox.Text) ? "/" : FtpPathBox.Text.Trim(),
			UseSftp = UseSftpCheck.IsChecked == true,
			UseSsl = UseSslCheck.IsChecked == true
		};

		if (ftp.Host.Length == 0)
		{
			ShowStatus(Loc.T("storage_target.err_host"), Kind.Error);
			FtpHostBox.Focus();
			return false;
		}
		// Port is checked after host, and a failure focuses the faulty box; for example "0" and
		// "70000" fail, and "2121" passes. On failure ftp is returned with its default Port.
		if (!int.TryParse(FtpPortBox.Text.Trim(), out int port) || port is < 1 or > 65535)
		{
			ShowStatus(Loc.T("storage_target.err_port"), Kind.Error);
			FtpPortBox.Focus();
			return false;
		}

		ftp.Port = port;
		return true;
	}

	private bool TryReadShare(out ShareSettings share)
	{
		share = new ShareSettings
		{
			Enabled = true,
			Path = SharePathBox.Text.Trim(),
			Username = ShareUserBox.Text.Trim(),
			Password = SharePasswordInput.Password
		};

		// Only the path is required; the username and password may be empty.
		if (share.Path.Length == 0)
		{
			ShowStatus(Loc.T("storage_target.err_path"), Kind.Error);
			SharePathBox.Focus();
			return false;
		}

		return true;
	}

	private bool TryReadPrivateCloud(out PrivateCloudSettings pc)
	{
		// A blank region falls back to a default; the prefix loses its outer slashes, so
		// "/backups/daily/" becomes "backups/daily".
		pc = new PrivateCloudSettings
		{
			Enabled = true,
			Endpoint = PcEndpointBox.Text.Trim(),
			Bucket = PcBucketBox.Text.Trim(),
			Region = string.IsNullOrWhiteSpace(PcRegionBox.Text) ? "us-east-1" : PcRegionBox.Text.Trim(),
			AccessKey = PcAccessBox.Text.Trim(),
			SecretKey = PcSecretInput.Password,
			PathPrefix = PcPrefixBox.Text.Trim().Trim('/'),
			UsePathStyle = PcPathStyleCheck.IsChecked == true
		};
		// Validate returns a ready message, or null when the settings are usable; the message is
		// shown as it is.
		string? problem = PrivateCloudUploader.Validate(pc);
		if (problem != null)
		{
			ShowStatus(problem, Kind.Error);
			return false;
		}
		return true;
	}

	/// <summary>Build the Google Drive settings from the panel; `enabled` is true for save and test, false for connecting.
	/// The refresh token and account name always come from the OAuth session, not the input fields.</summary>
	private GoogleDriveSettings ReadDrive(bool enabled) => new()
	{
		Enabled = enabled,
		ClientId = DriveClientIdBox.Text.Trim(),
		ClientSecret = DriveClientSecretInput.Password,
		RefreshToken = _driveRefresh,
		AccountEmail = _driveEmail,
		FolderName = string.IsNullOrWhiteSpace(DriveFolderBox.Text) ? "BackupYar" : DriveFolderBox.Text.Trim(),
		FolderId = _driveFolderId,
		ApiBaseUrl = _targets.GetGoogleDrive().ApiBaseUrl
	};

	/// <summary>Valid only when signed in: for upload/verification the refresh token is
	/// mandatory — entering client info alone is not enough (the connect button takes care of that).
	/// If the folder name differs from the saved one, the folder ID is cleared so it is looked up again.</summary>
	private bool TryReadDrive(out GoogleDriveSettings gd)
	{
		gd = ReadDrive(true);
		if (!gd.IsConnected)
		{
			ShowStatus(Loc.T("gdrive.err_not_connected"), Kind.Error);
			return false;
		}
		// The comparison is ordinal, so a change in letter case alone, such as "Backups" to
		// "backups", also clears the cached folder ID.
		if (!string.Equals(_targets.GetGoogleDrive().FolderName, gd.FolderName, StringComparison.Ordinal))
		{
			gd.FolderId = string.Empty;
		}
		return true;
	}

	private void RefreshDriveState()
	{
		// Connected means only that a refresh token is present; the email is not checked.
		bool connected = !string.IsNullOrWhiteSpace(_driveRefresh);
		DriveAccountTitle.Text = connected ? Loc.T("gdrive.connected") : Loc.T("gdrive.not_connected");
		// A connected session with no known email is shown under the generic label "Google".
		DriveAccountText.Text = connected
			? (string.IsNullOrWhiteSpace(_driveEmail) ? "Google" : _driveEmail)
			: Loc.T("gdrive.not_connected_hint");
		DriveConnectButton.Content = connected ? Loc.T("gdrive.reconnect") : Loc.T("gdrive.connect");
		DriveDisconnectButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// The new token and email replace the session fields only in memory; nothing is stored until
	/// Save. The folder ID is cleared so the folder is looked up again for the new sign-in.
	/// </summary>
	private async void DriveConnectButton_Click(object sender, RoutedEventArgs e)
	{
		if (_busy) return;
		SetBusy(true);
		ShowStatus(Loc.T("gdrive.connecting"), Kind.Info);
		try
		{
			(string refresh, string email) = await GoogleDriveAuth.ConnectAsync(ReadDrive(false), _closeCts.Token);
			_driveRefresh = refresh;
			_driveEmail = email;
			_driveFolderId = string.Empty;
			RefreshDriveState();
			ShowStatus(Loc.F("gdrive.connected_as", email), Kind.Success);
		}
		catch (OperationCanceledException)
		{
			ShowStatus(Loc.T("gdrive.connect_cancelled"), Kind.Warning);
		}
		catch (Exception ex)
		{
			ShowStatus(ex.Message, Kind.Error);
		}
		finally
		{
			SetBusy(false);
		}
	}

	private void DriveDisconnectButton_Click(object sender, RoutedEventArgs e)
	{
		if (_busy) return;
		// The default answer is No, so pressing Enter does not disconnect.
		if (AppMessageBox.Show(Loc.T("gdrive.confirm_disconnect"), Loc.T("gdrive.disconnect"),
			MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

		// Disconnecting is stored immediately and the dialog then closes with a true result,
		// without saving other edits from the panel.
		try { _targets.DisconnectGoogleDrive(); }
		catch (Exception ex) { ShowStatus(Loc.T("storage_target.save_failed") + ex.Message, Kind.Error); return; }
		DialogResult = true;
		Close();
	}

	/// <summary>
	/// A validation failure returns with the dialog still open and its message shown; a storage
	/// exception is shown with a prefix and also keeps the dialog open.
	/// </summary>
	private void SaveButton_Click(object sender, RoutedEventArgs e)
	{
		if (_busy) return;
		try
		{
			if (_kind == StorageTargetKind.Ftp)
			{
				if (!TryReadFtp(out FtpSettings ftp)) return;
				_targets.SaveFtp(ftp);
			}
			else if (_kind == StorageTargetKind.PrivateCloud)
			{
				if (!TryReadPrivateCloud(out PrivateCloudSettings pc)) return;
				_targets.SavePrivateCloud(pc);
			}
			else if (_kind == StorageTargetKind.GoogleDrive)
			{
				if (!TryReadDrive(out GoogleDriveSettings gd)) return;
				_targets.SaveGoogleDrive(gd);
			}
			else
			{
				if (!TryReadShare(out ShareSettings share)) return;
				_targets.SaveShare(share);
			}
		}
		catch (Exception ex)
		{
			ShowStatus(Loc.T("storage_target.save_failed") + ex.Message, Kind.Error);
			return;
		}

		DialogResult = true;
		Close();
	}

	private void DisableButton_Click(object sender, RoutedEventArgs e)
	{
		if (_busy) return;

		string label = _kind switch
		{
			StorageTargetKind.Ftp => "FTP/SFTP",
			StorageTargetKind.PrivateCloud => Loc.T("dest.private_cloud"),
			StorageTargetKind.GoogleDrive => "Google Drive",
			_ => Loc.T("dashboard.network_share"),
		};
		// The confirmation text joins two localized parts, with the destination label inserted
		// into the first.
		if (AppMessageBox.Show(Loc.F("storage_target.confirm_disable_1", label) + Loc.T("storage_target.confirm_disable_2"), Loc.T("storage_target.disable_title"),
			MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

		try
		{
			switch (_kind)
			{
				case StorageTargetKind.Ftp: _targets.DisableFtp(); break;
				case StorageTargetKind.PrivateCloud: _targets.DisablePrivateCloud(); break;
				case StorageTargetKind.GoogleDrive: _targets.DisableGoogleDrive(); break;
				default: _targets.DisableShare(); break;
			}
		}
		catch (Exception ex)
		{
			ShowStatus(Loc.T("storage_target.disable_failed") + ex.Message, Kind.Error);
			return;
		}

		DialogResult = true;
		Close();
	}

	/// <summary>
	/// Each early return inside the try still reaches the finally block, so SetBusy(false) always
	/// runs; a validation message replaces the "testing" status. Apart from the Drive folder ID, a
	/// test stores nothing.
	/// </summary>
	private async void TestButton_Click(object sender, RoutedEventArgs e)
	{
		if (_busy) return;
		SetBusy(true);
		ShowStatus(Loc.T("storage_target.testing"), Kind.Info);

		try
		{
			(bool success, string message) result;
			if (_kind == StorageTargetKind.Ftp)
			{
				if (!TryReadFtp(out FtpSettings ftp)) return;

				// The SFTP check uses blocking SSH.NET calls, so it runs on the thread pool; the
				// FTP check is already asynchronous.
				result = ftp.UseSftp
					? await Task.Run(() => TestSftp(ftp))
					: await TestFtpAsync(ftp);
			}
			else if (_kind == StorageTargetKind.PrivateCloud)
			{
				if (!TryReadPrivateCloud(out PrivateCloudSettings pc)) return;
				result = await PrivateCloudUploader.TestAsync(pc, _closeCts.Token);
			}
			else if (_kind == StorageTargetKind.GoogleDrive)
			{
				// Valid only when signed in; the test checks the token and resolves the folder ID —
				// if found, the ID is kept for the next save.
				GoogleDriveSettings gd = ReadDrive(true);
				// Uses ReadDrive instead of TryReadDrive, so the folder ID is not cleared here
				// when the folder name has changed.
				if (!gd.IsConnected)
				{
					ShowStatus(Loc.T("gdrive.err_not_connected"), Kind.Error);
					return;
				}
				(bool success, string message, string id) outcome = await GoogleDriveUploader.TestAsync(gd, _closeCts.Token);
				// A found folder ID is kept in _driveFolderId; ReadDrive includes it on the next
				// Save unless TryReadDrive clears it for a changed name.
				if (outcome.success) _driveFolderId = outcome.id;
				result = (outcome.success, outcome.message);
			}
			else
			{
				if (!TryReadShare(out ShareSettings share)) return;
				// The path check is blocking, so it runs on the thread pool with the entered
				// credentials.
				StorageStatusInfo info = await Task.Run(() => _storageInfo.GetPathStorage("Share", share.Path, share.Username, share.Password));
				result = info.IsError
					? (false, info.ErrorMessage ?? Loc.T("storage_target.path_inaccessible"))
					: (true, Loc.T("storage_target.path_ok"));
			}

			// All destination kinds report their result through this one call.
			ShowStatus(result.message, result.success ? Kind.Success : Kind.Error);
		}
		finally
		{
			SetBusy(false);
		}
	}

	private async Task<(bool success, string message)> TestFtpAsync(FtpSettings ftp)
	{
		// An error without its own message falls back to the generic localized FTP failure text.
		StorageStatusInfo info = await _storageInfo.GetFtpStorageAsync("FTP", ftp);
		return info.IsError
			? (false, info.ErrorMessage ?? Loc.T("storage_target.ftp_failed"))
			: (true, Loc.T("storage_target.ftp_ok"));
	}

	/// <summary>
	/// Static and run off the UI thread; every exception becomes a false result carrying the
	/// exception message.
	/// </summary>
	private static (bool success, string message) TestSftp(FtpSettings ftp)
	{
		try
		{
			using SftpClient client = new(ftp.Host, ftp.Port, ftp.Username, ftp.Password);
			// The host key check is attached before Connect so it applies to this connection.
			SftpHostKeyVerifier.Attach(client, ftp.Host, ftp.Port);
			client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
			client.Connect();
			// A missing remote folder still counts as success; only the message changes and names
			// the path.
			bool pathExists = client.Exists(ftp.RemotePath);
			client.Disconnect();

			return pathExists
				? (true, Loc.T("storage_target.sftp_ok"))
				: (true, Loc.F("storage_target.sftp_ok_no_folder", ftp.RemotePath));
		}
		catch (Exception ex)
		{
			return (false, ex.Message);
		}
	}

	/// <summary>
	/// True from construction until the last line of the constructor.
	/// </summary>
	private bool _loading = true;

	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
		// Cancelled before closing, so a pending sign-in or cloud test observes the cancellation.
		_closeCts.Cancel();
		DialogResult = false;
		Close();
	}

	/// <summary>Automatically swap the default ports between 21 and 22 when toggling SFTP, if the port hasn't been manually changed.</summary>
	private void UseSftpCheck_Changed(object sender, RoutedEventArgs e)
	{
		// Ignore changes while the saved settings are being loaded.
		if (_loading) return;

		// Only the standard ports swap: checking SFTP with "21" gives "22" and unchecking with
		// "22" gives "21", while a custom port such as "2222" is left as it is.
		bool sftp = UseSftpCheck.IsChecked == true;
		if (sftp && FtpPortBox.Text.Trim() == "21") FtpPortBox.Text = "22";
		else if (!sftp && FtpPortBox.Text.Trim() == "22") FtpPortBox.Text = "21";
	}

	/// <summary>
	/// Test depends only on busy, while the editing buttons also require CanEdit, so view-only
	/// users keep them disabled after an operation ends.
	/// </summary>
	private void SetBusy(bool busy)
	{
		_busy = busy;
		TestButton.IsEnabled = !busy;
		DriveConnectButton.IsEnabled = !busy && _targets.CanEdit;
		DriveDisconnectButton.IsEnabled = !busy && _targets.CanEdit;
		SaveButton.IsEnabled = !busy && _targets.CanEdit;
		DisableButton.IsEnabled = !busy && _targets.CanEdit;
	}

	private void ShowState(bool enabled)
	{
		StateText.Text = enabled ? Loc.T("common.active") : Loc.T("common.inactive");
		StateBadge.Background = (System.Windows.Media.Brush)FindResource(enabled ? "SuccessLightBrush" : "PageBgBrush");
		StateText.Foreground = (System.Windows.Media.Brush)FindResource(enabled ? "SuccessBrush" : "TextSecondaryBrush");
	}

	private void ShowStatus(string message, Kind kind)
	{
		// The first brush resource name is for the background and the second for the text.
		var (bg, fg) = kind switch
		{
			Kind.Success => ("SuccessLightBrush", "SuccessBrush"),
			Kind.Error => ("DangerLightBrush", "DangerBrush"),
			Kind.Warning => ("WarningLightBrush", "WarningBrush"),
			_ => ("AccentLightBrush", "AccentDarkBrush"),
		};

		StatusText.Text = message;
		StatusBox.Background = (System.Windows.Media.Brush)FindResource(bg);
		StatusText.Foreground = (System.Windows.Media.Brush)FindResource(fg);
		// Once any status has been shown, the box stays visible; later calls only replace its text
		// and colours.
		StatusBox.Visibility = Visibility.Visible;
	}
}
