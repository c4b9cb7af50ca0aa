using System.Net;
using System.Text;
using System.Web;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Communication.Email;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Managers.Communication.Emails;
using DalriNex.MiveRen.JobCode.Managers.User;
using DalriNex.MiveRen.JobCode.Services.Emails;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace DalriNex.MiveRen.Tests;

public class EmailTests
{
    /// <summary>
    /// Reads through a fresh context so it sees what Sender saved from its own context; Single also
    /// asserts that exactly one email is queued.
    /// </summary>
    private static Email QueuedEmail(TestHost host)
        => host.Fresh<EvoDbContext>().Emails.Include(e => e.Recipients).Single();

    /// <summary>
    /// Each run gets its own settings provider and context. The tests expect true even when
    /// delivery fails, so outcomes are checked on the stored flags.
    /// </summary>
    private static Task<bool> RunSender(TestHost host)
        => new Sender(host.Fresh<EmailSettingsProvider>(), host.Fresh<EvoDbContext>(), host.Get<ILogger<EmailWorker>>()).Execute();

    [Fact]
    public async Task Reset_request_queues_the_ResetPassword_template_with_its_link()
    {
        using var host = new TestHost();
        var user = host.CreateUser("mailuser");

        await host.Fresh<UsersManager>().RequestResetPasswordToken("mailuser@example.com");

        var token = host.Fresh<EvoDbContext>().Users.Single(u => u.Id == user.Id).PasswordRequestToken;
        var email = QueuedEmail(host);
        Assert.True(email.IsTechnical);
        Assert.False(email.Sent);
        Assert.Equal("mailuser@example.com", Assert.Single(email.Recipients).To);
        Assert.Contains("<h1>Hello Firstmailuser Lastmailuser</h1>", email.Body);
        // The token is URL-encoded in the link, while CheckResetPasswordToken below takes it raw.
        Assert.Contains($"href=\"http://localhost/reset-password?token={HttpUtility.UrlEncode(token)}\"", email.Body);
        Assert.Equal(user.Id, host.Fresh<UsersManager>().CheckResetPasswordToken(token).Id);
    }

    [Fact]
    public async Task Notifications_queue_their_templates()
    {
        using var host = new TestHost();
        var user = host.CreateUser("mailuser");
        var emails = host.Get<EmailsManager>();

        Assert.True(await emails.NotifyUserAccountCreated(user, 1));
        // The first notification with a link gives the user a reset token, which the first body's
        // link carries.
        Assert.NotNull(user.PasswordRequestToken);
        Assert.True(await emails.NotifyUserAccountCreated(user, 1, noLink: true));
        Assert.True(await emails.NotifyUserChangeFromAdmin(host.Get<EvoDbContext>().Users.Find(1L), 1));
        // A null user queues nothing and returns false, so three emails are stored in all, read
        // back in Id order.
        Assert.False(await emails.NotifyUserChangeFromAdmin(null, 1));

        var bodies = host.Fresh<EvoDbContext>().Emails.OrderBy(e => e.Id).Select(e => e.Body).ToList();
        Assert.Equal(3, bodies.Count);
        Assert.Contains("<strong>mailuser / mailuser@example.com</strong>", bodies[0]);
        Assert.Contains($"<a href=\"http://localhost/reset-password?token={HttpUtility.UrlEncode(user.PasswordRequestToken)}\"", bodies[0]);
        Assert.DoesNotContain("reset-password", bodies[1]);
        Assert.Contains("a été modifié par un administrateur", bodies[2]);
    }

    [Fact]
    public async Task Sender_delivers_over_STARTTLS_and_marks_sent()
    {
        using var smtp = new SmtpTestServer();
        using var host = new TestHost($"--DefaultEmailSettings:SMTP_port={smtp.Port}");
        host.CreateUser("mailuser");
        await host.Fresh<UsersManager>().RequestResetPasswordToken("mailuser@example.com");

        Assert.True(await RunSender(host));

        // Each captured message gives its envelope recipients, whether STARTTLS was on, and the
        // raw DATA text, which MimeKit parses below.
        var (recipients, overTls, data) = Assert.Single(smtp.Messages);
        Assert.True(overTls);
        Assert.Equal(["mailuser@example.com"], recipients);
        var message = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data)));
        Assert.Equal("no-reply@localhost", message.From.Mailboxes.Single().Address);
        Assert.Contains("Réinitialiser votre mot de passe", message.Subject);
        Assert.Contains("href=\"http://localhost/reset-password?token=", message.HtmlBody);

        var email = QueuedEmail(host);
        Assert.True(email.Sent);
        Assert.False(email.Error);
        Assert.True(email.Recipients.Single().Sent);
        // A second run finds the email already sent and delivers nothing more.
        Assert.True(await RunSender(host));
        Assert.Single(smtp.Messages);
    }

    [Fact]
    public async Task Sender_goes_through_the_API_when_SendBySMTP_is_false()
    {
        var url = $"http://127.0.0.1:{TestHost.FreeLoopbackPort()}/v3/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var output = new StringWriter();
        using var stop = new CancellationTokenSource();
        var serving = BrevoApiStandIn.Program.Serve(listener, "test-key", output, stop.Token);
        // BasePath is set on the process-wide default configuration, so later API calls in this
        // process go to this listener.
        brevo_csharp.Client.Configuration.Default.BasePath = url;

        using var host = new TestHost("--DefaultEmailSettings:SendBySMTP=false", "--DefaultEmailSettings:ApiProvider_API_Key=test-key");
        host.CreateUser("mailuser");
        await host.Fresh<UsersManager>().RequestResetPasswordToken("mailuser@example.com");

        Assert.True(await RunSender(host));
        stop.Cancel();
        // Awaiting the cancelled server task makes sure it has stopped before its output is read.
        await serving;

        var received = output.ToString();
        Assert.Contains("From: MiveRen <no-reply@localhost>", received);
        Assert.Contains("To: mailuser@example.com", received);
        Assert.Contains("Réinitialiser votre mot de passe", received);
        Assert.Contains("href=\"http://localhost/reset-password?token=", received);
        var email = QueuedEmail(host);
        Assert.True(email.Sent);
        Assert.True(email.Recipients.Single().Sent);
    }

    private static Email Queue(TestHost host, string body, List<string> to, params List<EmailAttachment> attachments)
    {
        var db = host.Fresh<EvoDbContext>();
        // Every address becomes a recipient linked to user 1, and the attachments are passed
        // through as given.
        var email = new Email { Subject = "Report", Body = body, Recipients = to.Select(address => new EmailRecipient { UserAssociated = db.Users.Find(1L), To = address }).ToList(), Attachments = attachments };
        db.Emails.Add(email);
        // Saving sets the email's Id, which the attachment test uses to build the upload path.
        db.SaveChanges(1);
        return email;
    }

    [Fact]
    public async Task Sender_attaches_the_files_from_the_upload_folder_and_releases_them()
    {
        using var smtp = new SmtpTestServer();
        // Ends with a slash because the path below is built by appending the email's Id to it.
        var uploads = Directory.CreateTempSubdirectory().FullName + "/";
        using var host = new TestHost($"--DefaultEmailSettings:SMTP_port={smtp.Port}", $"--DefaultEmailSettings:UploadDir={uploads}");
        var email = Queue(host, "<p>Attached</p>", ["reader@example.com"], new EmailAttachment { File = "report.txt", Size = 6 });
        // The file sits in a subfolder of the upload folder named after the email's Id.
        var file = Directory.CreateDirectory(uploads + email.Id).FullName + "/report.txt";
        File.WriteAllText(file, "report");

        Assert.True(await RunSender(host));

        Assert.True(QueuedEmail(host).Sent);
        var message = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(Assert.Single(smtp.Messages).data)));
        Assert.Equal("report.txt", Assert.IsType<MimePart>(Assert.Single(message.Attachments)).FileName);
        // Opening with FileShare.None throws if a handle on the file is still open, so this checks
        // that sending released it.
        using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        Directory.Delete(uploads, true);
    }

    [Fact]
    public async Task A_failed_recipient_keeps_the_email_in_error_and_only_it_is_tried_again()
    {
        using var smtp = new SmtpTestServer();
        using var host = new TestHost($"--DefaultEmailSettings:SMTP_port={smtp.Port}");
        // The trailing semicolon makes the second address fail while the first is delivered.
        Queue(host, "<p>Hello</p>", ["good@example.com", "bad@example.com;"]);

        Assert.True(await RunSender(host));
        // The second run retries only the failed recipient, which fails again, so the good address
        // receives a single message.
        Assert.True(await RunSender(host));

        var email = QueuedEmail(host);
        Assert.False(email.Sent);
        Assert.True(email.Error);
        Assert.Equal([(true, false), (false, true)], email.Recipients.OrderBy(r => r.Id).Select(r => (r.Sent, r.Error)));
        Assert.Equal(["good@example.com"], Assert.Single(smtp.Messages).recipients);
    }

    [Fact]
    public async Task Failed_send_marks_the_email_in_error()
    {
        // An invalid sender address makes the send fail.
        using var host = new TestHost("--DefaultEmailSettings:SenderFrom=not an address");
        host.CreateUser("mailuser");
        await host.Fresh<UsersManager>().RequestResetPasswordToken("mailuser@example.com");

        Assert.True(await RunSender(host));

        var email = QueuedEmail(host);
        Assert.False(email.Sent);
        Assert.True(email.Error);
        // The failure time is stamped along with the error flag.
        Assert.NotNull(email.ErrorOn);
        Assert.False(email.Recipients.Single().Sent);
    }
}
