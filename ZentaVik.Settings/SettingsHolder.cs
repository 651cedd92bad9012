/*
 * Holds every client setting as properties of one lazily created instance, reached through the
 * static Settings property. The RegistrySettingsStorage base class supplies the shared state and
 * calls used here: IsDirty, IsResetting, OnPropertyChanged and the Get/Set/SettingsValueExist
 * value calls. ResetSettings first runs the base reset and then assigns every default, creating
 * the profile objects before it sets their fields. The identity values (Challenge, ENC_CertID,
 * DistinctId) are created on first read when empty. ENC_CertID and DistinctId are written through
 * SetSettingsValue as soon as they are set, encrypted with EncryptUserString.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using ZentaVik.Settings.Settings;
using ZentaVik.Settings.SettingsItems;
using ZentaVik.VPNServices;
using ZalbeLio.Components.Log;
using ZalbeLio.Helpers;
using ZalbeLio.Settings;

namespace ZentaVik.Settings
{
    /// <summary>
    /// Settings store for the client, kept in the registry under the "ZentaVik" key. Only one
    /// instance exists, reached through Settings, because the constructor is private.
    /// </summary>
    [Serializable]
    public class SettingsHolder : RegistrySettingsStorage
    {
        #region Data Members

        private ObservableCollection<string> _appSandboxList;
        private ObservableCollection<string> _exceptionList;
        /// <summary>
        /// Readonly, so the collection instance never changes; the KnownAppFilterApps setter
        /// refills it instead of replacing it.
        /// </summary>
        private readonly ObservableCollection<AppFilterItem> _knownAppFilterApps = new ObservableCollection<AppFilterItem>();
        private BannerSettingsItem _bannerSettings;
        private bool _autoConnect;
        private ObservableCollection<TrayHistoryData> _trayHistory;

        /// <summary>
        /// Backing field for the Settings accessor; stays null until the first read of Settings.
        /// </summary>
        private static SettingsHolder _mSettings;
        /// <summary>
        /// Read and written only through ENC_AuthToken, which adds no logic of its own.
        /// </summary>
        private string _mAuthToken;
        private string _mCid;
        private string _language;
        private string _challenge;
        /// <summary>
        /// Filled from the stored "DistinctId" value by DistinctIdExists, or by the DistinctId
        /// setter.
        /// </summary>
        private string _mDistinctId;
        private int _totalConnectionsOk;
        private int _totalConnectionAttempts;
        private int _totalConnectionFailed;
        private int _totalApplicationLaunches;
        private string _lastConnectedProfile;
        private int _firstStartRetries;

        #endregion

        #region Properties

        [NonExportable]
        [IgnoreChanges]
        public int LastProductId { get; set; }

        [NonExportable]
        [Encrypted]
        [IgnoreChanges]
        public int LastUserId { get; set; }

        public ObservableCollection<SsidItem> KnownSsids { get; set; }

        [NonExportable]
        public ObservableCollection<AppFilterItem> KnownAppFilterApps
        {
            get { return _knownAppFilterApps; }
            // Copies the items into the existing collection, so anything holding the old reference
            // sees the new contents; a null or empty value is ignored, and the current items stay
            // in place.
            set
            {
                if (value == null || value.Count == 0) return;
                _knownAppFilterApps.Clear();
                foreach (var app in value) _knownAppFilterApps.Add(app);
            }
        }

        [NonExportable]
        [IgnoreChanges]
        public BannerSettingsItem BannerSettings
        {
            // Created on first read, so callers never get null even when nothing was loaded.
            get { return _bannerSettings ?? (_bannerSettings = new BannerSettingsItem()); }
            set { _bannerSettings = value; }
        }

        public bool SecureConnect { get; set; }
        public SecureConnectMode SecureConnectMode { get; set; }

        [IgnoreChanges]
        public bool AppProtection { get; set; }

        [IgnoreChanges]
        public string AppProfile { get; set; }

        public string AutoStartProfile { get; set; }

        [NonExportable]
        [NonStoreable]
        [IgnoreChanges]
        public bool AutoStart
        {
            // Not cached: every read asks the system whether the "ZentaVik" autostart entry is
            // registered.
            get { return HelperFunctions.IsRegisteredAsAutoStartObject("ZentaVik"); }
            set
            {
                // Acts only when the requested state differs from the registered one. For example,
                // setting true while already registered does nothing: no IsDirty, no notification.
                // A change registers the entry with "/autostart /min" or removes it.
                if (value && !HelperFunctions.IsRegisteredAsAutoStartObject("ZentaVik"))
                {
                    IsDirty = true;
                    HelperFunctions.RegisterAsAutoStartObject("ZentaVik", "/autostart /min");
                    OnPropertyChanged("AutoStart");
                }
                else if (!value && HelperFunctions.IsRegisteredAsAutoStartObject("ZentaVik"))
                {
                    IsDirty = true;
                    HelperFunctions.UnRegisterAutoStartObject("ZentaVik");
                    OnPropertyChanged("AutoStart");
                }
            }
        }

        public ProxyServerType Proxy_Type { get; set; }
        public ProxyAuthType Proxy_HTTPAuth_Type { get; set; }
        public string Proxy_Username { get; set; }
        public int Proxy_Port { get; set; }
        public string Proxy_URL { get; set; }
        public int TapMtu { get; set; }
        public bool TapMtuOverride { get; set; }

        public bool DisableIpV6Transport { get; set; }

        [IgnoreChanges]
        public DateTime? HintDate { get; set; }

        [IgnoreChanges]
        public DateTime? InstallationDate { get; set; }

        public ConnectionLostOperation ConnectionLostHandling { get; set; }

        public string Language
        {
            get { return _language; }
            // Values not in Constants.AvailableLanguages are dropped without notice, and the
            // previous language is kept.
            set
            {
                if (Constants.AvailableLanguages.Contains(value))
                {
                    _language = value;
                    OnPropertyChanged("Language");
                }
            }
        }

        [IsPublic]
        public bool AutoConnect
        {
            get { return _autoConnect; }
            set
            {
                // Assigning the current value returns early, so no change notification is raised.
                if (_autoConnect == value) return;
                _autoConnect = value;
                OnPropertyChanged("AutoConnect");
            }
        }

        [IsPublic]
        [IgnoreChanges]
        public bool FallBackMode { get; set; }

        [IgnoreChanges]
        public Point WindowPosition { get; set; }

        [IgnoreChanges]
        public Point WindowSize { get; set; }

        [Large]
        public ObservableCollection<string> ExceptionList
        {
            // Created lazily like the other list properties; ResetSettings relies on this when it
            // calls Clear without a null check.
            get { return _exceptionList ?? (_exceptionList = new ObservableCollection<string>()); }
            set { _exceptionList = value; }
        }

        [Large]
        public ObservableCollection<string> AppSandboxList
        {
            get { return _appSandboxList ?? (_appSandboxList = new ObservableCollection<string>()); }
            set { _appSandboxList = value; }
        }

        [NonStoreable]
        [IgnoreChanges]
        public DateTime LastAskedToUpdate { get; set; }

        [NonExportable]
        public string LoginServer { get; set; }

        [NonExportable]
        [IgnoreChanges]
        public int StatsMinutesOnline { get; set; }

        [NonExportable]
        [IgnoreChanges]
        public string UpdateUrl { get; set; }

        [IgnoreChanges]
        [Global]
        [NonExportable]
        public Channel ReleaseChannel { get; set; }

        [NonExportable]
        [IgnoreChanges]
        public bool TapReinstalled { get; set; }

        [NonStoreable]
        [NonExportable]
        [IgnoreChanges]
        public bool InstallBetaVersions
        {
            get { return ReleaseChannel != Channel.Live; }
            set
            {
                // False selects Channel.Live and true selects Channel.Beta. Either branch marks
                // the settings dirty and notifies, even when the channel is already the requested
                // one.
                if (!value)
                {
                    ReleaseChannel = Channel.Live;
                    IsDirty = true;
                    OnPropertyChanged("InstallBetaVersions");
                }
                else
                {
                    ReleaseChannel = Channel.Beta;
                    IsDirty = true;
                    OnPropertyChanged("InstallBetaVersions");
                }
            }
        }

        public bool OverwriteSystemNs { get; set; }
        public bool PreferTcp { get; set; }
        public bool RandomPort { get; set; }
        public bool TapFallbackMode { get; set; }

        [IgnoreChanges]
        public bool DontResetTapAdapter { get; set; }

        [IgnoreChanges]
        [Global]
        [NonExportable]
        public List<string> DnsServerList { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public string LastUsedProfileBaseName { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public int LastUsedProfileCounter { get; set; }

        [IgnoreChanges]
        [NonExportable]
        [Global]
        public bool IsCg5Upgrade { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public List<string> WiFiUnsecureSsids { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public List<string> WiFiSecureSsids { get; set; }

        public string AppFirewallDefaultUnknownApp { get; set; }

        [IgnoreChanges]
        [NonExportable]
        [Global]
        public bool AppFirewallVisible { get; set; }

        [IgnoreChanges]
        [NonExportable]
        [Global]
        public Edition Edition { get; set; }

        public VpnType Protocol { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public bool EnableDnsCaching { get; set; }

        public ObservableCollection<TrayHistoryData> TrayHistory
        {
            // Never returns null, because an empty collection is created on first read.
            get { return _trayHistory ?? (_trayHistory = new ObservableCollection<TrayHistoryData>()); }
            set
            {
                // Like KnownAppFilterApps: a null or empty value leaves the current entries alone,
                // and any other value replaces the contents item by item.
                if (value == null || value.Count == 0) return;
                TrayHistory.Clear();
                foreach (var td in value) _trayHistory.Add(td);
            }
        }

        /// <summary>
        /// Get-only, so the list can only be filled or cleared in place; ResetSettings clears it.
        /// </summary>
        public List<KeyValuePair<string, double>> DebuglogColumns { get; } = new List<KeyValuePair<string, double>>();
  
        #endregion

        #region Initialisation

        /// <summary>
        /// Private, so the only instance comes from the Settings property; "ZentaVik" is passed to
        /// the base registry storage.
        /// </summary>
        private SettingsHolder() : base("ZentaVik")
        {
        }

        public static SettingsHolder Settings
        {
            get
            {
                // Creates the instance on the first call and returns that same object on every
                // later call.
                return _mSettings ?? (_mSettings = new SettingsHolder());
            }
        }

        #endregion
        /// <summary>
        /// Restores defaults in place on the single instance. The base reset runs first, then every
        /// property of this class is assigned.
        /// </summary>
        public override void ResetSettings()
        {
            // Set around the whole reset and cleared at its end, so the base class can tell the
            // reset's assignments apart from user edits.
            IsResetting = true;
            base.ResetSettings();

            // Chosen from Constants.AvailableLanguages, so it passes the Language setter's filter.
            Language = HelperFunctions.GetDefaultLanguage(Constants.AvailableLanguages);

            TapMtu = 1450;
            TapMtuOverride = false;

            TapReinstalled = false;

            DontResetTapAdapter = false;

            AutoConnect = false;
            FallBackMode = false;

            WindowPosition = new Point(0, 0);
            WindowSize = new Point(0, 0);

            ExceptionList.Clear();
            AppSandboxList.Clear();
            // Seeds the exception list with the system's SMTP servers only when no "ExceptionList"
            // value is stored yet. Each name is lowercased and trimmed, and duplicates are
            // skipped, so " Mail " and "mail" end up as one entry.
            if (!SettingsValueExist("ExceptionList"))
            {
                var servers = HelperFunctions.GetSystemSmtpServers();
                foreach (var server in servers)
                {
                    var lowserver = server.ToLower().Trim();
                    if (!ExceptionList.Contains(lowserver)) ExceptionList.Add(lowserver);
                }
            }

            LastAskedToUpdate = DateTime.MinValue;

            // Pre-Vista systems get Oef and no secure connect. Vista and later get Socks and
            // SecureConnectMode.UnlockDuringConnection.
            ConnectionLostHandling = HelperFunctions.IsWinVistaOrGreater() ? ConnectionLostOperation.Socks : ConnectionLostOperation.Oef;

            // Same version test as the line above: Vista or later gets SecureConnect on, and older
            // systems get it off with mode None.
            SecureConnect = HelperFunctions.IsWinVistaOrGreater();
            SecureConnectMode = HelperFunctions.IsWinVistaOrGreater() ? SecureConnectMode.UnlockDuringConnection : SecureConnectMode.None;

            // Each proxy field is followed by its own OnPropertyChanged, because these are plain
            // auto-properties that raise no notification themselves.
            Proxy_Port = 8080;
            OnPropertyChanged("Proxy_Port");
            Proxy_URL = string.Empty;
            OnPropertyChanged("Proxy_URL");
            Proxy_Username = string.Empty;
            OnPropertyChanged("Proxy_Username");
            ENC_Proxy_Password = string.Empty;
            OnPropertyChanged("ENC_Proxy_Password");
            Proxy_Type = ProxyServerType.None;
            OnPropertyChanged("Proxy_Type");
            Proxy_HTTPAuth_Type = ProxyAuthType.None;
            OnPropertyChanged("Proxy_HTTPAuth_Type");

            Protocol = VpnType.Auto;
            OnPropertyChanged("Protocol");
            // Already sets ReleaseChannel to Live, marks the settings dirty and notifies; the next
            // line assigns Live again.
            InstallBetaVersions = false;
            OnPropertyChanged("InstallBetaVersions");
            ReleaseChannel = Channel.Live;
            LoginServer = Constants.DefaultLoginServer;
            StatsMinutesOnline = 0;
            WiFiSecureSsids = new List<string>();
            WiFiUnsecureSsids = new List<string>();
            DnsServerList = new List<string>();
            EnableDnsCaching = true;

            // Each profile object is created only when missing, so existing profile instances
            // survive a reset. Their field defaults below assume the objects now exist.
            try
            {
                if (ProfileAnonymousBrowsing == null) ProfileAnonymousBrowsing = new CgProfileAnonymousBrowsing();
            }
            catch (Exception e)
            {
            }

            try
            {
                if (ProfileAnonymousDownloading == null)
                    ProfileAnonymousDownloading = new CgProfileAnonymousDownloading();
            }
            catch (Exception e)
            {
            }

            try
            {
                if (ProfileCustom == null) ProfileCustom = new CgProfileCustom();
            }
            catch (Exception e)
            {
            }

            try
            {
                if (ProfileUnblock == null) ProfileUnblock = new CgProfileUnblock();
            }
            catch (Exception e)
            {
            }

            try
            {
                if (ProfileWifi == null) ProfileWifi = new CgProfileWifi();
            }
            catch (Exception e)
            {
            }

            try
            {
                if (ProfileUncensoring == null) ProfileUncensoring = new CgProfileUncensoring();
            }
            catch (Exception e)
            {
            }

            try
            {
                if (ProfileNetwork == null) ProfileNetwork = new CgProfileNetwork();
            }
            catch (Exception e)
            {
            }

            try
            {
                if (ProfileBitcoin == null) ProfileBitcoin = new CgProfileBitcoin();
            }
            catch (Exception e)
            {
            }
            // Profile field defaults are written after the creation blocks, because they
            // dereference those objects.
            ProfileAnonymousDownloading.DownloadToolExeName = "empty";

            ProfileWifi.HotspotProtection = "ask";
            ProfileWifi.OnPropertyChanged("HotspotProtection");

            AppFirewallDefaultUnknownApp = "on";
            OnPropertyChanged("AppFirewallDefaultUnknownApp");
            AppFirewallVisible = true;

            ProfileCustom.BrowserProtectionNewUserAgent = "NONE";
            ProfileCustom.FeatureBrowserLanguage = "false";
            ProfileCustom.FeatureBrowserAgent = "false";
            ProfileCustom.SelectedServer = "minimum";

            ProfileUncensoring.CountryToUncensor = "auto";

            LastUsedProfileBaseName = string.Empty;
            LastUsedProfileCounter = 0;

            OverwriteSystemNs = true;
            PreferTcp = false;
            RandomPort = true;

            TapFallbackMode = false;

            HintDate = null;
            // Only filled when empty, so a reset keeps the original installation date.
            if (InstallationDate == null) InstallationDate = DateTime.Now;

            // Stored as the int value of the log item's Info level.
            LogLevel = (int) McBaseLogItem.DebugLevelType.Info;

            AppProtection = false;
            OnPropertyChanged("AppProtection");
            AppProfile = "ProfileAnonymousDownloading";
            OnPropertyChanged("AppProfile");
            AutoStartProfile = "ProfileAnonymousBrowsing";
            OnPropertyChanged("AutoStartProfile");

            ConnectedProfileName = null;
            ConnectedProfileNamePretty = null;
            DownloadTotalTime = 0;
            DisableIpV6Transport = false;
            OnPropertyChanged("DisableIpV6Transport");
            // Taken from the assembly that contains this class.
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // KnownSsids has no lazy getter, so it may still be null and is created here;
            // otherwise it is cleared in place.
            if (KnownSsids == null)
                KnownSsids = new ObservableCollection<SsidItem>();
            else
                KnownSsids.Clear();

            DebuglogColumns.Clear();

            // These three go through their setters and raise notifications; the two fields below
            // are reset directly, without notifications.
            TotalConnectionsOk = 0;
            TotalConnectionAttempts = 0;
            TotalConnectionFailed = 0;
            _totalApplicationLaunches = 0;
            _firstStartRetries = 0;

            // TrayHistory's getter never yields null, so in practice this clears the existing
            // collection.
            if (TrayHistory == null)
                TrayHistory = new ObservableCollection<TrayHistoryData>();
            else
                TrayHistory.Clear();

            // Cleared only on normal completion; an exception thrown outside the try blocks leaves
            // it set.
            IsResetting = false;
        }

        #region Features

        [NonExportable]
        [Encrypted]
        public string ENC_AuthToken
        {
            get { return _mAuthToken; }
            set { _mAuthToken = value; }
        }

        [Encrypted]
        public string ENC_Proxy_Password { get; set; }

        /// <summary>
        /// Reloads _mDistinctId from the stored "DistinctId" value when one exists, replacing the
        /// in-memory value. It then reports whether that field is non-empty.
        /// </summary>
        public bool DistinctIdExists()
        {
            if (SettingsValueExist("DistinctId", true))
            {
                _mDistinctId = DecryptUserString(GetSettingsValue("DistinctId", true).ToString(), true);
            }

            return !string.IsNullOrEmpty(_mDistinctId);
        }


        [NonExportable]
        [Global]
        [Encrypted]
        [IgnoreChanges]
        [LiveStoreChanges]
        public string Challenge
        {
            get
            {
                // On the first read with an empty value, generates a random 10-character string
                // and raises a change notification for it.
                if (string.IsNullOrEmpty(_challenge))
                {
                    _challenge = HelperFunctions.RandomString(10);
                    OnPropertyChanged("Challenge");
                }
                return _challenge;
            }
            set
            {
                _challenge = value;
                OnPropertyChanged("Challenge");
            }
        }

        /// <summary>
        /// Method form of the Challenge property; it can therefore create the value too.
        /// </summary>
        public string GetChallenge()
        {
            return (Challenge);
        }


        [NonExportable]
        [Global]
        [Encrypted]
        public string ENC_CertID
        {
            get
            {
                // Decrypts the value from the location addressed with the extra true argument, but
                // only when it is absent from the default location.
                if (SettingsValueExist("ENC_CertID", true, true) && !SettingsValueExist("ENC_CertID", true))
                {
                    _mCid = DecryptUserString(GetSettingsValue("ENC_CertID", true, true).ToString(), true);
                }
                // When still empty, generates a random 40-character id and stores it encrypted
                // right away, so later reads return the same id.
                if (string.IsNullOrEmpty(_mCid))
                {
                    _mCid = HelperFunctions.RandomString(40);
                    SetSettingsValue("ENC_CertID", EncryptUserString(_mCid, true), true, false);
                }
                return _mCid;
            }
            // Updates the field and writes the encrypted value immediately, like the getter's
            // generation path.
            set
            {
                _mCid = value;
                SetSettingsValue("ENC_CertID", EncryptUserString(value, true), true, false);
            }
        }

        [NonExportable]
        [Global]
        [Encrypted]
        public string DistinctId
        {
            // Returns the stored distinct id when one exists and is non-empty; otherwise falls
            // back to ENC_CertID, which may create and store a new id.
            get { return (DistinctIdExists() ? _mDistinctId : ENC_CertID); }
            set
            {
                // Writes the encrypted value to "DistinctId" immediately, so the next
                // DistinctIdExists call finds it.
                _mDistinctId = value;
                SetSettingsValue("DistinctId", EncryptUserString(value, true), true, false);
            }
        }

        [NonExportable]
        [Global]
        public string ClickId { get; set; }

        [IgnoreChanges]
        [Large]
        public CgProfileAnonymousBrowsing ProfileAnonymousBrowsing { get; set; }

        [IgnoreChanges]
        [Large]
        public CgProfileAnonymousDownloading ProfileAnonymousDownloading { get; set; }

        [IgnoreChanges]
        [Large]
        public CgProfileCustom ProfileCustom { get; set; }

        [IgnoreChanges]
        [Large]
        public CgProfileUnblock ProfileUnblock { get; set; }

        [IgnoreChanges]
        [Large]
        public CgProfileWifi ProfileWifi { get; set; }

        [IgnoreChanges]
        [Large]
        public CgProfileUncensoring ProfileUncensoring { get; set; }

        [IgnoreChanges]
        [Large]
        public CgProfileNetwork ProfileNetwork { get; set; }

        [IgnoreChanges]
        [Large]
        public CgProfileBitcoin ProfileBitcoin { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public int LogLevel { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public string ConnectedProfileName { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public string ConnectedProfileNamePretty { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public ulong DownloadTotalTime { get; set; }

        [IgnoreChanges]
        [NonExportable]
        public string Version { get; set; }
 
        [IgnoreChanges]
        [NonExportable]
        [LiveStoreChanges]
        public int TotalConnectionsOk
        {
            get { return _totalConnectionsOk; }
            set
            {
                // The counter and profile-name properties here all follow one pattern: an equal
                // value returns early, and a real change updates the field and raises
                // OnPropertyChanged with the property name.
                if (value == _totalConnectionsOk) return;
                _totalConnectionsOk = value;
                OnPropertyChanged("TotalConnectionsOk");
            }
        }

        [IgnoreChanges]
        [NonExportable]
        [LiveStoreChanges]
        public int TotalConnectionAttempts
        {
            get { return _totalConnectionAttempts; }
            set
            {
                if (value == _totalConnectionAttempts) return;
                _totalConnectionAttempts = value;
                OnPropertyChanged("TotalConnectionAttempts");
            }
        }

        [IgnoreChanges]
        [NonExportable]
        [LiveStoreChanges]
        public int TotalConnectionFailed
        {
            get { return _totalConnectionFailed; }
            set
            {
                if (value == _totalConnectionFailed) return;
                _totalConnectionFailed = value;
                OnPropertyChanged("TotalConnectionFailed");
            }
        }

        [IgnoreChanges]
        [NonExportable]
        [LiveStoreChanges]
        public int TotalApplicationLaunches
        {
            get { return _totalApplicationLaunches; }
            set
            {
                if (value == _totalApplicationLaunches) return;
                _totalApplicationLaunches = value;
                OnPropertyChanged("TotalApplicationLaunches");
            }
        }

        [IgnoreChanges]
        [NonExportable]
        [LiveStoreChanges]
        public string LastConnectedProfile
        {
            get { return _lastConnectedProfile; }
            set
            {
                if (value == _lastConnectedProfile) return;
                _lastConnectedProfile = value;
                OnPropertyChanged("LastConnectedProfile");
            }
        }

        [IgnoreChanges]
        [NonExportable]
        [LiveStoreChanges]
        public int FirstStartRetries
        {
            get { return _firstStartRetries; }
            set
            {
                if (value == _firstStartRetries) return;
                _firstStartRetries = value;
                OnPropertyChanged("FirstStartRetries");
            }
        }
        #endregion

    }
}
