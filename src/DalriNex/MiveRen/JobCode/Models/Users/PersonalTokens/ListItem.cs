using DalriNex.MiveRen.Context.Users.PersonalTokens;
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Users.PersonalTokens;


/// <summary>
/// Represents an item in a list of personal tokens.
/// </summary>
public class ListItem
{
    /// <summary>
    /// Gets or sets the identifier of the personal token.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the name of the personal token.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Gets or sets the creation date and time of the personal token.
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets the first characters of the token.
    /// </summary>
    public string TokenFirstChars { get; set; } = "";

    /// <summary>
    /// Gets or sets the last characters of the token.
    /// </summary>
    public string TokenLastChars { get; set; } = "";

    /// <summary>
    /// Gets or sets the name of the creator of the personal token.
    /// </summary>
    public string? CreatorName { get; set; }

    /// <summary>
    /// Gets or sets the expiration date and time of the personal token.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the personal token is revoked.
    /// </summary>
    public bool IsRevoked { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListItem"/> class.
    /// </summary>
    public ListItem() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListItem"/> class with the specified token and creator name.
    /// </summary>
    /// <param name="token">The personal token.</param>
    /// <param name="creatorName">The name of the creator of the personal token.</param>
    public ListItem(Token token, string? creatorName = null)
    {
        // Only the first and last characters of the token are kept, so a list never holds the full
        // token.
        Id = token.Id;
        Name = token.Name;
        CreatedAt = token.CreatedAt;
        TokenFirstChars = token.TokenFirstChars;
        TokenLastChars = token.TokenLastChars;
        CreatorName = creatorName;
        ExpiresAt = token.ExpiresAt;
        IsRevoked = token.IsRevoked;
    }

    /// <summary>
    /// Gets the dummy list of items.
    /// </summary>
    public static List<ListItem> DummyList
    {
        // Each read of DummyList builds a new list with times relative to the current UTC time,
        // unlike the static samples elsewhere.
        get
        {
            return new List<ListItem>
            {
                new ListItem
                {
                    // The second entry shows a revoked token with no expiry date.
                    Id = 1,
                    Name = "My API Token",
                    CreatedAt = DateTime.UtcNow.AddDays(-30),
                    TokenFirstChars = "abc1",
                    TokenLastChars = "xyz9",
                    CreatorName = "John Doe",
                    ExpiresAt = DateTime.UtcNow.AddYears(1),
                    IsRevoked = false
                },
                new ListItem
                {
                    Id = 2,
                    Name = "CI/CD Token",
                    CreatedAt = DateTime.UtcNow.AddDays(-10),
                    TokenFirstChars = "def2",
                    TokenLastChars = "uvw8",
                    CreatorName = "Jane Smith",
                    ExpiresAt = null,
                    IsRevoked = true
                }
            };
        }
    }
}
