/*
 * Wires the application as a generic host: SQLite through EvoDbContext, the hashing and template
 * services as singletons, each manager and provider per scope, and three background workers.
 * BuildHost then opens one scope to create the schema, seed the data, log the counts and store the
 * default e-mail settings. It returns the host unstarted, so the workers begin only when Main
 * calls Run on an already prepared database.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Dependancies;
using DalriNex.MiveRen.JobCode.Dataseed;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Dependancies.ModelValidator;
using DalriNex.MiveRen.JobCode.Managers.Communication.Emails;
using DalriNex.MiveRen.JobCode.Managers.Technical;
using DalriNex.MiveRen.JobCode.Managers.User;
using DalriNex.MiveRen.JobCode.Managers.Users;
using DalriNex.MiveRen.JobCode.Managers.Webhooks;
using DalriNex.MiveRen.JobCode.Services;
using DalriNex.MiveRen.JobCode.Services.Emails;
using DalriNex.Security;
using Microsoft.EntityFrameworkCore;

namespace DalriNex.MiveRen;

public class Program
{
    public static void Main(string[] args)
    {
        BuildHost(args).Run();
    }

    /// <summary>
    /// Builds the host with every manager, provider and hosted service, creates the schema, seeds
    /// the grants, roles and superadmin, and stores the default e-mail settings. Settings come from
    /// appsettings.json beside the program, then the environment, then args
    /// (such as "--ConnectionStrings:MiveRen=Data Source=other.db").
    /// </summary>
    public static IHost BuildHost(string[] args)
    {
        // Pointing the content root at the program's folder lets settings load even when the
        // program is started from another working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        // SingleQuery sends a query with Includes, such as user, then roles, then grants, as one
        // joined SQL statement.
        builder.Services.AddDbContext<EvoDbContext>(options =>
            options.UseSqlite(builder.Configuration.GetConnectionString("MiveRen"),
                sqlite => sqlite.UseQuerySplittingBehavior(QuerySplittingBehavior.SingleQuery)));

        // Both services here hold no state between calls. The managers below are scoped, so each
        // scope gets its own EvoDbContext.
        builder.Services.AddSingleton<IHash, Pbkdf2Hash>();
        builder.Services.AddSingleton<ITemplateManager, MarkdownTemplateManager>();
        builder.Services.AddScoped<ModelValidator>();
        builder.Services.AddScoped<EmailSettingsProvider>();
        builder.Services.AddScoped<GlobalParametersProvider>();
        builder.Services.AddScoped<EmailsManager>();
        builder.Services.AddScoped<UsersManager>();
        builder.Services.AddScoped<MeManager>();
        builder.Services.AddScoped<RolesManager>();
        builder.Services.AddScoped<GrantsManager>();
        builder.Services.AddScoped<GlobalParameterManager>();
        builder.Services.AddScoped<PersonnalTokenManager>();
        builder.Services.AddScoped<WebhooksManager>();
        builder.Services.AddScoped<BaseRolesGrantsUsers>();
        builder.Services.AddHttpClient();

        // Hosted services start only when the host runs, which is after the setup below.
        builder.Services.AddHostedService<EmailWorker>();
        builder.Services.AddHostedService<PurgeUserToken>();
        builder.Services.AddHostedService<WebhooksSender>();

        var host = builder.Build();

        // Disposing the scope releases the context and the scoped services used for setup before
        // the host runs.
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<EvoDbContext>();
            // EnsureCreated does nothing when the database already has tables, so it never adds a
            // later model change to an existing database.
            db.Database.EnsureCreated();
            // Seeding needs the tables that the line above creates.
            scope.ServiceProvider.GetRequiredService<BaseRolesGrantsUsers>().Apply();
            host.Services.GetRequiredService<ILogger<Program>>().LogInformation("Seeded: {grants} grants, {roles} roles, {users} users",
                db.Grants.Count(), db.Roles.Count(), db.Users.Count());
            scope.ServiceProvider.GetRequiredService<EmailSettingsProvider>()
                .Init(builder.Configuration.GetSection("DefaultEmailSettings"));
        }

        return host;
    }
}
