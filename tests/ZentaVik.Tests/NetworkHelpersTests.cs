using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZalbeLio.Helpers;
using ZentaVik.VPNServices;
using ZentaVik.VPNServices.Helpers;

namespace ZentaVik.Tests
{
    /// <summary>
    /// A TAP adapter of this machine (Mono names an adapter by its interface) and the registry
    /// entries Windows keeps for it.
    /// </summary>
    public class NetworkHelpersTests : IDisposable
    {
        private const string Tap = "TAP-Win-zv";
        private const string TcpipKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + Tap;
        private const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\0042";

        static NetworkHelpersTests()
        {
            // The helpers start "netsh" by its bare name: the stand-in is found on PATH.
            Environment.SetEnvironmentVariable("PATH", HelperFunctions.ToolsPath + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public NetworkHelpersTests()
        {
            // Each test gets a fresh TAP interface and registry keys. Dispose removes them, and
            // false there lets a key that is already gone pass.
            TestTools.IpCommand("tuntap add dev " + Tap + " mode tap");
            using (var key = Registry.LocalMachine.CreateSubKey(ClassKey))
            {
                // The helpers link the class key to the adapter through NetCfgInstanceId, which
                // matches the interface name.
                key.SetValue("NetCfgInstanceId", Tap);
                key.SetValue("MatchingDeviceId", "tap0901");
                key.SetValue("DriverVersion", "9.24.2.601");
            }
            Registry.LocalMachine.CreateSubKey(TcpipKey).Close();
            File.Delete(Path.Combine(HelperFunctions.ToolsPath, "netsh.state"));
        }

        public void Dispose()
        {
            TestTools.IpCommand("tuntap del dev " + Tap + " mode tap");
            Registry.LocalMachine.DeleteSubKeyTree(ClassKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(TcpipKey, false);
        }

        private static string State(string tool)
        {
            var state = Path.Combine(HelperFunctions.ToolsPath, tool + ".state");
            return File.Exists(state) ? File.ReadAllText(state) : string.Empty;
        }

        private static object ClassValue(string name) => Registry.LocalMachine.OpenSubKey(ClassKey).GetValue(name);

        [Fact]
        public void TapAdapterTakesMtuAndMediaStatus()
        {
            Assert.True(Helpers.IsTapV9Installed("9.21"));
            Assert.False(Helpers.IsTapV9Installed("9.30"));

            // The MTU is stored in the registry as a string, and netsh re-enables the interface.
            Helpers.SetAllTapV9Mtu(1400);
            Assert.Equal("1400", ClassValue("MTU"));
            Assert.Equal("interface " + Tap + "\tENABLED\n", State("netsh"));

            Helpers.SetAllTapV9MediaStatus(MediaStatus.AlwaysConnected);
            Assert.Equal("1", ClassValue("MediaStatus"));
            // Always-connected media status also gives the adapter a static address in
            // 169.254.123.x with a /16 mask.
            Assert.Matches(@"address TAP-Win-zv\tstatic 169\.254\.123\.\d+ 255\.255\.0\.0", State("netsh"));
            Assert.Equal(MediaStatus.AlwaysConnected, Helpers.GetTapV9MediaStatus());

            Helpers.SetAllTapV9MediaStatus(MediaStatus.ApplicationControlled);
            Assert.Equal(MediaStatus.ApplicationControlled, Helpers.GetTapV9MediaStatus());
        }

        [Fact]
        public void AdapterDnsIsSetAndReadBack()
        {
            Assert.True(Helpers.ChangeNsAndNotify(Tap, "127.0.0.53", "::1"));
            Assert.Equal("127.0.0.53,::1", Helpers.GetNsForAdapter(Tap));

            // A rejected DNS address returns false and leaves the earlier servers in place.
            Assert.False(Helpers.ChangeNsAndNotify(Tap, "err", "127.0.0.1"));
            Assert.Equal("127.0.0.53,::1", Helpers.GetNsForAdapter(Tap));
        }

        [Fact]
        public void AdaptersAndTheirBindings()
        {
            var adapters = Helpers.GetAllNetworkAdapters();
            Assert.NotEmpty(adapters);
            // Only interfaces that are up are listed.
            Assert.All(adapters, name => Assert.Equal("up", File.ReadAllText("/sys/class/net/" + name + "/operstate").Trim()));

            File.Delete(Path.Combine(HelperFunctions.ToolsPath, "nvspbind.state"));
            // true leaves only IPv4 bound and leaves teredo alone. false re-enables IPv6 and
            // disables teredo through netsh.
            Helpers.CorrectProtocolsForAdapter(true, Tap);
            Assert.Contains(Tap + " ms_server disabled\n" + Tap + " ms_pacer disabled\n" + Tap + " ms_tcpip enabled\n" + Tap + " ms_tcpip6 disabled", State("nvspbind"));
            Assert.DoesNotContain("teredo", State("netsh"));

            Helpers.CorrectProtocolsForAdapter(false, Tap);
            Assert.Contains(Tap + " ms_tcpip enabled\n" + Tap + " ms_tcpip6 enabled", State("nvspbind"));
            Assert.Contains("teredo\tdisable", State("netsh"));
        }
    }
}
