using System.IO;
using DalroTia.Resources.Helper;
using Xunit;

namespace DalroTia.Tests;

/// <summary>AppLogger is process-wide: it is started once, in a fresh folder that already holds
/// a log of the old format, and the tests that read its file share this collection.</summary>
public sealed class LogFixture : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "DalroTia.Tests." + Guid.NewGuid().ToString("N"));
    public string LegacyLog { get; }

    public LogFixture()
    {
        Directory.CreateDirectory(Folder);
        LegacyLog = Path.Combine(Folder, "DalroTia_20200101.log");
        File.WriteAllText(LegacyLog, "request body with token");
        AppLogger.Initialize(Folder);
    }

    public string Text => File.Exists(AppLogger.GetLogFilePath()) ? File.ReadAllText(AppLogger.GetLogFilePath()!) : string.Empty;

    /// <summary>Waits for the background writer to put <paramref name="marker"/> in the file.</summary>
    public string WaitFor(string marker)
    {
        for (var i = 0; i < 100 && !Text.Contains(marker); i++)
            Thread.Sleep(50);
        return Text;
    }

    public void Dispose()
    {
        AppLogger.Shutdown();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

[CollectionDefinition("AppLogger")]
public class LogCollection : ICollectionFixture<LogFixture> { }
