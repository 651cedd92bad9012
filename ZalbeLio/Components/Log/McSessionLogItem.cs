using System;
using System.Collections.Generic;

namespace ZalbeLio.Components.Log
{
    /// <summary>
    /// Groups a session's entries by class name, in order of first appearance. Each group keeps its
    /// entries in insertion order.
    /// </summary>
    [Serializable]
    public class McSessionLogItem : McBaseLogItem
    {
        public McSessionLogItem()
        {
            EventTypes = new List<KeyValuePair<string, List<McSerializedItem>>>();
        }

        public List<KeyValuePair<string, List<McSerializedItem>>> EventTypes { get; set; }

        public void AddEntry(McBaseLogItem entry)
        {
            var serialized = new McSerializedItem();
            serialized.SetItem(entry);
            AddEntry(serialized);
        }

        public void AddEntry(McSerializedItem entry)
        {
            var typeName = entry.ClassName;

            KeyValuePair<string, List<McSerializedItem>>? keyPair = null;
            foreach (var keyValuePair in EventTypes)
            {
                // Class names are compared case-insensitively.
                if (keyValuePair.Key.Equals(typeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    keyPair = keyValuePair;
                    break;
                }
            }

            if (!keyPair.HasValue)
            {
                keyPair = new KeyValuePair<string, List<McSerializedItem>>(typeName, new List<McSerializedItem>());
                EventTypes.Add(keyPair.Value);
            }
            // KeyValuePair is a struct, but the copy shares the list, so adding here fills the
            // stored group.
            keyPair.Value.Value.Add(entry);
        }

        public override string GetFriendlyClassName()
        {
            return "Session";
        }
    }
}
