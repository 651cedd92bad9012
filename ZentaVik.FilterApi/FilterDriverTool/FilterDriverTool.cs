/*
 * Manages the lifecycle of a kernel filter driver. It picks the driver binary for this OS and
 * bitness, copies it into the Windows drivers folder, and registers or unregisters it through the
 * native API. Registration state is read from the driver's service key under HKLM. A typical
 * sequence is construct, InstallDriver, then RegisterDriver. RemovePreviousDriverIfExists
 * unregisters an older driver and schedules its file for deletion at reboot. Every native register
 * and unregister call, across all instances, is serialized on one static lock.
 */
using System;

#pragma warning disable 1591

namespace ZentaVik.FilterApi.FilterDriverTool
{
    using System.IO;
    using System.Reflection;
    using System.Security.Principal;
    using System.Threading;

    using ZentaVik.FilterApi.Api;
    using ZentaVik.FilterApi.Helpers;

    using Microsoft.Win32;

    using ZalbeLio.Helpers;

    public sealed class FilterDriverTool
    {
        private const string RegSubkey = @"SYSTEM\CurrentControlSet\Services";

        private readonly string _fullDriverPath;

        /// <summary>
        /// Static, so calls from different FilterDriverTool instances never reach the native
        /// register or unregister functions at the same time.
        /// </summary>
        private static readonly object DriverLock = new object();

        /// <summary>
        /// Gets or sets the name of the new driver.
        /// </summary>
        /// <value>
        /// The name of the new driver.
        /// </value>
        private string NewDriverName { get; set; }

        public FilterDriverTool(string baseDriverPath, string newDriver)
        {
            // Returning here leaves _fullDriverPath null, so a later InstallDriver reports
            // InstallFailed.
            if (string.IsNullOrWhiteSpace(newDriver))
            {
                HelperFunctions.DebugLine(
                    $"==> ! ERROR: Please SPECIFY the driver name you want to manipulate ! {GetType().Name}.{MethodBase.GetCurrentMethod().Name}");
                return;
            }

            this.NewDriverName = newDriver;
            var win10 = Helper.IsWin10();
            var win80 = Helper.IsWin80();
            var win81 = Helper.IsWin81();
            var win7 = Helper.IsWin7();

            var amd64DriverFolder = @"WfpDriver\amd64\";
            var i386DriverFolder = @"WfpDriver\i386\";

            string amd64DriverPath, i386DriverPath;
            // Windows 8, 8.1 and 10 use the plain folder. Windows 7, and any version none of these
            // checks matches, use the Win7 subfolder.
            if (!win7 && (win80 || win81 || win10))
            {
                amd64DriverPath = amd64DriverFolder + NewDriverName;
                i386DriverPath = i386DriverFolder + NewDriverName;
            }
            else
            {
                amd64DriverPath = amd64DriverFolder + @"Win7\" + NewDriverName;
                i386DriverPath = i386DriverFolder + @"Win7\" + NewDriverName;
            }

            // For example, base "C:\App", driver "x.sys", Windows 10 and a 64-bit OS give
            // "C:\App\WfpDriver\amd64\x.sys".
            this._fullDriverPath = Path.Combine(baseDriverPath, Helper.Is64BitOs() ? amd64DriverPath : i386DriverPath);
        }

        /// <summary>
        /// Installs the driver.
        /// </summary>
        /// <returns></returns>
        public FilterDriverStatus InstallDriver()
        {
            if (string.IsNullOrWhiteSpace(this._fullDriverPath))
            {
                return FilterDriverStatus.InstallFailed;
            }

            if (!File.Exists(this._fullDriverPath))
                return FilterDriverStatus.InstallFailed;
            var windir = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "system32");
            // A 32-bit process on 64-bit Windows would be redirected from system32 to SysWOW64.
            // The sysnative alias reaches the real system32.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                windir = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "sysnative");

            var destFileName = Helper.GetFileName(this._fullDriverPath);
            var destFileFullPath = $"{windir}\\drivers\\{destFileName}";

            // An existing file of the same name counts as success and is not overwritten, even if
            // it differs from the source.
            if (File.Exists(destFileFullPath))
            {
                return FilterDriverStatus.InstallSuccess;
            }

            try
            {
                File.Copy(this._fullDriverPath, destFileFullPath, true);
            }
            catch (Exception exception)
            {
                return FilterDriverStatus.InstallFailed;
            }

            return FilterDriverStatus.InstallSuccess;
        }

        /// <summary>
        /// UnInstalls the driver.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        public bool UnInstallDriver(string fileName)
        {
            // As in InstallDriver, a 32-bit process on 64-bit Windows uses sysnative to reach the
            // real system32 instead of being redirected to SysWOW64.
            var sysDir = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                ? Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "sysnative") : Environment.SystemDirectory;
            var destDriverPath = $@"{sysDir}\drivers\{fileName}";
            if (!File.Exists(destDriverPath))
                return false;
            try
            {
                // Resetting attributes to Normal clears a read-only flag that would otherwise make
                // the delete fail.
                File.SetAttributes(destDriverPath, FileAttributes.Normal);
            }
            catch (Exception exception)
            {
                return false;
            }


            try
            {
                File.Delete(destDriverPath);
            }
            catch (Exception exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers the driver.
        /// </summary>
        /// <param name="driverName">Name of the driver.</param>
        /// <returns>NF_STATUS</returns>
        public NF_STATUS RegisterDriver(string driverName)
        {
            // An already registered driver returns success without calling the native API.
            if (this.IsRegistered(driverName))
            {
                return NF_STATUS.NF_STATUS_SUCCESS;
            }

            // The native call takes the name without extension, so "x.sys" is registered as "x".
            var registrationName = Path.GetFileNameWithoutExtension(driverName);

            var nfStatus = NF_STATUS.NF_STATUS_NOT_INITIALIZED;

                lock (DriverLock)
                {
                    nfStatus = ApiCallDelegates.nf_registerDriver(registrationName);
                }

            return nfStatus;
        }

        /// <summary>
        /// Unregisters the driver.
        /// </summary>
        /// <param name="driverName">Name of the driver.</param>
        /// <returns>NF_STATUS</returns>
        public NF_STATUS UnRegisterDriver(string driverName)
        {
            // A driver that is not registered counts as already unregistered and returns success.
            if (!this.IsRegistered(driverName))
            {
                return NF_STATUS.NF_STATUS_SUCCESS;
            }

            var registrationName = Path.GetFileNameWithoutExtension(driverName);

            var nfStatus = NF_STATUS.NF_STATUS_NOT_INITIALIZED;

                lock (DriverLock)
                {
                    nfStatus = ApiCallDelegates.nf_unRegisterDriver(registrationName);
                }

                return nfStatus;
        }

        /// <summary>
        /// Determines whether [is registered] [the specified key name].
        /// </summary>
        /// <param name="driverName">Key Name</param>
        /// <returns></returns>
        public bool IsRegistered(string driverName)
        {
            var driverNameNoExtension = Path.GetFileNameWithoutExtension(driverName);
            var subkey = $@"{RegSubkey}\{driverNameNoExtension}";

            // The key is read from CurrentControlSet, the active control set.
            using var key = Registry.LocalMachine.OpenSubKey(subkey, false);
            // With no service key, the driver is not registered.
            if (key == null)
                return false;

            // If the item is pending deletion, it IS NOT REALLY registered.
            var foundValues = Helper.SearchRegistryForValue("DeleteFlag", key);
            if (foundValues.Length > 0)
            {
                // A DeleteFlag of 1 marks the service as pending deletion.
                var deleteStatus = Convert.ToInt32(foundValues[0]);
                if (deleteStatus == 1)
                {
                    return false;
                }
            }

            // If the display name IS NOT SET, it is NOT REALLY registered.
            foundValues = Helper.SearchRegistryForValue("DisplayName", key);
            // DisplayName must equal the extension-less driver name, ignoring case. A missing or
            // different value counts as not registered.
            if (foundValues.IsNullOrEmpty()
                || !foundValues[0].ToString().Equals(driverNameNoExtension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether [is installed] [the specified key name].
        /// </summary>
        /// <param name="driverName">Name of the driver.</param>
        /// <returns></returns>
        public bool IsInstalled(string driverName)
        {
            // Takes the full file name with its extension and checks Environment.SystemDirectory
            // as returned.
            return File.Exists($@"{Environment.SystemDirectory}\drivers\{driverName}");
        }

        /// <summary>
        /// Removes the previous driver, if exists.
        /// </summary>
        /// <param name="prevDriverName">Name of the previous driver.</param>
        public void RemovePreviousDriverIfExists(string prevDriverName)
        {
            if (string.IsNullOrWhiteSpace(prevDriverName))
            {
                HelperFunctions.DebugLine(
                     $"==> ! ERROR: Please SPECIFY the previous driver name ! {GetType().Name}.{MethodBase.GetCurrentMethod().Name}");
                return;
            }

            HelperFunctions.DebugLine(
                $"==> {GetType().Name}.{MethodBase.GetCurrentMethod().Name} : START ...");

            // Nothing is removed unless the driver is registered and the native unregister call
            // succeeds.
            if (this.IsRegistered(prevDriverName) && this.UnRegisterDriver(prevDriverName) == NF_STATUS.NF_STATUS_SUCCESS)
            {
                try
                {
                    // A null destination with the delay-until-reboot flag asks Windows to delete
                    // the file at the next restart rather than now.
                    HelperFunctions.MoveFileEx(
                        $@"{Environment.SystemDirectory}\drivers\" + prevDriverName,
                        null,
                        HelperFunctions.MoveFileFlags.MoveFile_DelayUntilReboot);
                }
                catch (Exception exception)
                {
                    // Failures are logged and not rethrown, so the method always finishes and
                    // writes the END line.
                    HelperFunctions.LogException(exception, "", false);
                }
            }

            HelperFunctions.DebugLine(
                $"==> {this.GetType().Name}.{MethodBase.GetCurrentMethod().Name} : END ...");
        }
    }
}
