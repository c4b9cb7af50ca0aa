namespace DalriNex.MiveRen.Context.Users.PersonalTokens;

/// <summary>
/// A personal access token. Only its hash ("hash||salt") and its first and last characters are
/// stored.
/// </summary>
public class Token : AuditedEntity
{
    public long Id { get; set; }
    public long UserId { get; set; }
    public User User { get; set; }
    public string Name { get; set; }
    public string TokenHash { get; set; }
    public string TokenFirstChars { get; set; }
    public string TokenLastChars { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsRevoked { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public List<Grant> Grants { get; set; } = new List<Grant>();

    public bool IsValid()
    {
        return !IsRevoked && !Deleted && (ExpiresAt == null || ExpiresAt > DateTime.UtcNow);
    }
}
