using Xunit;

namespace ZentaVik.Tests
{
    public class LauncherTests
    {
        private const string Arguments = @"""C:\Program Files\Browser\browser.exe"" ""--title=a \""b\""""";

        [Fact]
        public void PlainUserStartsTheClientWithLaunchAndQuotedArguments()
        {
            // As root the launcher is run as nobody, so it still takes the plain-user path.
            var output = TestTools.Run("PeLauncher.exe", Arguments, TestTools.IsRoot ? "nobody" : null);

            // The arguments must arrive after /launch with their outer quotes and escaped inner
            // quotes intact.
            Assert.EndsWith(@"ZentaVik.exe /launch ""C:\Program Files\Browser\browser.exe"" ""--title=a \""b\""""", output.Trim());
        }

        [Fact]
        public void SystemStartsNothing()
        {
            // SYSTEM is root under Mono.
            if (!TestTools.IsRoot)
            {
                return;
            }

            Assert.Equal(string.Empty, TestTools.Run("PeLauncher.exe", Arguments).Trim());
        }
    }
}
