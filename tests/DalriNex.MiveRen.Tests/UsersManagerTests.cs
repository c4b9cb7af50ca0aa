/*
 * Tests UsersManager against a fresh host for each test, with calls made both by the superadmin
 * (id 1) and by a level-5 manager. The constructor creates two roles, MANAGER at level 5 and
 * MEMBER at level 10, and a manager user. Every call goes through a new scope, so it reads only
 * what earlier calls saved. The tests cover creating users and logging in, conflicts and role
 * limits, visibility between levels, search and paging, updates and soft deletion, and the
 * one-time password reset token.
 */
using DalriNex.MiveRen.JobCode;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Managers.Technical;
using DalriNex.MiveRen.JobCode.Managers.User;
using DalriNex.MiveRen.JobCode.Models.MetaData;
using DalriNex.MiveRen.Context;
using RoleCreate = DalriNex.MiveRen.JobCode.Models.Users.Role.Create;
using UserCreate = DalriNex.MiveRen.JobCode.Models.Users.User.Create;
using UserUpdate = DalriNex.MiveRen.JobCode.Models.Users.User.Update;
using static DalriNex.MiveRen.Tests.TestHost;

namespace DalriNex.MiveRen.Tests;

/// <summary>
/// UsersManager as the superadmin (id 1) and as a manager: a level 5 role without CanAdminItself.
/// </summary>
public class UsersManagerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own host and database
    /// file.
    /// </summary>
    private readonly TestHost _host = new();
    private readonly long _managerId;

    public UsersManagerTests()
    {
        // MANAGER carries only USER_READ; MEMBER has no grants and sits at a higher level number.
        _host.Fresh<RolesManager>().CreateRole(new RoleCreate { Code = "MANAGER", Label = "Manager", Level = 5, Grants = ["USER_READ"] }, 1);
        _host.Fresh<RolesManager>().CreateRole(new RoleCreate { Code = "MEMBER", Label = "Member", Level = 10 }, 1);
        _managerId = _host.CreateUser("manager", "MANAGER").Id;
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// A new scope and manager on each access, so no tracked entities are shared between calls.
    /// </summary>
    private UsersManager Users => _host.Fresh<UsersManager>();

    [Fact]
    public void CreateUser_then_log_in_by_identifier_or_email()
    {
        var user = _host.CreateUser("jdoe", "MEMBER");
        // The identifier is stored in capitals as NormalizedIdentifier, and CreatedBy is the
        // caller id, 1.
        Assert.Equal("JDOE", user.NormalizedIdentifier);
        Assert.Equal(1, user.CreatedBy);

        Assert.Equal(user.Id, Users.GetUserByIdentifierPassword("jdoe", "Secret1!").Id);
        // Login also works with the email, written in a different case.
        Assert.Equal(user.Id, Users.GetUserByIdentifierPassword("JDoe@Example.com", "Secret1!").Id);
        Assert.Equal(["MEMBER"], Users.FetchRolesForUserId(user.Id, 1).Select(r => r.Code));
        // The level-5 manager can read a user whose only role is level 10.
        Assert.Equal("jdoe", Users.FetchUserById(user.Id, _managerId).Identifier);
    }

    [Fact]
    public void CreateUser_refuses_bad_models_taken_names_and_roles_above_the_caller()
    {
        _host.CreateUser("taken");
        UserCreate Data(string identifier, string email, params List<string> roles) => new UserCreate
        {
            Identifier = identifier, Email = email, FirstName = "F", LastName = "L", Roles = roles
        };

        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Users.CreateUser(Data("bad id", "x@example.com"), 1)));
        Assert.Equal(JobException.TypeError.CONFLICT, ErrorOf(() => Users.CreateUser(Data("TAKEN", "other@example.com"), 1)));
        Assert.Equal(JobException.TypeError.CONFLICT, ErrorOf(() => Users.CreateUser(Data("other", "Taken@Example.com"), 1)));
        // An unknown role code is refused as ACCESS_DENIED, even when the superadmin asks.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Users.CreateUser(Data("other", "other@example.com", "NOPE"), 1)));
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Users.CreateUser(Data("other", "other@example.com", "SUPER_ADMIN"), _managerId)));

        var created = Users.CreateUser(Data("other", "other@example.com", "MANAGER", "MEMBER"), _managerId);
        Assert.Equal(["MANAGER", "MEMBER"], Users.FetchRolesForUserId(created.Id, 1).Select(r => r.Code).Order());
    }

    [Fact]
    public void Log_in_refuses_a_wrong_password_and_a_user_who_cannot_log_in()
    {
        var user = _host.CreateUser("jdoe");
        // A wrong password and an unknown identifier give the same error type.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Users.GetUserByIdentifierPassword("jdoe", "Wrong1!!")));
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Users.GetUserByIdentifierPassword("nobody", "Secret1!")));

        Users.UpdateUser(new UserUpdate { Id = user.Id, Identifier = "jdoe", Email = "jdoe@example.com", FirstName = "J", LastName = "D", CanLogIn = false }, 1);
        var error = Assert.Throws<JobException>(() => Users.GetUserByIdentifierPassword("jdoe", "Secret1!"));
        // A user with CanLogIn false gets its own message, even with the right password.
        Assert.Equal("User not allowed to log in", error.Message);
    }

    [Fact]
    public void Level_0_users_are_hidden_from_and_protected_against_other_levels()
    {
        // To lower levels the level-0 user is invisible on reads (not found), and deleting it is
        // denied.
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => Users.FetchUserById(1, _managerId)));
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => Users.FetchRolesForUserId(1, _managerId)));
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Users.DeleteUser(1, _managerId)));

        var peer = _host.CreateUser("peer", "MANAGER");
        // A caller at the same level, without CanAdminItself, cannot set a peer's password; one at
        // level 10 is below it and can be changed.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Users.UpdateUserPassword(peer.Id, "Other1!!", _managerId)));
        var member = _host.CreateUser("member", "MEMBER");
        Users.UpdateUserPassword(member.Id, "Other1!!", _managerId);
        Assert.Equal(member.Id, Users.GetUserByIdentifierPassword("member", "Other1!!").Id);
    }

    [Fact]
    public void FetchAllUsers_searches_orders_and_pages()
    {
        _host.CreateUser("alice");
        _host.CreateUser("bob");
        _host.CreateUser("carol");

        // Total 2 shows that only bob and carol match "O"; sorted by identifier descending they
        // are carol then bob, so page 2 of size 1 holds bob.
        var pagination = new Pagination(2, 1);
        var page = Users.FetchAllUsers(1, ref pagination, "identifier", "desc", new QueryableEx.SearchQuery { Content = "O" });
        Assert.Equal(["bob"], page.Select(u => u.Identifier));
        Assert.Equal((2, 1, 2), (pagination.Total, pagination.PageSize, pagination.PageCount));
        Assert.Equal("2", pagination.GenerateDictionary()["Page-Count"]);

        pagination = null;
        // The manager sees every user but the level-0 superadmin, sorted by last name.
        var visible = Users.FetchAllUsers(_managerId, ref pagination, "lastname");
        Assert.Equal(["alice", "bob", "carol", "manager"], visible.Select(u => u.Identifier));
    }

    [Fact]
    public void Update_replace_roles_set_password_and_soft_delete()
    {
        var user = _host.CreateUser("jdoe", "MEMBER");
        _host.CreateUser("other");

        // Taking another user's email on update is a CONFLICT.
        Assert.Equal(JobException.TypeError.CONFLICT, ErrorOf(() => Users.UpdateUser(new UserUpdate { Id = user.Id, Identifier = "jdoe", Email = "other@example.com", FirstName = "J", LastName = "D" }, 1)));
        Users.UpdateUser(new UserUpdate { Id = user.Id, Identifier = "johnd", Email = "jdoe@example.com", FirstName = "John", LastName = "Doe", CanLogIn = true }, 1);
        Assert.Equal(("johnd", "John Doe", 1L), (Users.FetchUserById(user.Id, 1).Identifier, Users.FetchUserById(user.Id, 1).GetFullName(false, " "), Users.FetchUserById(user.Id, 1).ModifiedBy!.Value));

        // UpdateUserRoles replaces the roles, so MEMBER is gone.
        Users.UpdateUserRoles(user.Id, ["MANAGER"], 1);
        Assert.Equal(["MANAGER"], Users.FetchRolesForUserId(user.Id, 1).Select(r => r.Code));

        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Users.UpdateUserPassword(user.Id, "weak", 1)));
        Users.UpdateUserPassword(user.Id, "Newpass1!", 1);
        Assert.Equal(user.Id, Users.GetUserByIdentifierPassword("johnd", "Newpass1!").Id);

        // Both checks ignore case and return false while the values are in use.
        Assert.False(Users.CheckEmailUniqueness("JDOE@example.com"));
        Assert.False(Users.CheckIdentifierUniqueness("johnd"));
        // Deletion is soft: the row stays with Deleted set, login is refused and the identifier
        // and email become free, so jdoe can be created again.
        Users.DeleteUser(user.Id, 1);
        Assert.True(_host.Fresh<EvoDbContext>().Users.Single(u => u.Id == user.Id).Deleted);
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Users.GetUserByIdentifierPassword("johnd", "Newpass1!")));
        Assert.True(Users.CheckEmailUniqueness("jdoe@example.com"));
        Assert.True(Users.CheckIdentifierUniqueness("johnd"));
        _host.CreateUser("jdoe");
    }

    [Fact]
    public async Task Reset_password_from_the_emailed_token_once_for_the_live_account()
    {
        // A deleted jdoe shares the email with the live one, so the reset request must reach the
        // live account.
        Users.DeleteUser(_host.CreateUser("jdoe").Id, 1);
        var user = _host.CreateUser("jdoe");
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, (await Assert.ThrowsAsync<JobException>(() => Users.RequestResetPasswordToken("nobody@example.com"))).Type);
        await Users.RequestResetPasswordToken("jdoe@example.com");
        // The emailed token is the one stored on the user row.
        var token = _host.Fresh<EvoDbContext>().Users.Single(u => u.Id == user.Id).PasswordRequestToken;

        Assert.Equal(user.Id, Users.CheckResetPasswordToken(token).Id);
        // An expired token is denied, while a valid token that is stored on no user is not found.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Users.CheckResetPasswordToken(new CheckToken(-1).ToBase64())));
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => Users.ResetPasswordFromToken(new CheckToken(15).ToBase64(), "Newpass1!")));
        // A weak password is refused without using up the token, which still works on the next
        // line.
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Users.ResetPasswordFromToken(token, "weak")));

        Assert.Equal(user.Id, Users.ResetPasswordFromToken(token, "Newpass1!").Id);
        Assert.Equal(user.Id, Users.GetUserByIdentifierPassword("jdoe", "Newpass1!").Id);
        // Once used, the token no longer matches any user.
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => Users.ResetPasswordFromToken(token, "Other1!!")));
    }
}
