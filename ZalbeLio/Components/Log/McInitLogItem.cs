using System;

namespace ZalbeLio.Components.Log
{
    [Serializable]
    public class McInitLogItem : McBaseLogItem
    {
        /// <summary>
        /// Builds a full system snapshot on construction: queries security products, reads the
        /// executable's version and runs ipconfig and route.
        /// </summary>
        public McInitLogItem()
        {
            Os = new McOsItem();
            FireWall = new McFireWallItem();
            AntiSpyWare = new McAntiSpyWareItem();
            AntiVirus = new McAntiVirus();
            DebugLevel = DebugLevelType.All;
            ProductVersion = new McProductVersion();
            ProductName = new McProductName();
            // User is created with null name and id; callers fill them in.
            User = new McUser();
            // Starts with no sessions; the first AddEntry creates one.
            Sessions = new McSessionLogItems();
            IpConfig = new McIpConfig();
            RoutingTable = new McRoutingTable();
        }

        public McOsItem Os { get; set; }

        public McFireWallItem FireWall { get; set; }

        public McAntiSpyWareItem AntiSpyWare { get; set; }

        public McAntiVirus AntiVirus { get; set; }

        public McProductVersion ProductVersion { get; set; }

        public McProductName ProductName { get; set; }

        public McUser User { get; set; }

        public McSessionLogItems Sessions { get; set; }

        public McIpConfig IpConfig { get; set; }

        public McRoutingTable RoutingTable { get; set; }

        public override string GetFriendlyClassName()
        {
            return "System";
        }

        public override string ToString()
        {
            return "System";
        }
    }
}
