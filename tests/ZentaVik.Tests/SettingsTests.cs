using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using ZentaVik.RESTCommunicator.Classes;
using ZentaVik.Settings;
using ZentaVik.Settings.Helpers;
using ZentaVik.Settings.Settings;
using ZentaVik.Settings.SettingsItems;
using ZentaVik.VPNServices;

namespace ZentaVik.Tests
{
    /// <summary>
    /// The client's settings in the registry (as root: CurrentUser under ~/.mono/registry,
    /// LocalMachine under /etc/mono/registry).
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// The shared singleton. Tests that change it affect later readers in this process.
        /// </summary>
        private static SettingsHolder Settings => SettingsHolder.Settings;

        // A new start of the client: a fresh instance loads what was saved.
        private static SettingsHolder StartAnew() => (SettingsHolder)Activator.CreateInstance(typeof(SettingsHolder), true);

        /// <summary>
        /// Mono keeps each key as a folder with a lowercased name, and its values in values.xml.
        /// </summary>
        private static string RegistryFile(string hiveFolder) =>
            File.ReadAllText(Path.Combine(hiveFolder, "software", "zentavik", "values.xml"));

        [Fact]
        public void SavedSettingsComeBackOnTheNextStartAndSecretsStayUnreadable()
        {
            Settings.Proxy_URL = "proxy.local";
            Settings.ENC_Proxy_Password = "s3cret-pass";
            Settings.Edition = Edition.Pro;
            Settings.ProfileCustom.SelectedServer = "fastest";
            Settings.ProfileCustom.FeatureAdBlock = true;
            Settings.TrayHistory.Clear();
            Settings.TrayHistory.Add(new TrayHistoryData { LastUsed = 42, Profile = new CgProfileWifi { HotspotProtection = "hidden-hotspot" } });
            Settings.KnownSsids = new ObservableCollection<SsidItem> { new SsidItem { Ssid = "HomeNet", Action = SsidAction.Connect } };
            Settings.ExceptionList.Clear();
            // A 5000-character value must come back whole.
            Settings.ExceptionList.Add(new string('x', 5000));
            Settings.SaveSettings();
            // Saving clears the dirty flag.
            Assert.False(Settings.IsDirty);

            // A fresh instance reads only what was stored.
            var next = StartAnew();
            Assert.Equal("proxy.local", next.Proxy_URL);
            Assert.Equal("s3cret-pass", next.ENC_Proxy_Password);
            Assert.Equal(Edition.Pro, next.Edition);
            Assert.Equal("fastest", next.ProfileCustom.SelectedServer);
            Assert.True(next.ProfileCustom.FeatureAdBlock);
            Assert.Equal(42, next.TrayHistory.Single().LastUsed);
            Assert.Equal("hidden-hotspot", Assert.IsType<CgProfileWifi>(next.TrayHistory.Single().Profile).HotspotProtection);
            Assert.Equal(SsidAction.Connect, next.KnownSsids.Single(s => s.Ssid == "HomeNet").Action);
            Assert.Equal(5000, next.ExceptionList.Single().Length);

            // Per-user values in the user's hive, [Global] ones machine-wide; secrets only encrypted.
            var user = RegistryFile(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/.mono/registry/CurrentUser");
            Assert.Contains("proxy.local", user);
            Assert.DoesNotContain("s3cret-pass", user);
            Assert.DoesNotContain("hidden-hotspot", user);
            // Edition is stored only in the machine-wide hive. LastAskedToUpdate was never stored.
            Assert.True(next.SettingsValueExist("Edition", true));
            Assert.False(next.SettingsValueExist("Edition"));
            Assert.False(next.SettingsValueExist("LastAskedToUpdate"));
        }

        [Fact]
        public void ChangesMarkDirtyAndLiveValuesAreStoredAtOnce()
        {
            var settings = StartAnew();
            // Adding 7 ensures the stored value changes.
            settings.TotalConnectionsOk = Settings.TotalConnectionsOk + 7;
            // This value is written at once and does not mark the settings dirty.
            Assert.False(settings.IsDirty);
            Assert.Equal(settings.TotalConnectionsOk, StartAnew().TotalConnectionsOk);

            settings.AutoConnect = !settings.AutoConnect;
            Assert.True(settings.IsDirty);
            // Two fresh starts read the same Challenge.
            Assert.Equal(settings.Challenge, StartAnew().Challenge);
        }

        [Fact]
        public void ResetGivesTheDefaultsAndUnknownLanguagesAreIgnored()
        {
            using (var account = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Internet Account Manager\Accounts\00000001"))
                account.SetValue("SMTP Server", " Mail.Example.ORG ");
            // Without a stored list, the default is built from the mail account's SMTP server,
            // trimmed and lowercased.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZentaVik")) key.DeleteValue("ExceptionList", false);
            try
            {
                var settings = StartAnew();
                Assert.Equal("mail.example.org", settings.ExceptionList.Single());

                settings.Language = "de";
                // Unknown languages and null are ignored, so "de" stays.
                settings.Language = "xx";
                settings.Language = null;
                Assert.Equal("de", settings.Language);

                var installed = settings.InstallationDate;
                settings.TapMtu = 1300;
                settings.ProfileWifi.HotspotProtection = "never";
                settings.TrayHistory.Add(new TrayHistoryData());
                // Reset restores the defaults and empties the tray history. It keeps the
                // installation date and marks the settings dirty.
                settings.ResetSettings();
                Assert.Equal(1450, settings.TapMtu);
                Assert.Equal("ask", settings.ProfileWifi.HotspotProtection);
                Assert.Equal("minimum", settings.ProfileCustom.SelectedServer);
                Assert.Equal((ConnectionLostOperation.Socks, true, SecureConnectMode.UnlockDuringConnection),
                    (settings.ConnectionLostHandling, settings.SecureConnect, settings.SecureConnectMode));
                Assert.Equal(Channel.Live, settings.ReleaseChannel);
                Assert.Empty(settings.TrayHistory);
                Assert.Equal(installed, settings.InstallationDate);
                Assert.True(settings.IsDirty);
            }
            finally
            {
                // The account key exists only for this test.
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Internet Account Manager");
            }
        }

        [Fact]
        public void BannerSettingsGiveThePublicValuesWithSecretsDecrypted()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZentaVik\BannerSettings"))
            {
                key.SetValue("Public_campaign", "spring sale");
                // Stored encrypted, and read back decrypted under its name without "Public_".
                key.SetValue("Public_ENC_code", Settings.EncryptUserString("c0de", false));
                key.SetValue("internal", "hidden");
            }

            var query = Settings.BannerSettings.GetSettingsAsQueryString();
            // Only "Public_" values are included. Each value is URL-escaped and followed by "&".
            Assert.Contains("campaign=spring%20sale&", query);
            Assert.Contains("ENC_code=c0de&", query);
            Assert.DoesNotContain("hidden", query);
            var values = Settings.BannerSettings.GetSettingsAsDictionary();
            Assert.Equal(2, values.Count);
            Assert.Equal("c0de", values["ENC_code"]);
        }

        [Fact]
        public void ConstantsReadWhatTheInstallerWrote()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Constants.RegPath))
            {
                key.SetValue("AffiliateID", "aff42");
                key.SetValue("Alias", "friend");
                // A missing cooldown is set to now on the first read and stored, so the second
                // read is equal.
                key.DeleteValue("AffiliateCooldown", false);
            }

            try
            {
                Assert.Equal("aff42", Constants.AffiliateId);
                var cooldown = Constants.AffiliateCooldown;
                Assert.True((DateTime.Now - cooldown).TotalMinutes < 1);
                Assert.Equal(cooldown, Constants.AffiliateCooldown);
                Assert.Equal("friend", Constants.Alias(false));
                // The call with true empties the alias, so the next read gives string.Empty.
                Assert.Equal("friend", Constants.Alias(true));
                Assert.Equal(string.Empty, Constants.Alias(false));
            }
            finally
            {
                using (var key = Registry.LocalMachine.CreateSubKey(Constants.RegPath))
                {
                    key.DeleteValue("AffiliateID", false);
                    key.DeleteValue("AffiliateCooldown", false);
                }
            }
        }

        [Fact]
        public void DefaultFeaturesFollowThePlanAndTouchOnlyTheirProfile()
        {
            // The user's features keep malware (first flag) and tracking (fourth flag) on where
            // the plan allows them.
            var user = new CgApiUser { Features = { "FEATURE_MALWARE", "FEATURE_TRACKING_BLOCK" } };
            var cases = new (Action<CgBase, CgApiUser> set, Type profile, string flags)[]
            {
                (SettingsHelpers.SetDefaultFeaturesAnonymousBrowsing, typeof(CgProfileAnonymousBrowsing), "10010"),
                (SettingsHelpers.SetDefaultFeaturesAnonymousDownloading, typeof(CgProfileAnonymousDownloading), "10000"),
                (SettingsHelpers.SetDefaultFeaturesCustom, typeof(CgProfileCustom), "00000"),
                (SettingsHelpers.SetDefaultFeaturesNetwork, typeof(CgProfileNetwork), "10010"),
                (SettingsHelpers.SetDefaultFeaturesWifi, typeof(CgProfileWifi), "10010"),
                (SettingsHelpers.SetDefaultFeaturesUnblock, typeof(CgProfileUnblock), "00000"),
                (SettingsHelpers.SetDefaultFeaturesAntiCensor, typeof(CgProfileUncensoring), "00000"),
            };
            var profiles = typeof(CgBase).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(CgBase))).ToList();
            // Fails when a profile type is added or removed, so the table gets revisited.
            Assert.Equal(8, profiles.Count);
            foreach (var c in cases)
            {
                foreach (var type in profiles)
                {
                    var profile = (CgBase)Activator.CreateInstance(type);
                    profile.FeatureMalware = profile.FeatureAdBlock = profile.FeatureHttps = profile.FeatureTracking = profile.FeatureZip = true;
                    c.set(profile, user);
                    // Flag order: Malware, AdBlock, Https, Tracking, Zip.
                    var flags = string.Concat(new[] { profile.FeatureMalware, profile.FeatureAdBlock, profile.FeatureHttps, profile.FeatureTracking, profile.FeatureZip }.Select(b => b ? '1' : '0'));
                    // Each setter changes only its own profile type. Every other type keeps all
                    // five flags on.
                    Assert.Equal(type == c.profile ? c.flags : "11111", flags);
                }
            }
        }
    }
}
