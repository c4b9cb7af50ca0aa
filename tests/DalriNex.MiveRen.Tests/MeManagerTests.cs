/*
 * Tests MeManager on a user's own account. The user "me" holds READER (level 5, USER_READ and
 * ROLE_READ) and AUDITOR (level 6, USER_READ). So FetchMyGrants has to merge the grants of both
 * roles and keep USER_READ once.
 */
using DalriNex.MiveRen.JobCode;
using DalriNex.MiveRen.JobCode.Managers.User;
using MeUpdate = DalriNex.MiveRen.JobCode.Models.Users.User.Me.Update;
using RoleCreate = DalriNex.MiveRen.JobCode.Models.Users.Role.Create;
using static DalriNex.MiveRen.Tests.TestHost;

namespace DalriNex.MiveRen.Tests;

public class MeManagerTests : IDisposable
{
    private readonly TestHost _host = new();
    private readonly long _meId;

    public MeManagerTests()
    {
        _host.Fresh<RolesManager>().CreateRole(new RoleCreate { Code = "READER", Label = "Reader", Level = 5, Grants = ["USER_READ", "ROLE_READ"] }, 1);
        _host.Fresh<RolesManager>().CreateRole(new RoleCreate { Code = "AUDITOR", Label = "Auditor", Level = 6, Grants = ["USER_READ"] }, 1);
        _meId = _host.CreateUser("me", "READER", "AUDITOR").Id;
    }

    public void Dispose() => _host.Dispose();

    private MeManager Me => _host.Fresh<MeManager>();

    [Fact]
    public void Fetch_me_my_roles_and_my_grants()
    {
        Assert.Equal("me", Me.FetchMe(_meId).Identifier);
        Assert.Equal(["AUDITOR", "READER"], Me.FetchMyRoles(_meId).Select(r => r.Code).Order());
        Assert.Equal(["ROLE_READ", "USER_READ"], Me.FetchMyGrants(_meId).Select(g => g.Code).Order());
        // An unknown user id gives RESSOURCE_NOT_FOUND.
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => Me.FetchMyGrants(999)));
    }

    [Fact]
    public void Update_me_and_my_password()
    {
        _host.CreateUser("other");
        var taken = new MeUpdate { Email = "other@example.com", FirstName = "Me", LastName = "Myself" };
        // The email already belongs to the user "other", so the update is refused as CONFLICT.
        Assert.Equal(JobException.TypeError.CONFLICT, ErrorOf(() => Me.UpdateMe(taken, _meId)));

        // Changing the email moves the login as well: the new address works below and the old one
        // is refused.
        Me.UpdateMe(new MeUpdate { Email = "alicia@example.org", FirstName = "Me", LastName = "Myself", Password = "Mine123!" }, _meId);
        var me = Me.FetchMe(_meId);
        Assert.Equal(("alicia@example.org", "Me Myself"), (me.Email, me.GetFullName(false, " ")));
        Assert.Equal(_meId, _host.Fresh<UsersManager>().GetUserByIdentifierPassword("alicia@example.org", "Mine123!").Id);
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => _host.Fresh<UsersManager>().GetUserByIdentifierPassword("me@example.com", "Mine123!")));

        // A password the rules refuse gives MODEL_ERROR; the one after it passes and works with
        // the identifier.
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Me.UpdateMyPassword(_meId, "weakpass")));
        Me.UpdateMyPassword(_meId, "Again123!");
        Assert.Equal(_meId, _host.Fresh<UsersManager>().GetUserByIdentifierPassword("me", "Again123!").Id);
    }
}
