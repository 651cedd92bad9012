/*
 * Single settings object kept in registry-backed storage under the name ZentaVik, holding one
 * Global flag, ClientWasRunningBeforeUpdating, which ResetSettings sets back to false.
 */
using System;
using ZalbeLio.Settings;

namespace ZentaVik.Settings
{
    [Serializable()]
    public class ServiceSettings : RegistrySettingsStorage
    {
        #region Singleton

        private static ServiceSettings _mSettings;

        /// <summary>
        /// The constructor is private, so the Settings property is the only way to get an instance.
        /// </summary>
        private ServiceSettings() : base("ZentaVik")
        {
            
        }

        public static ServiceSettings Settings
        {
            // Created on the first access; every later read returns that same instance.
            get { return _mSettings ?? (_mSettings = new ServiceSettings()); }
        }

        #endregion

        #region stored things

        [Global]
        public bool ClientWasRunningBeforeUpdating { get; set; }


        #endregion

        public override void ResetSettings()
        {
            ClientWasRunningBeforeUpdating = false;
        }
    }
}
