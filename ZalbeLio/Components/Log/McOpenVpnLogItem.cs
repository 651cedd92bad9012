using System;

namespace ZalbeLio.Components.Log
{
    [Serializable]
    public class McOpenVpnLogItem : McBaseLogItem
    {
        public McOpenVpnLogItem()
        {
            DebugLevel = DebugLevelType.All;
        }

        /// <summary>
        /// DebugData is the text shown by ToString.
        /// </summary>
        public McOpenVpnLogItem(string debugData)
        {
            DebugLevel = DebugLevelType.All;
            DebugData = debugData;
        }

        public string DebugData { get; set; }

        public override string GetFriendlyClassName()
        {
            return "OpenVPNLog";
        }

        public override string ToString()
        {
            return DebugData;
        }
    }
}
