/*
 * Tests the two certificate lookups in Authenticode against certificates that each test adds to
 * CurrentUser\My through its own TestFiles. Dispose then removes those certificates and the
 * temporary folder. The cases cover a thumbprint given in lower case, the choice among several
 * certificates with one subject, and the exceptions for empty or unknown input.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CodeSigning.Tests {
  public class FindCertificateTests : IDisposable {
    private readonly TestFiles files = new TestFiles();

    public void Dispose() {
      this.files.Dispose();
    }

    [Fact]
    public void FindsByThumbprintInLowerCase() {
      X509Certificate2 certificate = this.files.AddNewToStore("CN=Thumbprint " + Guid.NewGuid());

      Assert.Equal(certificate.Thumbprint, Authenticode.FindCertificateByThumbprint(certificate.Thumbprint.ToLowerInvariant()).Thumbprint);
    }

    [Fact]
    public void SubjectWithSeveralMatchesGivesTheLatestWithAKey() {
      string name = "Several " + Guid.NewGuid();
      // The certificates are valid for 90, 60 and 30 days. The 90-day one lacks its private key,
      // so the 60-day one is expected: it is the latest-expiring certificate that can sign.
      this.files.AddToStore(TestFiles.CreateCertificate("CN=" + name, 90), withoutKey: true);
      X509Certificate2 latestWithKey = this.files.AddToStore(TestFiles.CreateCertificate("CN=" + name, 60));
      this.files.AddToStore(TestFiles.CreateCertificate("CN=" + name, 30));

      X509Certificate2 found = Authenticode.FindCertificateBySubject(name);

      Assert.Equal(latestWithKey.Thumbprint, found.Thumbprint);
    }

    [Fact]
    public void EmptyOrUnknownNamesThrow() {
      Assert.Throws<ArgumentException>(() => Authenticode.FindCertificateBySubject(""));
      Assert.Throws<ArgumentException>(() => Authenticode.FindCertificateByThumbprint(""));
      // This is a well-formed 40-hex-digit thumbprint that matches no added certificate. Only some
      // exception is required, not a particular type.
      Assert.ThrowsAny<Exception>(() => Authenticode.FindCertificateByThumbprint("00112233445566778899AABBCCDDEEFF00112233"));
    }
  }
}
