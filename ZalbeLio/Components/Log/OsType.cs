namespace ZalbeLio.Components.Log
{
    /// <summary>
    /// The single member has value 0, so default(OsType) is windows.
    /// </summary>
    public enum OsType
    {
        windows
    }
}
