/*
 * Drives the example's Run end to end: saving the settings, signing a two-file folder and
 * verifying it, with the log captured as a string. The constructor starts the local TSA server
 * from Stubs on a free port and adds a self-signed certificate with a persisted key to the current
 * user's personal store, so the saved thumbprint can find it. Dispose undoes both and deletes the
 * settings files that Run("settings") writes and the temporary folder. Every signing test goes
 * through Sign, which saves the settings before it signs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using KDirSign4Lib;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The signing and verifying jobs as the example start runs them, against the TSA stand-in and
/// a test certificate in the current user's personal store.
/// </summary>
public class SigningTests : IDisposable
{
    const string User = "tsauser", Password = "tsapass";
    readonly Stubs.TsaServer tsa;
    readonly X509Certificate2 cert;
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public SigningTests()
    {
        // Port 0 makes the system choose a free port. The listener is stopped so the TSA server
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        tsa = new Stubs.TsaServer(port, User, Password, 10);
        tsa.Start();

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var selfSigned = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Reloading the PFX with PersistKeySet gives a certificate whose private key stays usable
        // once it is in the store, where signing looks it up.
        cert = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);

        File.WriteAllText(Path.Combine(dir, "a.txt"), "alfa");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "beta");
    }

    public void Dispose()
    {
        tsa.Stop();
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
        }
        // Removes the settings files that Run("settings") saved, so no test sees another test's
        // configuration.
        File.Delete(Signer.tsaConfigName);
        File.Delete(Signer.userConfigName);
        Directory.Delete(dir, true);
    }

    static (int, string) Run(params string[] args)
    {
        var log = new StringWriter();
        int rc = KDirSignExample.Program.Run(args, log);
        return (rc, log.ToString());
    }

    (int, string) Sign(string password = Password, string date = "15.12.2026")
    {
        // Passing the thumbprint lets the certificate be taken from the saved settings. The date
        // uses the day.month.year form that parseDate reads.
        Assert.Equal(0, Run("settings", tsa.Url, User, password, cert.Thumbprint).Item1);
        return Run("sign", dir, "E-42", date);
    }

    [Fact]
    public void SigningWritesProtocolSignatureAndMatchingStamp()
    {
        var (rc, log) = Sign();

        // The log serves as the failure message, so a failed run shows what went wrong.
        Assert.True(rc == 0, log);
        Assert.Contains("Hotovo ;-)", log);
        // The server's certificate is valid for ten years, so the five-year rule gives no warning
        // here.
        Assert.DoesNotContain("Varování", log);
        string protocol = File.ReadAllText(Path.Combine(dir, "Overeni.txt"));
        Assert.Contains("Podepsal: Test Signer", protocol);
        Assert.Contains("a.txt;" + Tools.formatHash(SHA512.HashData("alfa"u8.ToArray())).ToUpper(), protocol);
        var token = Verifier.getTimestampToken(File.ReadAllBytes(Path.Combine(dir, "Overeni.txt.p7s.tsr")));
        // The token's imprint must equal the SHA-256 of the signature file, the same binding the
        // verifier checks.
        Assert.Equal(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, "Overeni.txt.p7s"))),
            token.TimeStampInfo.GetMessageImprintDigest());
    }

    [Fact]
    public void WrongTsaCredentialsStopTheStamp()
    {
        // The server answers 401 to the wrong password, so the stamp request fails inside
        // CatchError and no ".tsr" file is written.
        var (rc, log) = Sign(password: "spatne");

        Assert.Equal(1, rc);
        Assert.Contains("Došlo k chybě", log);
        Assert.False(File.Exists(Path.Combine(dir, "Overeni.txt.p7s.tsr")));
    }

    [Fact]
    public void DateBeforeTheModesStartIsRefused()
    {
        // The mode check refuses this date while the protocol is built, so signing never starts
        // and no ".p7s" appears.
        var (rc, log) = Sign(date: "1.1.2020");

        Assert.Equal(1, rc);
        Assert.Contains("Chyba, mód AZI použit před 1.3.2020", log);
        Assert.False(File.Exists(Path.Combine(dir, "Overeni.txt.p7s")));
    }

    [Fact]
    public void SignedFolderVerifies()
    {
        Assert.Equal(0, Sign().Item1);

        var (rc, log) = Run("verify", dir);

        Assert.True(rc == 0, log);
        Assert.Contains("[OK] Podpis platný, podepsal: Test Signer", log);
        // The summary is the last report, so a clean run ends with the Success line.
        Assert.EndsWith("[OK] Ověření proběhlo úspěšně\n", log);
    }

    [Fact]
    public void VerifyingReportsChangedMissingAndExtraFiles()
    {
        Assert.Equal(0, Sign().Item1);
        // One changed file, one unlisted file and a deleted stamp should give one Error, one
        // Warning and the missing-file Error from the stamp step. The untouched b.txt must still
        // pass.
        File.WriteAllText(Path.Combine(dir, "a.txt"), "zmena");
        File.WriteAllText(Path.Combine(dir, "navic.txt"), "x");
        File.Delete(Path.Combine(dir, "Overeni.txt.p7s.tsr"));

        var (rc, log) = Run("verify", dir);

        Assert.Equal(1, rc);
        Assert.Contains("[CHYBA] Soubor a.txt byl změněn", log);
        Assert.DoesNotContain("b.txt byl změněn", log);
        Assert.Contains("[VAROVÁNÍ] Soubor navic.txt není v protokolu", log);
        Assert.Contains("[CHYBA] Chybí soubor Overeni.txt.p7s.tsr", log);
        Assert.EndsWith("[CHYBA] Ověření selhalo\n", log);
    }
}
