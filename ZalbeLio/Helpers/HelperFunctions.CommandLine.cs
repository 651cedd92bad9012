using System.Text.RegularExpressions;

namespace ZalbeLio.Helpers
{
    public static partial class HelperFunctions
    {
        /// <summary>
        /// The characters a command line escapes with (backslash, cmd's caret, PowerShell's
        /// backtick); they are trimmed off option names before the names are compared.
        /// </summary>
        public static readonly char[] TrimEscapingChars = { '\\', '^', '`' };

        /// <summary>
        /// Makes one line of a command line written over several: each line break, with the escape
        /// character that continues the line before it, becomes the replacement.
        /// </summary>
        public static string UnEscapeCommandLine(string commandLine, string replacement)
        {
            return Regex.Replace(commandLine, @"[\\^`]?(\r\n|\r|\n)", replacement);
        }
    }
}
