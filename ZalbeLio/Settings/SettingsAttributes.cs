using System;

namespace ZalbeLio.Settings
{
    /// <summary>
    /// Stored machine-wide (LocalMachine) instead of per user.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class GlobalAttribute : Attribute { }

    /// <summary>
    /// Stored encrypted with the system's data protection and read back decrypted.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptedAttribute : Attribute { }

    /// <summary>
    /// Stored in chunks, so values bigger than one registry string fits.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class LargeAttribute : Attribute { }

    /// <summary>
    /// Never stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NonStoreableAttribute : Attribute { }

    /// <summary>
    /// Stored as soon as the property reports a change, not only on SaveSettings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class LiveStoreChangesAttribute : Attribute { }

    /// <summary>
    /// A change of the property does not make the settings dirty.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreChangesAttribute : Attribute { }

    /// <summary>
    /// Left out when the settings are exported.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NonExportableAttribute : Attribute { }

    /// <summary>
    /// Can be shown outside the client.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IsPublicAttribute : Attribute { }
}
