using System.Collections.Generic;
using Xunit;
using ZentaVik.Communication;
using ZentaVik.VPNServices;

namespace ZentaVik.Tests
{
    public class EventSenderTests
    {
        [Fact]
        public void CallsWithoutAServiceReportItUnreachable()
        {
            // No service is running, so every call takes the sender's failure path.
            using (var sender = new EventSender())
            {
                var unreachable = 0;
                var ok = 0;
                sender.OnServiceNotReachable += s => unreachable++;
                sender.OnFunctionCallOk += s => ok++;

                // A status query that cannot reach the service gives Unknown and raises
                // OnServiceNotReachable exactly once.
                Assert.Equal(ConnectionStatus.Unknown, sender.GetConnectionStatus());
                Assert.Equal(1, unreachable);
                // The retrying calls end in their own handlers: logged, no event, no throw.
                Assert.False(sender.ConnectToVpnServer(new VpnServerConnectionParams()));
                sender.AddHostToConnectionWhiteList("list", new List<string> { "127.0.0.1" });
                Assert.Equal(0, ok);
            }
        }

        [Fact]
        public void CallbacksRaiseTheirEvents()
        {
            using (var sender = new EventSender())
            {
                var seen = new List<string>();
                sender.OnConnectionStatusChangedEvent += e => seen.Add("status " + e.CurrentConnectionStatus);
                sender.OnAuthErrorEvent += s => seen.Add("auth");
                sender.OnTapUpdateRequiredEvent += (s, reason) => seen.Add("tap " + reason);
                sender.OnTrafficChangedEvent += (s, e) => seen.Add("traffic");
                sender.OnSetCredentialsEvent += (s, user, password) => seen.Add(user + ":" + password);

                // The assert right after these calls relies on each event being raised before its
                // method returns, in call order.
                sender.OnConnectionStatusChanged(new ConnectionStatusChangedEventArgs { CurrentConnectionStatus = ConnectionStatus.Connected });
                sender.OnAuthError();
                sender.OnTapUpdateRequired("old");
                sender.OnTrafficChanged(new TrafficChangeParams());
                sender.OnSetCredentials("user", "secret");

                // The credentials callback passes the user and password through unchanged.
                Assert.Equal(new[] { "status Connected", "auth", "tap old", "traffic", "user:secret" }, seen);
            }
        }
    }
}
