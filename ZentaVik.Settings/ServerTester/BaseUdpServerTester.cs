/*
 * Probes a VPN server over a protocol that each subclass fixes by setting Port, VpnType and a
 * connectivity tester type. TestServer awaits GetServerPortPing over IPv6 first when both sides
 * allow it and falls back to IPv4. It then records the outcome in the shared result list.
 * GetServerPortPing always completes with either a measured result or a failure result whose Port
 * is -1 and Ping is 9999.
 */
using System;
using System.Threading.Tasks;
using ZentaVik.Communication;
using ZentaVik.RESTCommunicator.Classes;
using ZentaVik.Settings.Helpers;
using ZentaVik.VPNServices;
using ZentaVik.VPNServices.Components;
using ZalbeLio.Helpers;

namespace ZentaVik.Settings.ServerTester
{
	public abstract class BaseUdpServerTester : BaseServerTester
	{
		protected int Port;
		/// <summary>
		/// Must name a type derived from ConnectivityTester with a parameterless constructor,
		/// because GetServerPortPing creates it through Activator.
		/// </summary>
		protected Type ConnectivityTester;

		protected BaseUdpServerTester(EventSender zentaVikCom)
			: base(zentaVikCom)
		{
		}

		public override async Task TestServer(CgApiServer server, FastestServerWithList resultList,
											  TaskCompletionSource<FastestServerWithList> resultSource)
		{
			ServerTestResult result;
			if (!String.IsNullOrEmpty(server.IpV6) && await SupportsIpV6())
			{
				result =
					await
					HelperFunctions.GrabExceptionsAndReturnTask<ServerTestResult>(GetServerPortPing(server, true, MZentaVikCom));
				// A Port of -1 marks the failure result, so a failed IPv6 probe is retried once
				// over IPv4.
				if (result.Port == -1)
				{
					result =
						await
						HelperFunctions.GrabExceptionsAndReturnTask<ServerTestResult>(GetServerPortPing(server, false, MZentaVikCom));
				}
			}
			else
			{
				result =
					await
					HelperFunctions.GrabExceptionsAndReturnTask<ServerTestResult>(GetServerPortPing(server, false, MZentaVikCom));
			}

			result.VpnType = VpnType;

			// Every outcome is added, failures included, so a caller reading AllReachableServer
			// must check Port or Ping itself.
			lock (resultList.AllReachableServer)
			{
				resultList.AllReachableServer.AddLast(result);
			}

			// Only the first result with a ping of at most 50 becomes FastestServer and completes
			// resultSource early; later fast servers are only listed. TrySetResult keeps a second
			// completion from throwing.
			lock (resultList)
			{
				if (result.Ping <= BreakPingServerTimeout && resultList.FastestServer == null)
				{
					resultList.FastestServer = result;
					resultSource.TrySetResult(resultList);
				}
			}
		}
		private Task<ServerTestResult> GetServerPortPing(CgApiServer aServerToConnectTo, bool useIpV6, EventSender zentaVikCom)
		{
			var completion = new TaskCompletionSource<ServerTestResult>();
			HelperFunctions.GrabExceptionsAndReturnTask(Task.Run(() =>
			{


				var connTester = (ZentaVik.VPNServices.ConnectivityTester)Activator.CreateInstance(ConnectivityTester);

				var serverIp = useIpV6 ? aServerToConnectTo.IpV6 : aServerToConnectTo.Ip;
				var connected = connTester.AsyncTestConnection(serverIp, Port, ServerTestPingTimeout);
				//do not fail if servers are unreachable
				connected.Wait();
				if (connected.IsFaulted)
				{
					DebugLogHelper.Instance.Info(String.Format("TESTING SERVER {0} ({1}) ON PORT {2} FAILED",
																				   aServerToConnectTo.Name, serverIp,
																				   Port), zentaVikCom);
					HelperFunctions.HandleExceptions(connected);
				}
				else
				{
					// Only a ping below the probe timeout counts as success; otherwise the method
					// logs a timeout and leaves the completion to the continuation below.
					if (connected.Result < ServerTestPingTimeout)
					{
						DebugLogHelper.Instance.Info(String.Format("TESTING SERVER {0} ({1}) ON PORT {2} WITH PING {3}",
																				   aServerToConnectTo.Name, serverIp, Port,
																				   connected.Result), zentaVikCom);
						// Starts from the first configuration, then switches to the first whose
						// Type matches this subclass's protocol name, ignoring case. If none
						// matches, the first one stays.
						CgApiConfiguration config = aServerToConnectTo.Configurations.Length != 0
														? aServerToConnectTo.Configurations[0]
														: null;
						if (aServerToConnectTo.Configurations.Length != 0)
						{
							var vpnType = String.Empty;
							if (this is L2TPTester)
							{
								vpnType = @"L2TP";
							}
							else if (this is IKEv2Tester)
							{
								vpnType = @"IPSec";
							}

							foreach (var aConfig in aServerToConnectTo.Configurations)
							{
								if (aConfig.Type.Equals(vpnType, StringComparison.CurrentCultureIgnoreCase))
								{
									config = aConfig;
									break;
								}
							}
						}

						var serverTestResult = new ServerTestResult
												   {
													   Configuration = config,
													   Ip = useIpV6 ? aServerToConnectTo.IpV6 : aServerToConnectTo.Ip,
													   Port = Port,
													   Ping = connected.Result,
													   Server = aServerToConnectTo
												   };
						completion.TrySetResult(serverTestResult);
						return;
					}
					DebugLogHelper.Instance.Info(String.Format("TESTING SERVER {0} ({1}) ON PORT {2} TIMEOUTED",
					                                           aServerToConnectTo.Name, serverIp, Port), zentaVikCom);
				}
			})).ContinueWith(o =>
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
	}

	/// <summary>
	/// Configures the UDP probe for IKEv2 servers.
	/// </summary>
	public class IKEv2Tester : BaseUdpServerTester
	{
		public IKEv2Tester(EventSender zentaVikCom) : base(zentaVikCom)
		{
			Port = 500;
			VpnType = VpnConnectionType.IKEv2;
			ConnectivityTester = typeof (IKEv2ConnectivityTester);
		}
	}
}
