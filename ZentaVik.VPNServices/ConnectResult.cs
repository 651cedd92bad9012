/*
 * Outcome codes for a connect attempt, numbered 0 to 17, with Ok as zero and so the default.
 * Several names repeat ConnectionStatus members, but their numbers differ.
 */
namespace ZentaVik.VPNServices;

public enum ConnectResult
{
    Ok = 0,
    TapAdapterInstallationFailed = 1,
    TapUpdateRequired = 2,
    CouldNotFetchServer = 3,
    ServiceNotReachable = 4,
    ConnectionDropped = 5,
    PortCheckFailed = 6,
    CaCertificateCheckFailed = 7,
    UserCertificateCheckFailed = 8,
    CertificateMissing = 9,
    CouldNotFetchServerConfig = 10,
    AuthError = 11,
    VpnExited = 12,
    SelectedProtocolConnectionFailed = 13,
    ServerNotReachable = 14,
    Cancelled = 15,
    NoUserSet = 16,
    ApiOverloaded = 17
}
