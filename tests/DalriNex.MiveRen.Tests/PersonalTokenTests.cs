/*
 * Tests PersonnalTokenManager on a user holding READER (USER_READ and ROLE_READ). A token is given
 * back once in raw form and later resolved to the grants it may still use. Those grants are the
 * ones listed at creation, or all the user's grants when none are listed, and a grant the user has
 * lost is dropped from the token. Revoked, expired and unknown tokens resolve to null.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Users.PersonalTokens;
using DalriNex.MiveRen.JobCode;
using DalriNex.MiveRen.JobCode.Managers.User;
using DalriNex.MiveRen.JobCode.Managers.Users;
using Microsoft.EntityFrameworkCore;
using RoleCreate = DalriNex.MiveRen.JobCode.Models.Users.Role.Create;
using TokenCreate = DalriNex.MiveRen.JobCode.Models.Users.PersonalTokens.Create;

namespace DalriNex.MiveRen.Tests;

public class PersonalTokenTests : IDisposable
{
    private readonly TestHost _host = new();
    private readonly long _userId;

    public PersonalTokenTests()
    {
        _host.Get<RolesManager>().CreateRole(new RoleCreate { Code = "READER", Label = "Reader", Level = 5, Grants = ["USER_READ", "ROLE_READ"] }, 1);
        _userId = _host.CreateUser("tokenuser", "READER").Id;
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Tokens are created by user 1, the superadmin, for the test user.
    /// </summary>
    private (string raw, Token token) Create(string name, string[] grants = null, DateTime? expiresAt = null)
        => _host.Fresh<PersonnalTokenManager>().Create(new TokenCreate { UserId = _userId, Name = name, Grants = grants, ExpiresAt = expiresAt }, 1);

    [Fact]
    public async Task Created_token_gives_its_grants_and_user()
    {
        var (raw, token) = Create("all");
        // Only the first four characters are kept in clear, and the stored hash does not contain
        // the raw token.
        Assert.Equal(raw[..4], token.TokenFirstChars);
        Assert.DoesNotContain(raw, token.TokenHash);

        Assert.Equal(["ROLE_READ", "USER_READ"], _host.Fresh<PersonnalTokenManager>().GetGrants(raw)!.Order());

        // Validation also stamps LastUsedAt on the token, checked below.
        var result = await _host.Fresh<PersonnalTokenManager>().ValidateAndGetTokenWithUser(raw);
        Assert.NotNull(result);
        Assert.Equal(_userId, result.Value.user.Id);
        Assert.Equal(["ROLE_READ", "USER_READ"], result.Value.grants.Order());
        Assert.NotNull(_host.Fresh<EvoDbContext>().Set<Token>().Single(t => t.Id == token.Id).LastUsedAt);

        // A token created with a list of grants gets only those.
        var (named, _) = Create("named", ["USER_READ"]);
        Assert.Equal(["USER_READ"], _host.Fresh<PersonnalTokenManager>().GetGrants(named));
    }

    [Fact]
    public async Task Revoked_expired_or_unknown_token_gives_null()
    {
        var (revoked, revokedToken) = Create("revoked");
        _host.Fresh<PersonnalTokenManager>().Revoke(revokedToken.Id, 1);
        // Expired a minute ago; the unknown string was never issued.
        var (expired, _) = Create("expired", expiresAt: DateTime.UtcNow.AddMinutes(-1));

        foreach (var raw in new[] { revoked, expired, "unknown-token" })
        {
            Assert.Null(_host.Fresh<PersonnalTokenManager>().GetGrants(raw));
            Assert.Null(await _host.Fresh<PersonnalTokenManager>().ValidateAndGetTokenWithUser(raw));
        }
    }

    [Fact]
    public async Task Token_is_narrowed_to_the_grants_the_user_still_has()
    {
        var (raw, token) = Create("both", ["USER_READ", "ROLE_READ"]);
        _host.Fresh<RolesManager>().RemoveGrantToRole("READER", "ROLE_READ", 1);
        // ROLE_READ is removed from the user's only role, so it drops out of the token's grants.
        Assert.Equal(["USER_READ"], _host.Fresh<PersonnalTokenManager>().GetGrants(raw));

        var result = await _host.Fresh<PersonnalTokenManager>().ValidateAndGetTokenWithUser(raw);
        Assert.Equal(["USER_READ"], result!.Value.grants);
        // After these calls the stored token holds only USER_READ as well, so the narrowing is
        // saved, not only applied on read.
        Assert.Equal(["USER_READ"], _host.Fresh<EvoDbContext>().Set<Token>().Include(t => t.Grants).Single(t => t.Id == token.Id).Grants.Select(g => g.Code));
    }

    [Fact]
    public void ListByUserId_filters_and_names_the_creator()
    {
        Create("alpha");
        var (_, beta) = Create("beta");
        _host.Fresh<PersonnalTokenManager>().Revoke(beta.Id, 1);
        Create("gamma", expiresAt: DateTime.UtcNow.AddDays(-1));
        var tokens = _host.Fresh<PersonnalTokenManager>();

        Assert.Equal(["alpha", "beta", "gamma"], tokens.ListByUserId(_userId).Select(t => t.Name).Order());
        // The flags filter on revocation and expiry, and the name filter matches part of the name
        // without regard to case.
        Assert.Equal(["beta"], tokens.ListByUserId(_userId, isRevoked: true).Select(t => t.Name));
        Assert.Equal(["alpha"], tokens.ListByUserId(_userId, name: "ALP").Select(t => t.Name));
        Assert.Equal(["gamma"], tokens.ListByUserId(_userId, isExpired: true).Select(t => t.Name));
        // isExpired: false keeps the revoked token, so expiry and revocation are filtered
        // separately.
        Assert.Equal(["alpha", "beta"], tokens.ListByUserId(_userId, isExpired: false).Select(t => t.Name).Order());
        // CreatorName is the full name of user 1, who created every token.
        Assert.All(tokens.ListByUserId(_userId), t => Assert.Equal("Super Admin Default", t.CreatorName));
        Assert.Empty(tokens.ListByUserId(1));
    }

    [Fact]
    public void RevokeOwn_refuses_another_users_token_as_not_found()
    {
        var (raw, token) = Create("mine");

        // Revoking another user's token through RevokeOwn is reported as not found rather than
        // denied.
        var error = Assert.Throws<JobException>(() => _host.Fresh<PersonnalTokenManager>().RevokeOwn(token.Id, 1));
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, error.Type);

        _host.Fresh<PersonnalTokenManager>().RevokeOwn(token.Id, _userId);
        Assert.Null(_host.Fresh<PersonnalTokenManager>().GetGrants(raw));
    }
}
