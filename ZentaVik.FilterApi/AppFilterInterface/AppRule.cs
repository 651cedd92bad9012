namespace ZentaVik.FilterApi.AppFilterInterface
{
    using System;
    using System.Text.RegularExpressions;
    using ZentaVik.FilterApi.Api;
    using ZentaVik.FilterApi.Helpers;

    [Serializable]
    public class AppRule
    {
        /// <summary>
        /// Spaces in ProcessName are matched literally, so the pattern "my app" matches "my app".
        /// </summary>
        private const RegexOptions RegexOptions = System.Text.RegularExpressions.RegexOptions.IgnoreCase
                                                  | System.Text.RegularExpressions.RegexOptions.Compiled;

        private Regex _processRegex;

        public IpAddressWithMask Ip { get; set; }

        public uint Pid { get; set; }

        /// <summary>
        /// Accessible via the flow. This is not the prettyName
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// Is the pretty process name
        /// </summary>
        public string PrettyName { get; set; }

        public ushort Port { get; set; }
        public Protocol Protocol { get; set; }
        public ActionType ActionType { get; set; }
        public int Weight { get; set; }
        public bool Handled { get; set; }

        /// <summary>
        /// ProcessName is used as a regular expression, so characters such as '.' act as pattern
        /// syntax.
        /// </summary>
        public bool ProcessNameMatches(string processNameToMatch)
        {
            // Built once on first use. Changing ProcessName later does not rebuild it, and an
            // invalid pattern throws here.
            if (_processRegex == null)
                _processRegex = new Regex(this.ProcessName, RegexOptions);

            return _processRegex.IsMatch(processNameToMatch);
        }
    }
}
