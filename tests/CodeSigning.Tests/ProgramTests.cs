/*
 * Runs Program.Main as the command line would and checks its exit code and console output. A usage
 * case has no options, and a signing case feeds a store certificate's subject and a copied PE file
 * through the option syntax. The signed result is then checked with osslsigncode.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CodeSigning.Tests {
  public class ProgramTests : IDisposable {
    private readonly TestFiles files = new TestFiles();

    public void Dispose() {
      this.files.Dispose();
    }

    /// <summary>
    /// Console.Out is restored in finally, so a throwing Main cannot leave later tests writing into
    /// this StringWriter. Only standard output is captured, so messages that Main writes to
    /// Console.Error never appear in output.
    /// </summary>
    private static int Run(string[] args, out string output) {
      TextWriter standardOutput = Console.Out;
      StringWriter writer = new StringWriter();
      Console.SetOut(writer);
      try {
        return Program.Main(args);
      } finally {
        Console.SetOut(standardOutput);
        output = writer.ToString();
      }
    }

    [Fact]
    public void WithoutOptionsPrintsUsageAndFails() {
      Assert.Equal(1, Run(new string[0], out string output));
      Assert.Contains("Usage", output);
    }

    /// <summary>
    /// The options are written around the placeholder splitter (see SettingsParserTests), so the
    /// subject and the file name avoid it.
    /// </summary>
    [Fact]
    public void SignsTheFileWithTheCertificateOfTheSubject() {
      string subject = "Signer " + Random.Shared.Next();
      X509Certificate2 certificate = this.files.AddNewToStore("CN=" + subject);
      string file = this.files.CopyOfProgram("signed.exe");

      // Each option is built as A() followed by the name, and its value is the next argument. The
      // success message names the file, which the next assert looks for.
      Assert.Equal(0, Run(new[] { Messages.A() + "file", file, Messages.A() + "subject", subject }, out string output));

      Assert.Contains(file, output);
      Assert.Contains("Signature verification: ok", TestFiles.Verify(file, "-CAfile", this.files.WritePem(certificate)));
    }
  }
}
