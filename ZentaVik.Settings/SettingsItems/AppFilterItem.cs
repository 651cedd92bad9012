using ZalbeLio.Settings;

namespace ZentaVik.Settings.SettingsItems
{
    /// <summary>
    /// A known application and what to do with its traffic.
    /// </summary>
    public class AppFilterItem : BaseListItem
    {
        public string AppPath { get; set; }
        public AppFilterItemAction Action { get; set; }
    }
}
