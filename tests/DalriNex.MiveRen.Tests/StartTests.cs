using DalriNex.MiveRen.Context;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using GrantRef = DalriNex.MiveRen.Context.DataDefs.Grant;
using RoleRef = DalriNex.MiveRen.Context.DataDefs.Role;

namespace DalriNex.MiveRen.Tests;

public class StartTests
{
    [Fact]
    public void Start_seeds_grants_superadmin_and_email_settings_once()
    {
        var path = Path.Combine(Path.GetTempPath(), $"miveren-{Guid.NewGuid():N}.db");
        string[] args = [$"--ConnectionStrings:MiveRen=Data Source={path}", "--Logging:LogLevel:Default=Warning"];

        using (var host = Program.BuildHost(args)) { }
        using (var host = Program.BuildHost(args))
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<EvoDbContext>();

            Assert.Contains(db.Grants, g => g.Code == GrantRef.UserRead.Code);
            var role = db.Roles.Include(r => r.Grants).Single(r => r.Code == RoleRef.SuperAdmin.Code);
            Assert.Equal(0u, role.Level);
            Assert.Equal(db.Grants.Count(), role.Grants.Count);

            var admin = Assert.Single(db.Users.Where(u => u.Roles.Any(r => r.Code == RoleRef.SuperAdmin.Code)));
            Assert.Equal(1, admin.Id);
            Assert.Equal("superadmin", admin.Identifier);

            Assert.Equal("localhost", db.EmailSettings.Single(s => s.Setting == "SMTP_server").Value);
            Assert.Equal(1, db.EmailSettings.Count(s => s.Setting == "SendBySMTP"));
        }
    }
}
