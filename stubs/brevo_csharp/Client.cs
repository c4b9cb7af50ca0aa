// Stand-in for the brevo_csharp client package, which the NuGet registry here does not serve. It
// holds only what the project calls: the process-wide configuration with its API keys, and the
// address of the API, read from the BREVO_API_URL environment variable.
namespace brevo_csharp.Client;

public class Configuration
{
    public static Configuration Default { get; } = new Configuration();

    public Dictionary<string, string> ApiKey { get; } = new Dictionary<string, string>();

    /// <summary>
    /// Base address of the API, such as http://127.0.0.1:8090/v3; null when the variable is unset.
    /// </summary>
    public string BasePath { get; set; } = Environment.GetEnvironmentVariable("BREVO_API_URL");

    public void AddApiKey(string key, string value)
    {
        ApiKey[key] = value;
    }
}
