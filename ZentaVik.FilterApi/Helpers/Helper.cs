/*
 * Static utilities: exact OS version checks, file-name extraction, rule lookup by pid and process
 * name, protocol mapping, and recursive registry searches. SmartFind checks rules in parallel. It
 * adds matches to a shared list under one static lock and logs any exception a rule throws after
 * the loop, without rethrowing. The registry searches walk subkeys depth-first and skip subkeys
 * that cannot be opened.
 */
namespace ZentaVik.FilterApi.Helpers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using ZentaVik.FilterApi.Api;
    using ZentaVik.FilterApi.AppFilterInterface;
    using Microsoft.Win32;

    public static class Helper
    {
        /// <summary>
        /// Static, so additions from concurrent SmartFind calls are also serialized against each
        /// other.
        /// </summary>
        private static readonly object Lock = new object();

        public static bool Is64BitOs()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static bool IsWin7()
        {
            Version osVersion = ZalbeLio.Helpers.HelperFunctions.GetOsVersion();
            // Each check needs an exact major and minor match, so at most one of these four
            // returns true; for example, 6.3 matches only IsWin81.
            return osVersion.Major == 6 && osVersion.Minor == 1;
        }

        public static bool IsWin80()
        {
            Version osVersion = ZalbeLio.Helpers.HelperFunctions.GetOsVersion();
            return osVersion.Major == 6 && osVersion.Minor == 2;
        }

        public static bool IsWin81()
        {
            Version osVersion = ZalbeLio.Helpers.HelperFunctions.GetOsVersion();
            return osVersion.Major == 6 && osVersion.Minor == 3;
        }

        public static bool IsWin10()
        {
            Version osVersion = ZalbeLio.Helpers.HelperFunctions.GetOsVersion();
            return osVersion.Major == 10 && osVersion.Minor == 0;
        }

        public static string GetFileName(string aFilePath)
        {
            // Only Path.DirectorySeparatorChar is searched for: "C:\dir\app.exe" gives "app.exe"
            // on Windows, a path ending in a separator gives "", and a name with no separator
            // comes back unchanged.
            int last = aFilePath.LastIndexOf(Path.DirectorySeparatorChar);
            if (last > -1)
                return aFilePath.Substring(last + 1);

            return aFilePath;
        }

        /// <summary>
        /// Hardened search which will return all rules matching the given pid or process name.
        /// </summary>
        public static LinkedList<AppRule> SmartFind(
            UInt32 pId,
            string processName,
            LinkedList<AppRule> rules,
            bool ignorePid = false)
        {
            // An empty rule list returns null, not an empty list, so callers must handle both. A
            // null processName throws at ToLower.
            if (rules.Count == 0)
                return null;

            string procName = processName.ToLower();

            // Parallel.ForEach finishes items in no fixed order, so result order need not follow
            // the order of rules.
            LinkedList<AppRule> result = new LinkedList<AppRule>();
            ConcurrentQueue<Exception> exceptions = new ConcurrentQueue<Exception>();

            Parallel.ForEach(
                rules,
                item =>
                {
                    try
                    {
                        if (!ignorePid)
                        {
                            // A matching pid is required first. Then ProcessName is tried as a
                            // regex, and if that fails, as a literal case-insensitive substring.
                            // For a rule "app(1)" and a process "app(1).exe", the regex looks for
                            // "app1" and fails, but the substring test matches.
                            if (item.Pid != pId)
                                return;

                            if (item.ProcessNameMatches(processName))
                            {
                                lock (Lock)
                                    result.AddLast(item);
                                return;
                            }

                            if (procName.IndexOf(item.ProcessName, StringComparison.CurrentCultureIgnoreCase) >= 0)
                                if (item.Pid == pId)
                                {
                                    lock (Lock)
                                        result.AddLast(item);
                                    return;
                                }
                        }
                        else
                        {
                            // With ignorePid, only the regex test applies; the literal substring
                            // fallback is not used.
                            if (item.ProcessNameMatches(processName))
                            {
                                lock (Lock)
                                    result.AddLast(item);
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from one rule, such as an invalid regex pattern, is
                        // recorded and does not stop the other rules; the exceptions are logged
                        // once the loop ends.
                        exceptions.Enqueue(ex);
                    }
                }
            );

            if (exceptions.Count > 0)
                foreach (var ex in exceptions)
                    ZalbeLio.Helpers.HelperFunctions.LogException(ex, "", false);

            return result;
        }

        public static Protocol GetInternalProtocolType(ProtocolType protocol)
        {
            switch (protocol)
            {
                case ProtocolType.Tcp:
                    return Protocol.Tcp;
                case ProtocolType.Udp:
                    return Protocol.Udp;
                default:
                    // Any protocol other than TCP or UDP maps to Protocol.Any.
                    return Protocol.Any;
            }
        }

        public static RegistryKey SearchRegistryForKey(string aKeyName, RegistryKey aRegistryEntryPoint)
        {
            if (aRegistryEntryPoint != null)
            {
                // Direct children are checked first, and only then does the search recurse into
                // each child in order, so a shallow match wins over a deeper one.
                string[] subkeyNames = aRegistryEntryPoint.GetSubKeyNames();

                for (int i = 0; i < subkeyNames.Length; i++)
                    if (subkeyNames[i].Equals(aKeyName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        RegistryKey foundKey = null;
                        try
                        {
                            foundKey =
                                aRegistryEntryPoint.OpenSubKey(aKeyName, RegistryKeyPermissionCheck.ReadSubTree);
                        }
                        catch (Exception)
                        {
                        }

                        // If the matching subkey exists but cannot be opened, null is returned at
                        // once, with no search deeper for another key of that name.
                        return foundKey;
                    }

                for (int i = 0; i < subkeyNames.Length; i++)
                {
                    RegistryKey tmpKey = null;
                    RegistryKey returnKey = null;
                    try
                    {
                        tmpKey = aRegistryEntryPoint.OpenSubKey(subkeyNames[i], RegistryKeyPermissionCheck.ReadSubTree);
                    }
                    catch (Exception)
                    {
                    }

                    if (tmpKey != null)
                    {
                        returnKey = SearchRegistryForKey(aKeyName, tmpKey);
                        // The intermediate key is closed, but a key found inside it is a separate
                        // handle that stays open for the caller to close.
                        tmpKey.Close();
                    }

                    if (returnKey != null)
                        return returnKey;
                }
            }

            return null;
        }

        public static object[] SearchRegistryForValue(string aValueName, RegistryKey aRegistryEntryPoint)
        {
            List<object> returnValues = new List<object>();

            if (aRegistryEntryPoint != null)
            {
                // Collects the value at this key first, then values from each subtree depth-first
                // in subkey order; a value in the root and in child A gives [root value, A value].
                if (aRegistryEntryPoint.GetValue(aValueName, null) != null)
                    returnValues.Add(aRegistryEntryPoint.GetValue(aValueName, null));

                string[] subkeyNames = aRegistryEntryPoint.GetSubKeyNames();

                for (int i = 0; i < subkeyNames.Length; i++)
                {
                    RegistryKey tmpKey;
                    try
                    {
                        tmpKey = aRegistryEntryPoint.OpenSubKey(subkeyNames[i], RegistryKeyPermissionCheck.ReadSubTree);
                    }
                    catch (Exception)
                    {
                        // Subkeys that fail to open are skipped, so unreadable branches just add
                        // nothing.
                        continue;
                    }

                    // Each child key is disposed after its subtree is searched; the values
                    // collected are plain objects and remain usable.
                    using (tmpKey)
                        returnValues.AddRange(SearchRegistryForValue(aValueName, tmpKey));
                }
            }

            return returnValues.ToArray();
        }
    }
}
