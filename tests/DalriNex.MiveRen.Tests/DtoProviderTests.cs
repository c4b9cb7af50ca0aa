/*
 * Checks that ToDTO maps entities onto their model types, using the superadmin user (id 1), its
 * single SUPER_ADMIN role and the USER_READ grant that a new TestHost's database already holds,
 * plus one global parameter created for the test.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Technical;
using DalriNex.MiveRen.JobCode.Managers.Technical;
using DalriNex.MiveRen.JobCode.Models;
using Microsoft.EntityFrameworkCore;
using GrantModels = DalriNex.MiveRen.JobCode.Models.Users.Grant;
using ParameterModels = DalriNex.MiveRen.JobCode.Models.Technical.GlobalParameter;
using RoleModels = DalriNex.MiveRen.JobCode.Models.Users.Role;
using UserModels = DalriNex.MiveRen.JobCode.Models.Users.User;

namespace DalriNex.MiveRen.Tests;

public class DtoProviderTests
{
    [Fact]
    public void ToDTO_copies_users_roles_grants_and_parameters()
    {
        using var host = new TestHost();
        var db = host.Get<EvoDbContext>();
        // Roles are loaded with the user, so the role mapped below is already in memory rather
        // than left unloaded.
        var admin = db.Users.Include(u => u.Roles).Single(u => u.Id == 1);

        var user = admin.ToDTO<UserModels.Detail>();
        Assert.Equal((1L, "superadmin", "admin@company.example", true), (user.Id, user.Identifier, user.Email, user.CanLogIn));
        Assert.Equal("superadmin", admin.ToDTO<UserModels.Me.Detail>().Identifier);

        var role = admin.Roles.Single().ToDTO<RoleModels.ListItem>();
        Assert.Equal(("SUPER_ADMIN", 0u, true), (role.Code, role.Level, role.CanAdminItself));
        Assert.Equal("USER_READ", db.Grants.Single(g => g.Code == "USER_READ").ToDTO<GrantModels.Detail>().Code);

        // Created by user 1, so CreatedBy maps to 1, and the NUMBER enum value comes out of the
        // detail model as the string "NUMBER".
        host.Get<GlobalParameterManager>().CreateGlobalParameter(new ParameterModels.Create { Code = "GRID", Value = "25", Type = GlobalParameter.ValueType.NUMBER, MinLevel = 2 }, 1);
        var parameter = db.GlobalParameters.Single().ToDTO<ParameterModels.Detail>();
        Assert.Equal(("GRID", "25", "NUMBER", 2u, 1L), (parameter.Code, parameter.Value, parameter.Type, parameter.MinLevel, parameter.CreatedBy!.Value));
    }
}
