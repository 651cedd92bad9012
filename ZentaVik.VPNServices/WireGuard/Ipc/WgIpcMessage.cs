/*
 * Represents a line-based key=value message for the WireGuard pipe protocol. It is built either
 * from ready lines or from raw text split on '\n'. Values are looked up by key prefix, and
 * ToString writes every line followed by a newline plus one extra newline that marks the end.
 */
using System.Collections.Generic;
using System.Text;
using ZentaVik.VPNServices.Helpers;

namespace ZentaVik.VPNServices.WireGuard.Ipc
{
    public class WgIpcMessage
    {
        #region Creation

        public WgIpcMessage(IEnumerable<string> messageSet)
        {
            this.MessageData = messageSet;
        }

        public WgIpcMessage(string message)
        {
            // Split keeps empty entries, so "a=1\n\n" becomes "a=1", "" and "".
            this.MessageData = message.Split('\n');
        }

        #endregion

        #region Public Properties

        public IEnumerable<string> MessageData { get; }

        #endregion

        #region Public Methods

        public string GetMessageValue(WgIpcMessageKeys messageKey)
        {
            return this.GetMessageValue(messageKey.GetDescription());
        }

        public string GetMessageValue(string key)
        {
            foreach (var entry in this.MessageData)
            {
                // The match ignores case and the first matching line wins; key "get" on line
                // "Get=1" returns "1", and a missing key returns an empty string.
                if (entry.StartsWith(key + "=", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    return entry.Substring((key + "=").Length).Trim();
                }
            }

            return string.Empty;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();

            foreach (var entry in MessageData)
            {
                builder.Append(entry + "\n");
            }

            // This blank line is the terminator that the pipe reader waits for.
            builder.Append("\n");

            return builder.ToString();
        }

        #endregion
    }
}
