/*
 * Persists and checks product activation for the current Windows user. The constructor reads and
 * verifies any saved record, so IsActivated reflects what is on disk from the start. Activate
 * validates a typed code and builds a version 2 record. It encrypts the record's JSON with DPAPI
 * for the current user plus a fixed entropy string, writes it, then reads it back through
 * LoadActivation, so success is reported only if the stored record verifies. Administrator codes
 * store a proof the validator computes from the activation time, while vouchers store the voucher
 * itself and are validated again on every load.
 */
namespace KeyFloat.Win.Services;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using KeyFloat.Core.Services;

public sealed class LicenseStore
{
    private readonly string _path;
    private readonly LicenseValidator _validator = new(
        "<LICENSE_VALIDATOR_KEY>");

    public LicenseStore()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KeyFloat"
        );
        _path = Path.Combine(directory, "activation.dat");
        // LoadActivation turns missing, undecryptable, malformed or unreadable files into false
        // instead of throwing.
        IsActivated = LoadActivation();
    }

    public bool IsActivated { get; private set; }

    public LicenseActivationResult Activate(string rawCode)
    {
        var trimmed = rawCode.Trim();
        // Whitespace-only input such as "   " trims to empty and returns EmptyCode without
        // reaching the validator.
        if (trimmed.Length == 0)
        {
            return LicenseActivationResult.EmptyCode;
        }

        var now = DateTimeOffset.UtcNow;
        ActivationRecord record;
        // The administrator check runs first, so a code that passes both checks is stored as an
        // administrator activation.
        if (_validator.IsAdministratorCode(trimmed))
        {
            record = new ActivationRecord
            {
                Version = 2,
                Method = "administrator",
                Credential = _validator.AdministratorActivationProof(now),
                ActivatedAt = now
            };
        }
        else if (_validator.IsValidVoucher(trimmed))
        {
            record = new ActivationRecord
            {
                Version = 2,
                Method = "voucher",
                Credential = trimmed,
                ActivatedAt = now
            };
        }
        else
        {
            return LicenseActivationResult.InvalidCode;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var json = JsonSerializer.Serialize(record);
            // The entropy bytes must match the ones in LoadActivation exactly, or Unprotect fails
            // and the activation reads as false.
            var encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json),
                Encoding.UTF8.GetBytes("KeyFloat|Windows|Activation|v2"),
                DataProtectionScope.CurrentUser
            );
            File.WriteAllBytes(_path, encrypted);
            // Reading the file back confirms the round trip. If decryption or validation of the
            // fresh file fails, the result is PersistenceFailed even though the write succeeded.
            // If the write itself throws, IsActivated keeps its previous value.
            IsActivated = LoadActivation();
            return IsActivated ? LicenseActivationResult.Activated : LicenseActivationResult.PersistenceFailed;
        }
        catch (CryptographicException)
        {
            return LicenseActivationResult.PersistenceFailed;
        }
        catch (IOException)
        {
            return LicenseActivationResult.PersistenceFailed;
        }
    }

    private bool LoadActivation()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return false;
            }

            var decrypted = ProtectedData.Unprotect(
                File.ReadAllBytes(_path),
                Encoding.UTF8.GetBytes("KeyFloat|Windows|Activation|v2"),
                DataProtectionScope.CurrentUser
            );
            var record = JsonSerializer.Deserialize<ActivationRecord>(decrypted);
            // A null record (JSON "null") or any version other than 2 gives false. Administrator
            // records check the stored proof against the stored ActivatedAt. Any method other than
            // "administrator" must be exactly "voucher" with a non-null credential that still
            // validates.
            return record?.Version == 2
                && (record.Method == "administrator"
                    ? _validator.IsValidAdministratorActivationProof(record.Credential, record.ActivatedAt)
                    : record.Method == "voucher"
                        && record.Credential is not null
                        && _validator.IsValidVoucher(record.Credential));
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private sealed class ActivationRecord
    {
        public int Version { get; init; }

        public string Method { get; init; } = "";

        public string? Credential { get; init; }

        public DateTimeOffset ActivatedAt { get; init; }
    }
}
