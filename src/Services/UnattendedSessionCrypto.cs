using System.Buffers.Binary;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Services;

/// <summary>
/// Seals the unattended access code from the device to the operator, so the management server that
/// carries it never sees it. The operator makes a P-256 ECDH key pair per connect request; the
/// device derives an AES-GCM key from an ephemeral key pair of its own and the operator's public
/// key, and binds the device, request, route and control grant as associated data.
/// </summary>
public static class UnattendedSessionCrypto
{
    private const byte FormatVersion = 1;
    private const int PublicPointLength = 65;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private static readonly Version ZeroKnowledgeMinimumVersion = new(0, 9, 6);
    private static readonly byte[] KeyInfo = Encoding.UTF8.GetBytes("RemoteSupport.UnattendedAccessCode.v1");

    public static (ECDiffieHellman KeyPair, string PublicKeyBase64Url) CreateOperatorKeyPair()
    {
        var keyPair = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (keyPair, Base64Url.EncodeToString(keyPair.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// Agents from v0.9.6 on seal the code; an unknown or unreadable version does not require it.
    /// </summary>
    public static bool RequiresZeroKnowledgeEncryption(string? agentVersion)
    {
        var text = agentVersion?.Trim().TrimStart('v', 'V');
        var end = text?.IndexOfAny(['-', '+', ' ']) ?? -1;
        if (end >= 0)
        {
            text = text![..end];
        }

        return Version.TryParse(text, out var version) && version >= ZeroKnowledgeMinimumVersion;
    }

    public static string SealAccessCode(
        string operatorPublicKey,
        string code,
        string deviceId,
        string requestId,
        string routeId,
        bool controlGranted)
    {
        using var operatorKey = ECDiffieHellman.Create();
        try
        {
            operatorKey.ImportSubjectPublicKeyInfo(Base64Url.DecodeFromChars(operatorPublicKey), out _);
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("The operator public key is malformed.", exception);
        }

        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var point = ephemeral.ExportParameters(false).Q;
        var sealedCode = new byte[1 + PublicPointLength + NonceLength + TagLength + Encoding.ASCII.GetByteCount(code)];
        sealedCode[0] = FormatVersion;
        sealedCode[1] = 0x04;
        point.X!.CopyTo(sealedCode, 2);
        point.Y!.CopyTo(sealedCode, 2 + 32);
        var nonce = sealedCode.AsSpan(1 + PublicPointLength, NonceLength);
        RandomNumberGenerator.Fill(nonce);
        var tag = sealedCode.AsSpan(1 + PublicPointLength + NonceLength, TagLength);
        var cipher = sealedCode.AsSpan(1 + PublicPointLength + NonceLength + TagLength);
        var plain = Encoding.ASCII.GetBytes(code);
        var key = DeriveKey(ephemeral, operatorKey.PublicKey);
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Encrypt(nonce, plain, cipher, tag, CreateAssociatedData(deviceId, requestId, routeId, controlGranted));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }

        return Base64Url.EncodeToString(sealedCode);
    }

    /// <summary>
    /// Throws <see cref="CryptographicException"/> for a payload that is malformed, was sealed to
    /// another key or for another device, request, route or grant, or holds no valid code.
    /// </summary>
    public static string OpenAccessCode(
        ECDiffieHellman keyPair,
        string encrypted,
        string deviceId,
        string requestId,
        string routeId,
        bool controlGranted)
    {
        byte[] sealedCode;
        try
        {
            sealedCode = Base64Url.DecodeFromChars(encrypted.Trim());
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("The sealed access code is malformed.", exception);
        }

        if (sealedCode.Length <= 1 + PublicPointLength + NonceLength + TagLength
            || sealedCode[0] != FormatVersion
            || sealedCode[1] != 0x04)
        {
            throw new CryptographicException("The sealed access code has an unsupported format.");
        }

        using var ephemeral = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = sealedCode.AsSpan(2, 32).ToArray(),
                Y = sealedCode.AsSpan(2 + 32, 32).ToArray()
            }
        });
        var nonce = sealedCode.AsSpan(1 + PublicPointLength, NonceLength);
        var tag = sealedCode.AsSpan(1 + PublicPointLength + NonceLength, TagLength);
        var cipher = sealedCode.AsSpan(1 + PublicPointLength + NonceLength + TagLength);
        var plain = new byte[cipher.Length];
        var key = DeriveKey(keyPair, ephemeral.PublicKey);
        try
        {
            using var aes = new AesGcm(key, TagLength);
            aes.Decrypt(nonce, cipher, tag, plain, CreateAssociatedData(deviceId, requestId, routeId, controlGranted));
            return OneTimeCodeService.Normalize(Encoding.ASCII.GetString(plain))
                ?? throw new CryptographicException("The sealed access code is not a valid one-time code.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static byte[] DeriveKey(ECDiffieHellman privateKey, ECDiffieHellmanPublicKey publicKey)
    {
        var shared = privateKey.DeriveRawSecretAgreement(publicKey);
        try
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt: [], info: KeyInfo);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>
    /// Each field is length-prefixed so that no two different field sets give the same bytes.
    /// </summary>
    private static byte[] CreateAssociatedData(string deviceId, string requestId, string routeId, bool controlGranted)
    {
        using var buffer = new MemoryStream();
        Span<byte> length = stackalloc byte[4];
        foreach (var field in new[] { deviceId, requestId, routeId })
        {
            var bytes = Encoding.UTF8.GetBytes(field);
            BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
            buffer.Write(length);
            buffer.Write(bytes);
        }

        buffer.WriteByte(controlGranted ? (byte)1 : (byte)0);
        return buffer.ToArray();
    }
}
