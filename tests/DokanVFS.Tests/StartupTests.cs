/*
 * Starts the program through the Drive helper and checks its startup: --help lists the options and
 * exits with code 0, while a missing cache or storage folder is reported in the output with exit
 * code 1.
 */
using Xunit;

namespace DokanVFS.Tests
{
    public class StartupTests
    {
        [Fact]
        public void HelpPrintsTheOptionsAndExits()
        {
            using var drive = new Drive();
            var process = drive.Start(null, null, "--help");
            Assert.True(process.WaitForExit(20000));
            // After the timed wait succeeds, the untimed WaitForExit also waits for any
            // asynchronously redirected output to finish before Output is checked.
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            foreach (var option in new[] { "--mount", "--cache", "--storage", "--ready-file", "--mount-session-id", "--debug" })
                Assert.Contains(option, drive.Output);
        }

        [Theory]
        [InlineData("-c", "缓存目录不存在")]
        [InlineData("-s", "加密存储目录不存在")]
        public void MissingFolderIsReportedWithExitCodeOne(string option, string message)
        {
            using var drive = new Drive();
            var process = drive.Start(null, null, option, Path.Combine(drive.Root, "missing"), "--debug");
            Assert.True(process.WaitForExit(20000));
            process.WaitForExit();
            Assert.Equal(1, process.ExitCode);
            Assert.Contains(message, drive.Output);
            // A failed startup must leave no folder at drive.X.
            Assert.False(Directory.Exists(drive.X));
        }
    }
}
