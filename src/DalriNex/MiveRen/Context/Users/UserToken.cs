namespace DalriNex.MiveRen.Context.Users;

/// <summary>
/// A session token of a user; PurgeUserToken deletes it once both expiries are past.
/// </summary>
public class UserToken
{
    public long Id { get; set; }
    public DateTime AccessExpiresAt { get; set; }
    public DateTime RefreshExpiresAt { get; set; }
}
