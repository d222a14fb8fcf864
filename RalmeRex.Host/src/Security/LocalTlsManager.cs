using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RalmeRex.Core.Pki;
using Microsoft.Extensions.Logging;

namespace RalmeRex.Host.Security;

/// <summary>
/// Generates and manages the machine's local CA and TLS server certificates.
/// 
/// Decision list:
/// - The CA key never leaves the machine; it's stored DPAPI-protected under the agent's config directory so only this agent - running as this user - can read and sign, which gives: Local Admins can't sign certs unless they run as the interactive user
/// - The agent startup will ensures the CA and a short-lived server certificate exist, and creates either if they don't yet
/// - The CA certificate (public half only) is what gets trusted, either per-user or, for scale, machine-wide via the installer
/// - The server certificate is the one Kestrel serves and is reissued when it nears expiry
/// 
/// The CA and server certificates are separated and thus the private keys don't live in the same attack domain as the web server.
/// </summary>
public sealed class LocalTlsManager(string directory, ILogger<LocalTlsManager> log)
{
    /// <summary>localhost has no password protection. That is a formality for PKCS#12, not a meaningful design decision.</summary>
    private const string PfxPassword = "divergence";

    /// <summary>Where the CA lives. Certificate file: what gets trusted/ Key file: protected by DPAPI so only this machine, as this user, can read it.</summary>
    private string CaCertPath => Path.Combine(directory, "localhost-ca.crt");
    private string CaKeyPath => Path.Combine(directory, "localhost-ca.key.dpapi");
    private string ServerPath => Path.Combine(directory, "localhost-server.pfx.dpapi");

    public X509Certificate2? CaCertificate { get; private set; }
    public X509Certificate2? ServerCertificate { get; private set; }

    /// <summary>Ensures CA and server certificates exist and are current, creating/ renewing them if needed, and reloads them into memory</summary>

    public void EnsureCertificates()
    {
        Directory.CreateDirectory(directory);

        var ca = LoadCa();
        // The CA is replaced 60 days before expiry, which is well ahead of the server's 30-day
        // margin. A CA that fails to load is replaced the same way.
        if (ca is null || ca.NotAfter.ToUniversalTime() < DateTime.UtcNow.AddDays(60))
        {
            ca?.Dispose();
            // The new CA has a new key and thumbprint, so any trust added earlier for the old CA
            // no longer covers it, and it has to be trusted again.
            ca = CertificateFactory.CreateLocalhostCa(Environment.MachineName);

            // The public half goes to disk as is; the private half goes through DPAPI
            File.WriteAllText(CaCertPath, ca.ExportCertificatePem());

            // The key PEM is held as a managed string and is not cleared after it is protected.
            var caKeyPem = CertificateFactory.ExportPrivateKeyPem(ca);
            File.WriteAllBytes(CaKeyPath,
                ProtectedData.Protect(Encoding.UTF8.GetBytes(caKeyPem), null, DataProtectionScope.CurrentUser));

            // A new CA invalidates the old server certificate
            File.Delete(ServerPath);
            log.LogInformation("Generated a new localhost CA ({Thumbprint})", ca.Thumbprint);
        }

        var server = LoadServer();
        // The issuer comparison catches a server certificate left over from another CA, for
        // example after the CA was regenerated but the delete did not happen.
        if (server is null || server.NotAfter.ToUniversalTime() < DateTime.UtcNow.AddDays(30) || server.Issuer != ca.Subject)
        {
            server?.Dispose();
            using var issued = CertificateFactory.IssueLocalhostServerCertificate(ca);

            // Re-import of an actual PKCS#12 so the private key travels with it
            var pfx = issued.Export(X509ContentType.Pfx, PfxPassword);
            File.WriteAllBytes(ServerPath,
                ProtectedData.Protect(pfx, null, DataProtectionScope.CurrentUser));

            // A reload failing right after the write means the protected file cannot be read back,
            // and stopping here is better than serving with no certificate.
            server = LoadServer() ?? throw new InvalidOperationException("Could not reload the localhost server certificate.");
            log.LogInformation("Issued localhost server certificate valid until {Expiry:u}", server.NotAfter);
        }

        // Only the public part is kept in memory. The instance holding the CA private key is
        // disposed straight away, so the signing key is held only while a certificate is being
        // issued.
        CaCertificate = X509CertificateLoader.LoadCertificate(ca.RawData);
        ca.Dispose();

        ServerCertificate = server;
    }

    private X509Certificate2? LoadCa()
    {
        // Both halves have to be present. A certificate without its key is treated as no CA, and
        // the CA is regenerated.
        if (!File.Exists(CaCertPath) || !File.Exists(CaKeyPath))
            return null;

        try
        {
            var keyPem = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(CaKeyPath), null, DataProtectionScope.CurrentUser));
            var certPem = File.ReadAllText(CaCertPath);
            // CreateFromPem pairs the certificate with its key and throws CryptographicException
            // when they do not match, which counts as a corrupt store.
            return X509Certificate2.CreateFromPem(certPem, keyPem);
        }
        catch (Exception e) when (e is CryptographicException or IOException)
        {
            // A corrupt or foreign store gets regenerated rather than leaving the agent dead
            log.LogWarning(e, "Localhost CA could not be loaded; a new one will be created");
            return null;
        }
    }

    private X509Certificate2? LoadServer()
    {
        if (!File.Exists(ServerPath))
            return null;

        try
        {
            // Protection is scoped to the current user, so a file written by another account fails
            // here and triggers reissue rather than an error.
            var pfx = ProtectedData.Unprotect(File.ReadAllBytes(ServerPath), null, DataProtectionScope.CurrentUser);
            return X509CertificateLoader.LoadPkcs12(pfx, PfxPassword, X509KeyStorageFlags.UserKeySet);
        }
        catch (Exception e) when (e is CryptographicException or IOException)
        {
            log.LogWarning(e, "Localhost server certificate could not be loaded; a new one will be issued");
            return null;
        }
    }
    /// <summary>Whether the current user's store already trusts the CA. Checks both stores since a machine-wide deployment also counts</summary>

    public bool IsCaTrusted()
    {
        if (CaCertificate is null)
            return false;

        // Either store is enough. Matching is by thumbprint, so a regenerated CA shows as
        // untrusted until it is added again.
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            using var store = new X509Store(StoreName.Root, location);
            store.Open(OpenFlags.ReadOnly);
            if (store.Certificates.Find(X509FindType.FindByThumbprint, CaCertificate.Thumbprint, validOnly: false).Count > 0)
                return true;
        }
        return false;
    }


    /// <summary>
    /// Adds the CA to the current user's Trusted Root store so the browser stops warning. No elevation needed, scoped to this user only.
    /// 
    /// The new user who's trusting it may not be actually the intended user of the service, they could still be a Local Admin who'd also be able to sign any cert if not run as that user.
    /// </summary>
    public bool TrustForCurrentUser()
    {
        if (CaCertificate is null)
            return false;

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        try
        {
            // On Windows, adding to the user's Root store shows a confirmation prompt, and
            // declining it surfaces here as a CryptographicException.
            store.Add(CaCertificate);
        }
        catch (CryptographicException e)
        {
            // Declining leaves navigation unclassified, which fails closed. Still worth saying something
            log.LogInformation(e, "User declined to trust the localhost CA");
            return false;
        }

        // The store is read back rather than returning true, to confirm the add actually took
        // effect.
        return IsCaTrusted();
    }

    /// <summary>Machine-wide trust for Local Machine. Requires elevation (done at install time, not per-user)</summary>
    public void TrustForMachine()
    {
        if (CaCertificate is null)
            throw new InvalidOperationException("Certificates have not been created yet.");

        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        // Unlike the per-user path, failures here, including a lack of elevation, propagate to the
        // caller.
        store.Add(CaCertificate);
    }
}
