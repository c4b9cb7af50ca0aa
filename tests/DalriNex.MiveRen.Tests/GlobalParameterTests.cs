/*
 * Tests the rules of GlobalParameterManager and the typed reads of GlobalParametersProvider.
 * Levels run against their numbers. The superadmin is at 0, and a caller reaches a parameter only
 * when its MinLevel number is equal to or greater than the caller's level number. So the level 5
 * manager sees GRID (5) but not ADMIN_ONLY (3). xUnit builds a new instance, and so a new
 * TestHost, for each test, and disposes it afterwards.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.DataDefs;
using DalriNex.MiveRen.Context.Technical;
using DalriNex.MiveRen.JobCode;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Managers.Technical;
using DalriNex.MiveRen.JobCode.Managers.User;
using Models = DalriNex.MiveRen.JobCode.Models.Technical.GlobalParameter;
using RoleCreate = DalriNex.MiveRen.JobCode.Models.Users.Role.Create;
using Microsoft.Extensions.DependencyInjection;
using static DalriNex.MiveRen.Tests.TestHost;

namespace DalriNex.MiveRen.Tests;

/// <summary>
/// GlobalParameterManager as the superadmin and as a manager at level 5.
/// </summary>
public class GlobalParameterTests : IDisposable
{
    private readonly TestHost _host = new();
    private readonly long _managerId;

    public GlobalParameterTests()
    {
        // The manager's role is at level 5, and both parameters below are created by user 1.
        _host.Fresh<RolesManager>().CreateRole(new RoleCreate { Code = "MANAGER", Label = "Manager", Level = 5 }, 1);
        _managerId = _host.CreateUser("manager", "MANAGER").Id;
        Create("ADMIN_ONLY", "true", GlobalParameter.ValueType.BOOL, 3);
        Create("GRID", "25", GlobalParameter.ValueType.NUMBER, 5);
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// A new manager is taken from the host on every use.
    /// </summary>
    private GlobalParameterManager Parameters => _host.Fresh<GlobalParameterManager>();

    /// <summary>
    /// The type is nullable so that a missing type can be tried; every parameter is created as user
    /// 1.
    /// </summary>
    private GlobalParameter Create(string code, string value, GlobalParameter.ValueType? type, uint minLevel = 0)
        => Parameters.CreateGlobalParameter(new Models.Create { Code = code, Value = value, Type = type, MinLevel = minLevel }, 1);

    [Fact]
    public void Create_then_read_value_fetch_and_list_within_the_level()
    {
        // Reading a value takes no caller, so no level check applies; an unknown code gives
        // RESSOURCE_NOT_FOUND.
        Assert.Equal("25", Parameters.GetGlobalParameterValue("GRID"));
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => Parameters.GetGlobalParameterValue("NOPE")));

        Assert.Equal("true", Parameters.FetchGlobalParameter("ADMIN_ONLY", 1).Value);
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Parameters.FetchGlobalParameter("ADMIN_ONLY", _managerId)));
        Assert.Equal(["GRID"], Parameters.FetchAllGlobalParameters(_managerId).Select(p => p.Code));
        Assert.Equal(["ADMIN_ONLY", "GRID"], Parameters.FetchAllGlobalParameters(1).Select(p => p.Code).Order());
        // A user with no role sees no parameter at all.
        Assert.Empty(Parameters.FetchAllGlobalParameters(_host.CreateUser("roleless").Id));
    }

    [Fact]
    public void Values_are_checked_against_their_type()
    {
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Create("N", "abc", GlobalParameter.ValueType.NUMBER)));
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Create("B", "yes", GlobalParameter.ValueType.BOOL)));
        // A blank string is refused, while "1.5" below shows that NUMBER accepts decimals.
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Create("S", " ", GlobalParameter.ValueType.STRING)));
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Create("T", "x", null)));
        Assert.Equal("1.5", Create("N", "1.5", GlobalParameter.ValueType.NUMBER).Value);

        // The manager may set GRID because its MinLevel 5 equals the manager's level.
        Parameters.SetGlobalParameterValue("GRID", new Models.Set { Code = "GRID", Value = "50" }, _managerId);
        Assert.Equal("50", Parameters.GetGlobalParameterValue("GRID"));
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Parameters.SetGlobalParameterValue("GRID", new Models.Set { Code = "GRID", Value = "many" }, 1)));
        // The Code in the body has to match the code being set.
        Assert.Equal(JobException.TypeError.MODEL_ERROR, ErrorOf(() => Parameters.SetGlobalParameterValue("GRID", new Models.Set { Code = "OTHER", Value = "1" }, 1)));
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Parameters.SetGlobalParameterValue("ADMIN_ONLY", new Models.Set { Code = "ADMIN_ONLY", Value = "false" }, _managerId)));
    }

    [Fact]
    public void Update_keeps_the_min_level_at_or_over_the_callers()
    {
        // A manager may change the type and push MinLevel further out to 7; ModifiedBy records the
        // manager.
        Parameters.UpdateGlobalParameter("GRID", new Models.Update { Code = "GRID", Value = "short", Type = GlobalParameter.ValueType.STRING, MinLevel = 7 }, _managerId);
        var grid = Parameters.FetchGlobalParameter("GRID", 1);
        Assert.Equal(("short", GlobalParameter.ValueType.STRING, 7u, _managerId), (grid.Value, grid.Type!.Value, grid.MinLevel, grid.ModifiedBy!.Value));

        // GRID now has MinLevel 7, and 4 would place it above the manager's level 5.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Parameters.UpdateGlobalParameter("GRID", new Models.Update { Code = "GRID", Value = "x", Type = GlobalParameter.ValueType.STRING, MinLevel = 4 }, _managerId)));
        // ADMIN_ONLY is out of the manager's reach whatever the new MinLevel is.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Parameters.UpdateGlobalParameter("ADMIN_ONLY", new Models.Update { Code = "ADMIN_ONLY", Value = "false", Type = GlobalParameter.ValueType.BOOL, MinLevel = 5 }, _managerId)));
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => Parameters.UpdateGlobalParameter("NOPE", new Models.Update { Code = "NOPE", Value = "x", Type = GlobalParameter.ValueType.STRING }, 1)));
    }

    [Fact]
    public void Delete_refuses_built_in_codes()
    {
        Create(GlobalParameterCode.Language.Code, "fr", GlobalParameter.ValueType.STRING);
        // LANGUAGE is a built-in code and cannot be deleted, even by the superadmin.
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Parameters.DeleteGlobalParameter("LANGUAGE", 1)));
        Assert.Equal(JobException.TypeError.ACCESS_DENIED, ErrorOf(() => Parameters.DeleteGlobalParameter("ADMIN_ONLY", _managerId)));

        Parameters.DeleteGlobalParameter("GRID", _managerId);
        // Deleting keeps the row and only marks it Deleted.
        Assert.True(_host.Fresh<EvoDbContext>().GlobalParameters.Single(p => p.Code == "GRID").Deleted);
    }

    [Fact]
    public void Provider_gives_typed_values_and_the_default_when_missing()
    {
        var provider = _host.Fresh<GlobalParametersProvider>();
        // With no stored parameter the default is returned, and the default's type decides how a
        // stored value is converted.
        Assert.Equal(10, provider.GetGlobalParameterValue(GlobalParameterCode.DefaultGridLimit, 10));
        Assert.Equal("en", provider.GetGlobalParameterValue(GlobalParameterCode.Language, "en"));

        Create("DEFAULT_GRID_LIMIT", "40", GlobalParameter.ValueType.NUMBER);
        Create("LANGUAGE", "1", GlobalParameter.ValueType.STRING);
        provider = _host.Fresh<GlobalParametersProvider>();
        Assert.Equal(40, provider.GetGlobalParameterValue(GlobalParameterCode.DefaultGridLimit, 10));
        // A STRING value of "1" is read as true when a bool is asked for.
        Assert.True(provider.GetGlobalParameterValue(GlobalParameterCode.Language, false));

        // Another scope's provider, and the end of that scope, leave this one on its own context.
        using (var other = _host.Host.Services.CreateScope())
            other.ServiceProvider.GetRequiredService<GlobalParametersProvider>();
        Assert.Equal(40, provider.GetGlobalParameterValue(GlobalParameterCode.DefaultGridLimit, 10));
    }
}
