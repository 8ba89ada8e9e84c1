/*
 * Checks that CrashReporter.Report writes the location, exception type and message to its log, and
 * starts the log over once it is past its size limit. The test runs in the "env" collection
 * because it swaps the static LogDirectory, which the finally block restores.
 */
using StalkerLauncher.Services;
using Xunit;

namespace StalkerLauncher.Tests;

[Collection("env")]
public sealed class CrashReporterTests
{
    [Fact]
    public void Report_WritesEntryAndStartsOverPastTheLimit()
    {
        var before = CrashReporter.LogDirectory;
        var dir = Directory.CreateTempSubdirectory("crash-").FullName;
        try
        {
            CrashReporter.LogDirectory = Path.Combine(dir, "logs");
            Directory.CreateDirectory(CrashReporter.LogDirectory);
            File.WriteAllText(CrashReporter.LogPath, new string('x', 600 * 1024));   // over 512 KB

            CrashReporter.Report(new InvalidOperationException("boom 42"), "test-where");

            var log = File.ReadAllText(CrashReporter.LogPath);
            Assert.Contains("test-where", log);
            Assert.Contains("InvalidOperationException: boom 42", log);
            // None of the 600 KB filler may remain, which shows the file was started over rather
            // than appended to.
            Assert.DoesNotContain("xxx", log);
        }
        finally
        {
            CrashReporter.LogDirectory = before;
            Directory.Delete(dir, true);
        }
    }
}
