/*
 * Steps of a connect attempt, numbered 0 to 4 in order, ending at Done.
 */
namespace ZentaVik.VPNServices;

public enum SubConnectionState
{
    FetchingServerFromApi = 0,
    TestingServer = 1,
    ConnectionSetup = 2,
    Connecting = 3,
    Done = 4
}
