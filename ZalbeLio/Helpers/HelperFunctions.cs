using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using ZentaVik.VPNServices.Components;

namespace ZalbeLio.Helpers
{
    /// <summary>
    /// Process, path and logging helpers shared by every part.
    /// </summary>
    public static partial class HelperFunctions
    {
        /// <summary>
        /// The folder of the running program; its tools and stand-ins lie beside it.
        /// </summary>
        public static string AppPath => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>
        /// The installation's data: beside the program.
        /// </summary>
        public static string DataPath => AppPath;

        /// <summary>
        /// The outside tools the program drives: beside the program.
        /// </summary>
        public static string ToolsPath => AppPath;

        /// <summary>
        /// True on Windows Vista (NT 6.0) and later, and off Windows (under Mono), where the tools the
        /// program reaches stand in for those of a current Windows.
        /// </summary>
        public static bool IsWinVistaOrGreater()
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT ? os.Version.Major >= 6 : os.Platform == PlatformID.Unix || os.Platform == PlatformID.MacOSX;
        }

        public static Version GetOsVersion()
        {
            return Environment.OSVersion.Version;
        }

        /// <summary>
        /// The local path of an assembly's location, which may be given as a file URI.
        /// </summary>
        public static string GetPathFromAssemblyFile(string aAssemblyLocation)
        {
            return new Uri(aAssemblyLocation).LocalPath;
        }

        /// <summary>
        /// True on Windows 8 (NT 6.2) and later; false on any other system.
        /// </summary>
        public static bool IsWin8OrGreater()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2);
        }

        /// <summary>
        /// True when the program runs with administrator rights.
        /// </summary>
        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The running program's file.
        /// </summary>
        public static string AppExe => (Assembly.GetEntryAssembly() ?? typeof(HelperFunctions).Assembly).Location;

        /// <summary>
        /// Writes one time-stamped line to the debug log (the trace listeners).
        /// </summary>
        public static void DebugLine(string aLine)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, aLine));
        }

        public static void LogException(Exception ex, string aMessage = "", bool withDetails = true)
        {
            var text = withDetails ? ExceptionDetails(ex) : ex.GetType().Name + ": " + ex.Message;
            DebugLine(string.IsNullOrEmpty(aMessage) ? text : aMessage + " " + text);
        }

        /// <summary>
        /// Type, message and stack of the exception and of each inner one.
        /// </summary>
        public static string ExceptionDetails(Exception ex)
        {
            var details = new StringBuilder();
            for (var current = ex; current != null; current = current.InnerException)
            {
                details.AppendLine(current.GetType().FullName + ": " + current.Message);
                details.AppendLine(current.StackTrace);
            }
            return details.ToString();
        }

        /// <summary>
        /// Runs the process to its end and returns what it wrote to its output and error streams.
        /// </summary>
        public static string ExecuteProcessAndGetResult(ProcessStartInfo startInfo, bool hideWindow = true)
        {
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = hideWindow;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        public static string ExecuteProcessAndGetResult(string fileName, string arguments, bool hideWindow)
        {
            return ExecuteProcessAndGetResult(new ProcessStartInfo(fileName, arguments), hideWindow);
        }

        /// <summary>
        /// Disposes the given object when the time runs out before the scope is left, which ends
        /// any pending operation on it.
        /// </summary>
        public static IDisposable CreateTimeoutScope(IDisposable disposable, TimeSpan timeout)
        {
            var timeoutSource = new CancellationTokenSource(timeout);
            var registration = timeoutSource.Token.Register(disposable.Dispose);
            return new DisposableScope(() =>
            {
                registration.Dispose();
                timeoutSource.Dispose();
            });
        }

        public static string GetInstalledFirewallProduct()
        {
            return GetSecurityCenterProduct("FirewallProduct");
        }

        public static string GetInstalledAntiSpyWareProduct()
        {
            return GetSecurityCenterProduct("AntiSpywareProduct");
        }

        public static string GetInstalledAntiVirusProduct()
        {
            return GetSecurityCenterProduct("AntiVirusProduct");
        }

        /// <summary>
        /// The display names the security center lists for the product class, comma separated;
        /// empty where it can't be asked.
        /// </summary>
        private static string GetSecurityCenterProduct(string aProductClass)
        {
            try
            {
                var names = new StringBuilder();
                using (var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM " + aProductClass))
                {
                    foreach (var product in searcher.Get())
                    {
                        names.Append(names.Length == 0 ? string.Empty : ", ").Append(product["displayName"]);
                    }
                }
                return names.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
