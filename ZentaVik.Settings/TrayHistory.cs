/*
 * Stores a profile object as text. ObjectSerializer wraps any object in a JSON envelope that holds
 * its full type name and its own JSON. TrayHistoryData keeps that envelope's JSON in ProfileData
 * and rebuilds the profile from it on first read of Profile.
 */
using ZentaVik.Settings.Settings;
using ZalbeLio.Settings;
using Newtonsoft.Json;
using System;

namespace ZentaVik.Settings
{
    /// <summary>
    /// Envelope of a type name plus a JSON payload, so an object can be restored as its own type
    /// without knowing that type at compile time.
    /// </summary>
    [Serializable]
    public class ObjectSerializer
    {
        public string ClassName { get; set; }

        public string Item { get; set; }

        public virtual void SetItem(object aItem)
        {
            // A null item leaves ClassName and Item unchanged.
            if (aItem != null)
            {
                ClassName = aItem.GetType().FullName;
                Item = JsonConvert.SerializeObject(aItem, SerializerSettings.GetDefaultSerializerSettings());
            }
        }

        public virtual object GetItem()
        {
            try
            {
                // Returns null when there is no class name, when the type cannot be resolved, or
                // when deserialization throws.
                if (!string.IsNullOrEmpty(ClassName))
                {
                    var type = Type.GetType(ClassName);
                    if (type != null)
                    {
                        // DeserializeObject is called via reflection to get a typed result. Any
                        // deserialization failure is caught, and null is returned.
                        return typeof(ObjectSerializer).
                            GetMethod("DeserializeObject").
                            MakeGenericMethod(type).
                            Invoke(null, new object[] { Item });
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Must stay public and static under this exact name, because GetItem finds it by name
        /// through reflection.
        /// </summary>
        public static T DeserializeObject<T>(string aData)
        {
            return JsonConvert.DeserializeObject<T>(aData);
        }

        public string GetJsonRepresentation()
        {
            return JsonConvert.SerializeObject(this, SerializerSettings.GetDefaultSerializerSettings());
        }

        public static class SerializerSettings
        {
            public static JsonSerializerSettings GetDefaultSerializerSettings()
            {
                // A new settings object on each call. Null properties are left out, and non-ASCII
                // characters are escaped, so the JSON is plain ASCII.
                return new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
                };
            }
        }

    }

    [Serializable]
    public class TrayHistoryData : BaseListItem
    {
        private ObjectSerializer _serializer;
        private CgBase _profile;
        private long _lastUsed;

        public TrayHistoryData()
        {
            _serializer = new ObjectSerializer();
        }

        [Encrypted]
        public long LastUsed
        {
            get { return _lastUsed; }
            // Stores raw ticks and derives LastUsedDateTime from them; 0 ticks gives
            // DateTime.MinValue. An equal value returns before the date is recomputed.
            set
            {
                if (_lastUsed == value) return;
                _lastUsed = value;
                LastUsedDateTime = new DateTime(_lastUsed);
            }
        }

        [Encrypted]
        [Large]
        public string ProfileData { get; set; }

        [NonStoreable]
        public CgBase Profile
        {
            get
            {
                // Parsed once and cached. When ProfileData does not parse, the serializer already
                // held is used instead. A null result is not cached, so the next read tries again.
                if (_profile == null)
                {
                    ObjectSerializer serializer;
                    try
                    {
                        serializer = JsonConvert.DeserializeObject<ObjectSerializer>(ProfileData);
                    }
                    catch (Exception)
                    {
                        serializer = null;
                    }

                    if (serializer != null) _serializer = serializer;
                    _profile = (CgBase)_serializer.GetItem();
                }
                return _profile;
            }
            set
            {
                // ProfileData becomes the envelope's JSON, so the profile's own JSON sits inside
                // it as an escaped string.
                _profile = value;
                _serializer.SetItem(_profile);
                ProfileData = _serializer.GetJsonRepresentation();
            }
        }

        [NonStoreable]
        public string ProfileName { get; set; }

        [NonStoreable]
        public Uri ProfileIcon { get; set; }

        [NonStoreable]
        public DateTime LastUsedDateTime { get; set; }
    }
}
