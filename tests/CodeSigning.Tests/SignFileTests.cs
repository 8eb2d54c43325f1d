/*
 * Calls Authenticode.SignFile directly and checks three things. The signed files must verify with
 * osslsigncode. Every rejected input must throw and leave the file byte-for-byte unchanged.
 * Repeated failing calls must not leak native heap, measured with glibc's mallinfo2.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CodeSigning.Tests {
  public class SignFileTests : IDisposable {
    private readonly TestFiles files = new TestFiles();

    public void Dispose() {
      this.files.Dispose();
    }

    [Fact]
    public void SignedFileVerifiesWithItsHashAndDescription() {
      X509Certificate2 certificate = this.files.AddNewToStore("CN=Sign " + Guid.NewGuid());
      string pem = this.files.WritePem(certificate);
      string sha256File = this.files.CopyOfProgram("sha256.dll");
      string sha1File = this.files.CopyOfProgram("sha1.dll");

      // The arguments are file, certificate, no timestamp URL, rfc3161 off, description flag and
      // text, URL, then hash 1 and timestamp hash 1, which is SHA-256 by the numbering shown in
      // Program's usage text, and append off.
      Authenticode.SignFile(sha256File, certificate, null, false, true, "Test Tool", "https://example.test/tool", 1, 1, false);
      Authenticode.SignFile(sha1File, certificate, null, false, false, null, null, 0, 1, false);

      string sha256Report = TestFiles.Verify(sha256File, "-CAfile", pem);
      Assert.Contains("Signature verification: ok", sha256Report);
      Assert.Contains("Message digest algorithm  : SHA256", sha256Report);
      Assert.Contains("Test Tool", sha256Report);
      Assert.Contains("https://example.test/tool", sha256Report);
      string sha1Report = TestFiles.Verify(sha1File, "-CAfile", pem);
      Assert.Contains("Signature verification: ok", sha1Report);
      Assert.Contains("Message digest algorithm  : SHA1", sha1Report);
      Assert.DoesNotContain("Test Tool", sha1Report);
    }

    [Fact]
    public void RejectedFilesAreLeftAsTheyWere() {
      X509Certificate2 certificate = this.files.AddNewToStore("CN=Reject " + Guid.NewGuid());
      string program = this.files.CopyOfProgram("program.dll");
      string readOnly = this.files.CopyOfProgram("read-only.dll");
      File.SetAttributes(readOnly, FileAttributes.ReadOnly);
      string text = Path.Combine(this.files.Folder, "notes.txt");
      File.WriteAllText(text, "not a program");

      // An empty path must give ArgumentException, and a missing file must give
      // FileNotFoundException. Neither check compares file bytes, because there is no file to
      // compare.
      Assert.Throws<ArgumentException>(() => Authenticode.SignFile("", certificate, null, false, false, null, null, 1, 1, false));
      Assert.Throws<FileNotFoundException>(() => Authenticode.SignFile(Path.Combine(this.files.Folder, "missing.dll"), certificate, null, false, false, null, null, 1, 1, false));
      AssertRejected<IOException>(readOnly, certificate);
      // Reloading the certificate from RawData yields a copy without its private key, which must
      // fail with CryptographicException.
      AssertRejected<CryptographicException>(program, X509CertificateLoader.LoadCertificate(certificate.RawData));
      AssertRejected<Exception>(program, TestFiles.CreateCertificate("CN=Not in the store", 30));
      AssertRejected<Exception>(text, certificate);
    }

    [Fact]
    public void SigningFreesItsNativeMemory() {
      X509Certificate2 certificate = TestFiles.CreateCertificate("CN=Not in the store", 30);
      string program = this.files.CopyOfProgram("program.dll");
      Action sign = () => Assert.ThrowsAny<Exception>(() => Authenticode.SignFile(program, certificate, null, false, true, "Test Tool", "https://example.test/tool", 1, 1, false));
      // One call is made before the baseline is taken, so one-time allocations of the first call
      // are not counted as growth over the 5000 measured calls.
      sign();
      long before = (long)mallinfo2().InUse;
      for (int i = 0; i < 5000; i++)
        sign();
      // Each call allocates some 400 bytes of native strings and structs, all to be freed again;
      // the tests that run beside this one leave far less than the limit.
      Assert.InRange((long)mallinfo2().InUse - before, long.MinValue, 500000);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MallocInfo {
      /// <summary>
      /// The ten pointer-sized fields follow glibc's struct mallinfo2 in order, so InUse lands on
      /// the bytes currently allocated by malloc.
      /// </summary>
      public UIntPtr Arena, Chunks, FastChunks, MappedChunks, MappedBytes, Unused, FastBytes, InUse, Free, Top;
    }

    [DllImport("libc")]
    private static extern MallocInfo mallinfo2();

    /// <summary>
    /// The bytes are read before the call and compared after it, so the assertion fails if a
    /// rejected signing wrote anything to the file.
    /// </summary>
    private static void AssertRejected<T>(string path, X509Certificate2 certificate) where T : Exception {
      byte[] before = File.ReadAllBytes(path);
      Assert.Throws<T>(() => Authenticode.SignFile(path, certificate, null, false, false, null, null, 1, 1, false));
      Assert.Equal(before, File.ReadAllBytes(path));
    }
  }
}
