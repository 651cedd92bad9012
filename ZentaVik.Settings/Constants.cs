/*
 * Holds fixed settings for the app and reads a few per-machine values from HKEY_LOCAL_MACHINE
 * under RegPath. AffiliateId, AffiliateCooldown and Alias each read the 32-bit registry view
 * first. On a 64-bit OS they fall back to the 64-bit view when the first read gives an empty
 * string or zero. AffiliateCooldown may write the current time into both views, and Alias(true)
 * deletes its value from both. Failures during those writes and deletes are swallowed, so callers
 * get a value even without admin rights.
 */
using System;
using System.IO;
using Microsoft.Win32;
using ZalbeLio.Helpers;
using Encryption = ZalbeLio.Encryption.Encryption;

namespace ZentaVik.Settings
{
    public static class Constants 
    {
        #region const values and updater related stuff

        public const string MinTapVersion = "9.0.0.9";
        public const string DefaultLoginServer = "rest.vpnservice.example";
        public const Channel DefaultReleaseChannel = Channel.Live;
        public const string ZendeskUser = @"support.user@vpnservice.example";
        public const string ZendeskToken = @"<ZENDESK_API_TOKEN>";
        public const string ServiceName = @"CG6Service";
        public const string CookieReadUrl = @"https://rest.vpnservice.example/ping.html?type=gc";
        public const string CookieClearUrl = @"https://www.vpnservice.example/en_us/clear?type=gc";
        /// <summary>
        /// Relative subkey under HKLM used by every registry read, write and delete in this class,
        /// so changing it moves all of them together.
        /// </summary>
        public static readonly string RegPath = @"SOFTWARE\ZentaVik\";
        public static readonly string[] AvailableLanguages = {"en", "de", "fr", "it", "es", "ro", "pl", "ru"};


        #endregion

        #region misc constant settings

        public static readonly int AchievementTimer = 60; // in seconds
        public static readonly int ReconnectCountDown = 120; // in seconds
        public static readonly int ProgramAndHintDayInterval = 1; // in days
        /// <summary>
        /// Unlike the readonly values above, this field and the two below are plain static fields,
        /// so any code can reassign them at runtime.
        /// </summary>
        public static double ConnectionTimerInterval = 200; // in milliseconds;
        public static int HintInterval = 20000; // 20 seconds
        public static int FirewallWebServerPort = 8034;

        #endregion

        #region Public Methods and Properties

        /// <summary>
        /// Recomputed on every access from HelperFunctions.DataPath, so it follows any change to
        /// that path.
        /// </summary>
        public static string OpenVpnBinPath => Path.Combine(HelperFunctions.DataPath, @"OpenVPN");

        public static string UserDataPath => HelperFunctions.GetUserDataAppPath("ZentaVik", true);

        /// <summary>
        /// Yields null when the subkey is missing in both views, because the null-conditional chain
        /// skips GetValue and ToString. It yields an empty string when the subkey exists but has no
        /// AffiliateID value.
        /// </summary>
        public static string AffiliateId
        {
            get
            {
                string affiliateId;
                // On a 64-bit OS the 32-bit view is the redirected one, so it is checked before
                // the native view.
                using (RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry32))
                using (var sk = regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadSubTree))
                    affiliateId = sk?.GetValue(@"AffiliateID", string.Empty).ToString();

                // The 64-bit view is only consulted when the 32-bit read found nothing; a 32-bit
                // OS never looks further.
                if (Environment.Is64BitOperatingSystem && string.IsNullOrEmpty(affiliateId))
                {
                    using (RegistryKey regKey = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry64))
                    using (var sk = regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadSubTree))
                        affiliateId = sk?.GetValue(@"AffiliateID", string.Empty).ToString();
                }

                return affiliateId;
            }
        }

        /// <summary>
        /// Stored as DateTime.Ticks in a long. It gives DateTime.MinValue when neither view holds a
        /// positive value and no affiliate id exists.
        /// </summary>
        public static DateTime AffiliateCooldown
        {
            get
            {
                long cooldown;

                using (RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry32))
                using (var sk = regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadSubTree))
                    long.TryParse(sk?.GetValue("AffiliateCooldown", 0).ToString(), out cooldown);


                if (Environment.Is64BitOperatingSystem && cooldown == 0)
                {
                    using (RegistryKey regKey = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry64))
                    using (var sk = regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadSubTree))
                        long.TryParse(sk?.GetValue("AffiliateCooldown", 0).ToString(), out cooldown);
                }

                // if cooldown isn't set but we have an affiliate id, we set the cooldown now so updates
                //are postponed (affiliate id indicates there was previously an installation, update or reinstall)
                if (cooldown == 0 && !string.IsNullOrEmpty(AffiliateId))
                {
                    // The same timestamp goes to both views so either fallback read later finds
                    // it. If both writes fail, the next read finds nothing again and returns a new
                    // current time.
                    DateTime d = DateTime.Now;

                    using (RegistryKey regKey = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry32))
                    {
                        try
                        {
                            // When the subkey doesn't exist, sk is null and nothing is written. A
                            // long passed to SetValue is stored as a QWORD.
                            using (var sk =
                                regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                                sk?.SetValue(@"AffiliateCooldown", d.Ticks);
                        }
                        catch (Exception)
                        {
                            // we do not need to log here, since its  expected to fail when the current user has not sufficient rights
                        }
                    }

                    if (Environment.Is64BitOperatingSystem)
                    {
                        using (RegistryKey regKey = RegistryKey.OpenBaseKey(
                            RegistryHive.LocalMachine,
                            RegistryView.Registry64))
                        {
                            try
                            {
                                using (var sk =
                                    regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                                    sk?.SetValue(@"AffiliateCooldown", d.Ticks);
                            }
                            catch (Exception)
                            {
                                // we do not need to log here, since its  expected to fail when the current user has not sufficient rights
                            }
                        }
                    }
                    return d;
                }

                // Any stored value that is negative or zero ends here as DateTime.MinValue. A
                // positive value is turned back into a DateTime from its ticks.
                return cooldown > 0 ? new DateTime(cooldown) : DateTime.MinValue;
            }
        }

        /// <summary>
        /// Reads Alias with the same 32-bit then 64-bit fallback as AffiliateId. With erase true
        /// and a non-empty value found, it then tries to delete the value from both views.
        /// </summary>
        public static string Alias(bool erase)
        {
            string alias;
            using (RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry32))
            using (var sk = regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadSubTree))
                alias = sk?.GetValue(@"Alias", string.Empty).ToString();

            if (Environment.Is64BitOperatingSystem && string.IsNullOrEmpty(alias))
            {
                using (RegistryKey regKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64))
                using (var sk = regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadSubTree))
                    alias = sk?.GetValue(@"Alias", string.Empty).ToString();
            }

            if (erase && !string.IsNullOrEmpty(alias))
            {
                try
                {
                    // DeleteValue with false does not throw when the value is already absent. Each
                    // view is tried separately, so a failure in one does not stop the other.
                    using (RegistryKey regKey = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry32))
                    using (var sk = regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                        sk?.DeleteValue(@"Alias", false);
                }
                catch
                {
                }

                try
                {
                    if (Environment.Is64BitOperatingSystem)
                        using (RegistryKey regKey = RegistryKey.OpenBaseKey(
                            RegistryHive.LocalMachine,
                            RegistryView.Registry64))
                        using (var sk = regKey.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                            sk?.DeleteValue(@"Alias", false);
                }
                catch
                {
                }
            }

            // Returns the value read before any deletion, or null when the subkey was missing in
            // both views.
            return alias;
        }

        #endregion
    }
}
