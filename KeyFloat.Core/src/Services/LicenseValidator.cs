/*
 * Checks two kinds of activation: signed vouchers and an administrator code. A voucher has four
 * dot-separated parts: a version tag, an id, a base-36 issue time in Unix milliseconds and a
 * base64url Ed25519 signature. IsValidVoucher checks the shape and the time first, then verifies
 * the signature with the public key fixed by the constructor. The administrator path hashes a
 * typed code with SHA-256 and compares it with a stored hash. An activation proof is an
 * HMAC-SHA256, keyed by that stored hash, over a payload that includes the activation time, so
 * creating and checking a proof must use the same activatedAt value.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace KeyFloat.Core.Services;

public sealed class LicenseValidator
{
    /// <summary>
    /// Default verification key, used when the constructor gets no argument; it must decode to
    /// exactly 32 bytes or no voucher will pass.
    /// </summary>
    public const string ProductionPublicKeyBase64 = "DMPzhBVNMtFYIEy3uQ005ox6ECNOYWo+NRXBLPxkkcM=";
    private const string VoucherVersion = "KF1";
    private const string VoucherProduct = "keyfloat-desktop";
    // 2025-01-01T00:00:00Z. Issue times are expressed in Unix milliseconds.
    private const ulong EarliestIssueMilliseconds = 1735689600000;
    /// <summary>
    /// 24 × 60 × 60 × 1000 = 86,400,000 ms, so a voucher's issue time may lie up to one day ahead
    /// of the checking clock.
    /// </summary>
    private const ulong AllowedClockSkewMilliseconds = 24UL * 60 * 60 * 1000;

    private static readonly byte[] AdministratorCodeHash = Convert.FromHexString(
        "0000000000000000000000000000000000000000000000000000000000000000");

    private readonly byte[]? _publicKey;

    public LicenseValidator(string publicKeyBase64 = ProductionPublicKeyBase64)
    {
        // Invalid input leaves no public key instead of accidentally accepting all vouchers.
        try
        {
            byte[] key = Convert.FromBase64String(publicKeyBase64);
            // Ed25519 public keys are 32 bytes; any other length leaves the key null, and
            // IsValidVoucher then returns false at its first check.
            _publicKey = key.Length == Ed25519PublicKeyParameters.KeySize ? key : null;
        }
        catch (FormatException)
        {
            _publicKey = null;
        }
    }

    public bool IsAdministratorCode(string code)
    {
        // The UTF-8 bytes of the code are hashed exactly as typed, so letter case and surrounding
        // spaces change the result; FixedTimeEquals takes the same time wherever the two hashes
        // differ.
        byte[] inputHash = SHA256.HashData(Encoding.UTF8.GetBytes(code));
        return CryptographicOperations.FixedTimeEquals(inputHash, AdministratorCodeHash);
    }

    public string AdministratorActivationProof(DateTimeOffset activatedAt)
    {
        byte[] proofPayload = AdministratorProofPayload(activatedAt);
        // The stored hash serves as the HMAC key, and the 32-byte tag is returned as standard
        // Base64.
        return Convert.ToBase64String(HMACSHA256.HashData(AdministratorCodeHash, proofPayload));
    }

    public bool IsValidAdministratorActivationProof(string proof, DateTimeOffset activatedAt)
    {
        if (string.IsNullOrWhiteSpace(proof))
        {
            return false;
        }

        try
        {
            byte[] actual = Convert.FromBase64String(proof);
            byte[] expected = HMACSHA256.HashData(AdministratorCodeHash, AdministratorProofPayload(activatedAt));
            // A proof that decodes to the wrong size fails the length test before the fixed-time
            // comparison runs.
            return actual.Length == expected.Length &&
                CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public bool IsValidVoucher(string voucher, DateTimeOffset? now = null)
    {
        if (_publicKey is null)
        {
            return false;
        }

        // The expected form is "KF1.<id>.<issue time in base 36>.<signature>"; a fifth dot or a
        // missing part fails the count of four.
        string[] parts = voucher.Split('.');
        // The id must be 20 to 32 characters of ASCII letters, digits, '-' or '_', with at least
        // one lowercase and one uppercase letter, and the parsed issue time must not be earlier
        // than the fixed floor.
        if (parts.Length != 4 || parts[0] != VoucherVersion ||
            parts[1].Length < 20 || parts[1].Length > 32 ||
            parts[1].Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_') ||
            !parts[1].Any(char.IsAsciiLetterLower) || !parts[1].Any(char.IsAsciiLetterUpper) ||
            !TryParseBase36(parts[2], out ulong issuedAtMilliseconds) || issuedAtMilliseconds < EarliestIssueMilliseconds)
        {
            return false;
        }

        // Passing now fixes the clock for the check; otherwise the current UTC time is used.
        ulong currentMilliseconds = unchecked((ulong)(now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds());
        // Only issue times too far in the future are refused; no maximum age is checked here, so
        // an older voucher stays acceptable.
        if (issuedAtMilliseconds > currentMilliseconds + AllowedClockSkewMilliseconds)
        {
            return false;
        }

        byte[] signature;
        byte[] payload;
        try
        {
            signature = DecodeBase64Url(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        // An Ed25519 signature is 64 bytes, which is 86 base64url characters without padding.
        if (signature.Length != Ed25519PrivateKeyParameters.SignatureSize)
        {
            return false;
        }

        // The version and the product label are part of the signed text.
        payload = Encoding.UTF8.GetBytes($"{VoucherVersion}|{parts[1]}|{parts[2]}|{VoucherProduct}");

        // The signed text holds the issue tag as written, not the parsed number, so writing the
        // same time with other letter case or leading zeros breaks the signature.
        Ed25519Signer verifier = new();
        // false puts the signer in verification mode; the key bytes are read from offset 0.
        verifier.Init(false, new Ed25519PublicKeyParameters(_publicKey, 0));
        verifier.BlockUpdate(payload, 0, payload.Length);
        return verifier.VerifySignature(signature);
    }

    /// <summary>
    /// The time is written as lowercase hex of Unix milliseconds, e.g. 255 ms gives "ff", so a
    /// proof matches only the exact millisecond it was made for.
    /// </summary>
    private static byte[] AdministratorProofPayload(DateTimeOffset activatedAt) =>
        // The version and platform are domain separation, not compatibility negotiation. They
        // prevent a proof for a future format or another application build from being reused as a
        // Windows administrator activation proof.
        Encoding.UTF8.GetBytes(
            $"KeyFloat|administrator|windows|v2|{activatedAt.ToUnixTimeMilliseconds():x}");

    private static byte[] DecodeBase64Url(string value)
    {
        string standard = value.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: 86 characters get (4 − 2) % 4 = 2 '=' signs, 88 get none; a
        // length with remainder 1 gets three and then fails to decode, raising FormatException for
        // the caller.
        standard += new string('=', (4 - standard.Length % 4) % 4);
        return Convert.FromBase64String(standard);
    }

    // Rejecting overflow prevents a crafted long tag from wrapping into a plausible-looking issue time.
    private static bool TryParseBase36(string value, out ulong result)
    {
        // Letters count the same in either case, so '1z' gives 1 × 36 + 35 = 71; an empty tag
        // fails.
        result = 0;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        foreach (char character in value)
        {
            int digit = character switch
            {
                >= '0' and <= '9' => character - '0',
                >= 'a' and <= 'z' => character - 'a' + 10,
                >= 'A' and <= 'Z' => character - 'A' + 10,
                _ => -1
            };
            // result × 36 + digit fits in a ulong only when result ≤ (MaxValue − digit) / 36, so
            // this test stops before the multiplication could wrap.
            if (digit < 0 || result > (ulong.MaxValue - (ulong)digit) / 36)
            {
                return false;
            }

            result = result * 36 + (ulong)digit;
        }

        return true;
    }
}
