/*
 * Wraps a raw stream in TLS for either end of a support connection. The server side presents a
 * given certificate and does not ask the client for one. The client side accepts the host's
 * certificate only if it is inside its validity window and passes the access-code check; this
 * callback replaces the usual chain check. Both sides allow only TLS 1.2, require encryption, skip
 * revocation checks and offer the same application protocol. If the handshake fails, each method
 * disposes the SslStream and with it the inner transport, so callers get either an authenticated
 * stream or an exception.
 */
using System.IO;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using RemoteSupport.Server.Engine.Security;

namespace RemoteSupport.App.Services;

internal static class SecureTransport
{
    internal const string ApplicationProtocolName = "remote-support/2";

    /// <summary>
    /// Both ends offer this one protocol name, so ALPN negotiation on the server and the client
    /// lists the same single value.
    /// </summary>
    private static readonly SslApplicationProtocol ApplicationProtocol = new SslApplicationProtocol(ApplicationProtocolName);

    public static async Task<SslStream> AuthenticateServerAsync(
        Stream transport,
        X509Certificate2 certificate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(certificate);

        // With leaveInnerStreamOpen false, disposing the SslStream also closes the transport, so
        // the caller hands ownership of the stream over here.
        SslStream sslStream = new SslStream(transport, leaveInnerStreamOpen: false);
        try
        {
            SslServerAuthenticationOptions options = new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12,
                EncryptionPolicy = EncryptionPolicy.RequireEncryption,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                ApplicationProtocols = new List<SslApplicationProtocol> { ApplicationProtocol }
            };

            await sslStream.AuthenticateAsServerAsync(options, cancellationToken).ConfigureAwait(false);
            return sslStream;
        }
        catch
        {
            // Disposing before rethrowing means a failed or cancelled handshake does not leave the
            // SslStream or the underlying transport open.
            await sslStream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public static async Task<SslStream> AuthenticatePinnedClientAsync(
        Stream transport,
        string targetHost,
        string expectedAccessCode,
        TimeProvider timeProvider,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetHost);
        ArgumentNullException.ThrowIfNull(timeProvider);

        // The code is normalized once, before the handshake, so the callback compares against a
        // fixed value. A null result throws ArgumentException before any bytes are sent.
        string normalizedExpectedCode = OneTimeCodeService.Normalize(expectedAccessCode)
            ?? throw new ArgumentException("The access code must contain 12 valid characters.", nameof(expectedAccessCode));

        // The callback ignores the policy-error argument, so only the validity window and the code
        // match decide whether the host certificate is accepted.
        SslStream sslStream = new SslStream(
            transport,
            leaveInnerStreamOpen: false,
            (_, remoteCertificate, _, _) =>
            {
                // If the host presents no certificate, there is nothing to check against the code,
                // so the connection is rejected.
                if (remoteCertificate is null)
                {
                    return false;
                }

                using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(remoteCertificate.GetRawCertData());
                // The clock comes from the injected TimeProvider, so tests can drive the expiry
                // check. NotBefore and NotAfter are returned in local time, so both are converted
                // to UTC before the comparison.
                DateTime currentUtc = timeProvider.GetUtcNow().UtcDateTime;
                if (currentUtc < certificate.NotBefore.ToUniversalTime()
                    || currentUtc > certificate.NotAfter.ToUniversalTime())
                {
                    return false;
                }

                return OneTimeCodeService.CertificateMatchesCode(certificate, normalizedExpectedCode);
            });

        try
        {
            SslClientAuthenticationOptions options = new SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                EnabledSslProtocols = SslProtocols.Tls12,
                EncryptionPolicy = EncryptionPolicy.RequireEncryption,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                ApplicationProtocols = new List<SslApplicationProtocol> { ApplicationProtocol }
            };

            // If the callback returns false, this call throws an AuthenticationException, which
            // the catch below handles.
            await sslStream.AuthenticateAsClientAsync(options, cancellationToken).ConfigureAwait(false);
            return sslStream;
        }
        catch
        {
            await sslStream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
