using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZalbeLio.Helpers;

namespace ZentaVik.Tests
{
    public class FirewallTests
    {
        /// <summary>
        /// The layers and filters the FirewallHelper.exe stand-in holds: "layer LID kind" and
        /// "filter FID LID what" lines.
        /// </summary>
        public static string[] FirewallState()
        {
            var state = Path.Combine(HelperFunctions.ToolsPath, "FirewallHelper.state");
            return File.Exists(state) ? File.ReadAllLines(state) : new string[0];
        }

        /// <summary>
        /// The kill switch through FirewallHelper.exe: each step's layers and filters, then the stored
        /// undo lines take them all away again.
        /// </summary>
        [Theory]
        [InlineData(typeof(Service.FirewallHelper))]
        [InlineData(typeof(ZentaVik.VPNServices.FirewallHelper))]
        public async Task KillSwitchLocksExceptsAndUndoesThroughTheFirewallTool(Type helper)
        {
            File.Delete(Path.Combine(HelperFunctions.ToolsPath, "FirewallHelper.state"));
            dynamic firewall = Activator.CreateInstance(helper);
            dynamic LockType(string name) => Enum.Parse(helper.GetNestedType("LockType"), name);

            Assert.True(firewall.CanPartialLockInternet());
            Assert.True(await firewall.LockInternetConnection(new[] { "localhost", "127.0.0.2" }));
            var state = new[] { "layer 1 lockV4", "filter 1 1 permitV4 127.0.0.1/255.255.255.255", "filter 2 1 permitV4 127.0.0.2/255.255.255.255", "layer 2 lockV6" };
            Assert.Equal(state, FirewallState());

            // Both layers stand: the new host joins the IPv4 layer, the known ones are not added again.
            Assert.True(await firewall.LockInternetConnection(new[] { "localhost", "127.0.0.2", "127.0.0.3" }));
            state = state.Concat(new[] { "filter 3 1 permitV4 127.0.0.3/255.255.255.255" }).ToArray();
            Assert.Equal(state, FirewallState());

            firewall.LockPort(25);
            state = state.Concat(new[] { "layer 3 empty", "filter 4 3 blockport 25" }).ToArray();
            Assert.Equal(state, FirewallState());

            Assert.True(firewall.UnlockInterface(new[] { 7 }));
            Assert.Equal(state.Concat(new[] { "filter 5 1 permitIFV4 7", "filter 6 2 permitIFV6 7" }), FirewallState());

            // The IPv4 layer goes with its filters; the IPv6 layer and the port lock stay.
            Assert.True(firewall.UnlockInternetConnection(LockType("LockIpv4")));
            Assert.Equal(new[] { "layer 2 lockV6", "layer 3 empty", "filter 4 3 blockport 25", "filter 6 2 permitIFV6 7" }, FirewallState());

            Assert.True(firewall.UnlockInternetConnection(LockType("LockAll")));
            Assert.Empty(FirewallState());
        }
    }
}
