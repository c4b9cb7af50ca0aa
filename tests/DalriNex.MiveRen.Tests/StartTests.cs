/*
 * Tests the startup seeding and the token purge service against real SQLite files. The first test
 * builds the host twice on one file, and the checks after the second build show that the seed data
 * exists exactly once. The second test adds tokens with expiry times in the past and the future,
 * starts PurgeUserToken by hand and polls through fresh DbContexts until the row count changes.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.JobCode.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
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
        // Each run uses its own temporary SQLite file, so the seeding starts from an empty
        // database.
        var path = Path.Combine(Path.GetTempPath(), $"miveren-{Guid.NewGuid():N}.db");
        string[] args = [$"--ConnectionStrings:MiveRen=Data Source={path}", "--Logging:LogLevel:Default=Warning"];

        // The first build seeds the database; the second runs on the same file, so the single-row
        // checks below show that the seeding is not repeated.
        using (var host = Program.BuildHost(args)) { }
        using (var host = Program.BuildHost(args))
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<EvoDbContext>();

            Assert.Contains(db.Grants, g => g.Code == GrantRef.UserRead.Code);
            var role = db.Roles.Include(r => r.Grants).Single(r => r.Code == RoleRef.SuperAdmin.Code);
            // The superadmin role is level 0 and holds every grant in the table.
            Assert.Equal(0u, role.Level);
            Assert.Equal(db.Grants.Count(), role.Grants.Count);

            // Exactly one superadmin user exists, and it has id 1, the caller id the other tests
            // pass.
            var admin = Assert.Single(db.Users.Where(u => u.Roles.Any(r => r.Code == RoleRef.SuperAdmin.Code)));
            Assert.Equal(1, admin.Id);
            Assert.Equal("superadmin", admin.Identifier);

            Assert.Equal("localhost", db.EmailSettings.Single(s => s.Setting == "SMTP_server").Value);
            Assert.Equal(1, db.EmailSettings.Count(s => s.Setting == "SendBySMTP"));
        }
    }

    [Fact]
    public async Task PurgeUserToken_deletes_the_tokens_whose_both_expiries_are_past()
    {
        using var host = new TestHost();
        var db = host.Get<EvoDbContext>();
        // Three tokens: both expiries past; only the access expiry past; both future.
        var past = DateTime.UtcNow.AddHours(-1);
        var future = DateTime.UtcNow.AddHours(1);
        db.UserTokens.AddRange(
            new UserToken { AccessExpiresAt = past, RefreshExpiresAt = past },
            new UserToken { AccessExpiresAt = past, RefreshExpiresAt = future },
            new UserToken { AccessExpiresAt = future, RefreshExpiresAt = future });
        db.SaveChanges();

        var purge = new PurgeUserToken(host.Get<ILogger<PurgeUserToken>>(), host.Get<IConfiguration>(), host.Host.Services);
        await purge.StartAsync(CancellationToken.None);
        // The purge runs in the background after StartAsync, so the test polls until it has
        // deleted a row.
        await TestHost.WaitUntil(() => host.Fresh<EvoDbContext>().UserTokens.Count() != 3);
        await purge.StopAsync(CancellationToken.None);

        // Only the first token is removed; the one whose refresh expiry is still in the future
        // stays.
        Assert.Equal([future, future], host.Fresh<EvoDbContext>().UserTokens.Select(t => t.RefreshExpiresAt).ToList());
    }
}
