/*
 * Checks that OperationTimeoutMonitor logs an error naming the operation only when it outlives its
 * limit before Complete or Dispose. It also checks that ExecuteWithTimeout logs a failure and
 * rethrows it. Results are read from the shared log file.
 */
using System.IO;
using DalroTia.Resources.Helper;
using Xunit;

namespace DalroTia.Tests;

[Collection("AppLogger")]
public class OperationTimeoutMonitorTests(LogFixture log)
{
    // An HLS download that outlives its monitor's limit is logged as a possible hang.
    [Fact]
    public async Task OperationOutlivingItsLimitIsLoggedAsAPossibleHang()
    {
        // The 400 ms wait outlives the limit of 0.1 given here.
        using (var monitor = new OperationTimeoutMonitor("slow-download", 0.1, "EntityDownloadItem"))
        {
            await Task.Delay(400);
            monitor.Complete();
        }

        Assert.Contains("[Error][EntityDownloadItem] 操作 'slow-download' 已执行", log.WaitFor("slow-download"));
    }

    [Fact]
    public async Task OperationDoneOrAbandonedInTimeLogsNoHang()
    {
        var done = new OperationTimeoutMonitor("quick-download", 0.2);
        done.Complete();
        new OperationTimeoutMonitor("dropped-download", 0.2).Dispose();
        await Task.Delay(500);
        done.Dispose();
        // This later marker shows the writer has caught up. The asserts look for the quoted name
        // followed by the message, because the marker itself contains quick-download.
        AppLogger.Error("after-quick-download");

        var text = log.WaitFor("after-quick-download");
        Assert.DoesNotContain("'quick-download' 已执行", text);
        Assert.DoesNotContain("dropped-download", text);
    }

    [Fact]
    public void FailingOperationIsLoggedAndRethrown()
    {
        var thrown = Assert.Throws<IOException>(() =>
            OperationTimeoutMonitorExtensions.ExecuteWithTimeout(() => throw new IOException("disk full"), "write-file", 30));

        Assert.Equal("disk full", thrown.Message);
        Assert.Contains("执行操作 'write-file' 时发生异常", log.WaitFor("disk full"));
    }
}
