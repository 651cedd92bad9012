using System;

namespace ZalbeLio.Components.Log
{
    [Serializable]
    public class McOsItem
    {
        public McOsItem()
        {
            // Captured once per construction, from the running process's view of the OS.
            Name = Environment.OSVersion.VersionString;
            Version = Environment.OSVersion.Version;
            // Always windows, whatever the OS.
            OsType = OsType.windows;
        }
        public string Name { get; set; }
        public Version Version { get; set; }
        public OsType OsType { get; set; }

        /// <summary>
        /// Unlike its siblings below, this returns the content rather than a fixed label.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Looked up once on construction; the stored name is not refreshed later.
    /// </summary>
    public class McFireWallItem
    {
        public McFireWallItem()
        {
            InstalledFireWall = Helpers.HelperFunctions.GetInstalledFirewallProduct();
        }
        public string InstalledFireWall { get; set; }

        /// <summary>
        /// Fixed label for display; the product name is in InstalledFireWall.
        /// </summary>
        public override string ToString()
        {
            return "Firewall";
        }
    }

    public class McAntiSpyWareItem
    {
        public McAntiSpyWareItem()
        {
            InstalledAntiSpyware = Helpers.HelperFunctions.GetInstalledAntiSpyWareProduct();
        }
        public string InstalledAntiSpyware { get; set; }

        public override string ToString()
        {
            return "Antispyware";
        }
    }

    public class McAntiVirus
    {
        public McAntiVirus()
        {
            InstalledAntiVirus = Helpers.HelperFunctions.GetInstalledAntiVirusProduct();
        }
        public string InstalledAntiVirus { get; set; }

        public override string ToString()
        {
            return "Antivirus";
        }
    }

    public class McProductVersion
    {
        /// <summary>
        /// Reads the version resource of the application executable; an exception from the lookup
        /// leaves no object to add.
        /// </summary>
        public McProductVersion()
        {
            ProductVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Helpers.HelperFunctions.AppExe);
        }

        public System.Diagnostics.FileVersionInfo ProductVersion { get; set; }

        public override string ToString()
        {
            return "Productversion";
        }
    }

    /// <summary>
    /// Has no constructor, so both values stay null until assigned.
    /// </summary>
    public class McUser
    {
        public string UserName { get; set; }
        public string UserId { get; set; }

        public override string ToString()
        {
            return "User";
        }
    }

    public class McProductName
    {
        public McProductName()
        {
            // Fixed name, not read from the executable like McProductVersion.
            ProductName = "ZentaVik 6";
        }
        public string ProductName { get; set; }

        public override string ToString()
        {
            return "Productname";
        }
    }

    public class McIpConfig
    {
        /// <summary>
        /// Runs ipconfig /all synchronously and keeps its output.
        /// </summary>
        public McIpConfig()
        {
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = "ipconfig.exe",
                    Arguments = "/all"
                };

                // Any failure is ignored, leaving IpConfigInfo null so the enclosing log item can
                // still be built.
                IpConfigInfo = Helpers.HelperFunctions.ExecuteProcessAndGetResult(startInfo, true);
            }
            catch (Exception)
            {
            }
        }
        public string IpConfigInfo { get; set; }
        public override string ToString()
        {
            return "Ipconfig";
        }
    }

    public class McRoutingTable
    {
        /// <summary>
        /// Runs route print synchronously; on any failure RoutingTableInfo stays null.
        /// </summary>
        public McRoutingTable()
        {
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = "route.exe",
                    Arguments = "print"
                };

                RoutingTableInfo = Helpers.HelperFunctions.ExecuteProcessAndGetResult(startInfo, true);
            }
            catch (Exception)
            {
            }
        }
        public string RoutingTableInfo { get; set; }
        public override string ToString()
        {
            return "RoutingTable";
        }
    }
}
