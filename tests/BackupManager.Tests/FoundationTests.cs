/*
 * Tests the building blocks the engine relies on. These are settings stored in the app database,
 * the static Loc translator, the sealed log that AppLog writes and only the owner key can read,
 * and the desktop's owner unlock. Tests that change static state, such as the Loc language or
 * AppLog, reset it or shut it down before they end.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BackupManager.Core.Config;
using BackupManager.Core.Localization;
using BackupManager.Core.Logging;
using BackupManager.Core.Models;
using BackupManager.Core.Utils;

namespace BackupManager.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void Settings_survive_a_save_and_a_load()
    {
        var database = TestData.NewDatabase();
        Assert.Equal("BackupManagerService", new SettingsStore(database).Load().ServiceName);

        var settings = new SettingsStore(database).Load();
        settings.Language = "fa";
        settings.Ftp.Host = "ftp.local";
        settings.GoogleDrive = new GoogleDriveSettings { RefreshToken = "token" };
        settings.Notifications.Telegram.ChatIds = new List<string> { "1", "2" };
        settings.NetworkUsers!.Add(new NetworkCredentialProfile { Name = "backup" });
        new SettingsStore(database).SaveStrict(settings);

        var loaded = new SettingsStore(database).Load();
        Assert.Equal("fa", loaded.Language);
        Assert.Equal("ftp.local", loaded.Ftp.Host);
        // A refresh token alone is enough for IsConnected to report true after the load.
        Assert.True(loaded.GoogleDrive!.IsConnected);
        // PrivateCloud was never set, so it comes back null rather than as an empty object.
        Assert.Null(loaded.PrivateCloud);
        Assert.Equal(new[] { "1", "2" }, loaded.Notifications.Telegram.ChatIds);
        // The profile keeps the Id it was given in memory through the save and the load.
        Assert.Equal(settings.NetworkUsers[0].Id, loaded.NetworkUsers!.Single().Id);
    }

    [Fact]
    public void SaveStrict_reports_a_failed_write_and_Save_does_not()
    {
        // GetTempFileName creates a file, so using that file as a folder for app.db makes every
        // write fail.
        var blocker = Path.GetTempFileName();
        var store = new SettingsStore(new AppDatabase(Path.Combine(blocker, "app.db")));

        Assert.ThrowsAny<Exception>(() => store.SaveStrict(new AppSettings()));
        // Save swallows the same failure, and Load still returns defaults such as en.
        store.Save(new AppSettings());
        Assert.Equal("en", store.Load().Language);
    }
}

public class LocTests
{
    [Fact]
    public void Loc_falls_back_to_the_key_formats_arguments_and_knows_the_direction()
    {
        const string missing = "no.such.key";
        Assert.Equal(missing, Loc.T(missing));
        Assert.False(Loc.Has(missing));
        try
        {
            Loc.SetLanguage("fa");
            Assert.True(Loc.IsRtl);
            Assert.Equal("سرویس آغاز شد (v9)", Loc.F("log.service.start", "v9"));
            // An unknown language code falls back to en instead of staying unset.
            Loc.SetLanguage("xx");
            Assert.Equal("en", Loc.CurrentLanguage);
            Assert.False(Loc.IsRtl);
            Assert.Equal("Service started (v9)", Loc.F("log.service.start", "v9"));
        }
        finally
        {
            // Loc is static, so the language is reset for the tests that follow.
            Loc.SetLanguage("en");
        }
    }
}

/// <summary>
/// The AppLog collection keeps these tests from running in parallel with others that use the shared
/// static log.
/// </summary>
[Collection("AppLog")]
public class SealedLogTests
{
    private static RSA OwnerKey()
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "owner-key.pem")));
        return rsa;
    }

    private static string WriteOneEvent()
    {
        // Listing the .bmlog files before writing lets the new file be picked out by difference
        // afterwards.
        var before = Directory.Exists(AppPaths.Logs) ? Directory.GetFiles(AppPaths.Logs, "*.bmlog") : Array.Empty<string>();
        AppLog.Info("service.start", "v1.2.3");
        AppLog.Warn("desktop.login.failed", null, new { reason = "owner key mismatch" }, null);
        // Shutdown closes the log, so the file is complete before it is read.
        AppLog.Shutdown();
        return Directory.GetFiles(AppPaths.Logs, "*.bmlog").Except(before).Single();
    }

    [Fact]
    public void An_event_comes_back_with_the_owner_key_and_is_refused_when_changed_or_with_another_key()
    {
        var file = WriteOneEvent();
        using var owner = OwnerKey();

        var events = SealedLogReader.ReadLines(file, owner)
            .Select(l => JsonSerializer.Deserialize<LogEvent>(l, new JsonSerializerOptions(JsonSerializerDefaults.Web))!)
            .ToList();
        Assert.Equal(new[] { "service.start", "desktop.login.failed" }, events.Select(e => e.EventCode));
        Assert.Equal("Service started (v1.2.3)", events[0].Message);
        Assert.Equal("سرویس آغاز شد (v1.2.3)", events[0].MessageFa);
        Assert.Equal("Warning", events[1].Level);
        Assert.Contains("owner key mismatch", events[1].Message);

        using var other = RSA.Create(2048);
        // A different key must fail to open the file, not return garbled lines.
        Assert.ThrowsAny<CryptographicException>(() => SealedLogReader.ReadLines(file, other).ToList());

        var lines = File.ReadAllLines(file);
        // Swapping two whole, unchanged lines must be refused. This shows each line's place in the
        // file is checked, not just its content.
        var swapped = new[] { lines[0], lines[2], lines[1] };
        File.WriteAllLines(file, swapped);
        Assert.ThrowsAny<CryptographicException>(() => SealedLogReader.ReadLines(file, owner).ToList());

        var bytes = Convert.FromBase64String(lines[1]);
        // Flipping one bit in the last byte of a line must also be refused.
        bytes[^1] ^= 1;
        File.WriteAllLines(file, new[] { lines[0], Convert.ToBase64String(bytes) });
        Assert.ThrowsAny<CryptographicException>(() => SealedLogReader.ReadLines(file, owner).ToList());
    }

    [Fact]
    public void The_owner_key_file_unlocks_the_console_and_its_public_half_alone_does_not()
    {
        var access = new BackupManager.WPF.Services.OwnerAccess();
        var publicOnly = Path.Combine(Path.GetTempPath(), $"owner-public-{Guid.NewGuid():N}.pem");
        File.WriteAllText(publicOnly, OwnerLogKey.PublicPem);

        // The public half from OwnerLogKey.PublicPem must not unlock, and it must give a reason.
        Assert.False(access.TryUnlock(publicOnly, out var error));
        Assert.False(access.IsUnlocked);
        Assert.NotEmpty(error);

        Assert.True(access.TryUnlock(Path.Combine(AppContext.BaseDirectory, "owner-key.pem"), out _));
        Assert.True(access.IsUnlocked);
        // The log is shut down here as in WriteOneEvent, so no open log is left for the next test
        // in the collection.
        AppLog.Shutdown();
    }
}
