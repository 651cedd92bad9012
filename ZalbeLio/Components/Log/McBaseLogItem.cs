using System;

namespace ZalbeLio.Components.Log
{
    [Serializable]
    public class McBaseLogItem
    {
        public McBaseLogItem()
        {
            // Stored in UTC, not local time.
            DateTime = DateTime.UtcNow;
            // Virtual call from the constructor: overrides run before the subclass constructor
            // body, so they must return constants.
            Name = GetFriendlyClassName();
            DebugLevel = DebugLevelType.All;
        }

        public string Name { get; set; }
        public DateTime DateTime { get; set; }
        public DebugLevelType DebugLevel { get; set; }

        public virtual string GetFriendlyClassName()
        {
            return "BaseItem";
        }

        public enum DebugLevelType
        {
            All,
            Info,
            Error,
        }
    }
}
