/*
 * Issues and checks a single one-time access code for a server session. Each instance holds at
 * most one live code, stored only as a SHA-256 hash together with its expiry and a consumed flag,
 * and _gate guards all of that state. IssueRandom replaces the live code, TryConsume accepts it at
 * most once, and Invalidate retires it. The static helpers normalize user-typed codes and bind a
 * code to a certificate's public key with HMAC-SHA256. EphemeralServerIdentity uses the binding
 * when it builds a certificate, and CertificateMatchesCode recomputes it to check one.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RemoteSupport.Server.Engine.Security;

/// <summary>
/// Missing covers several cases: malformed input, a code that was never issued, and a code that was
/// already cleared after expiring.
/// </summary>
public enum AccessCodeValidationResult
{
    Missing,
    Accepted,
    Incorrect,
    Expired,
    Consumed,
}

public sealed record OneTimeAccessCode(
    string Code,
    string DisplayCode,
    DateTimeOffset ExpiresAt);

public sealed class OneTimeCodeService
{
    public const int CodeLength = 12;
    public const string CertificateBindingOid = "1.3.6.1.4.1.55555.1.1";
    /// <summary>
    /// The 32 symbols leave out I, O, 0 and 1. Twelve picks give 32^12 = 2^60 possible codes.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly object _gate = new();
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// This is null whenever no code is live.
    /// </summary>
    private byte[]? _expectedHash;
    private DateTimeOffset _expiresAt;
    /// <summary>
    /// Separates a code retired by use or by Invalidate, which reports Consumed, from one that was
    /// never issued or was cleared at expiry, which reports Missing.
    /// </summary>
    private bool _consumed;

    public OneTimeCodeService(TimeProvider? timeProvider = null)
        => _timeProvider = timeProvider ?? TimeProvider.System;

    public DateTimeOffset? ExpiresAt
    {
        get
        {
            lock (_gate)
                return _expectedHash is null ? null : _expiresAt;
        }
    }

    /// <summary>
    /// Replaces any live code with a fresh random one from Alphabet. Only its hash is kept; the
    /// plain code goes back to the caller once.
    /// </summary>
    public OneTimeAccessCode IssueRandom(TimeSpan lifetime)
    {
        if (lifetime <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(lifetime));

        var code = RandomNumberGenerator.GetString(Alphabet, CodeLength);
        var codeBytes = Encoding.ASCII.GetBytes(code);
        lock (_gate)
        {
            ClearHashNoLock();
            _expectedHash = SHA256.HashData(codeBytes);
            _expiresAt = _timeProvider.GetUtcNow().Add(lifetime);
            // Resetting the flag lets a new code work after an earlier Invalidate or acceptance.
            _consumed = false;
            CryptographicOperations.ZeroMemory(codeBytes);
            return new OneTimeAccessCode(code, FormatForDisplay(code), _expiresAt);
        }
    }

    public AccessCodeValidationResult TryConsume(string? suppliedCode)
    {
        var normalized = Normalize(suppliedCode);
        if (normalized is null)
            return AccessCodeValidationResult.Missing;

        // The hashing happens outside the lock. The normalized text contains only Alphabet
        // characters, so the ASCII encoding loses nothing.
        var suppliedBytes = Encoding.ASCII.GetBytes(normalized);
        var suppliedHash = SHA256.HashData(suppliedBytes);
        CryptographicOperations.ZeroMemory(suppliedBytes);

        lock (_gate)
        {
            try
            {
                // The checks run in a fixed order: no live code, then expiry, then comparison. A
                // correct code that arrives late therefore reports Expired.
                if (_expectedHash is null)
                    return _consumed ? AccessCodeValidationResult.Consumed : AccessCodeValidationResult.Missing;

                if (_timeProvider.GetUtcNow() >= _expiresAt)
                {
                    // _consumed stays false here, so later calls report Missing rather than
                    // Expired.
                    ClearHashNoLock();
                    return AccessCodeValidationResult.Expired;
                }

                // A wrong guess leaves the code live. This method places no limit on the number of
                // attempts.
                if (!CryptographicOperations.FixedTimeEquals(_expectedHash, suppliedHash))
                    return AccessCodeValidationResult.Incorrect;

                _consumed = true;
                ClearHashNoLock();
                return AccessCodeValidationResult.Accepted;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(suppliedHash);
            }
        }
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            _consumed = true;
            ClearHashNoLock();
        }
    }

    public static byte[] CreateCertificateBinding(string accessCode, ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        // In Create the generated code is already in normalized form, so normalizing returns it
        // unchanged.
        var normalized = Normalize(accessCode)
            ?? throw new ArgumentException("The access code is malformed.", nameof(accessCode));
        var codeBytes = Encoding.ASCII.GetBytes(normalized);
        try
        {
            // The normalized code is the HMAC key and the SubjectPublicKeyInfo bytes are the
            // message, which yields 32 bytes.
            return HMACSHA256.HashData(codeBytes, subjectPublicKeyInfo);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(codeBytes);
        }
    }

    public static bool CertificateMatchesCode(X509Certificate2 certificate, string accessCode)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var normalized = Normalize(accessCode);
        var suppliedBinding = certificate.Extensions[CertificateBindingOid]?.RawData;
        // A missing extension, a malformed code or a binding that is not 32 bytes returns false
        // before any key work is done.
        if (normalized is null || suppliedBinding is null || suppliedBinding.Length != HMACSHA256.HashSizeInBytes)
            return false;

        byte[]? spki = null;
        // An RSA key is tried first, then an ECDSA key. Any other key type returns false.
        using (var rsa = certificate.GetRSAPublicKey())
            spki = rsa?.ExportSubjectPublicKeyInfo();
        if (spki is null)
        {
            using var ecdsa = certificate.GetECDsaPublicKey();
            spki = ecdsa?.ExportSubjectPublicKeyInfo();
        }

        if (spki is null)
            return false;

        var expected = CreateCertificateBinding(normalized, spki);
        CryptographicOperations.ZeroMemory(spki);
        try
        {
            return CryptographicOperations.FixedTimeEquals(suppliedBinding, expected);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    public static bool FixedTimeCodeEquals(string? left, string? right)
    {
        var normalizedLeft = Normalize(left);
        var normalizedRight = Normalize(right);
        // After normalization both codes are exactly 12 ASCII bytes, so the compare always sees
        // equal lengths.
        if (normalizedLeft is null || normalizedRight is null)
            return false;

        var leftBytes = Encoding.ASCII.GetBytes(normalizedLeft);
        var rightBytes = Encoding.ASCII.GetBytes(normalizedRight);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Separators are stripped and letters are uppercased, then the length and alphabet are
    /// checked. For example, "abcd-efgh-jkmn" becomes "ABCDEFGHJKMN", while "abcd-efgh-jk1n"
    /// returns null because '1' is not in Alphabet.
    /// </summary>
    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        var builder = new StringBuilder(CodeLength);
        foreach (var ch in code)
        {
            if (ch is '-' or ' ' or '\t' or '\r' or '\n')
                continue;
            builder.Append(char.ToUpperInvariant(ch));
        }

        if (builder.Length != CodeLength)
            return null;

        for (var i = 0; i < builder.Length; i++)
        {
            if (!Alphabet.Contains(builder[i], StringComparison.Ordinal))
                return null;
        }

        return builder.ToString();
    }

    private static string FormatForDisplay(string code)
        => $"{code[..4]}-{code[4..8]}-{code[8..12]}";

    /// <summary>
    /// The caller must hold _gate. The hash bytes are zeroed before the reference is dropped.
    /// </summary>
    private void ClearHashNoLock()
    {
        if (_expectedHash is null)
            return;
        CryptographicOperations.ZeroMemory(_expectedHash);
        _expectedHash = null;
    }
}
