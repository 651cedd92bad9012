using System;

namespace ZentaVik.Settings.Settings
{
    /// <summary>
    /// These profiles differ from CgBase only by their type, so code that tells profiles apart must
    /// go by the type.
    /// </summary>
    [Serializable]
    public class CgProfileAnonymousBrowsing : CgBase
    {
    }

    [Serializable]
    public class CgProfileAnonymousDownloading : CgBase
    {
        public string DownloadToolExeName { get; set; }
    }

    [Serializable]
    public class CgProfileCustom : CgBase
    {
        public string BrowserProtectionNewUserAgent { get; set; }
        public string FeatureBrowserLanguage { get; set; }
        public string FeatureBrowserAgent { get; set; }
        public string SelectedServer { get; set; }
    }

    [Serializable]
    public class CgProfileUnblock : CgBase
    {
    }

    [Serializable]
    public class CgProfileWifi : CgBase
    {
        public string HotspotProtection { get; set; }
    }

    [Serializable]
    public class CgProfileUncensoring : CgBase
    {
        public string CountryToUncensor { get; set; }
    }

    [Serializable]
    public class CgProfileNetwork : CgBase
    {
    }

    [Serializable]
    public class CgProfileBitcoin : CgBase
    {
    }
}
