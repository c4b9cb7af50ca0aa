/*
 * Runs a small SMTP server on a loopback port for tests and records every message it accepts. The
 * constructor makes a self-signed certificate for localhost, points the process-wide certificate
 * check at it, starts the listener and accepts clients in a loop. Each client is served on its own
 * task, which answers EHLO, STARTTLS, RCPT, DATA and QUIT and acknowledges every other command
 * with 250 OK. Finished messages go into the shared Messages list under a lock, along with their
 * recipients and whether TLS was on.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DalriNex.MiveRen.Tests;

/// <summary>
/// An SMTP server on loopback for the tests: it offers STARTTLS with a self-signed certificate for
/// localhost, which SmtpClient is told to trust, and keeps each message it receives.
/// </summary>
public sealed class SmtpTestServer : IDisposable
{
    /// <summary>
    /// Port 0 makes the system choose a free port; Port reads it back from the started listener.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public X509Certificate2 Certificate { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public List<(List<string> recipients, bool overTls, string data)> Messages { get; } = new();

    public SmtpTestServer()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The certificate is exported with its private key and loaded again, so the server keeps
        // an instance of its own; the original is disposed when the constructor ends.
        Certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
#pragma warning disable SYSLIB0014
        // This callback is static for the whole process and accepts only a certificate whose hash
        // matches this server's.
        ServicePointManager.ServerCertificateValidationCallback = (_, presented, _, _) => presented?.GetCertHashString() == Certificate.GetCertHashString();
#pragma warning restore SYSLIB0014

        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    private void Serve(TcpClient client)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        bool overTls = false;
        var recipients = new List<string>();
        writer.WriteLine("220 localhost ESMTP");

        string line;
        while ((line = reader.ReadLine()) != null)
        {
            // Only the first word counts, so "MAIL FROM:<a@x>" becomes MAIL and falls through to
            // the 250 OK branch.
            var command = line.Split(' ')[0].ToUpperInvariant();
            if (command == "EHLO")
                writer.WriteLine(overTls ? "250 localhost" : "250-localhost\r\n250 STARTTLS");
            else if (command == "STARTTLS")
            {
                writer.WriteLine("220 Ready to start TLS");
                // The TLS stream wraps the raw stream, and new reader and writer replace the
                // plaintext ones, which would bypass encryption.
                var tls = new SslStream(stream);
                tls.AuthenticateAsServer(Certificate);
                stream = tls;
                reader = new StreamReader(stream, Encoding.ASCII);
                writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                overTls = true;
            }
            else if (command == "RCPT")
            {
                // Keeps the text between the first '<' and the first '>', so "RCPT TO:<a@x>"
                // stores "a@x".
                recipients.Add(line[(line.IndexOf('<') + 1)..line.IndexOf('>')]);
                writer.WriteLine("250 OK");
            }
            else if (command == "DATA")
            {
                writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                var data = new StringBuilder();
                // A line holding only "." ends the data, and a leading ".." loses one dot, which
                // undoes the client's dot-stuffing.
                while ((line = reader.ReadLine()) != null && line != ".")
                    data.Append(line.StartsWith("..") ? line[1..] : line).Append("\r\n");
                // Connections are served on parallel tasks, so writes to Messages are serialised
                // here.
                lock (Messages)
                    Messages.Add((recipients, overTls, data.ToString()));
                // A new list is started so the stored message keeps its own recipients.
                recipients = new List<string>();
                writer.WriteLine("250 OK");
            }
            else if (command == "QUIT")
            {
                writer.WriteLine("221 Bye");
                return;
            }
            else
                writer.WriteLine("250 OK");
        }
    }

    public void Dispose() => _listener.Stop();
}
