namespace ZalbeLio.Components.Log
{
    /// <summary>
    /// Where McLogSender hands local log events.
    /// </summary>
    public interface IMcLogSenderInterface
    {
        void LogLocalEvent(McBaseLogItem aEvent);
    }
}
