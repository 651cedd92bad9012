using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
using ZalbeLio.Helpers;

namespace ZentaVik.Tests
{
    public class HelperFunctionsTests
    {
        private sealed class Disposable : IDisposable
        {
            public int Disposed;
            public void Dispose() => Disposed++;
        }

        [Fact]
        public void ProcessResultHoldsOutputAndErrors()
        {
            // Standard output and standard error both end up in the one result string.
            var result = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo("bash", "-c \"echo out; echo err >&2\""));

            Assert.Equal("out\nerr\n", result);
        }

        [Fact]
        public void TimeoutScopeDisposesOnlyWhenTheTimeRunsOut()
        {
            var early = new Disposable();
            // Leaving the scope before the 200 ms are up stops the disposal, so it still hasn't
            // happened 400 ms later.
            using (HelperFunctions.CreateTimeoutScope(early, TimeSpan.FromMilliseconds(200)))
            {
            }
            Thread.Sleep(400);
            Assert.Equal(0, early.Disposed);

            var late = new Disposable();
            using (HelperFunctions.CreateTimeoutScope(late, TimeSpan.FromMilliseconds(50)))
            {
                // The 50 ms run out inside the scope, and disposal then comes from the timer, with
                // up to 5 s allowed.
                Assert.True(SpinWait.SpinUntil(() => late.Disposed == 1, 5000));
            }
        }
    }
}
