using System;
using System.Diagnostics;
using System.IO;
using ZalbeLio.Helpers;

namespace ZentaVik.Tests
{
    /// <summary>
    /// Runs the built programs the way a user starts them.
    /// </summary>
    public static class TestTools
    {
        public static bool IsRoot => Environment.UserName == "root";

        /// <summary>
        /// Runs Linux' ip command (as root) with the given arguments.
        /// </summary>
        public static void IpCommand(string arguments) => HelperFunctions.ExecuteProcessAndGetResult(new ProcessStartInfo("ip", arguments));

        /// <summary>
        /// Runs a program of the output folder under Mono, as the given user when one is named,
        /// and returns all it and its children wrote.
        /// </summary>
        public static string Run(string exe, string arguments, string asUser = null)
        {
            var mono = "mono \"" + Path.Combine(HelperFunctions.AppPath, exe) + "\" " + arguments;
            var startInfo = asUser == null
                ? new ProcessStartInfo("bash", "-c '" + mono.Replace("'", "'\\''") + "'")
                : new ProcessStartInfo("runuser", "-u " + asUser + " -- bash -c '" + mono.Replace("'", "'\\''") + "'");
            startInfo.WorkingDirectory = "/tmp";
            return HelperFunctions.ExecuteProcessAndGetResult(startInfo);
        }
    }
}
