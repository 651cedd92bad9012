/*
 * Builds and removes a Windows firewall lock that blocks traffic except for chosen hosts,
 * interfaces and ports, by running an external helper executable with command-line switches.
 * Locking IPv4 or IPv6 asks the helper for a layer, whose id is parsed from its output and kept in
 * a field. Later exception calls pass that id back with -LID, so a family must be locked before
 * exceptions are added to it. Every non-blank output line is recorded in a shared list as a
 * command, and unlocking replays those lines as helper arguments. Before Vista, locking disables
 * all network cards and unlocking re-enables them.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Service
{
	using ZalbeLio.Helpers;
	using Newtonsoft.Json.Serialization;
	using System.IO;
	using ZentaVik.VPNServices.Components;
	using ZentaVik.VPNServices.Helpers;

	public class FirewallHelper
	{
		/// <summary>
		/// LockAll is acted on only by UnlockInternetConnection, where it selects both families,
		/// the port layer and every recorded entry.
		/// </summary>
		public enum LockType
		{
			LockIpv4,
			LockIpv6,
			LockPort,
			LockAll

		}
		/// <summary>
		/// Ip is empty for lines recorded from layer or lock output, and holds the address text or
		/// interface index for exceptions; ExceptionExists matches on it.
		/// </summary>
		private class ExceptionEntry
		{
			public string Ip { get; set; }
			public LockType Type { get; set; }
			public string RemoveCommand { get; set; }
		}

		private const string HelperExeName = "FirewallHelper.exe";

		/// <summary>
		/// Used by every method and by async continuations, so every read and write takes a lock on
		/// the list itself.
		/// </summary>
		private readonly List<ExceptionEntry> _mExceptionList;
		private readonly string _mHelperExe;
		private readonly string _mHelperPath;
		/// <summary>
		/// Layer ids parsed from helper output; null or empty until the matching lock succeeds, and
		/// set to empty again on unlock.
		/// </summary>
		private string _mLidv4;
		private string _mLidv6;
		private string _mPortLid;
		/// <summary>
		/// Set only from the result of a lock call, so a failed lock leaves the flag false and the
		/// next public lock call retries that family.
		/// </summary>
		private bool _mV4Locked;
		private bool _mV6Locked;

		public FirewallHelper()
			: this(HelperFunctions.ToolsPath)
		{

		}

		public FirewallHelper(string helperExePath)
		{
			_mHelperPath = helperExePath;
			_mHelperExe = Path.Combine(helperExePath, HelperExeName);
			_mExceptionList = new List<ExceptionEntry>();
			_mV4Locked = false;
			_mV6Locked = false;
		}

		/// <summary>
		/// Blank or whitespace-only lines are dropped, which skips the trailing empty piece left
		/// when output ending in a newline is split on '\n'.
		/// </summary>
		private void AddExceptionEntry(string aIp, LockType aType, string aCommandLine)
		{

			if (!string.IsNullOrEmpty(aCommandLine?.Trim()))
			{
				ExceptionEntry aEntry = new ExceptionEntry();
				aEntry.Ip = aIp;
				aEntry.Type = aType;
				aEntry.RemoveCommand = aCommandLine.Trim();
				lock (_mExceptionList)
				{
					_mExceptionList.Add(aEntry);
				}
			}
		}

		private string GetLayerId(string aCommandString)
		{
			// IndexOf returns -1 when "-LID " is absent, so startIndex becomes 4 and the check
			// fails; a match at the start gives 5. The id runs up to the first carriage return or
			// the end, so "OK -LID 42\r\n..." gives "42".
			int startIndex = aCommandString.IndexOf("-LID ", StringComparison.InvariantCultureIgnoreCase) + 5;
			if (startIndex >= 5)
			{
				int endIndex = aCommandString.IndexOf("\r", startIndex, StringComparison.InvariantCultureIgnoreCase);
				endIndex = endIndex == -1 ? aCommandString.Length : endIndex;
				return aCommandString.Substring(startIndex, endIndex - startIndex);
			}
			return string.Empty;

		}

		public bool CanPartialLockInternet()
		{
			return HelperFunctions.IsWinVistaOrGreater();
		}

		/// <summary>
		/// The list is resolved once and handed to each family's lock, which filters it by family.
		/// If a family was already locked, its layer exists, so the names go to
		/// AddException(string) instead; that resolves them again and skips addresses already
		/// recorded. Returns true only when both families end up locked.
		/// </summary>
		public async Task<bool> LockInternetConnection(IReadOnlyCollection<String> aExceptIpOrHostList)
		{
			bool processExceptions = false;

			// Resolve hosts
			var ipList = await ZalbeLio.Helpers.HelperFunctions.ResolveIpParallel(aExceptIpOrHostList, false);

			if (!_mV4Locked)
			{
				_mV4Locked = await LockInternetConnection(LockType.LockIpv4, ipList);
			}
			else
			{
				processExceptions = true;
			}

			if (!_mV6Locked )
			{
				_mV6Locked = await LockInternetConnection(LockType.LockIpv6, ipList);
			}
			else
			{
				processExceptions = true;
			}

			if (processExceptions)
			{
				foreach (var aStringIp in aExceptIpOrHostList)
				{
					await AddException(aStringIp);
				}
			}
			return _mV6Locked && _mV4Locked;
		}

		/// <summary>
		/// The port layer is created only while _mPortLid is empty and is reused on later calls. If
		/// no id can be parsed, no port lock is attempted. Output lines from both helper calls are
		/// recorded as LockPort entries.
		/// </summary>
		public void LockPort(int aPort)
		{
			if (HelperFunctions.IsWinVistaOrGreater())
			{
				// we add an empty Layer for port filtering
				if (string.IsNullOrEmpty(_mPortLid))
				{
					string emptyLayerResult = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
					{
						FileName = _mHelperExe,
						Arguments = "-addemptylayer"
					});

					// The error is only logged; the id is still parsed and comes back empty when
					// the output has no "-LID ".
					if (emptyLayerResult.Contains("ERR: STATUSCODE IS"))
					{
						Debug.WriteLine("FH ERR:" + emptyLayerResult);
					}


					string[] lines = emptyLayerResult.Split('\n');

					_mPortLid = GetLayerId(emptyLayerResult);

					foreach (var s in lines)
					{
						AddExceptionEntry(string.Empty, LockType.LockPort, s.Trim());
					}
				}

				if (!string.IsNullOrEmpty(_mPortLid))
				{
					string lockPortResult = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
					{
						FileName = _mHelperExe,
						Arguments = string.Format("-lockport -LID {0} -PORT {1}", _mPortLid, aPort)
					});

					if (lockPortResult.Contains("ERR: STATUSCODE IS"))
					{
						Debug.WriteLine("FH ERR:" + lockPortResult);
					}

					foreach (var s in lockPortResult.Split('\n'))
					{
						AddExceptionEntry(string.Empty, LockType.LockPort, s.Trim());
					}
				}
			}
		}

		private async Task<bool> LockInternetConnection(LockType aType, IReadOnlyCollection<string> aExceptIpOrHostList, bool lidUpdate = true)
		{
			// Resolve Exceptions
			var exceptIpList = await ZalbeLio.Helpers.HelperFunctions.ResolveIpParallel(aExceptIpOrHostList, false);

			return await LockInternetConnection(aType, exceptIpList, lidUpdate);
		}

		/// <summary>
		/// Each address is converted with IpAddressWithMask.IpAddressToIpAddressWithMask before the
		/// final overload runs.
		/// </summary>
		private async Task<bool> LockInternetConnection(LockType aType, IEnumerable<IPAddress> aIpExceptionList, bool lidUpdate = true)
		{
			return await LockInternetConnection(aType, aIpExceptionList.Select(IpAddressWithMask.IpAddressToIpAddressWithMask), lidUpdate);
		}

		private async Task<bool> LockInternetConnection(LockType aType, IEnumerable<IpAddressWithMask> aIpExceptionList, bool lidUpdate = true)
		{
			if (HelperFunctions.IsWinVistaOrGreater())
			{
				String aTypeString = "";
				// Any other type leaves aTypeString empty, so the helper receives just "-".
				switch (aType)
				{
					case LockType.LockIpv4:
						aTypeString = "lockV4";
						break;
					case LockType.LockIpv6:
						aTypeString = "lockV6";
						break;
				}
				var lockResult = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
				{
					FileName = _mHelperExe,
					Arguments = "-" + aTypeString
				});

				if (lockResult.Contains("ERR: STATUSCODE IS"))
				{
					// Without its layer the family is not locked, so the next lock tries again.
					Debug.WriteLine("FH ERR:" + lockResult);
					return false;
				}


				string[] lines = lockResult.Split('\n');

				// Every call in this class uses the default true, so each successful lock replaces
				// the stored id.
				if (lidUpdate)
				{
					if (aType == LockType.LockIpv4)
					{
						_mLidv4 = GetLayerId(lockResult);
					}
					else if (aType == LockType.LockIpv6)
					{
						_mLidv6 = GetLayerId(lockResult);
					}
				}

				foreach (var s in lines)
				{
					AddExceptionEntry(string.Empty, aType, s.Trim());
				}

				foreach (IpAddressWithMask ip in aIpExceptionList)
				{
					// Add Exceptions, each family's to its own layer
					if ((ip.Ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) == (aType == LockType.LockIpv6))
					{
						// This goes through the string overload, which resolves ip.ToString()
						// again before adding it.
						await AddException(ip.ToString());
					}
				}

				return true;
			}
			else
			{
				//not Vista Fallback
				Helpers.DisableAllNetworkCards(_mHelperPath);
				// No layer id or entry is recorded here; the non-Vista branch of
				// UnlockInternetConnection re-enables the cards.
				return true;
			}
		}

		/// <summary>
		/// Dispatches on address family; the result is false only before Vista.
		/// </summary>
		public bool AddException(IpAddressWithMask ip)
		{
			if (ip.Ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
			{
				return AddExceptionV6(ip);
			}
			else
			{
				return AddExceptionV4(ip);
			}

		}

		private bool AddExceptionV4(IpAddressWithMask ip)
		{
			if (HelperFunctions.IsWinVistaOrGreater())
			{
				// Lock IPv4
				if (ExceptionExists(ip.Ip.ToString()) == false)
				{
					// The IPv4 layer id comes from the last IPv4 lock, and the whole helper output
					// is stored as a single entry's command.
					var aResult = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
					{
						FileName = _mHelperExe,
						Arguments = string.Format("-addexceptionV4 -LID {0} -IP {1} -MASK {2}", _mLidv4, ip.Ip, ip.Mask)
					});

					AddExceptionEntry(ip.ToString(), LockType.LockIpv4, aResult);
				}

				// True is also returned when the exception was already recorded and no helper call
				// was made.
				return true;
			}
			return false;
		}

		private bool AddExceptionV6(IpAddressWithMask ip)
		{
			if (HelperFunctions.IsWinVistaOrGreater())
			{
				// Lock IPv6
				if (ExceptionExists(ip.Ip.ToString()) == false)
				{
					// IPv6 exceptions always use a 128-bit prefix, so ip.Mask isn't passed to the
					// helper.
					var aResult = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
					{
						FileName = _mHelperExe,
						Arguments = string.Format("-addexceptionV6 -LID {0} -IP {1} -MASK 128", _mLidv6, ip.Ip)
					});

					AddExceptionEntry(ip.ToString(), LockType.LockIpv6, aResult);
				}

				return true;
			}
			return false;
		}

		public async Task<bool> AddException(string aIpOrHost)
		{
			if (HelperFunctions.IsWinVistaOrGreater())
			{
				// resolve IPs
				var aIpList = await ZalbeLio.Helpers.HelperFunctions.ResolveIp(aIpOrHost, false);

				foreach (var aIp in aIpList)
				{
					// Lock IP
					if (ExceptionExists(aIp.ToString()) == false)
					{
						// differ between IPv6 and IPv4
						if (aIp.Ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
						{
							string aResult = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
							{
								FileName = _mHelperExe,
								Arguments = string.Format("-addexceptionV6 -LID {0} -IP {1} -MASK 128", _mLidv6, aIp.Ip)
							});

							AddExceptionEntry(aIp.ToString(), LockType.LockIpv6, aResult);
						}
						else
						{
							string aResult = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
							{
								FileName = _mHelperExe,
								Arguments = string.Format("-addexceptionV4 -LID {0} -IP {1} -MASK 255.255.255.255", _mLidv4, aIp.Ip)
							});

							AddExceptionEntry(aIp.ToString(), LockType.LockIpv4, aResult);
						}
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Each index costs two helper calls, one per layer, recorded as one IPv4 and one IPv6
		/// entry, so unlocking one family removes only its half.
		/// </summary>
		public bool UnlockInterface(IEnumerable<int> interfaceIndexList)
		{
			if (HelperFunctions.IsWinVistaOrGreater())
			{
				foreach (int index in interfaceIndexList)
				{
					string aResult = HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo
					{
						FileName = _mHelperExe,
						Arguments = string.Format("-addexceptionIFV4 -LID {0} -IDX {1}", _mLidv4, index)
					});
					// The index is formatted with the invariant culture, so 12 is stored as "12".
					AddExceptionEntry(index.ToString(CultureInfo.InvariantCulture), LockType.LockIpv4, aResult);

					aResult = HelperFunctions.ExecuteProcessAndGetResult(
						new ProcessStartInfo
						{
							FileName = _mHelperExe,
							Arguments =
								string.Format("-addexceptionIFV6 -LID {0} -IDX {1}", _mLidv6, index)
						});
					AddExceptionEntry(index.ToString(CultureInfo.InvariantCulture), LockType.LockIpv6, aResult);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Case-insensitive match on the stored Ip text; entries from layer output have an empty Ip
		/// and never match a real address.
		/// </summary>
		private bool ExceptionExists(string ip)
		{
			lock (_mExceptionList)
			{
				if (
					_mExceptionList.Any(
						entry => entry.Ip.Equals(ip, StringComparison.InvariantCultureIgnoreCase)))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Flags and layer ids are reset before any removal runs. Unlocking IPv4 also clears the
		/// port layer id, so the next LockPort creates a new layer.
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
					List<ExceptionEntry> removeList = new List<ExceptionEntry>();
					foreach (ExceptionEntry aExceptionEntry in _mExceptionList)
					{
						// Keep LockPort Exceptions
						if (aLockType == LockType.LockAll || aExceptionEntry.Type == aLockType)
						{
							try
							{
								HelperFunctions.ExecuteProcessAndGetResult(
									new ProcessStartInfo
									{
										FileName = _mHelperExe,
										Arguments = aExceptionEntry.RemoveCommand
									});
							}
							catch (Exception e)
							{
								Debug.WriteLine("COULD NOT UNLOCK INTERNETCONNECTION " + e.Message);

							}
							removeList.Add(aExceptionEntry);
						}
					}

					// Removals are collected first because the list can't change while it is being
					// enumerated.
					if (aLockType == LockType.LockAll)
					{
						_mExceptionList.Clear();
					}
					else
					{
						foreach (var removeEntry in removeList)
						{
							_mExceptionList.Remove(removeEntry);
						}
					}
				}
				// True is returned whatever each removal command reported.
				return true;
			}

			//fallback not Vista
			Helpers.EnableAllNetworkCards(_mHelperPath);
			return true;

		}
	}
}
