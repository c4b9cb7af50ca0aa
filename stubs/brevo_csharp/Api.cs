// Stand-in for the brevo_csharp client package (see Client.cs): the transactional e-mail call,
// posted as JSON with the api-key header to the configured address.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using brevo_csharp.Client;
using brevo_csharp.Model;

namespace brevo_csharp.Api;

public class TransactionalEmailsApi
{
    private static readonly HttpClient _httpClient = new HttpClient();
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly Configuration _configuration;

    public TransactionalEmailsApi(Configuration configuration = null)
    {
        _configuration = configuration ?? Configuration.Default;
    }

    /// <summary>
    /// Posts the e-mail to {BasePath}/smtp/email; throws when no address is set or the API refuses
    /// the call.
    /// </summary>
    public async Task SendTransacEmailAsync(SendSmtpEmail sendSmtpEmail)
    {
        if (string.IsNullOrWhiteSpace(_configuration.BasePath))
            throw new InvalidOperationException("No API address: set BREVO_API_URL.");

        using var request = new HttpRequestMessage(HttpMethod.Post, _configuration.BasePath.TrimEnd('/') + "/smtp/email")
        {
            Content = JsonContent.Create(sendSmtpEmail, options: _jsonOptions)
        };
        if (_configuration.ApiKey.TryGetValue("api-key", out var apiKey))
            request.Headers.Add("api-key", apiKey);

        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
}
