/*
 * Tests the level rules of RolesManager, where a smaller level number ranks higher and SUPER_ADMIN
 * sits at 0. The level 5 manager lists roles at level 5 and beyond. It can create, change or
 * delete only roles with a greater number than its own, and can put on a role only grants it holds
 * itself. Level 0 is refused outright, and SUPER_ADMIN cannot be deleted by anyone.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.JobCode;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Managers.User;
using DalriNex.MiveRen.JobCode.Models.MetaData;
using RoleCreate = DalriNex.MiveRen.JobCode.Models.Users.Role.Create;
using RoleUpdate = DalriNex.MiveRen.JobCode.Models.Users.Role.Update;
using static DalriNex.MiveRen.Tests.TestHost;

namespace DalriNex.MiveRen.Tests;

/// <summary>
/// RolesManager as the superadmin and as a manager: a level 5 role holding USER_READ and
/// ROLE_READ, without CanAdminItself.
/// </summary>
public class RolesManagerTests : IDisposable
{
    private readonly TestHost _host = new();
    private readonly long _managerId;

    public RolesManagerTests()
    {
        Roles.CreateRole(new RoleCreate { Code = "MANAGER", Label = "Manager", Level = 5, Grants = ["USER_READ", "ROLE_READ"] }, 1);
        _managerId = _host.CreateUser("manager", "MANAGER").Id;
    }

    public void Dispose() => _host.Dispose();

    private RolesManager Roles => _host.Fresh<RolesManager>();

    /// <summary>
    /// The label repeats the code, and the grants go in as a params list, empty when none are
    /// given.
    /// </summary>
    private static RoleCreate Data(string code, uint level, params List<string> grants) => new RoleCreate { Code = code, Label = code, Level = level, Grants = grants };

    [Fact]
    public void CreateRole_then_fetch_it_and_its_grants()
    {
        // CreatedBy records the calling manager.
        var role = Roles.CreateRole(Data("MEMBER", 10, "USER_READ"), _managerId);
        Assert.Equal(_managerId, role.CreatedBy);
        Assert.Equal(10u, Roles.FetchRole("MEMBER", _managerId).Level);
        Assert.Equal(["USER_READ"], Roles.FetchRoleGrants("MEMBER", _managerId).Select(g => g.Code));
        // A role made with no grants fetches as an empty list.
        Assert.Empty(Roles.FetchRoleGrants(Roles.CreateRole(Data("EMPTY", 10), 1).Code, 1));
        Roles.CreateRole(new RoleCreate { Code = "LEAD", Label = "Lead", Level = 10, CanAdminItself = true }, 1);
        Assert.True(Roles.FetchRole("LEAD", 1).CanAdminItself);
    }

    [Fact]
    public void CreateRole_keeps_the_level_rules_and_known_grants()
    {
        // Level 0 is refused as a model error even for the superadmin, who sits at that level.
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Roles.CreateRole(Data("ZERO", 0), 1)));
        // A manager cannot create a role at its own level 5.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.CreateRole(Data("PEER", 5), _managerId)));
        Assert.Equal(JobException.TypeError.CONFLICT, ErrorOf(() => Roles.CreateRole(Data("MANAGER", 6), 1)));
        var error = Assert.Throws<JobException>(() => Roles.CreateRole(Data("ODD", 6, "USER_READ", "NOPE", "NADA"), 1));
        // All unknown grants are named in the message in the order given, while the known
        // USER_READ is not.
        Assert.Equal((JobException.TypeError.MODEL_ERROR, "Grants NOPE, NADA not found"), (error.Type, error.Message));
        // A caller with no role is refused even a role at level 6.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.CreateRole(Data("ROLELESS", 6), _host.CreateUser("nobody").Id)));
    }

    [Fact]
    public void Fetch_and_list_within_the_callers_level()
    {
        Roles.CreateRole(Data("MEMBER", 10), 1);
        Roles.CreateRole(Data("GUEST", 20), 1);

        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.FetchRole("SUPER_ADMIN", _managerId)));
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.FetchRoleGrants("SUPER_ADMIN", _managerId)));
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => Roles.FetchRole("NOPE", 1)));
        Assert.Equal(0u, Roles.FetchRole("SUPER_ADMIN", 1).Level);

        Pagination pagination = null;
        // The manager's list holds its own level and those with greater numbers, here sorted by
        // level descending: 20, 10, 5.
        Assert.Equal(["GUEST", "MEMBER", "MANAGER"], Roles.FetchAllRoles(_managerId, ref pagination, "level", "desc").Select(r => r.Code));
        // Without a direction the sort is ascending, and the superadmin sees all four roles.
        Assert.Equal(["GUEST", "MANAGER", "MEMBER", "SUPER_ADMIN"], Roles.FetchAllRoles(1, ref pagination, "code").Select(r => r.Code));
        pagination = new Pagination(1, 2);
        // Three roles match "m" regardless of case; this first page of two holds MEMBER and
        // MANAGER, and Total still counts all three.
        Assert.Equal(["MEMBER", "MANAGER"], Roles.FetchAllRoles(1, ref pagination, "label", null, new QueryableEx.SearchQuery { Content = "m" }).Select(r => r.Code));
        Assert.Equal(3, pagination.Total);
    }

    [Fact]
    public void UpdateRole_changes_the_label_and_level_within_the_level_rules()
    {
        Roles.CreateRole(Data("MEMBER", 10), 1);
        // The label is trimmed, and the manager may move MEMBER further down to 25.
        Roles.UpdateRole("MEMBER", new RoleUpdate { Label = "  Members  ", Level = 25 }, _managerId);
        var role = Roles.FetchRole("MEMBER", 1);
        Assert.Equal(("Members", 25u), (role.Label, role.Level));

        // The manager cannot change its own role.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.UpdateRole("MANAGER", new RoleUpdate { Label = "Self", Level = 5 }, _managerId)));
        // Level 4 would place MEMBER above the manager's level 5.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.UpdateRole("MEMBER", new RoleUpdate { Label = "Up", Level = 4 }, _managerId)));
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => Roles.UpdateRole("NOPE", new RoleUpdate { Label = "X", Level = 10 }, _managerId)));
        // A null label is refused as a model error.
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Roles.UpdateRole("MEMBER", new RoleUpdate { Label = null, Level = 10 }, _managerId)));
    }

    [Fact]
    public void Grants_are_replaced_added_and_removed_only_from_the_callers_own()
    {
        Roles.CreateRole(Data("MEMBER", 10, "USER_READ"), 1);

        // The list replaces the role's grants, and a repeated code is kept once.
        Roles.UpdateRoleGrants("MEMBER", ["ROLE_READ", "ROLE_READ"], _managerId);
        Assert.Equal(["ROLE_READ"], Roles.FetchRoleGrants("MEMBER", 1).Select(g => g.Code));
        // USER_WRITE is not among the manager's grants, so it cannot be given.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.UpdateRoleGrants("MEMBER", ["USER_WRITE"], _managerId)));
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Roles.UpdateRoleGrants("MEMBER", null, _managerId)));
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.UpdateRoleGrants("SUPER_ADMIN", [], _managerId)));

        Roles.AddGrantToRole("MEMBER", "USER_READ", _managerId);
        Assert.Equal(["ROLE_READ", "USER_READ"], Roles.FetchRoleGrants("MEMBER", 1).Select(g => g.Code).Order());
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.AddGrantToRole("MEMBER", "USER_WRITE", _managerId)));

        Roles.RemoveGrantToRole("MEMBER", "ROLE_READ", _managerId);
        Assert.Equal(["USER_READ"], Roles.FetchRoleGrants("MEMBER", 1).Select(g => g.Code));
        // Removing a grant the role does not hold, or an unknown one, is a model error.
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Roles.RemoveGrantToRole("MEMBER", "ROLE_READ", _managerId)));
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Roles.RemoveGrantToRole("MEMBER", "NOPE", _managerId)));

        // An empty list clears every grant.
        Roles.UpdateRoleGrants("MEMBER", [], 1);
        Assert.Empty(Roles.FetchRoleGrants("MEMBER", 1));
    }

    [Fact]
    public void DeleteRole_refuses_built_in_roles_and_roles_at_or_under_the_callers_level()
    {
        Roles.CreateRole(Data("MEMBER", 10), 1);
        // SUPER_ADMIN is built in and cannot be deleted, even by the superadmin.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.DeleteRole("SUPER_ADMIN", 1)));
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.DeleteRole("MANAGER", _managerId)));
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Roles.DeleteRole("SUPER_ADMIN", _managerId)));

        Roles.DeleteRole("MEMBER", _managerId);
        var role = _host.Fresh<EvoDbContext>().Roles.Single(r => r.Code == "MEMBER");
        // Deletion is soft: the row stays, marked Deleted, with the caller in DeletedBy.
        Assert.Equal((true, _managerId), (role.Deleted, role.DeletedBy!.Value));
    }
}
