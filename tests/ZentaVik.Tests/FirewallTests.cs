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
            // Each family's layer takes its own hosts.
            Assert.True(await firewall.LockInternetConnection(new[] { "localhost", "127.0.0.2", "::1" }));
            var state = new[] { "layer 1 lockV4", "filter 1 1 permitV4 127.0.0.1/255.255.255.255", "filter 2 1 permitV4 127.0.0.2/255.255.255.255", "layer 2 lockV6", "filter 3 2 permitV6 ::1/128" };
            Assert.Equal(state, FirewallState());

            // Both layers stand: the new host joins the IPv4 layer, the known ones are not added again.
            Assert.True(await firewall.LockInternetConnection(new[] { "localhost", "127.0.0.2", "127.0.0.3" }));
            state = state.Concat(new[] { "filter 4 1 permitV4 127.0.0.3/255.255.255.255" }).ToArray();
            Assert.Equal(state, FirewallState());

            firewall.LockPort(25);
            state = state.Concat(new[] { "layer 3 empty", "filter 5 3 blockport 25" }).ToArray();
            Assert.Equal(state, FirewallState());

            Assert.True(firewall.UnlockInterface(new[] { 7 }));
            state = state.Concat(new[] { "filter 6 1 permitIFV4 7", "filter 7 2 permitIFV6 7" }).ToArray();
            Assert.Equal(state, FirewallState());

            // The port lock goes with its layer, and the next port lock makes a new one.
            Assert.True(firewall.UnlockInternetConnection(LockType("LockPort")));
            firewall.LockPort(25);
            Assert.Equal(state.Where(line => !line.EndsWith(" 25") && line != "layer 3 empty").Concat(new[] { "layer 3 empty", "filter 8 3 blockport 25" }), FirewallState());

            // The IPv4 layer goes with its filters; the IPv6 layer and the port lock stay.
            Assert.True(firewall.UnlockInternetConnection(LockType("LockIpv4")));
            Assert.Equal(new[] { "layer 2 lockV6", "filter 3 2 permitV6 ::1/128", "filter 7 2 permitIFV6 7", "layer 3 empty", "filter 8 3 blockport 25" }, FirewallState());

            Assert.True(firewall.UnlockInternetConnection(LockType("LockAll")));
            Assert.Empty(FirewallState());
        }

        /// <summary>
        /// A firewall tool that can't make the lock layers: nothing counts as locked.
        /// </summary>
        [Theory]
        [InlineData(typeof(Service.FirewallHelper))]
        [InlineData(typeof(ZentaVik.VPNServices.FirewallHelper))]
        public async Task KillSwitchWithoutItsLayersIsNotLocked(Type helper)
        {
            var tool = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(tool, "FirewallHelper.exe"), "#!/bin/sh\necho ERR: STATUSCODE IS 0x80320025\n");
            HelperFunctions.ExecuteProcessAndGetResult("chmod", "+x \"" + tool + "/FirewallHelper.exe\"", true);
            try
            {
                dynamic firewall = Activator.CreateInstance(helper, tool);
                Assert.False(await firewall.LockInternetConnection(new[] { "127.0.0.2" }));
            }
            finally
            {
                Directory.Delete(tool, true);
            }
        }
    }
}
