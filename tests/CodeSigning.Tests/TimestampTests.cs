/*
 * Signs a file against a local timestamp server run by timestamp_server.py, then checks that
 * osslsigncode accepts the timestamp against the server's certificate. It also checks that signing
 * fails when no server listens on the given port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CodeSigning.Tests {
  public class TimestampTests : IDisposable {
    private readonly TestFiles files = new TestFiles();

    public void Dispose() {
      this.files.Dispose();
    }

    private static int FreeLoopbackPort() {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    [Fact]
    public void SignedFileGetsAVerifiedTimestamp() {
      X509Certificate2 certificate = this.files.AddNewToStore("CN=Timestamp " + Guid.NewGuid());
      string file = this.files.CopyOfProgram("stamped.dll");
      string tsaCertificate = Path.Combine(this.files.Folder, "tsa.pem");
      int port = FreeLoopbackPort();
      ProcessStartInfo start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
      start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "timestamp_server.py"));
      start.ArgumentList.Add(port.ToString());
      // The test never writes tsa.pem or tsa.key itself. The script is given their paths, and
      // tsa.pem is later handed to osslsigncode as the timestamp root.
      start.ArgumentList.Add(tsaCertificate);
      start.ArgumentList.Add(Path.Combine(this.files.Folder, "tsa.key"));
      using (Process server = Process.Start(start)) {
        try {
          // Signing waits for the server's "listening" line, so the timestamp request is not sent
          // before the server accepts connections.
          Assert.Equal("listening", server.StandardOutput.ReadLine());

          Authenticode.SignFile(file, certificate, "http://127.0.0.1:" + port + "/", false, false, null, null, 1, 1, false);
        } finally {
          // The server is killed in finally, so a failed assertion or signing call does not leave
          // the Python process running.
          server.Kill();
          server.WaitForExit();
        }
      }

      string report = TestFiles.Verify(file, "-CAfile", this.files.WritePem(certificate), "-TSA-CAfile", tsaCertificate);
      Assert.Contains("Timestamp Server Signature verification: ok", report);
    }

    [Fact]
    public void TimestampServerThatIsNotThereMakesSigningFail() {
      X509Certificate2 certificate = this.files.AddNewToStore("CN=No timestamp " + Guid.NewGuid());
      string file = this.files.CopyOfProgram("unstamped.dll");

      // Assert.Throws demands exactly System.Exception, so a failed connection to the unused port
      // must surface as that type and not as a subclass.
      Assert.Throws<Exception>(() => Authenticode.SignFile(file, certificate, "http://127.0.0.1:" + FreeLoopbackPort() + "/", false, false, null, null, 1, 1, false));
    }
  }
}
