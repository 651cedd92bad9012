namespace ZalbeLio.Components.Log
{
    public class McSystemLogItem : McBaseLogItem
    {
        public McSystemLogItem()
        {
            // Same level as the base default, set again after the base constructor.
            DebugLevel = DebugLevelType.All;
        }
        public string Info { get; set; }

        public override string GetFriendlyClassName()
        {
            // Reported under the name "Service", not "System".
            return "Service";
        }

        public override string ToString()
        {
            return Info;
        }
    }
}
