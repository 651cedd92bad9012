/*
 * Drives an external helper program, FirewallHelper.exe in the given tools folder, through
 * command-line arguments. It creates IPv4 and IPv6 lock layers and a port layer, then adds address
 * or interface exceptions to them. Layer ids are parsed from the helper's output and kept in
 * fields, and every later exception command embeds them, so a family must be locked before its
 * exceptions are added. Each helper output is kept as an undo command in a list guarded by a lock
 * on the list itself, and unlocking runs those commands back through the helper. Before Vista,
 * locking and unlocking instead disable or enable all network cards, and the exception and port
 * calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using ZalbeLio.Helpers;

namespace ZentaVik.VPNServices
{
    public class FirewallHelper
    {
        /// <summary>
        /// In UnlockInternetConnection, LockAll matches every stored entry, and the other values
        /// match entries of the same type.
        /// </summary>
        public enum LockType
        {
            LockIpv4,
            LockIpv6,
            LockPort,
            LockAll
        };

        #region private members
        /// <summary>
        /// One undo record. Ip holds an address or an interface index for exceptions and is empty
        /// for layer output lines; ExceptionExists searches this field. RemoveCommand is later
        /// passed unchanged as the helper's argument string.
        /// </summary>
        private class ExceptionEntry
        {
            public string Ip { get; set; }
            public LockType Type { get; set; }
            public string RemoveCommand { get; set; }
        };

        private const String HelperExeName = "FirewallHelper.exe";
        /// <summary>
        /// Undo commands in the order they were added. The list is also the only record of which
        /// addresses already have exceptions.
        /// </summary>
        private readonly List<ExceptionEntry> _mExceptionList;
        private readonly String _mHelperExe;
        private readonly String _mHelperPath;
        /// <summary>
        /// Layer ids are null until a layer is created and are set to empty on unlock. Exception
        /// commands insert them as they are, so an unset id yields a command with no id after -LID.
        /// </summary>
        private string _mLidv4;
        private string _mLidv6;
        private string _mPortLid;
        /// <summary>
        /// These flags are set only from a successful family lock, so a failed lock is retried on
        /// the next public LockInternetConnection call.
        /// </summary>
        private bool _mV4Locked;
        private bool _mV6Locked;

        #endregion

        #region public methods

        public FirewallHelper()
            : this(HelperFunctions.ToolsPath)
        {
        }

        public FirewallHelper(String helperExePath)
        {
            _mHelperPath = helperExePath;
            // The folder is kept on its own because the pre-Vista fallback passes the folder, not
            // the exe path, to the network card helpers.
            _mHelperExe = Path.Combine(helperExePath, HelperExeName);
            _mExceptionList = new List<ExceptionEntry>();
            _mV4Locked = false;
            _mV6Locked = false;
        }

        private void AddExceptionEntry(String aIp, LockType aType, String aCommandLine)
        {
            // The null-conditional Trim together with IsNullOrEmpty drops null, empty and
            // whitespace-only output, so blank lines from splitting on '\n' never become commands.
            // Trim also strips the '\r' that is left when "\r\n" output is split on '\n'.
            if (!String.IsNullOrEmpty(aCommandLine?.Trim()))
            {
                var entry = new ExceptionEntry { Ip = aIp, Type = aType, RemoveCommand = aCommandLine.Trim() };
                lock (_mExceptionList)
                {
                    _mExceptionList.Add(entry);
                }
            }
        }

        private string GetLayerId(String aCommandString)
        {
            // +5 skips past "-LID ". With no match, IndexOf gives -1 and lidStart becomes 4, which
            // fails the check below; a match at the start gives 5. Example: in "ok -LID 7a\r\n" the match is at 3, lidStart is
            // 8, and the text up to '\r' gives "7a".
            var lidStart = aCommandString.IndexOf("-LID ", StringComparison.InvariantCultureIgnoreCase) + 5;
            if (lidStart >= 5)
            {
                var lidEnd = aCommandString.IndexOf("\r", lidStart, StringComparison.InvariantCultureIgnoreCase);
                // When there is no '\r', the id runs to the end of the output.
                lidEnd = lidEnd == -1 ? aCommandString.Length : lidEnd;
                return aCommandString.Substring(lidStart, lidEnd - lidStart);
            }
            return String.Empty;
        }

        /// <summary>
        /// Only Vista or later uses helper layers that can carry exceptions; older systems fall
        /// back to disabling every network card.
        /// </summary>
        public bool CanPartialLockInternet()
        {
            return HelperFunctions.IsWinVistaOrGreater();
        }


        /// <summary>
        /// Names are resolved once and each family not yet locked is locked with that list. The
        /// result is true only when both flags are set. Example: the first call locks both
        /// families; a second call finds both flags set, creates no new layer and only adds the
        /// given hosts as exceptions.
        /// </summary>
        public async Task<bool> LockInternetConnection(IReadOnlyCollection<string> aExceptIpOrHostList)
        {
            var processExceptions = false;
            var ipList = await HelperFunctions.ResolveIpParallel(aExceptIpOrHostList, false);
            if (!_mV4Locked) 
                _mV4Locked = await LockInternetConnection(LockType.LockIpv4, ipList);
            else
                processExceptions = true;

            if (!_mV6Locked) 
                _mV6Locked = await LockInternetConnection(LockType.LockIpv6, ipList);
            else
                processExceptions = true;

            // When a family was already locked, every host goes through AddException(string),
            // which resolves it again and checks ExceptionExists before running the helper.
            if (processExceptions)
            {
                foreach (var ip in aExceptIpOrHostList)
                {
                    await AddException(ip);
                }
            }

            return _mV6Locked && _mV4Locked;
        }

        /// <summary>
        /// The port layer is created once and reused. If the creation output has no "-LID ",
        /// _mPortLid stays empty, the port lock is skipped, and the next call tries to create the
        /// layer again. Helper error statuses are only logged, and their output lines are still
        /// recorded as undo commands.
        /// </summary>
        public void LockPort(int aPort)
        {
            if (HelperFunctions.IsWinVistaOrGreater())
            {
                if (String.IsNullOrEmpty(_mPortLid))
                {
                    var layerCreationResult = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo { FileName = _mHelperExe, Arguments = "-addemptylayer" });
                    if (layerCreationResult.Contains("ERR: STATUSCODE IS"))
                    {
                        Debug.WriteLine("FH ERR:" + layerCreationResult);
                    }
                    var lines = layerCreationResult.Split(new[] { '\n' });
                    _mPortLid = GetLayerId(layerCreationResult);
                    foreach (var line in lines)
                    {
                        AddExceptionEntry(String.Empty, LockType.LockPort, line.Trim());
                    }
                }

                // This is checked again because layer creation above may not have produced an id.
                if (!String.IsNullOrEmpty(_mPortLid))
                {
                    var result = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo { FileName = _mHelperExe, Arguments = $"-lockport -LID {_mPortLid} -PORT {aPort}" });
                    if (result.Contains("ERR: STATUSCODE IS"))
                    {
                        Debug.WriteLine("FH ERR:" + result);
                    }
                    var lines = result.Split(new[] { '\n' });
                    foreach (var line in lines)
                    {
                        AddExceptionEntry(String.Empty, LockType.LockPort, line.Trim());
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the names and then passes the addresses to the overload below.
        /// </summary>
        private async Task<bool> LockInternetConnection(LockType aType, IReadOnlyCollection<string> aExceptIpOrHostList, bool lidUpdate = true)
        {
            var ipList = await HelperFunctions.ResolveIpParallel(aExceptIpOrHostList, false);
            return await LockInternetConnection(aType, ipList, lidUpdate);
        }

        /// <summary>
        /// On Vista or later this runs -lockV4 or -lockV6, stores the layer id when lidUpdate is
        /// true, and records every output line as an undo command tagged with aType.
        /// </summary>
        private async Task<bool> LockInternetConnection(LockType aType, IEnumerable<Components.IpAddressWithMask> aIpExceptionList, bool lidUpdate = true)
        {
            if (HelperFunctions.IsWinVistaOrGreater())
            {
                var option = "";
                switch (aType)
                {
                    case LockType.LockIpv4:
                        option = "lockV4";
                        break;
                    case LockType.LockIpv6:
                        option = "lockV6";
                        break;
                }

                var result = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo { FileName = _mHelperExe, Arguments = "-" + option });
                if (result.Contains("ERR: STATUSCODE IS"))
                {
                    // Without its layer the family is not locked, so the next lock tries again.
                    Debug.WriteLine("FH ERR:" + result);
                    return false;
                }
                var lines = result.Split(new[] { '\n' });
                // With lidUpdate false the stored id is kept as it was, while the output lines are
                // still recorded.
                if (lidUpdate)
                {
                    if (aType == LockType.LockIpv4)
                    {
                        _mLidv4 = GetLayerId(result);
                    }
                    else if (aType == LockType.LockIpv6)
                    {
                        _mLidv6 = GetLayerId(result);
                    }
                }
                foreach (var line in lines)
                {
                    AddExceptionEntry(String.Empty, aType, line.Trim());
                }

                // Exceptions are added after the layer id is stored, because every exception
                // command needs that id; each family's layer takes its own addresses.
                foreach (var exception in aIpExceptionList.Where(ip => (ip.Ip.AddressFamily == AddressFamily.InterNetworkV6) == (aType == LockType.LockIpv6)))
                {
                    // The filter compares two flags. An IPv4 address with LockIpv4 gives false ==
                    // false and is kept; with LockIpv6 it gives false == true and is skipped. Each
                    // kept address is converted to text and resolved again by
                    // AddException(string).
                    await AddException(exception.ToString());
                }
                return true;
            }
            // The pre-Vista path disables every network card and reports success; the exception
            // list is not applied here.
            Helpers.Helpers.DisableAllNetworkCards(_mHelperPath);
            return true;
        }

        /// <summary>
        /// Dispatches on the address family, so an IPv6 address always goes to the IPv6 layer.
        /// </summary>
        public bool AddException(Components.IpAddressWithMask ip)
        {
            if (ip.Ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return AddExceptionV6(ip);
            }
            return AddExceptionV4(ip);
        }

        /// <summary>
        /// An address already recorded is skipped but still returns true; false comes only from
        /// systems older than Vista. The helper's whole output is stored as one undo command tagged
        /// with the address and mask text.
        /// </summary>
        private bool AddExceptionV4(Components.IpAddressWithMask ip)
        {
            if (HelperFunctions.IsWinVistaOrGreater())
            {
                if (!ExceptionExists(ip.Ip.ToString()))
                {
                    var result = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
                    {
                        FileName = _mHelperExe,
                        Arguments = $"-addexceptionV4 -LID {_mLidv4} -IP {ip.Ip} -MASK {ip.Mask}"
                    });
                    AddExceptionEntry(ip.ToString(), LockType.LockIpv4, result);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always sends mask 128, so only that single host is excepted, whatever mask the argument
        /// carries.
        /// </summary>
        private bool AddExceptionV6(Components.IpAddressWithMask ip)
        {
            if (HelperFunctions.IsWinVistaOrGreater())
            {
                if (!ExceptionExists(ip.Ip.ToString()))
                {
                    var result = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
                    {
                        FileName = _mHelperExe,
                        Arguments = $"-addexceptionV6 -LID {_mLidv6} -IP {ip.Ip} -MASK 128"
                    });
                    AddExceptionEntry(ip.ToString(), LockType.LockIpv6, result);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// A single name can resolve to several addresses, and each one is added on the layer of
        /// its own family with the same commands as AddExceptionV4 and AddExceptionV6. The method
        /// returns true on Vista or later even when every address was already recorded.
        /// </summary>
        public async Task<bool> AddException(String aIpOrHost)
        {
            if (HelperFunctions.IsWinVistaOrGreater())
            {
                var ipList = await HelperFunctions.ResolveIp(aIpOrHost, false);

                foreach (var ip in ipList)
                {
                    if (!ExceptionExists(ip.Ip.ToString()))
                    {
                        if (ip.Ip.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            var result = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
                            {
                                FileName = _mHelperExe,
                                Arguments = $"-addexceptionV6 -LID {_mLidv6} -IP {ip.Ip} -MASK 128"
                            });
                            AddExceptionEntry(ip.ToString(), LockType.LockIpv6, result);
                        }
                        else
                        {
                            var result = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
                            {
                                FileName = _mHelperExe,
                                Arguments = $"-addexceptionV4 -LID {_mLidv4} -IP {ip.Ip} -MASK {ip.Mask}"
                            });
                            AddExceptionEntry(ip.ToString(), LockType.LockIpv4, result);
                        }
                    }
                }
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Whitelists network interfaces by index
        /// </summary>
        /// <param name="interfaceIndexList">interface indexes</param>
        public bool UnlockInterface(IEnumerable<int> interfaceIndexList)
        {
            // For each index it runs both an IPv4 and an IPv6 interface exception using the
            // current layer ids. Indexes are not checked against existing entries, so a repeated
            // index runs the helper again and adds more entries.
            if (HelperFunctions.IsWinVistaOrGreater())
            {
                foreach (var interfaceIndex in interfaceIndexList)
                {
                    var result = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
                    {
                        FileName = _mHelperExe,
                        Arguments = string.Format("-addexceptionIFV4 -LID {0} -IDX {1}", _mLidv4, interfaceIndex)
                    });
                    // The index is formatted with InvariantCulture, so the stored text does not
                    // depend on the current culture.
                    AddExceptionEntry(interfaceIndex.ToString(CultureInfo.InvariantCulture), LockType.LockIpv4, result);
                    result = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
                    {
                        FileName = _mHelperExe,
                        Arguments = string.Format("-addexceptionIFV6 -LID {0} -IDX {1}", _mLidv6, interfaceIndex)
                    });
                    AddExceptionEntry(interfaceIndex.ToString(CultureInfo.InvariantCulture), LockType.LockIpv6, result);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matching ignores case. Layer output entries have an empty Ip, so they never match a real
        /// address.
        /// </summary>
        private bool ExceptionExists(String ip)
        {
            lock (_mExceptionList)
            {
                if (_mExceptionList.Any(entry => entry.Ip.Equals(ip, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Flags and ids are cleared first, even on pre-Vista systems. Unlocking IPv4 also clears
        /// the port layer id, so the next LockPort creates a new layer, while any LockPort entries
        /// stay in the list.
        /// </summary>
        public bool UnlockInternetConnection(LockType aLockType)
        {
            if (aLockType == LockType.LockAll || aLockType == LockType.LockIpv4)
            {
                _mV4Locked = false;
                _mLidv4 = string.Empty;
                _mPortLid = string.Empty;
            }
            if (aLockType == LockType.LockAll || aLockType == LockType.LockIpv6)
            {
                _mV6Locked = false;
                _mLidv6 = string.Empty;
            }
            if (aLockType == LockType.LockAll || aLockType == LockType.LockPort)
            {
                _mPortLid = string.Empty;
            }

            if (HelperFunctions.IsWinVistaOrGreater())
            {
                lock (_mExceptionList)
                {
                    // Matches are collected first because the list cannot be changed while foreach
                    // is enumerating it.
                    var removeEntries = new List<ExceptionEntry>();
                    foreach (var item in _mExceptionList)
                    {
                        if (aLockType == LockType.LockAll || item.Type == aLockType)
                        {
                            try
                            {
                                // Undo commands run in the order they were added. A command that
                                // throws is logged, and its entry is still removed, so it is never
                                // retried.
                                HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo { FileName = _mHelperExe, Arguments = item.RemoveCommand });
                            }
                            catch (Exception e)
                            {
                                Debug.WriteLine("COULD NOT UNLOCK INTERNETCONNECTION " + e.Message);
                            }
                            removeEntries.Add(item);
                        }
                    }

                    // Example: LockIpv6 runs and removes only the LockIpv6 entries and leaves the
                    // IPv4 and port entries; LockAll runs every entry and empties the list.
                    if (aLockType == LockType.LockAll)
                    {
                        _mExceptionList.Clear();
                    }
                    else
                    {
                        foreach (var item in removeEntries)
                        {
                            _mExceptionList.Remove(item);
                        }
                    }
                }
                return true;
            }
            // On pre-Vista systems every network card is re-enabled and the method reports
            // success.
            Helpers.Helpers.EnableAllNetworkCards(_mHelperPath);
            return true;
        }
        #endregion
    }
}
