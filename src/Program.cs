using System;
using System.Security.Cryptography.X509Certificates;

namespace CodeSigning {
  public static class Program {
    /// <summary>
    /// Signs one file with a certificate found by subject or thumbprint. Returns 0 on success and
    /// 1 on any failure or when the file or the certificate option is missing.
    /// </summary>
    public static int Main(string[] args) {
      SettingsParser settings = new SettingsParser(args);
      string file = settings.GetValue("file");
      string subject = settings.GetValue("subject");
      string thumbprint = settings.GetValue("thumbprint");
      if (file == null || (subject == null && thumbprint == null)) {
        Console.WriteLine("Usage: CodeSigning with the options file and subject or thumbprint; optional: timestamp (a URL), rfc3161,");
        Console.WriteLine("description and url, hash and timestamphash (0 SHA-1, 1 SHA-256, 2 SHA-384, 3 SHA-512), append.");
        return 1;
      }
      try {
        X509Certificate2 certificate = subject != null
          ? Authenticode.FindCertificateBySubject(subject)
          : Authenticode.FindCertificateByThumbprint(thumbprint);
        string description = settings.GetValue("description");
        Authenticode.SignFile(file, certificate, settings.GetValue("timestamp"), settings.GetValue("rfc3161") != null,
          description != null, description, settings.GetValue("url"), ParseHashAlgorithm(settings.GetValue("hash")),
          ParseHashAlgorithm(settings.GetValue("timestamphash")), settings.GetValue("append") != null);
        Console.WriteLine("Signed " + file + " with " + certificate.Subject);
        return 0;
      } catch (Exception ex) {
        Console.Error.WriteLine(ex.Message);
        return 1;
      }
    }

    /// <summary>
    /// An absent or unreadable number gives 1, which SignFile takes as its default, SHA-256.
    /// </summary>
    private static int ParseHashAlgorithm(string value) {
      int number;
      return int.TryParse(value, out number) ? number : 1;
    }
  }
}
