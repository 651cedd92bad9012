namespace ZalbeLio.Components.Log
{
    public class McGuiLogItem : McBaseLogItem
    {
        public McGuiLogItem()
        {
            // Runs after the base constructor, replacing its All level with Info.
            DebugLevel = DebugLevelType.Info;
        }
        public string Info { get; set; }

        public override string GetFriendlyClassName()
        {
            return "Gui";
        }

        public override string ToString()
        {
            return Info;
        }
    }
}
