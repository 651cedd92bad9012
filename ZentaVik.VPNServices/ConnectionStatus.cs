/*
 * Connection states and error codes, with gaps between ranges: NotConnected is -1, Connected is 0
 * and so the default, and progress phases run from 5 to 20. Errors start at 1000 and are grouped
 * by kind, drops sit at 10000 and up, and lock state at 20000 and up. Declaration order is not
 * numeric order, since DnsError (6030) comes before PortCheckFailed (6020).
 */
namespace ZentaVik.VPNServices;

public enum ConnectionStatus
{
    NotConnected = -1,
    Connected = 0,
    ConnectedWithErrors = 1,
    PreConnectingTest = 5,
    Connecting = 10,
    Disconnecting = 20,
    GeneralError = 1000,
    TlsError = 2000,
    TapUpdateRequired = 3000,
    TapAdapterBusy = 3010,
    AuthError = 4000,
    AuthTimeout = 4010,
    CertificateMissing = 5000,
    ServerNotReachable = 6000,
    CouldNotFetchServer = 6010,
    DnsError = 6030,
    PortCheckFailed = 6020,
    PopupCancelled = 6090,
    ConnectionDropped = 10000,
    VpnExited = 10010,
    DialTimeouted = 10020,
    InternetConnectionLocked = 20000,
    InternetConnectionUnlocked = 20001,
    DoReconnect = 30001,
    ServiceNotReachable = 99999,
    Cancelled = 100000,
    ApiOverloaded = 100001,
    Unknown = 100002
}
