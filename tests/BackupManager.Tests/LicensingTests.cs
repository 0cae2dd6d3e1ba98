/*
 * Tests licence activation, licence-limit checks and the password-recovery challenge. Signatures
 * are made with a P-256 key generated inside the test, which LicenseService and
 * PasswordRecoveryService refuse. LicenseService receives codes shaped as a Base64Url JSON
 * payload, a dot, and a Base64Url ECDSA signature. It must refuse each one without storing
 * anything, including a code written straight into its License table. LicenseEnforcement is tested
 * on plain LicenseInfo objects for counts at and below a limit, flag sets for job, SQL backup and
 * destination types, feature flags, and the localized reason from Loc.T or Loc.F.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using BackupManager.Core.Licensing;
using BackupManager.Core.Localization;
using BackupManager.Core.Models;
using BackupManager.Core.Sql;
using BackupManager.Licensing;

namespace BackupManager.Tests;

public class LicenseServiceTests
{
    /// <summary>
    /// Builds a payload part alone, UTF-8 then Base64Url, with no signature after it.
    /// </summary>
    private static string Encode(string text) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void Garbled_unsigned_and_foreign_or_altered_codes_are_refused_and_nothing_is_stored()
    {
        var database = TestData.NewDatabase();
        var service = new LicenseService(database);
        // The payload uses this machine's own hardware id, so a refusal here comes from the
        // signature, not from a hardware mismatch. The $$ raw string keeps single braces literal
        // and interpolates only the double-braced id.
        var json = $$"""{"licenseKey":"K-1","hardwareId":"{{service.CurrentHardwareId}}","maxJobs":99,"vmBackupEnabled":true}""";
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = Base64Url.EncodeToString(foreignKey.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256));
        // The payload is changed after signing, so the signature no longer matches the text it
        // travels with.
        var altered = Encode(json.Replace("99", "999")) + "." + signature;

        // The inputs are free text, a payload with no signature, a foreign-signed payload, an
        // altered payload and an empty string. Each must give Invalid with no License.
        foreach (var code in new[] { "not a code", Encode(json), Encode(json) + "." + signature, altered, "" })
        {
            var result = service.Activate(code);
            Assert.False(result.IsValid);
            Assert.Equal(LicenseStatus.Invalid, result.Status);
            Assert.Null(result.License);
        }

        var status = service.GetStatus();
        // NotActivated, not Invalid, shows that none of the refused codes was saved.
        Assert.Equal(LicenseStatus.NotActivated, status.Status);
        Assert.False(status.IsValid);
        Assert.Null(status.License);
        Assert.Equal(Loc.T("licensing.status_notactivated"), status.Message);

        // A forged code written straight into the database is not trusted either.
        using (var connection = database.Open())
        using (var command = connection.CreateCommand())
        {
            // Writes the row with Id 1 through a bound parameter. GetStatus then reports Invalid
            // instead of NotActivated, so it reads the stored row and checks it again.
            command.CommandText = "INSERT INTO License (Id, Code) VALUES (1, $code)";
            command.Parameters.AddWithValue("$code", Encode(json) + "." + signature);
            command.ExecuteNonQuery();
        }
        status = service.GetStatus();
        Assert.Equal(LicenseStatus.Invalid, status.Status);
        Assert.Null(status.License);
    }
}

public class LicenseEnforcementTests
{
    [Fact]
    public void Job_user_and_run_limits_allow_below_the_limit_and_refuse_at_it()
    {
        // Two jobs, three users, five runs a day, Database jobs only, and Full or Log SQL backups.
        var license = new LicenseInfo { MaxJobs = 2, MaxUsers = 3, MaxJobRunsPerDay = 5, AllowedJobTypes = LicensedJobTypes.Database, AllowedSqlBackupTypes = LicensedSqlBackupTypes.Full | LicensedSqlBackupTypes.Log };

        // A count below the limit passes with a null reason. A count equal to the limit is
        // refused, with the limit in the reason. With MaxJobs 2, a count of 1 passes and 2 fails.
        Assert.True(LicenseEnforcement.CanCreateJob(license, 1, out var reason));
        Assert.Null(reason);
        Assert.False(LicenseEnforcement.CanCreateJob(license, 2, out reason));
        Assert.Contains("2", reason);
        Assert.True(LicenseEnforcement.CanActivateUser(license, 2, out _));
        Assert.False(LicenseEnforcement.CanActivateUser(license, 3, out reason));
        Assert.Contains("3", reason);

        Assert.True(LicenseEnforcement.IsJobTypeAllowed(license, JobType.Database));
        Assert.False(LicenseEnforcement.IsJobTypeAllowed(license, JobType.Folder));
        Assert.True(LicenseEnforcement.IsSqlBackupTypeAllowed(license, SqlBackupType.Log));
        Assert.False(LicenseEnforcement.IsSqlBackupTypeAllowed(license, SqlBackupType.Differential));

        // From the reasons given, the second argument is checked against the daily limit and the
        // third against the monthly one. 4 runs today against a limit of 5 passes even with 1000
        // this month.
        Assert.True(LicenseEnforcement.CanRunJob(license, 4, 1000, out _));
        Assert.False(LicenseEnforcement.CanRunJob(license, 5, 5, out reason));
        Assert.Equal(Loc.F("licensing.runs_per_day", 5), reason);
        // A daily limit of 0 puts no cap on the day, since 50 runs today still pass. The month cap
        // of 10 refuses at 10.
        var monthly = new LicenseInfo { MaxJobRunsPerDay = 0, MaxJobRunsPerMonth = 10 };
        Assert.True(LicenseEnforcement.CanRunJob(monthly, 50, 9, out _));
        Assert.False(LicenseEnforcement.CanRunJob(monthly, 0, 10, out reason));
        Assert.Equal(Loc.F("licensing.runs_per_month", 10), reason);
    }

    [Fact]
    public void Restore_and_vm_backup_follow_their_feature_flags()
    {
        var basic = new LicenseInfo();
        var full = new LicenseInfo { PointInTimeRestoreEnabled = true, VmBackupEnabled = true };
        // A plan with no StopAt restores to the latest point and needs no flag. A plan with a
        // StopAt needs PointInTimeRestoreEnabled.
        var toLatest = new RestorePlan();
        var toTime = new RestorePlan { StopAt = DateTime.Now };

        Assert.True(LicenseEnforcement.CanRestore(basic, toLatest, out _));
        Assert.False(LicenseEnforcement.CanRestore(basic, toTime, out var reason));
        Assert.Equal(Loc.T("licensing.pitr_not_allowed"), reason);
        Assert.True(LicenseEnforcement.CanRestore(full, toTime, out _));

        // A null licence gives the not-activated reason rather than the VM-specific one.
        Assert.False(LicenseEnforcement.CanUseVmBackup(null, out reason));
        Assert.Equal(Loc.T("licensing.status_notactivated"), reason);
        Assert.False(LicenseEnforcement.CanUseVmBackup(basic, out reason));
        Assert.Equal(Loc.T("licensing.vm_not_allowed"), reason);
        Assert.True(LicenseEnforcement.CanUseVmBackup(full, out reason));
        Assert.Null(reason);
    }

    [Fact]
    public void Destinations_need_their_flag_and_fit_the_licensed_count()
    {
        var license = new LicenseInfo { AllowedDestinationTypes = LicensedDestinationTypes.Ftp | LicensedDestinationTypes.NetworkShare, MaxBackupDestinations = 2 };
        Assert.True(LicenseEnforcement.IsDestinationAllowed(license, RemoteDestination.Ftp));
        Assert.False(LicenseEnforcement.IsDestinationAllowed(license, RemoteDestination.Sftp));
        // FtpRetention passes through the Ftp flag: allowed under this licence, refused under an
        // empty one.
        Assert.True(LicenseEnforcement.IsDestinationAllowed(license, RemoteDestination.FtpRetention));
        Assert.False(LicenseEnforcement.IsDestinationAllowed(new LicenseInfo(), RemoteDestination.FtpRetention));
        // CompanyCloud depends on CloudUploadEnabled, not on the destination flags.
        Assert.False(LicenseEnforcement.IsDestinationAllowed(license, RemoteDestination.CompanyCloud));
        Assert.True(LicenseEnforcement.IsDestinationAllowed(new LicenseInfo { CloudUploadEnabled = true }, RemoteDestination.CompanyCloud));
        // GoogleDrive passes this per-type check with no flag set for it, but ValidateDestinations
        // still counts it toward MaxBackupDestinations.
        Assert.True(LicenseEnforcement.IsDestinationAllowed(license, RemoteDestination.GoogleDrive));

        var settings = new AppSettings();
        settings.Ftp.Enabled = true;
        settings.Share.Enabled = true;
        // FTP plus the network share makes two enabled destinations, exactly the licensed maximum.
        Assert.True(LicenseEnforcement.ValidateDestinations(license, settings, out var message));
        Assert.Null(message);

        // UseSftp turns the FTP destination into SFTP, which has no flag here, and the message
        // names "SFTP".
        settings.Ftp.UseSftp = true;
        Assert.False(LicenseEnforcement.ValidateDestinations(license, settings, out message));
        Assert.Equal(Loc.F("licensing.dest_not_allowed", "SFTP"), message);

        settings.Ftp.UseSftp = false;
        // Google Drive makes a third enabled destination, over the maximum of 2, so the count
        // message is returned instead.
        settings.GoogleDrive = new GoogleDriveSettings { Enabled = true };
        Assert.False(LicenseEnforcement.ValidateDestinations(license, settings, out message));
        Assert.Equal(Loc.F("licensing.max_destinations", 2), message);
    }
}

public class PasswordRecoveryTests
{
    [Fact]
    public void Verify_refuses_another_challenge_a_foreign_signature_and_garbage()
    {
        var session = PasswordRecoveryService.NewSession();
        var other = PasswordRecoveryService.NewSession();
        Assert.NotEqual(session.ChallengeText, other.ChallengeText);

        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Builds an answer: the challenge, a dot, then a Base64Url signature over a fixed prefix
        // followed by the challenge.
        string Signed(PasswordRecoverySession s) => s.ChallengeText + "." + Base64Url.EncodeToString(
            foreignKey.SignData(Encoding.UTF8.GetBytes("BackupManager.PasswordRecovery:" + s.ChallengeText), HashAlgorithmName.SHA256));

        // Signed(other) also carries a foreign signature, yet it yields WrongChallenge, so the
        // challenge is compared before the signature.
        Assert.Equal(PasswordRecoveryStatus.WrongChallenge, PasswordRecoveryService.Verify(session, Signed(other)));
        Assert.Equal(PasswordRecoveryStatus.InvalidSignature, PasswordRecoveryService.Verify(session, Signed(session)));
        // A null answer and a signature part that will not decode ("%%") both count as Malformed.
        Assert.Equal(PasswordRecoveryStatus.Malformed, PasswordRecoveryService.Verify(session, null));
        Assert.Equal(PasswordRecoveryStatus.Malformed, PasswordRecoveryService.Verify(session, session.ChallengeText + ".%%"));
        Assert.Equal(Loc.T("recovery.status_wrongchallenge"), PasswordRecoveryService.Describe(PasswordRecoveryStatus.WrongChallenge));
    }
}
