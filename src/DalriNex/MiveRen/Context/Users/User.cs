namespace DalriNex.MiveRen.Context.Users;

public class User : AuditedEntity
{
    public long Id { get; set; }
    public string Identifier { get; set; }
    public string NormalizedIdentifier { get; set; }
    public string Email { get; set; }
    public string NormalizedEmail { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    /// <summary>
    /// Stored as "hash||salt".
    /// </summary>
    public string Password { get; set; }
    public bool CanLogIn { get; set; }
    public string PreferedLanguageNotifications { get; set; }
    public string PasswordRequestToken { get; set; }
    public DateTime? PasswordRequestedAt { get; set; }
    public DateTime? LastConnectionAt { get; set; }
    public List<Role> Roles { get; set; } = new List<Role>();

    public string GetFullName(bool lastNameFirst, string separator)
    {
        return lastNameFirst ? LastName + separator + FirstName : FirstName + separator + LastName;
    }

    /// <summary>
    /// The grants of all the user's roles, each once; the roles and their grants must be loaded.
    /// </summary>
    public List<Grant> GetGrants()
    {
        return Roles.SelectMany(r => r.Grants).Distinct().ToList();
    }
}
