using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalbeLio.Components.Log
{
    [Serializable]
    public class McSessionLogItems : McBaseLogItem
    {
        public McSessionLogItems()
        {
            Sessions = new List<McSessionLogItem>();
        }

        public List<McSessionLogItem> Sessions { get; set; }

        /// <summary>
        /// Wraps the item and stores it in the most recent session.
        /// </summary>
        public void AddEntry(McBaseLogItem entry)
        {
            var serialized = new McSerializedItem();
            serialized.SetItem(entry);
            AddEntry(serialized);
        }

        public void AddEntry(McSerializedItem entry)
        {
            // The first session is created lazily, so entries are never lost when NewSession was
            // not called.
            if (Sessions.Count == 0)
            {
                Sessions.Add(new McSessionLogItem());
            }
            Sessions[Sessions.Count - 1].AddEntry(entry);
        }

        public McBaseLogItem AddEntry(string jsonEntry)
        {
            // Deserializes the wrapper, then re-wraps the contained item through
            // AddEntry(McBaseLogItem).
            var serialized = JsonConvert.DeserializeObject<McSerializedItem>(jsonEntry);
            var entity = (McBaseLogItem)serialized.GetItem();
            AddEntry(entity);
            return entity;
        }

        public McSessionLogItem GetCurrentSession()
        {
            // Null rather than an empty session, so callers must check.
            if (Sessions.Count == 0)
            {
                return null;
            }
            return Sessions[Sessions.Count - 1];
        }

        public void NewSession()
        {
            // Later entries go to this session; earlier sessions keep their entries.
            Sessions.Add(new McSessionLogItem());
        }

        public override string GetFriendlyClassName()
        {
            return "Sessions";
        }
    }
}
