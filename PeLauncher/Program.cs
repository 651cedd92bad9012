/*
 * Quotes each argument and, unless running as SYSTEM, passes them after "/launch" to ZentaVik.exe
 * in the app folder; as SYSTEM it does nothing.
 */
using ZalbeLio.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace PeLauncher
{
    class Program
    {
        static void Main(string[] args)
        {
            var arguments = args.Aggregate(string.Empty, (current, arg) => current + QuoteArgument(arg)).Trim();

            if (WindowsIdentity.GetCurrent().IsSystem == false)
            {
                Process.Start(Path.Combine(HelperFunctions.AppPath, "ZentaVik.exe"), "/launch " + arguments);
                return;
            }
        }

        static string QuoteArgument(string arg)
        {
            // Backslashes before a quote are doubled and the quote escaped, so a\"b becomes
            // a\\\"b; null becomes "".
            var escaped = Regex.Replace(arg ?? string.Empty, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so the closing quote isn't escaped: C:\dir\ becomes
            // "C:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\" ";
        }
    }
}
