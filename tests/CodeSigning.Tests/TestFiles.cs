using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CodeSigning.Tests {
  /// <summary>
  /// Certificates made for a test and added to CurrentUser\My, files to sign in a folder of its
  /// own, and osslsigncode's verdict on a file. Dispose removes them all.
  /// </summary>
  public sealed class TestFiles : IDisposable {
    private readonly List<X509Certificate2> added = new List<X509Certificate2>();
    /// <summary>Its name is free of the placeholder splitter, so ProgramTests can pass paths in it.</summary>
    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "signing-" + Random.Shared.NextInt64())).FullName;

    public static X509Certificate2 CreateCertificate(string subject, int daysValid) {
      using (RSA key = RSA.Create(2048)) {
        CertificateRequest request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(daysValid));
      }
    }

    /// <summary>Adds the certificate to CurrentUser\My, with its key unless withoutKey is set.</summary>
    public X509Certificate2 AddToStore(X509Certificate2 certificate, bool withoutKey = false) {
      if (withoutKey)
        certificate = X509CertificateLoader.LoadCertificate(certificate.RawData);
      using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
      }
      this.added.Add(certificate);
      return certificate;
    }

    public X509Certificate2 AddNewToStore(string subject) {
      return this.AddToStore(CreateCertificate(subject, 30));
    }

    /// <summary>A copy of the built CodeSigning.dll, a PE file to sign.</summary>
    public string CopyOfProgram(string name) {
      string path = Path.Combine(this.Folder, name);
      File.Copy(typeof(Authenticode).Assembly.Location, path);
      return path;
    }

    public string WritePem(X509Certificate2 certificate) {
      string path = Path.Combine(this.Folder, certificate.Thumbprint + ".pem");
      File.WriteAllText(path, certificate.ExportCertificatePem());
      return path;
    }

    public static string Verify(string file, params string[] options) {
      ProcessStartInfo start = new ProcessStartInfo("osslsigncode") { RedirectStandardOutput = true, RedirectStandardError = true };
      start.ArgumentList.Add("verify");
      foreach (string option in options)
        start.ArgumentList.Add(option);
      start.ArgumentList.Add("-in");
      start.ArgumentList.Add(file);
      using (Process process = Process.Start(start)) {
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
      }
    }

    public void Dispose() {
      using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
        store.Open(OpenFlags.ReadWrite);
        foreach (X509Certificate2 certificate in this.added)
          store.Remove(certificate);
      }
      Directory.Delete(this.Folder, true);
    }
  }
}
