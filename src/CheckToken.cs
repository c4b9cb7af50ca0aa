using Newtonsoft.Json.Linq;
using System.Text;

/// <summary>
/// Classe du jeton de vérification utilisé lors de l'échange de nouveaau mot de passe par exemple.
/// </summary>
public class CheckToken
{
    /// <summary>
    /// Id du jeton de vérification.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Date limite d'utilisation du jeton.
    /// </summary>
    public DateTime ValidUntil { get; set; } = DateTime.UtcNow.AddMinutes(15);

    /// <summary>
    /// The minute count may be zero or negative, which makes a token that is already expired.
    /// </summary>
    public CheckToken(int minute)
    {
        ValidUntil = DateTime.UtcNow.AddMinutes(minute);
    }

    /// <summary>
    /// Convertit le jeton en base64.
    /// </summary>
    public string ToBase64()
    {
        // Serialises the public properties (Id, ValidUntil) to JSON, then encodes the UTF-8 bytes
        // as base64.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(JObject.FromObject(this).ToString()));
    }
    /// <summary>
    /// Convertit le jeton base64 en objet CheckToken.
    /// </summary>
    public static CheckToken FromBase64(string token)
    {
        // Throws FormatException when the input is not valid base64, and a JSON parse error when
        // the decoded text is not JSON.
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(token));
        return JObject.Parse(json).ToObject<CheckToken>();
    }
    /// <summary>
    /// Vérifie si le jeton est encore valide.
    /// </summary>
    public static bool IsValid(string token)
    {
        var checkToken = CheckToken.FromBase64(token);
        // Compares against UtcNow, so ValidUntil must stay in UTC across the round trip.
        return (checkToken != null && checkToken.ValidUntil > DateTime.UtcNow);
    }
}
