using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ZalbeLio.Helpers;
using Crypto = ZalbeLio.Encryption.Encryption;

namespace ZalbeLio.Settings
{
    /// <summary>
    /// Settings kept in the registry under SOFTWARE\&lt;name&gt;: one value per public read/write
    /// property, per user (CurrentUser) or, for [Global] ones, machine-wide (LocalMachine). Strings
    /// are stored as they are, other values as JSON; [Encrypted] values are stored encrypted,
    /// [Large] ones in chunks, [NonStoreable] ones never, [LiveStoreChanges] ones as soon as they
    /// report a change. The attributes also apply to the properties of stored items and lists.
    /// A new instance starts from ResetSettings and then loads what was saved.
    /// </summary>
    [Serializable]
    public abstract class RegistrySettingsStorage : INotifyPropertyChanged
    {
        private const int ChunkLength = 2048;
        private readonly string _registryName;
        private bool _loading;

        protected RegistrySettingsStorage(string registryName)
        {
            _registryName = registryName;
            ResetSettings();
            LoadSettings();
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        [NonStoreable]
        public bool IsDirty { get; set; }

        [NonStoreable]
        public bool IsResetting { get; protected set; }

        public virtual void ResetSettings()
        {
            IsDirty = true;
        }

        public void LoadSettings()
        {
            _loading = true;
            foreach (var property in StoredProperties())
            {
                var global = property.IsDefined(typeof(GlobalAttribute), true);
                if (!SettingsValueExist(property.Name, global)) continue;
                try
                {
                    property.SetValue(this, FromText(GetSettingsValue(property.Name, global).ToString(), property.PropertyType,
                        property.IsDefined(typeof(EncryptedAttribute), true), global));
                }
                catch (Exception ex)
                {
                    HelperFunctions.LogException(ex, "Setting " + property.Name + " not loaded:", false);
                }
            }
            _loading = false;
            IsDirty = false;
        }

        public void SaveSettings()
        {
            foreach (var property in StoredProperties()) StoreProperty(property);
            IsDirty = false;
        }

        public void OnPropertyChanged(string propertyName)
        {
            var property = GetType().GetProperty(propertyName);
            if (property != null && !IsResetting && !_loading)
            {
                if (!property.IsDefined(typeof(IgnoreChangesAttribute), true)) IsDirty = true;
                if (property.IsDefined(typeof(LiveStoreChangesAttribute), true)) StoreProperty(property);
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The settings key: machine-wide when global, in the other registry view (64-bit) when
        /// alternate; created when writable. Null when it does not exist.
        /// </summary>
        public RegistryKey GetSettingsKey(bool global, bool alternate, bool writable)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(global ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                       alternate ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                var path = @"SOFTWARE\" + _registryName;
                return writable ? baseKey.CreateSubKey(path) : baseKey.OpenSubKey(path);
            }
        }

        public bool SettingsValueExist(string name, bool global = false, bool alternate = false)
        {
            using (var key = GetSettingsKey(global, alternate, false))
                return key != null && key.GetValueNames().Contains(name);
        }

        /// <summary>
        /// The stored value as it is in the registry; chunks of a large value come back joined.
        /// </summary>
        public object GetSettingsValue(string name, bool global = false, bool alternate = false)
        {
            using (var key = GetSettingsKey(global, alternate, false))
            {
                var value = key?.GetValue(name);
                return value is string[] chunks ? string.Concat(chunks) : value;
            }
        }

        /// <summary>
        /// Writes the value (string chunks as one multi-string value; null deletes it). A failure,
        /// such as a plain user writing a machine-wide value, is logged.
        /// </summary>
        public void SetSettingsValue(string name, object value, bool global, bool alternate)
        {
            // Under Mono the machine-wide registry (/etc/mono/registry) needs root. Mono fails only
            // when it saves the key, and then on every later close of that key, so a plain user's
            // machine-wide write is not tried.
            if (global && Environment.OSVersion.Platform == PlatformID.Unix && !HelperFunctions.IsAdmin())
            {
                HelperFunctions.DebugLine("Setting " + name + " not stored: machine-wide settings need root.");
                return;
            }
            try
            {
                using (var key = GetSettingsKey(global, alternate, true))
                {
                    if (value == null) key.DeleteValue(name, false);
                    else if (value is string[]) key.SetValue(name, value, RegistryValueKind.MultiString);
                    else key.SetValue(name, value);
                }
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex, "Setting " + name + " not stored:", false);
            }
        }

        public string EncryptUserString(string text, bool global)
        {
            return Crypto.Encrypt(text, global ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        }

        public string DecryptUserString(string text, bool global)
        {
            return Crypto.Decrypt(text, global ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Public read/write properties that are stored; those holding another storage keep
        /// their own key.
        /// </summary>
        private IEnumerable<PropertyInfo> StoredProperties()
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
                p.CanRead && p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 &&
                !p.IsDefined(typeof(NonStoreableAttribute), true) &&
                !typeof(RegistrySettingsStorage).IsAssignableFrom(p.PropertyType));
        }

        private void StoreProperty(PropertyInfo property)
        {
            var global = property.IsDefined(typeof(GlobalAttribute), true);
            var text = ToText(property.GetValue(this), property.IsDefined(typeof(EncryptedAttribute), true), global);
            object value = text;
            if (text != null && property.IsDefined(typeof(LargeAttribute), true))
            {
                value = Enumerable.Range(0, (text.Length + ChunkLength - 1) / ChunkLength)
                    .Select(i => text.Substring(i * ChunkLength, Math.Min(ChunkLength, text.Length - i * ChunkLength))).ToArray();
            }
            SetSettingsValue(property.Name, value, global, false);
        }

        private string ToText(object value, bool encrypted, bool global)
        {
            if (value == null) return null;
            var text = value as string ?? JsonConvert.SerializeObject(value, JsonSettings(global));
            return encrypted ? EncryptUserString(text, global) : text;
        }

        private object FromText(string text, Type type, bool encrypted, bool global)
        {
            if (encrypted) text = DecryptUserString(text, global);
            return type == typeof(string) ? text : JsonConvert.DeserializeObject(text, type, JsonSettings(global));
        }

        private JsonSerializerSettings JsonSettings(bool global)
        {
            return new JsonSerializerSettings { ContractResolver = new StoreContractResolver(this, global) };
        }

        /// <summary>
        /// Applies [NonStoreable] and [Encrypted] to the properties of stored objects.
        /// </summary>
        private class StoreContractResolver : DefaultContractResolver
        {
            private readonly RegistrySettingsStorage _storage;
            private readonly bool _global;

            public StoreContractResolver(RegistrySettingsStorage storage, bool global)
            {
                _storage = storage;
                _global = global;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (member.IsDefined(typeof(NonStoreableAttribute), true))
                {
                    property.Ignored = true;
                }
                else if (member.IsDefined(typeof(EncryptedAttribute), true))
                {
                    property.ValueProvider = new EncryptedValueProvider(_storage, property.ValueProvider, property.PropertyType, _global);
                    property.PropertyType = typeof(string);
                }
                return property;
            }
        }

        private class EncryptedValueProvider : IValueProvider
        {
            private readonly RegistrySettingsStorage _storage;
            private readonly IValueProvider _inner;
            private readonly Type _type;
            private readonly bool _global;

            public EncryptedValueProvider(RegistrySettingsStorage storage, IValueProvider inner, Type type, bool global)
            {
                _storage = storage;
                _inner = inner;
                _type = type;
                _global = global;
            }

            public object GetValue(object target)
            {
                return _storage.ToText(_inner.GetValue(target), true, _global);
            }

            public void SetValue(object target, object value)
            {
                if (value != null) _inner.SetValue(target, _storage.FromText((string)value, _type, true, _global));
            }
        }
    }
}
