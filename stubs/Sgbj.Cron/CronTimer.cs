// Stand-in for the Sgbj.Cron package, which the NuGet registry here does not serve. It holds only
// what the project calls; the schedule itself is computed by Cronos.
using Cronos;

namespace Sgbj.Cron;

/// <summary>
/// Waits for the next occurrence of a five-field cron expression, in UTC.
/// </summary>
public class CronTimer
{
    private readonly CronExpression _expression;

    public CronTimer(string expression)
    {
        _expression = CronExpression.Parse(expression);
    }

    /// <summary>
    /// Returns true at the next occurrence, false when the expression has none left; throws
    /// OperationCanceledException when the token is cancelled first.
    /// </summary>
    public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var next = _expression.GetNextOccurrence(now);
        if (next == null)
            return false;

        await Task.Delay(next.Value - now, cancellationToken);
        return true;
    }
}
