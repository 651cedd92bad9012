namespace ZalbeLio.Components.Log
{
    public static class McLogSender
    {
        public static IMcLogSenderInterface DefaultInterface;

        public static void LogLocalEvent(McBaseLogItem aEvent, IMcLogSenderInterface loggingInstance = null)
        {
            // preferred instance
            var toUse = loggingInstance ?? DefaultInterface;

            // With no instance at all the event is dropped without error.
            if (toUse != null)
            {
                toUse.LogLocalEvent(aEvent);
            }

            // The first non-null instance used becomes the default for later calls.
            if (DefaultInterface == null)
            {
                DefaultInterface = toUse;
            }
        }
    }
}
