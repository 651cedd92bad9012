using System;
using Newtonsoft.Json;

namespace ZalbeLio.Components.Log
{
    /// <summary>
    /// An object stored as its full type name plus its JSON, so entries of mixed types can be kept
    /// together and restored.
    /// </summary>
    [Serializable]
    public class McSerializedItem
    {
        public static class SerializerSettings
        {
            /// <summary>
            /// A new instance per call, so a caller can change theirs without affecting others.
            /// Nulls are left out and non-ASCII characters escaped.
            /// </summary>
            public static JsonSerializerSettings GetDefaultSerializerSettings()
            {
                return new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeNonAscii,
                };
            }
        }
        public string ClassName { get; set; }
        public string Item { get; set; }

        public virtual void SetItem(object aItem)
        {
            ClassName = aItem.GetType().FullName;
            Item = JsonConvert.SerializeObject(aItem, SerializerSettings.GetDefaultSerializerSettings());
        }

        public virtual object GetItem()
        {
            // For a name without an assembly, Type.GetType searches only the calling assembly and
            // mscorlib. When it finds nothing, MakeGenericMethod throws.
            var itemType = Type.GetType(ClassName);
            // The generic helper is reached by reflection because the type is known only at run
            // time.
            var method = typeof(McSerializedItem).GetMethod("DeserializeObject", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            var generic = method.MakeGenericMethod(itemType);
            return generic.Invoke(null, new object[] { Item });
        }

        public static T DeserializeObject<T>(string aData)
        {
            return JsonConvert.DeserializeObject<T>(aData);
        }

        public string GetJsonRepresentation()
        {
            return JsonConvert.SerializeObject(this, SerializerSettings.GetDefaultSerializerSettings());
        }
    }
}
