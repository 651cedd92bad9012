namespace ZalbeLio.Components.Log
{
    /// <summary>
    /// Snapshot of the connected profile's feature switches.
    /// </summary>
    public class McProfileLogItem : McBaseLogItem
    {
        public McProfileLogItem()
        {
            DebugLevel = DebugLevelType.Info;
        }
        public bool FeatureScout { get; set; }
        public bool FeatureZip { get; set; }
        public bool FeatureAdBlock { get; set; }
        public bool FeatureApp { get; set; }
        public bool FeatureTracking { get; set; }
        public bool FeatureMalware { get; set; }
        public string FeatureBrowserLanguage { get; set; }
        public string FeatureBrowserAgent { get; set; }
        public bool FeatureHttps { get; set; }
        public string ProfileName { get; set; }

        /// <summary>
        /// Shares the "Gui" name with McGuiLogItem, so the two cannot be told apart by name alone.
        /// </summary>
        public override string GetFriendlyClassName()
        {
            return "Gui";
        }

        public override string ToString()
        {
            return
                "Connected Profile" + ProfileName;
        }
    }
}
