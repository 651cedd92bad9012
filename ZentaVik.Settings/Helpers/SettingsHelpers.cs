/*
 * Fills in a profile's default feature switches from its profile type and the current user's
 * feature access. Each method returns without changes unless the profile is its own CgBase
 * subtype, and then it sets all five flags: Malware, AdBlock, Https, Tracking and Zip. Zip is set
 * off in every case. The Custom, Unblock and AntiCensor defaults turn every flag off without
 * asking the user.
 */
using ZentaVik.Communication;
using ZentaVik.RESTCommunicator.Classes;
using ZentaVik.Settings.ServerTester;
using ZentaVik.Settings.Settings;
using ZentaVik.VPNServices;
using ZalbeLio.Helpers;

namespace ZentaVik.Settings.Helpers
{
    public static class SettingsHelpers
    {
        /// <summary>
        /// Malware, AdBlock, Https and Tracking each follow the user's access to the matching
        /// feature.
        /// </summary>
        public static void SetDefaultFeaturesAnonymousBrowsing(CgBase profile, CgApiUser currentUser)
        {
            if (!(profile is CgProfileAnonymousBrowsing))
                return;

            profile.FeatureMalware = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_MALWARE);
            profile.FeatureAdBlock = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_AD_BLOCK);
            profile.FeatureHttps = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_HTTPS_REDIRECT);
            profile.FeatureTracking = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_TRACKING_BLOCK);
            profile.FeatureZip = false;
        }

        /// <summary>
        /// Only Malware depends on the user's access; the other flags are off.
        /// </summary>
        public static void SetDefaultFeaturesAnonymousDownloading(CgBase profile, CgApiUser currentUser)
        {
            if (!(profile is CgProfileAnonymousDownloading))
                return;

            profile.FeatureMalware = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_MALWARE);
            profile.FeatureAdBlock = false;
            profile.FeatureHttps = false;
            profile.FeatureTracking = false;
            profile.FeatureZip = false;
        }

        /// <summary>
        /// Every flag is off regardless of the user.
        /// </summary>
        public static void SetDefaultFeaturesCustom(CgBase profile, CgApiUser currentUser)
        {
            if (!(profile is CgProfileCustom))
                return;

            profile.FeatureMalware = false;
            profile.FeatureAdBlock = false;
            profile.FeatureHttps = false;
            profile.FeatureTracking = false;
            profile.FeatureZip = false;
        }

        /// <summary>
        /// Malware, AdBlock and Tracking follow the user's access, while Https stays off.
        /// </summary>
        public static void SetDefaultFeaturesNetwork(CgBase profile, CgApiUser currentUser)
        {
            if (!(profile is CgProfileNetwork))
                return;

            profile.FeatureMalware = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_MALWARE);
            profile.FeatureAdBlock = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_AD_BLOCK);
            profile.FeatureHttps = false;
            profile.FeatureTracking = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_TRACKING_BLOCK);
            profile.FeatureZip = false;
        }

        /// <summary>
        /// Same rules as the Network defaults: Https and Zip are off, and the rest follow access.
        /// </summary>
        public static void SetDefaultFeaturesWifi(CgBase profile, CgApiUser currentUser)
        {
            if (!(profile is CgProfileWifi))
                return;

            profile.FeatureMalware = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_MALWARE);
            profile.FeatureAdBlock = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_AD_BLOCK);
            profile.FeatureHttps = false;
            profile.FeatureTracking = currentUser.HasUserAccessToFeature(CgApiFeature.Feature.FEATURE_TRACKING_BLOCK);
            profile.FeatureZip = false;
        }

        /// <summary>
        /// Every flag is off regardless of the user.
        /// </summary>
        public static void SetDefaultFeaturesUnblock(CgBase profile, CgApiUser currentUser)
        {
            if (!(profile is CgProfileUnblock))
                return;

            profile.FeatureMalware = false;
            profile.FeatureAdBlock = false;
            profile.FeatureHttps = false;
            profile.FeatureTracking = false;
            profile.FeatureZip = false;
        }

        /// <summary>
        /// The type checked is CgProfileUncensoring, and every flag is turned off.
        /// </summary>
        public static void SetDefaultFeaturesAntiCensor(CgBase profile, CgApiUser currentUser)
        {
            if (!(profile is CgProfileUncensoring))
                return;

            profile.FeatureMalware = false;
            profile.FeatureAdBlock = false;
            profile.FeatureHttps = false;
            profile.FeatureTracking = false;
            profile.FeatureZip = false;
        }
    }
}
