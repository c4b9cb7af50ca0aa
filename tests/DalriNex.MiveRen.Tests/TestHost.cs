using DalriNex.MiveRen;
using DalriNex.MiveRen.JobCode.Managers.User;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalriNex.MiveRen.Tests;

/// <summary>
/// A host from Program.BuildHost on a fresh SQLite file, with one service scope.
/// </summary>
public sealed class TestHost : IDisposable
{
    public IHost Host { get; }
    public IServiceScope Scope { get; }
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"miveren-{Guid.NewGuid():N}.db");

    public TestHost(params string[] args)
    {
        Host = Program.BuildHost([$"--ConnectionStrings:MiveRen=Data Source={_path}", "--Logging:LogLevel:Default=Warning", .. args]);
        Scope = Host.Services.CreateScope();
    }

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// A new scope, so a new DbContext that sees only what was saved.
    /// </summary>
    public T Fresh<T>() where T : notnull => Host.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Creates, as the superadmin, the user {identifier} ({identifier}@example.com, password
    /// Secret1!) with those roles.
    /// </summary>
    public Context.Users.User CreateUser(string identifier, params List<string> roles)
        => Fresh<UsersManager>().CreateUser(new JobCode.Models.Users.User.Create
        {
            Identifier = identifier,
            Email = identifier + "@example.com",
            FirstName = "First" + identifier,
            LastName = "Last" + identifier,
            Password = "Secret1!",
            CanLogIn = true,
            Roles = roles
        }, 1);

    /// <summary>
    /// The type of the JobException that the action throws; fails when it throws none.
    /// </summary>
    public static JobCode.JobException.TypeError ErrorOf(Action action) => Assert.Throws<JobCode.JobException>(action).Type;

    /// <summary>
    /// Waits, up to five seconds, until done() holds.
    /// </summary>
    public static async Task WaitUntil(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++)
            await Task.Delay(50);
    }

    /// <summary>
    /// A port free on loopback now, for a listener the test starts.
    /// </summary>
    public static int FreeLoopbackPort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        Scope.Dispose();
        Host.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}
