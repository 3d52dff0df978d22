/*
 * Exercises the process-wide AppLogger through the shared LogFixture. Each test writes entries and
 * then waits on LogFixture.WaitFor for a marker, so the background writer has reached the file
 * before anything is asserted. The collection attribute groups these tests with the other log
 * readers, so they all share one initialised logger.
 */
using System.IO;
using DalroTia.Resources.Helper;
using Xunit;

namespace DalroTia.Tests;

[Collection("AppLogger")]
public class AppLoggerTests(LogFixture log)
{
    // An unhandled exception reported by App reaches the day's log file with its cause.
    [Fact]
    public void UnhandledExceptionIsWrittenToTheDaysLogFile()
    {
        var error = new InvalidOperationException("render failed", new TimeoutException("gpu"));

        AppLogger.Critical("UI线程未处理异常", "App", error);

        var text = log.WaitFor("render failed");
        Assert.Equal($"DalroTia_{DateTime.Now:yyyyMMdd}.log", Path.GetFileName(AppLogger.GetLogFilePath()));
        Assert.Contains("[Critical][App] UI线程未处理异常", text);
        Assert.Contains("Exception Type: InvalidOperationException", text);
        Assert.Contains("InnerException: TimeoutException - gpu", text);
    }

    [Fact]
    public void OnlyErrorsAndWorseReachTheFile()
    {
        AppLogger.Warning("warning-line");
        AppLogger.Info("info-line");
        AppLogger.Error("error-line", "Test");

        // The error line is written last, so once it is in the file the two lower-level lines
        // would already be there had they been kept.
        var text = log.WaitFor("error-line");
        Assert.DoesNotContain("warning-line", text);
        Assert.DoesNotContain("info-line", text);
    }

    [Fact]
    public void LogsOfTheOldFormatAreWipedOnceAtStart()
    {
        Assert.False(File.Exists(log.LegacyLog));
        Assert.True(File.Exists(Path.Combine(log.Folder, ".privacy-v1")));
    }

    [Fact]
    public void LoggedUrlsAndBodiesKeepNoQueryOrContent()
    {
        Assert.Equal("https://api.test/v1/list", AppLogger.SafeUrl("https://api.test/v1/list?token=abc#frag"));
        Assert.Equal("<invalid-url>", AppLogger.SafeUrl("v1/list?token=abc"));
        // "té" is two characters but three UTF-8 bytes, because é takes two bytes.
        Assert.Equal("<redacted; chars=2; bytes=3>", AppLogger.ResponseSummary("té"));
    }
}
