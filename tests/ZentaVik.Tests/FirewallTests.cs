using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using ZalbeLio.Helpers;

namespace ZentaVik.Tests
{
    public class FirewallTests
    {
        private static string[] DisabledCards()
        {
            var state = Path.Combine(HelperFunctions.ToolsPath, "nwchelper.state");
            return File.Exists(state) ? File.ReadAllLines(state) : new string[0];
        }

        /// <summary>
        /// This machine is no Windows Vista or later, so the kill switch takes its fallback: locking
        /// disables every card through nwchelper.exe, exceptions, ports and interfaces are not
        /// offered, and unlocking enables the cards again.
        /// </summary>
        [Theory]
        [InlineData(typeof(Service.FirewallHelper))]
        [InlineData(typeof(ZentaVik.VPNServices.FirewallHelper))]
        public async Task KillSwitchDisablesAllCardsBeforeVista(Type helper)
        {
            dynamic firewall = Activator.CreateInstance(helper);
            dynamic LockType(string name) => Enum.Parse(helper.GetNestedType("LockType"), name);

            Assert.False(firewall.CanPartialLockInternet());
            Assert.True(await firewall.LockInternetConnection(new[] { "localhost", "127.0.0.2", "::1" }));
            var disabled = DisabledCards();
            Assert.NotEmpty(disabled);

            Assert.True(await firewall.LockInternetConnection(new[] { "127.0.0.2", "127.0.0.3" }));
            Assert.False(await firewall.AddException("127.0.0.4"));
            firewall.LockPort(53);
            Assert.False(firewall.UnlockInterface(new[] { 1 }));
            Assert.Equal(disabled, DisabledCards());

            Assert.True(firewall.UnlockInternetConnection(LockType("LockIpv4")));
            Assert.Empty(DisabledCards());
            Assert.True(firewall.UnlockInternetConnection(LockType("LockAll")));
            Assert.Empty(DisabledCards());
        }
    }
}
