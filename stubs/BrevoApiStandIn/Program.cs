// Stand-in for the e-mail API server that the brevo_csharp client calls, which can't be had here.
// It listens on loopback, takes POST /v3/smtp/email with the api-key header, refuses a missing or
// wrong key, and prints each accepted e-mail. Start: dotnet run --project stubs/BrevoApiStandIn -- PORT API_KEY
using System.Net;
using System.Text;
using System.Text.Json;

namespace BrevoApiStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/v3/");
        listener.Start();
        Console.WriteLine($"E-mail API stand-in listening on http://127.0.0.1:{args[0]}/v3");
        await Serve(listener, args[1], Console.Out, CancellationToken.None);
    }

    /// <summary>
    /// Answers the listener's requests until the token is cancelled, writing each accepted e-mail
    /// to output.
    /// </summary>
    public static async Task Serve(HttpListener listener, string apiKey, TextWriter output, CancellationToken cancellationToken)
    {
        using var registration = cancellationToken.Register(listener.Stop);
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var (status, answer) = Handle(context.Request, apiKey, output);
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes, cancellationToken);
            context.Response.Close();
        }
    }

    private static (int status, string answer) Handle(HttpListenerRequest request, string apiKey, TextWriter output)
    {
        // This stub answers 404 to everything except a POST to /v3/smtp/email, while the Brevo API
        // serves many other endpoints under /v3.
        if (request.HttpMethod != "POST" || request.Url!.AbsolutePath.TrimEnd('/') != "/v3/smtp/email")
            return (404, "{\"message\":\"Not found\"}");
        if (request.Headers["api-key"] != apiKey)
            return (401, "{\"message\":\"Key not found\"}");

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        JsonElement email;
        try
        {
            // This stub accepts any well-formed JSON without checking that sender, recipients,
            // subject or content are present. The Brevo API answers 400 when a required field is
            // missing.
            email = JsonDocument.Parse(reader.ReadToEnd()).RootElement;
        }
        catch (JsonException)
        {
            return (400, "{\"message\":\"Invalid JSON\"}");
        }

        var messageId = Guid.NewGuid().ToString();
        lock (output)
        {
            output.WriteLine($"--- e-mail {messageId}");
            output.WriteLine($"From: {Address(email, "sender")}");
            output.WriteLine($"To: {Addresses(email, "to")}");
            output.WriteLine($"Cc: {Addresses(email, "cc")}");
            output.WriteLine($"Bcc: {Addresses(email, "bcc")}");
            output.WriteLine($"Reply-To: {Address(email, "replyTo")}");
            output.WriteLine($"Subject: {Text(email, "subject")}");
            output.WriteLine(Text(email, "htmlContent"));
            output.Flush();
        }
        return (201, $"{{\"messageId\":\"{messageId}\"}}");
    }

    private static string Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
    }

    private static string Address(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object)
            return "";
        var address = Text(value, "email");
        var displayName = Text(value, "name");
        return displayName == "" ? address : $"{displayName} <{address}>";
    }

    private static string Addresses(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            return "";
        return string.Join("; ", value.EnumerateArray().Select(a => Text(a, "email")));
    }
}
