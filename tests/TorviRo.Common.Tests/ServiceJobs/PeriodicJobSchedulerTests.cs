/*
 * Starts a real scheduler on the system clock with one 10 ms job whose first run throws. It polls
 * the status, up to 500 times at 10 ms, until a second run is seen.
 */
using TorviRo.Common.Fleet;

namespace TorviRo.Common.Tests.ServiceJobs;

public class PeriodicJobSchedulerTests
{
    [Fact]
    public async Task AJobRunsAgainAfterAFailedRun()
    {
        var runs = 0;
        using var scheduler = new PeriodicJobScheduler(TimeProvider.System);
        scheduler.Add(new DelegatePeriodicJob("sync", TimeSpan.FromMilliseconds(10), 0.1,
            _ => ++runs == 1 ? throw new InvalidOperationException() : Task.CompletedTask));

        scheduler.Start();
        for (var i = 0; i < 500 && scheduler.GetStatus()[0].RunCount < 2; i++)
            await Task.Delay(10);

        var status = scheduler.GetStatus()[0];
        Assert.True(status.RunCount >= 2);
        Assert.Equal(1, status.FailureCount);
        // The failed first run is counted once and does not stop the next run. ComputeDelay(60 s,
        // 0.9, 1) is 90 s, half again the interval.
        Assert.Equal(TimeSpan.FromSeconds(90), PeriodicJobScheduler.ComputeDelay(TimeSpan.FromSeconds(60), 0.9, 1));
    }
}
