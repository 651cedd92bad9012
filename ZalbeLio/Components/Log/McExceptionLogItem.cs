using System;

namespace ZalbeLio.Components.Log
{
    public class McExceptionLogItem : McBaseLogItem
    {
        public McExceptionLogItem()
        {
            // Runs after the base constructor, overriding its All level.
            DebugLevel = DebugLevelType.Error;
        }
        public string ExceptionMessage { get; set; }
        public Exception RelatingException { get; set; }

        public override string GetFriendlyClassName()
        {
            return "Exception";
        }

        public override string ToString()
        {
            // Shows the exception's message, not the ExceptionMessage property.
            return RelatingException.Message;
        }
    }
}
