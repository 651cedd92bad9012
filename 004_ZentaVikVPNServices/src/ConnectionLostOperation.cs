namespace ZentaVik.VPNServices;

/// <summary>
/// DoNothing is zero, so default(ConnectionLostOperation) takes no action.
/// </summary>
public enum ConnectionLostOperation
{
    DoNothing = 0,
    LockInternet = 1,
    Reconnect = 2
}
