/*
 * Probes a server over its OpenVPN configurations. TestServer fetches the configurations when
 * there are none, picks a UDP or TCP configuration by the user's preference, and keeps the other
 * one as a fallback. It then records the outcome in the shared result list the same way the UDP
 * testers do. GetServerPortPing probes every candidate port in parallel when no proxy is set and
 * reports the first port that answers. With a proxy it returns an unmeasured result at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZentaVik.Communication;
using ZentaVik.RESTCommunicator.Classes;
using ZentaVik.Settings.Helpers;
using ZentaVik.VPNServices;
using ZentaVik.VPNServices.Components;
using ZalbeLio.Helpers;

namespace ZentaVik.Settings.ServerTester
{
	public class OpenVpnTester : BaseServerTester
	{
		public OpenVpnTester(EventSender zentaVikCom) : base(zentaVikCom)
		{
			VpnType = VpnConnectionType.OpenVPN;
		}

		public override async Task TestServer(CgApiServer server, FastestServerWithList resultList,
											  TaskCompletionSource<FastestServerWithList> resultSource)
		{
			CgApiConfiguration alternativeConfig = null;
			// Fetch fills the configurations when they are missing. A server that still has none,
			// or that has no OpenVPN configuration, adds nothing to the result list.
			if (server.Configurations == null || server.Configurations.Length == 0)
			{
				await server.Fetch();
			}

			if (server.Configurations != null && server.Configurations.Length != 0)
			{
				// Lookup order: the preferred type first ("openvpn_tcp" if PreferTcp, else
				// "openvpn"), then "openvpn", then "openvpn_tcp". For example, with PreferTcp off
				// and only an "openvpn_tcp" entry, the third lookup picks it.
				var config = server.Configurations?.FirstOrDefault(
					aConfig =>
					!string.IsNullOrWhiteSpace(aConfig?.Type) &&
					aConfig.Type.Equals(SettingsHolder.Settings.PreferTcp ? "openvpn_tcp" : "openvpn", StringComparison.InvariantCultureIgnoreCase));

				if (config == null && SettingsHolder.Settings.PreferTcp)
				{
					config =
						server.Configurations?.FirstOrDefault(
							aConfig =>
							!string.IsNullOrWhiteSpace(aConfig?.Type) &&
							aConfig.Type.Equals("openvpn", StringComparison.InvariantCultureIgnoreCase));
				}

				if (config == null)
				{
					config =
						server.Configurations?.FirstOrDefault(
							aConfig =>
							!string.IsNullOrWhiteSpace(aConfig?.Type) &&
							aConfig.Type.Equals("openvpn_tcp", StringComparison.InvariantCultureIgnoreCase));
				}

				if (config != null)
				{
					// The alternative is always the other protocol of the pair, so a TCP choice
					// falls back to UDP and the reverse.
					var alternativeProt = config.Type.ToLower() == "openvpn" ? "openvpn_tcp" : "openvpn";

					foreach (var aConfig in server.Configurations)
					{
						if (string.Equals(aConfig?.Type, alternativeProt, StringComparison.InvariantCultureIgnoreCase))
						{
							alternativeConfig = aConfig;
							break;
						}
					}
				}


				var maybeSupportsV6 = false;
				if (!String.IsNullOrEmpty(server.IpV6) && await SupportsIpV6())
				{
					maybeSupportsV6 = true;
				}

				if (config != null)
				{
					ServerTestResult result;
					if (maybeSupportsV6)
					{
						result =
							await
							HelperFunctions.GrabExceptionsAndReturnTask<ServerTestResult>(GetServerPortPing(server, config, true, MZentaVikCom));
						if (result.Port == -1)
						{
							result =
								await
								HelperFunctions.GrabExceptionsAndReturnTask<ServerTestResult>(GetServerPortPing(server, config, false, MZentaVikCom));
						}
					}
					else
					{
						result =
							await
							HelperFunctions.GrabExceptionsAndReturnTask<ServerTestResult>(GetServerPortPing(server, config, false, MZentaVikCom));
					}
					result.VpnType = VpnType;

					// Retries with the alternative configuration when the first attempt failed
					// outright, or when its ping exceeds the timeout and an alternative exists. It
					// uses the same IPv6-then-IPv4 order.
					if (result.Port == -1 || (result.Ping > ServerTestPingTimeout && alternativeConfig != null))
					{
						if (maybeSupportsV6)
						{
							result =
								await
								HelperFunctions.GrabExceptionsAndReturnTask<ServerTestResult>(GetServerPortPing(server, alternativeConfig, true, MZentaVikCom));
							if (result.Port == -1)
							{
								result =
									await
									HelperFunctions.GrabExceptionsAndReturnTask<ServerTestResult>(GetServerPortPing(server, alternativeConfig, false, MZentaVikCom));
							}
						}
						else
						{
							result =
								await
								HelperFunctions.GrabExceptionsAndReturnTask<ServerTestResult>(GetServerPortPing(server, alternativeConfig, false, MZentaVikCom));
						}
					}

					lock (resultList.AllReachableServer)
					{
						resultList.AllReachableServer.AddLast(result);
					}

					// A proxied result has a ping of 0, so the first proxied server tested becomes
					// FastestServer.
					lock (resultList)
					{
						if (result.Ping <= BreakPingServerTimeout && resultList.FastestServer == null)
						{
							resultList.FastestServer = result;
							resultSource.TrySetResult(resultList);
						}
					}
				}
			}
		}

		private Task<ServerTestResult> GetServerPortPing(CgApiServer aServerToConnectTo, CgApiConfiguration config, bool useIpV6, EventSender zentaVikCom)
		{
			// Without a proxy the ports are actually probed; with any proxy type the method skips
			// to the unmeasured result below.
			if (SettingsHolder.Settings.Proxy_Type == (ProxyServerType.None))
			{
				if (config != null)
				{
					LinkedList<int> ports = new LinkedList<int>();

					//First add default port
					ports.AddLast(config.Port ?? 80);
					// With RandomPort on, each comma-separated PortRange entry is added unless it
					// fails to parse or is already present. For example, port 80 with range "80,
					// 443, abc" gives the ports 80 and 443.
					if (SettingsHolder.Settings.RandomPort)
					{
						//Try to add all range ports
						foreach (var port in config.PortRange.Split(','))
						{
							int value;
							if (int.TryParse(port.Trim(), out value))
							{
								if (!ports.Contains(value))
								{
									ports.AddLast(value);
								}
							}
						}
					}


					//Shuffle the ports
					var seq = ports.OrderBy(n => Guid.NewGuid());

					//Check all ports and return the first successful-ping-port result
					var completion =
						new TaskCompletionSource<ServerTestResult>();
					LinkedList<Task> tasks = new LinkedList<Task>();

					// Parallel.ForEach returns only after every port's task has been started and
					// added, so tasks is complete before WhenAll reads it. The lock is needed
					// because the loop bodies add to the list concurrently.
					Parallel.ForEach(seq, port =>
					{
						var checkOnePortTask = Task.Run(() =>
						{
							ConnectivityTester connTester;
							// "openvpn" and "openvpn6" are probed with the UDP tester; any other
							// type uses the TCP tester.
							if (config.Type.Equals("openvpn", StringComparison.InvariantCultureIgnoreCase) ||
							config.Type.Equals("openvpn6", StringComparison.InvariantCultureIgnoreCase))
							{
								connTester = new ZentaVik.VPNServices.Components.UdpConnectivityTester();
							}
							else
							{
								connTester = new ZentaVik.VPNServices.Components.TcpConnectivityTester();
							}

							var serverIp = useIpV6 ? aServerToConnectTo.IpV6 : aServerToConnectTo.Ip;
							var connected = connTester.AsyncTestConnection(serverIp, port, ServerTestPingTimeout);
							//do not fail if servers are unreachable
							connected.Wait();
							if (connected.IsFaulted)
							{
								DebugLogHelper.Instance.Info(String.Format("TESTING SERVER {0} ({1}) ON PORT {2} FAILED",
																		   aServerToConnectTo.Name, serverIp,
																		   port), zentaVikCom);
								HelperFunctions.HandleExceptions(connected);
							}
							else
							{
								// The first port to answer under the timeout wins through
								// TrySetResult; results from slower ports are dropped.
								if (connected.Result < ServerTestPingTimeout)
								{
									DebugLogHelper.Instance.Info(String.Format("TESTING SERVER {0} ({1}) ON PORT {2} WITH PING {3}",
																		   aServerToConnectTo.Name, serverIp, port,
																		   connected.Result), zentaVikCom);
									var serverTestResult = new ServerTestResult
															   {
																   Configuration = config,
																   Ip =
																	   useIpV6
																		   ? aServerToConnectTo.IpV6
																		   : aServerToConnectTo.Ip,
																   Port = port,
																   Ping = connected.Result,
																   Server = aServerToConnectTo
															   };
									completion.TrySetResult(serverTestResult);
									return;
								}
								DebugLogHelper.Instance.Info(String.Format("TESTING SERVER {0} ({1}) ON PORT {2} TIMEOUTED",
																		   aServerToConnectTo.Name, serverIp,
																		   port), zentaVikCom);
							}
						});
						lock (tasks)
						{
							tasks.AddLast(checkOnePortTask);
						}
					});
					// Once every port task has finished, this supplies the failure result; it does
					// nothing if a port already succeeded.
					Task.WhenAll(tasks).ContinueWith(o =>
													 {
														 var serverTestResult = new ServerTestResult
																					{
																						Configuration = null,
																						Ip = null,
																						Port = -1,
																						Ping = 9999,
																						Server = null
																					};
														 completion.TrySetResult(serverTestResult);
													 });

					return completion.Task;
				}
				// With no configuration there is nothing to probe, so the failure result is
				// returned at once.
				return Task.FromResult(new ServerTestResult
										   {
											   Configuration = null,
											   Ip = null,
											   Port = -1,
											   Ping = 9999,
											   Server = null
										   });
			}
			// Proxied connections are not probed; the result uses the configured port (80 if
			// unset) and a ping of 0.
			var serverTestResult = new ServerTestResult { Configuration = config };
			serverTestResult.Ip = useIpV6 ? aServerToConnectTo.IpV6 : aServerToConnectTo.Ip;

			serverTestResult.Port = config.Port ?? 80;
			serverTestResult.Ping = 0;
			serverTestResult.Server = aServerToConnectTo;

			return Task.FromResult(serverTestResult);
		}
	}
}
