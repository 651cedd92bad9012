namespace ZentaVik.VPNServices;

/// <summary>
/// DoNothing is zero, so default(ConnectionLostOperation) takes no action. Socks and Oef are the
/// client settings' defaults (SettingsHolder.ResetSettings) for Vista and later and for earlier systems.
/// </summary>
public enum ConnectionLostOperation
{
    DoNothing = 0,
    LockInternet = 1,
    Reconnect = 2,
    Socks = 3,
    Oef = 4
}
