using System;
using ZentaVik.VPNServices;
using ZalbeLio.Settings;

namespace ZentaVik.Settings.Settings
{
    /// <summary>
    /// A connection profile: the protection features it turns on. The profiles are stored as
    /// part of the settings, so their values come back on the next start.
    /// </summary>
    [Serializable]
    public abstract class CgBase : BaseListItem
    {
        public bool FeatureMalware { get; set; }
        public bool FeatureAdBlock { get; set; }
        public bool FeatureHttps { get; set; }
        public bool FeatureTracking { get; set; }
        public bool FeatureZip { get; set; }

        /// <summary>
        /// The server type to test for a protocol; Auto tests OpenVPN servers.
        /// </summary>
        public static VpnConnectionType GetCorrectServerType(VpnType serverType)
        {
            switch (serverType)
            {
                case VpnType.IKEv2:
                    return VpnConnectionType.IKEv2;
                case VpnType.WireGuard:
                    return VpnConnectionType.WireGuard;
                default:
                    return VpnConnectionType.OpenVPN;
            }
        }
    }
}
