namespace ZalbeLio.Components.Log
{
    public class McTrackingItem : McBaseLogItem
    {
        /// <summary>
        /// Hides the base Name: the base constructor's value goes to the base property, and this
        /// one starts null.
        /// </summary>
        public string Name { get; set; }

        public enum TrackingType
        {
            /// <summary>
            /// Values count up from 0 (ConnectionOk) to 18 (AchievementUnlocked); add new values at
            /// the end to keep existing numbers.
            /// </summary>
            ConnectionOk,
            ConnectionError,
            ConnectionDropped,
            ConnectionAttempt,
            UpgradeOk,
            ConnectionAttemptAbort,
            ConnectionReestablished,
            ApplicationLaunched,
            ApplicationGotFocus,
            ApplicationLostFocus,
            ApplicationMaximized,
            ApplicationMinimized,
            ApplicationClosed,
            ConnectionTerminated,
            ProfileClicked,
            ConversionWindowDisplayed,
            ConversionWindowClicked,
            SettingsOpened,
            AchievementUnlocked,
            // Catches won't specified cases, Default New TrackingItem
            Unkown = 99
        }

        public McTrackingItem()
        {
            // Called before any subclass constructor body, so an override must not depend on
            // subclass fields.
            Type = SetType();
        }

        public TrackingType Type { get; set; }
        public string OptionalData { get; set; }
        public string Value { get; set; }

        public override string GetFriendlyClassName()
        {
            return "Tracking";
        }

        /// <summary>
        /// SetType always needs to be overriden, 
        /// otherwise will always be unkown type by default
        /// </summary>
        /// <returns></returns>
        public virtual TrackingType SetType()
        {
            return TrackingType.Unkown;
        }
    }
}
