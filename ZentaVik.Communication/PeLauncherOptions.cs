namespace ZentaVik.Communication
{
    /// <summary>
    /// A launcher state the service keeps for the client (SetPeLauncherState, GetPeLauncherStates).
    /// </summary>
    public enum PeLauncherOptions
    {
        None
    }
}
