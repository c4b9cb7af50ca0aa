/*
 * FetchGrant matches codes exactly, so lower case is not found, while the FetchAllGrants search
 * ignores case. A null pagination passed by ref comes back filled, here with a Total of 2, and the
 * results are sorted by Code descending.
 */
using DalriNex.MiveRen.JobCode;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Managers.User;
using DalriNex.MiveRen.JobCode.Models.MetaData;
using static DalriNex.MiveRen.Tests.TestHost;

namespace DalriNex.MiveRen.Tests;

public class GrantsManagerTests
{
    [Fact]
    public void Fetch_a_grant_and_list_with_search_and_order()
    {
        using var host = new TestHost();
        var grants = host.Get<GrantsManager>();

        Assert.Equal("USER_READ", grants.FetchGrant("USER_READ", 1).Code);
        Assert.Equal(JobException.TypeError.RESSOURCE_NOT_FOUND, ErrorOf(() => grants.FetchGrant("user_read", 1)));

        Pagination pagination = null;
        var found = grants.FetchAllGrants(1, ref pagination, "Code", "desc", new QueryableEx.SearchQuery { Content = "Global_Param" });
        Assert.Equal(["GLOBAL_PARAMETER_WRITE", "GLOBAL_PARAMETER_READ"], found.Select(g => g.Code));
        Assert.Equal(2, pagination.Total);
    }
}
