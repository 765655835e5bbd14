/*
 * Builds a short-lived, self-signed TLS server certificate that is tied to a freshly issued
 * one-time access code. A new OneTimeCodeService issues the code first. Then an RSA-2048 key is
 * created, and the certificate gets a non-critical extension holding an HMAC of that key's
 * SubjectPublicKeyInfo, keyed by the code. A peer that knows the code can check the certificate
 * with CertificateMatchesCode. Disposing retires the code and releases the certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RemoteSupport.Server.Engine.Security;

public sealed class EphemeralServerIdentity : IDisposable
{
    private EphemeralServerIdentity(
        X509Certificate2 certificate,
        OneTimeAccessCode accessCode,
        OneTimeCodeService codeService)
    {
        Certificate = certificate;
        AccessCode = accessCode;
        CodeService = codeService;
    }

    public X509Certificate2 Certificate { get; }
    public OneTimeAccessCode AccessCode { get; }
    public OneTimeCodeService CodeService { get; }

    public static EphemeralServerIdentity Create(
        TimeSpan? lifetime = null,
        TimeProvider? timeProvider = null)
    {
        // The lifetime defaults to five minutes. A zero or negative lifetime is rejected before
        // any key is generated.
        var effectiveLifetime = lifetime ?? TimeSpan.FromMinutes(5);
        if (effectiveLifetime <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(lifetime));

        var clock = timeProvider ?? TimeProvider.System;
        // This clock reading anchors the certificate validity. The code's expiry comes from a
        // separate reading taken inside IssueRandom.
        var notBefore = clock.GetUtcNow();
        var codeService = new OneTimeCodeService(clock);
        var accessCode = codeService.IssueRandom(effectiveLifetime);

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            $"CN=RemoteSupport-{Guid.NewGuid():N}",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Marks the certificate as an end-entity certificate, not a CA, and flags the extension as
        // critical.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
            true));
        var enhancedKeyUsages = new OidCollection { new("1.3.6.1.5.5.7.3.1") }; // TLS server authentication.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(enhancedKeyUsages, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var subjectPublicKeyInfo = rsa.ExportSubjectPublicKeyInfo();
        // The binding covers the exact public key bytes of this certificate, so a certificate with
        // another key, or a check against another code, will not match.
        var binding = OneTimeCodeService.CreateCertificateBinding(accessCode.Code, subjectPublicKeyInfo);
        CryptographicOperations.ZeroMemory(subjectPublicKeyInfo);
        request.CertificateExtensions.Add(new X509Extension(
            new Oid(OneTimeCodeService.CertificateBindingOid),
            binding,
            critical: false));
        CryptographicOperations.ZeroMemory(binding);

        // The validity window is padded by one minute on each side. For example, a 5-minute
        // lifetime starting at t runs from t-1 min to t+6 min.
        using var unexported = request.CreateSelfSigned(
            notBefore.AddMinutes(-1),
            notBefore.Add(effectiveLifetime).AddMinutes(1));

        // Round-trip through an in-memory passwordless PFX so the returned
        // certificate carries a usable private key; the exported bytes are
        // zeroed once loaded.
        var exported = unexported.Export(X509ContentType.Pfx, string.Empty);
        var certificate = X509CertificateLoader.LoadPkcs12(
            exported,
            string.Empty,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
        CryptographicOperations.ZeroMemory(exported);

        return new EphemeralServerIdentity(certificate, accessCode, codeService);
    }

    public void Dispose()
    {
        // Retires the code first, so any later TryConsume reports Consumed instead of accepting
        // it.
        CodeService.Invalidate();
        Certificate.Dispose();
    }
}
