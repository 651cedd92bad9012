/*
 * Manages the machine's network adapters by starting netsh, ipconfig and tools in a given folder,
 * and by reading and writing the registry. Most adapter methods follow one path: enumerate the
 * interfaces, keep those whose description holds "TAP-Win", find the subkey under the
 * Control\Class key whose NetCfgInstanceId equals the adapter Id, and after a write restart the
 * adapter by disabling and then enabling it through SetNetworkCardStatus. DNS servers go into the
 * per-adapter Tcpip Interfaces key found by GetRegNodeForAdapter, followed by a DHCP config-change
 * notification. Most failures are caught and written to debug output. Small async helpers for
 * processes and wait handles, a temp-file helper and a string-literal helper close the class.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ZalbeLio.Helpers;
using Microsoft.Win32;

namespace ZentaVik.VPNServices.Helpers
{
    /// <summary>
    /// The only state is the shared Random; every member is static.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Supplies the last octet of the link-local address in SetAdapterStaticIp; one instance
        /// serves every call.
        /// </summary>
        private static readonly Random Mrnd = new Random();

        /// <summary>
        /// Called only from ChangeNsAndNotify, with a null server name, the adapter Id as the
        /// adapter name and zero for every other argument.
        /// </summary>
        [DllImport("dhcpcsvc.dll", CharSet = CharSet.Auto)]
        static extern int DhcpNotifyConfigChange(string lpwszServerName, string lpwszAdapterName, bool bNewIpAddress, int dwIpIndex, int dwIpAddress, int dwSubNetMask, int nDhcpAction);

        /// <summary>
        /// Removes every double quote, so the name cannot end the quoted argument it is put into;
        /// for example my "tap" becomes my tap. A null value stays null.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Runs ipconfig from the system directory instead of relying on PATH lookup.
        /// </summary>
        public static void FlushDns()
        {
            var myProcess = new Process
            {
                StartInfo = { FileName = Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), Arguments = "/flushdns" }
            };
            try
            {
                myProcess.Start();
                // Waits at most 5 seconds; if ipconfig is still running then, the method returns
                // without waiting further.
                myProcess.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                // A failure to start is only logged, so callers can't tell whether the cache was
                // flushed.
                Debug.WriteLine("FlushDns " + ex.Message);
            }
        }

        public static void SetNetworkCardStatus(string aNetworkCardName, bool setDisabled)
        {
            // For example, name "Ethernet 2" with setDisabled true gives: interface set interface
            // "Ethernet 2" DISABLED. The restart pattern in this class calls this twice, true then
            // false.
            HelperFunctions.ExecuteProcessAndGetResult("netsh", string.Format("interface set interface \"{0}\" {1}", StripQuotes(aNetworkCardName), setDisabled ? "DISABLED" : "ENABLED"), true);
        }

        public static void DisableAllNetworkCards(string dataPath)
        {
            // Runs the nwchelper.exe in dataPath with /disable; EnableAllNetworkCards passes
            // /enable to the same file.
            HelperFunctions.ExecuteProcessAndGetResult(Path.Combine(dataPath, "nwchelper.exe"), "/disable", false);
        }

        public static void EnableAllNetworkCards(string dataPath)
        {
            HelperFunctions.ExecuteProcessAndGetResult(Path.Combine(dataPath, "nwchelper.exe"), "/enable", false);
        }

        public static void ResetTcpIpStack()
        {
            // Both resets run in this order, one after the other.
            HelperFunctions.ExecuteProcessAndGetResult("netsh", "int ip reset", false);
            HelperFunctions.ExecuteProcessAndGetResult("netsh", "winsock reset", false);
        }

        public static bool IsTapV9Installed(string minVersion)
        {
            // The string must parse as a Version; a malformed one such as "abc" throws here,
            // outside any catch in this class.
            return IsTapV9Installed(new Version(minVersion));
        }

        /// <summary>
        /// An adapter counts only when its description holds "TAP-Win" or "TAP Driver"
        /// (case-sensitive), its class subkey has MatchingDeviceId exactly "tap0901" and its
        /// DriverVersion is at least minVersion. The first such match decides the result; otherwise
        /// false.
        /// </summary>
        public static bool IsTapV9Installed(Version minVersion)
        {
            NetworkInterface[] nics = new NetworkInterface[0];

            try
            {
                // If enumeration throws, nics stays empty and the method returns false.
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.Description.Contains("TAP-Win") || adapter.Description.Contains("TAP Driver"))
                {
                    Debug.WriteLine(string.Format("CHECKING ADAPTER  {0}", adapter.Description));

                    try
                    {
                        // The class key is opened once per matching adapter.
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\", RegistryKeyPermissionCheck.ReadSubTree);

                        if (regKey != null)
                        {
                            // GetSubKeyNames returns an array read before the loop starts, so
                            // closing the class key on the first pass does not disturb the
                            // enumeration.
                            foreach (string subKeyName in regKey.GetSubKeyNames())
                            {
                                // The handle from the previous pass is closed before the next
                                // subkey is opened; the key that matched is closed in its own branch
                                // instead.
                                regKey?.Close();
                                regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + subKeyName);

                                // A missing NetCfgInstanceId reads as the empty string, which
                                // never equals an adapter Id. The comparison ignores case.
                                if (regKey != null && regKey.GetValue("NetCfgInstanceId", String.Empty).ToString().Equals(adapter.Id, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    var matchingDeviceId = regKey.GetValue("MatchingDeviceId", String.Empty).ToString();
                                    Debug.WriteLine(string.Format("FOUND ADAPTER {0} WITH {1}", adapter.Description, matchingDeviceId));

                                    // This comparison is case-sensitive, unlike the Id match
                                    // above.
                                    if (matchingDeviceId.Equals("tap0901"))
                                    {
                                        var driverVersion = regKey.GetValue("DriverVersion", String.Empty).ToString();
                                        regKey.Close();
                                        // Version comparison, worked: DriverVersion "9.21.2"
                                        // against minVersion 9.21 compares build 2 with an unset
                                        // build, so it is greater and the result is true. An empty
                                        // DriverVersion throws in the Version constructor; the
                                        // catch below logs it and the search moves on to the next
                                        // adapter.
                                        return new Version(driverVersion).CompareTo(minVersion) >= 0;
                                    }

                                    regKey.Close();
                                }
                            }
                            // The key of the last pass, or the class key when it has no subkeys.
                            regKey?.Close();
                        }
                    }
                    catch (Exception x)
                    {
                        // Any exception ends the scan for this adapter only; the outer loop goes
                        // on with the next one.
                        Debug.WriteLine("COULD NOT CHECK OVPN " + x.Message + "\n" + x.StackTrace);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns ApplicationControlled when any adapter whose description holds "TAP-Win" (any
        /// case) has a MediaStatus that reads "0"; otherwise AlwaysConnected, also when no adapter
        /// or key is found.
        /// </summary>
        public static MediaStatus GetTapV9MediaStatus()
        {
            MediaStatus retStatus = MediaStatus.AlwaysConnected;
            NetworkInterface[] nics = new NetworkInterface[0];

            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.Description.IndexOf("TAP-Win", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    try
                    {
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\", RegistryKeyPermissionCheck.ReadSubTree);

                        if (regKey != null)
                        {
                            // The subkey names are copied out first, so the class key can be
                            // closed before each subkey is opened in turn.
                            string[] subKeys = regKey.GetSubKeyNames();
                            regKey.Close();

                            foreach (string subKeyName in subKeys)
                            {
                                regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);

                                if (regKey != null)
                                {
                                    // ToString turns a stored number 0 and a stored string "0"
                                    // into the same text, so either counts. A missing value reads
                                    // as "999" and never matches.
                                    if (regKey.GetValue("NetCfgInstanceId", "NaN").ToString().Equals(adapter.Id, StringComparison.CurrentCultureIgnoreCase) && regKey.GetValue("MediaStatus", "999").ToString() == "0")
                                    {
                                        retStatus = MediaStatus.ApplicationControlled;
                                        regKey.Close();
                                        // Leaves only the subkey loop; later adapters are still
                                        // scanned, but the result cannot go back to
                                        // AlwaysConnected.
                                        break;
                                    }

                                    regKey.Close();
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        // An exception ends the scan for this adapter and leaves retStatus as it
                        // was.
                        Debug.WriteLine("COULD NOT UPDATE TAP ADAPTERS MEDIASTATUS " + x.Message);
                    }
                }
            }

            return retStatus;
        }

        /// <summary>
        /// Restarts each adapter whose description holds "TAP-Win" and that has a matching class
        /// subkey; the registry is only read to confirm the match.
        /// </summary>
        public static void RestartAllTapV9()
        {
            NetworkInterface[] nics = new NetworkInterface[0];

            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.Description.IndexOf("TAP-Win", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    try
                    {
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\", RegistryKeyPermissionCheck.ReadSubTree);
                        if (regKey != null)
                        {
                            string[] subKeys = regKey.GetSubKeyNames();
                            regKey.Close();

                            foreach (string subKeyName in subKeys)
                            {
                                regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                                if (regKey != null)
                                {
                                    if (regKey.GetValue("NetCfgInstanceId", "NaN").ToString().Equals(adapter.Id, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // Disable and then enable, in this order, through netsh.
                                        SetNetworkCardStatus(adapter.Name, true);
                                        SetNetworkCardStatus(adapter.Name, false); 
                                    }
                                    regKey.Close();
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Debug.WriteLine("COULD NOT RestartAllTapV9 " + x.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Writes MediaStatus "1" for AlwaysConnected and "0" for any other value, matching how
        /// GetTapV9MediaStatus reads "0" as ApplicationControlled. Nothing is written or restarted
        /// for an adapter whose value already equals the target.
        /// </summary>
        public static void SetAllTapV9MediaStatus(MediaStatus aMediaStatus, bool forceRestartNetwork = true)
        {
            NetworkInterface[] nics = new NetworkInterface[0];

            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.Description.IndexOf("TAP-Win", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    try
                    {
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\", RegistryKeyPermissionCheck.ReadSubTree);

                        if (regKey != null)
                        {
                            string[] subKeys = regKey.GetSubKeyNames();
                            regKey.Close();

                            foreach (string subKeyName in subKeys)
                            {
                                regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);

                                if (regKey != null)
                                {
                                    // The Id match ignores case; a missing NetCfgInstanceId reads
                                    // as "NaN".
                                    if (regKey.GetValue("NetCfgInstanceId", "NaN").ToString().Equals(adapter.Id, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // GetValue returns an object, so in the check below only a
                                        // string value equal to the target text counts as
                                        // unchanged. A missing value reads as "999" and is always
                                        // written.
                                        object mediaStatus = regKey.GetValue("MediaStatus", "999");
                                        string targetMediaStatus = aMediaStatus == MediaStatus.AlwaysConnected ? "1" : "0";

                                        if (!mediaStatus.Equals(targetMediaStatus))
                                        {
                                            // The value is written as a string.
                                            regKey.SetValue("MediaStatus", targetMediaStatus);

                                            if (aMediaStatus == MediaStatus.AlwaysConnected)
                                            {
                                                // AlwaysConnected also gives the adapter a random
                                                // 169.254.123.x address; the other status leaves the
                                                // address as it is.
                                                SetAdapterStaticIp(adapter.Name);
                                            }

                                            // With forceRestartNetwork false the new MediaStatus
                                            // sits in the registry until the adapter is next
                                            // restarted.
                                            if (forceRestartNetwork)
                                            {
                                                SetNetworkCardStatus(adapter.Name, true);
                                                SetNetworkCardStatus(adapter.Name, false);
                                            }
                                        }
                                    }

                                    regKey.Close();
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        // An exception ends the work for this adapter; adapters already updated
                        // keep their new values.
                        Debug.WriteLine("COULD NOT UPDATE TAP ADAPTERS MEDIASTATUS " + x.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the IPv4 interface index of each adapter whose description holds "TAP-Win" (any
        /// case), in enumeration order. An empty array means none was found or enumeration failed.
        /// </summary>
        public static int[] GetTapV9InterfaceIndexes()
        {
            NetworkInterface[] nics = new NetworkInterface[0];
            var retInterfaces = new System.Collections.Generic.List<int>();

            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.Description.IndexOf("TAP-Win", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    // Unlike the enumeration, these property calls are not wrapped in a try, so
                    // their exceptions reach the caller.
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    if (properties != null)
                    {
                        IPv4InterfaceProperties ip4Properties = properties.GetIPv4Properties();
                        if (ip4Properties != null)
                        {
                            retInterfaces.Add(ip4Properties.Index);
                        }
                    }
                }
            }

            return retInterfaces.ToArray();
        }

        /// <summary>
        /// The tool in ToolsPath first runs with "/d *" and then with "/e ms_tcpip". Only when
        /// disableIpV6 is false does it also run with "/e ms_tcpip6", followed by the netsh teredo
        /// command. The default name "tap0901" is the same text that IsTapV9Installed matches
        /// against MatchingDeviceId.
        /// </summary>
        public static void CorrectProtocolsForAdapter(bool disableIpV6, String aAdapterName = "tap0901")
        {
            HelperFunctions.ExecuteProcessAndGetResult(Path.Combine(HelperFunctions.ToolsPath, "nvspbind.exe"), string.Format("{0} /d *", aAdapterName), false);
            HelperFunctions.ExecuteProcessAndGetResult(Path.Combine(HelperFunctions.ToolsPath, "nvspbind.exe"), string.Format("{0} /e ms_tcpip", aAdapterName), false);

            if (!disableIpV6)
            {
                HelperFunctions.ExecuteProcessAndGetResult(Path.Combine(HelperFunctions.ToolsPath, "nvspbind.exe"), string.Format("{0} /e ms_tcpip6", aAdapterName), false);
                HelperFunctions.ExecuteProcessAndGetResult("netsh", "interface ipv6 set teredo disable", true);
            }
        }

        /// <summary>
        /// Sets the MTU value of each adapter whose description holds "TAP-Win" (case-sensitive)
        /// and restarts only the adapters whose value changed.
        /// </summary>
        public static void SetAllTapV9Mtu(int newMtuSize)
        {
            NetworkInterface[] nics = new NetworkInterface[0];

            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
            }

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.Description.Contains("TAP-Win"))
                {
                    try
                    {
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\", RegistryKeyPermissionCheck.ReadSubTree);

                        if (regKey != null)
                        {
                            string[] subKeys = regKey.GetSubKeyNames();
                            regKey.Close();

                            foreach (string subKeyName in subKeys)
                            {
                                regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);

                                if (regKey != null)
                                {
                                    if (regKey.GetValue("NetCfgInstanceId", "NaN").ToString().Equals(adapter.Id, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // The new size is written as invariant-culture text, for
                                        // example 1400 becomes "1400". GetValue returns an object,
                                        // so only a string value equal to that text counts as
                                        // unchanged; a missing value reads as "999".
                                        if (!regKey.GetValue("MTU", "999").Equals(newMtuSize.ToString(CultureInfo.InvariantCulture)))
                                        {
                                            regKey.SetValue("MTU", newMtuSize.ToString(CultureInfo.InvariantCulture));
                                            // The adapter is restarted only after the write,
                                            // disable then enable.
                                            SetNetworkCardStatus(adapter.Name, true);
                                            SetNetworkCardStatus(adapter.Name, false); 
                                        }
                                    }

                                    regKey.Close();
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Debug.WriteLine("COULD NOT UPDATE TAP ADAPTERS MTU " + x.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The outer try covers the loop, so an exception from one adapter stops the remaining
        /// adapters from being set.
        /// </summary>
        public static void SetAllTapStaticIp()
        {
            try
            {
                NetworkInterface[] nics = new NetworkInterface[0];

                try
                {
                    nics = NetworkInterface.GetAllNetworkInterfaces();
                }
                catch (Exception x)
                {
                    Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
                }


                foreach (NetworkInterface adapter in nics)
                {
                    if (adapter.Description.Contains("TAP-Win"))
                    {
                        SetAdapterStaticIp(adapter.Name);
                    }
                }
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT SET ADAPTER IP " + x.Message);
            }
        }

        public static void SetAdapterStaticIp(String aAdapterName)
        {
            HelperFunctions.ExecuteProcessAndGetResult("netsh", string.Format("interface ip set address \"{0}\" static 169.254.123.{1} 255.255.0.0", StripQuotes(aAdapterName), Mrnd.Next(255)), true);
        }

        /// <summary>
        /// Same pattern as SetAllTapStaticIp; a failure on one adapter ends the loop for the rest.
        /// </summary>
        public static void SetAllTapDynamicIp()
        {
            try
            {
                NetworkInterface[] nics = new NetworkInterface[0];

                try
                {
                    nics = NetworkInterface.GetAllNetworkInterfaces();
                }
                catch (Exception x)
                {
                    Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
                }


                foreach (NetworkInterface adapter in nics)
                {
                    if (adapter.Description.Contains("TAP-Win"))
                    {
                        SetAdapterDynamicIp(adapter.Name);
                    }
                }
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT SET ADAPTER IP " + x.Message);
            }
        }

        public static void SetAdapterDynamicIp(String aAdapterName)
        {
            // Switches the named adapter's IPv4 address back to DHCP, undoing SetAdapterStaticIp.
            HelperFunctions.ExecuteProcessAndGetResult("netsh", string.Format("interface ip set address \"{0}\" dhcp", StripQuotes(aAdapterName)), true);
        }

        /// <summary>
        /// Runs the installer in dataPath with /S and returns true only when it exits with code 0.
        /// </summary>
        public static bool ReInstallTapV9Driver(string dataPath)
        {
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(dataPath, "tap-windows-9.21.2.exe"),
                Arguments = "/S"
            };

            if (!HelperFunctions.IsAdmin())
            {
                // When the process isn't elevated, the runas verb asks for elevation; if that is
                // refused, Process.Start throws and the method returns false.
                psi.Verb = "runas";
            }

            try
            {
                Process p = Process.Start(psi);
                if (p != null)
                {
                    // Waits without a timeout, then pauses a further 3 seconds before reading the
                    // exit code.
                    p.WaitForExit();
                    System.Threading.Thread.Sleep(3000);
                    if (p.ExitCode == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT EXECUTE TAP INSTALLER " + x.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns an open, writable Tcpip Interfaces key for the adapter, or null. The argument is
        /// first tried as the key name itself, that is as an adapter Id; if that fails it is
        /// matched, ignoring case, against adapter names and the match's Id is used. The caller
        /// owns the returned key and must close it.
        /// </summary>
        public static RegistryKey GetRegNodeForAdapter(string aAdapterName)
        {
            RegistryKey regKey;

            try
            {
                // A null result or an exception here falls through to the name search below.
                regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + aAdapterName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (regKey != null)
                {
                    return regKey;
                }
            }
            catch (Exception x)
            {
                Debug.WriteLine("GetRegNodeForAdapter " + x.Message);
            }

            try
            {
                NetworkInterface[] nics = new NetworkInterface[0];

                try
                {
                    nics = NetworkInterface.GetAllNetworkInterfaces();
                }
                catch (Exception x)
                {
                    Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
                }

                foreach (NetworkInterface adapter in nics)
                {
                    if (adapter.Name.Equals(aAdapterName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        try
                        {
                            // The first adapter whose name matches decides the result; if its key
                            // does not open, null comes back and no later adapter is tried.
                            regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + adapter.Id, RegistryKeyPermissionCheck.ReadWriteSubTree);
                            return regKey;
                        }
                        catch
                        {
                            return null;

                        }
                    }
                }
            }
            catch (Exception x)
            {
                Debug.WriteLine("GetRegNodeForAdapter ITERATE INTERFACES " + x.Message);
                return null;
            }

            // No adapter had that name.
            return null;
        }

        /// <summary>
        /// Names of adapters that are up and not loopback; an empty array when enumeration fails.
        /// </summary>
        public static string[] GetAllNetworkAdapters()
        {
            NetworkInterface[] nics = new NetworkInterface[0];

            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception x)
            {
                Debug.WriteLine("COULD NOT FETCH ADAPTERS " + x.Message);
            }

            return nics.Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                            .Select(adapter => adapter.Name)
                            .ToArray();
        }

        /// <summary>
        /// ns1 must not be null. The text "ERR" in any case in ns1 makes the call a no-op that
        /// returns false. Otherwise it returns true, also when no key is found for the adapter; it
        /// returns false only when the write or the notification throws.
        /// </summary>
        public static bool ChangeNsAndNotify(String adapterName, String ns1, String ns2)
        {
            if (!ns1.Equals("ERR", StringComparison.InvariantCultureIgnoreCase))
            {
                RegistryKey regKey = GetRegNodeForAdapter(adapterName);
                if (regKey != null)
                {
                    string nameServers = ns1;

                    if (!string.IsNullOrEmpty(ns2))
                    {
                        nameServers += "," + ns2;
                    }

                    try
                    {
                        // The value is written before the notification is sent.
                        regKey.SetValue("NameServer", nameServers);
                        // The notification names the adapter by its Id, the name of the key that
                        // was written, also when the caller named its connection.
                        DhcpNotifyConfigChange(null, regKey.Name.Substring(regKey.Name.LastIndexOf('\\') + 1), false, 0, 0, 0, 0);
                    }
                    catch
                    {
                        // A failed write or notification returns false.
                        regKey.Close();
                        return false;
                    }

                    regKey.Close();
                }

                return true;
            }

            return false;
        }

        public static String GetNsForAdapter(String adapterName)
        {
            // Reads the value that ChangeNsAndNotify writes.
            RegistryKey regKey = GetRegNodeForAdapter(adapterName);

            if (regKey != null)
            {
                // Returns the stored text, such as a comma-separated pair, or an empty string when
                // the value or the key is missing.
                string retVal = regKey.GetValue("NameServer", string.Empty).ToString();
                regKey.Close();
                return retVal;
            }

            return string.Empty;
        }

        public static void DisableSmartNameResolution()
        {
            try
            {
                // On older systems nothing is written.
                if (HelperFunctions.IsWin8OrGreater())
                {
                    // OpenSubKey does not create the key, so the value is set only when the policy
                    // key already exists.
                    using (var regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient", RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (regKey != null)
                        {
                            // Written as a DWORD of 1.
                            regKey.SetValue("DisableSmartNameResolution", 1, RegistryValueKind.DWord);
                        }
                    }
                }

            }
            catch (Exception x)
            {
                // Failures, such as missing write access, are only logged.
                Debug.WriteLine("DisableSmartNameResolution " + x.Message);
            }
        }

        /// <summary>
        /// Kills every running process of that file name and waits for it to end; when one was
        /// closed, the callback runs once with the name and is awaited.
        /// </summary>
        public static async System.Threading.Tasks.Task CloseProcess(string processFileName, Func<string, System.Threading.Tasks.Task> onClosed = null)
        {
            var closed = false;
            // The process name is the file name without extension, so "client.exe" and "client"
            // find the same processes.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processFileName)))
            {
                try
                {
                    process.Kill();
                    // The result of the wait is not checked, so closed becomes true after a
                    // successful Kill even if the process is still running after 5 seconds.
                    process.WaitForExit(5000);
                    closed = true;
                }
                catch (Exception ex)
                {
                    // A process that can't be killed is logged and skipped; the rest are still
                    // tried.
                    Debug.WriteLine("COULD NOT CLOSE " + processFileName + " " + ex.Message);
                }
            }
            if (closed && onClosed != null)
            {
                await onClosed(processFileName);
            }
        }

        /// <summary>
        /// True when the handle is signaled within the timeout.
        /// </summary>
        public static System.Threading.Tasks.Task<bool> WaitOneAsync(System.Threading.WaitHandle handle, TimeSpan timeout)
        {
            // WaitOne blocks a thread-pool thread for up to the whole timeout.
            return System.Threading.Tasks.Task.Run(() => handle.WaitOne(timeout));
        }

        /// <summary>
        /// Completes when the process has exited; cancelled when the token is.
        /// </summary>
        public static System.Threading.Tasks.Task WaitForExitAsync(Process process, System.Threading.CancellationToken cancellationToken)
        {
            var exited = new System.Threading.Tasks.TaskCompletionSource<bool>();
            // Exited is raised only when EnableRaisingEvents is true.
            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) => exited.TrySetResult(true);
            // The handler is attached before HasExited is checked, so an exit between the two
            // steps still completes the task; TrySetResult makes the second completion harmless.
            if (process.HasExited)
            {
                exited.TrySetResult(true);
            }
            // Cancelling after the exit has no effect, because the task is already complete.
            cancellationToken.Register(() => exited.TrySetCanceled());
            return exited.Task;
        }

        /// <summary>
        /// A new unique file name with the extension in the temp folder; the empty file is made
        /// only when create is true.
        /// </summary>
        public static string GetTempFile(string extension, bool create)
        {
            // The extension is passed without a dot: "txt" gives 32 hex digits followed by ".txt";
            // ".txt" would give two dots.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + extension);
            if (create)
            {
                // Dispose closes the handle at once, leaving an empty file.
                File.Create(file).Dispose();
            }
            return file;
        }

        /// <summary>
        /// The value as a double-quoted literal: backslashes and quotes inside are escaped.
        /// </summary>
        public static string ToLiteral(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes aren't doubled again; for example a\b"c becomes "a\\b\"c". A null value
            // throws.
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
