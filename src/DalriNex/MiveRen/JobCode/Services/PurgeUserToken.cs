/*
 * Background service that deletes stored user tokens once both their access and refresh expiry
 * times have passed, on a cron schedule read from configuration. The do-while runs one purge at
 * startup before waiting for the first tick. Each pass opens its own DI scope, so the scoped
 * EvoDbContext is created and disposed per run.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Sgbj.Cron;

namespace DalriNex.MiveRen.JobCode.Services;

public class PurgeUserToken : BackgroundService
{
    public static string Version = "0.1.1";
    protected readonly ILogger<PurgeUserToken> _logger;
    protected readonly IConfiguration _configuration;
    protected readonly IServiceProvider _services;
    public PurgeUserToken (ILogger<PurgeUserToken> logger, IConfiguration configuration, IServiceProvider services)
    {
        _logger = logger;
        _configuration = configuration;
        _services = services;
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Falls back to "0 1 * * *" when MiveRen:Auth:CronExpiredTokens is absent; the expression
        // is a five-field cron string.
        var cronConfig = _configuration.GetSection("MiveRen").GetSection("Auth")["CronExpiredTokens"] ?? "0 1 * * *";
        CronTimer timer = new CronTimer(cronConfig);
        do
        {
            _logger.LogInformation("MailWorker v{VERSION} running at: {time}", Version, DateTimeOffset.Now);
            using var scopedServices = _services.CreateScope();
            var dbCtx = scopedServices.ServiceProvider.GetRequiredService<EvoDbContext>();

            // ExecuteDelete issues one bulk DELETE in the database without loading entities. A
            // token whose access has expired but whose refresh is still valid is kept.
            dbCtx.UserTokens.Where(t => t.AccessExpiresAt < DateTime.UtcNow && t.RefreshExpiresAt < DateTime.UtcNow).ExecuteDelete();
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
