/*
 * Launches a helper executable that sits next to this assembly, reads its standard output line by
 * line without blocking, and raises RasConnectionDisconnected with a connection name cut from each
 * non-blank line. The process field is the only state shared by Start, Stop and the output
 * handler. Start must run before any lines can arrive. Stop unhooks the handler, kills and
 * disposes the process, and clears the field, so Start can be called again afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using ZalbeLio.Helpers;

namespace ZentaVik.VPNServices.RAS
{
    class ConnectionWatcherHelper
    {
        #region Public Events

        /// <summary>
        /// Signature of the disconnect notification; connectionName is the trimmed output line
        /// minus its first two characters.
        /// </summary>
        public delegate void RasConnectionDisconnectedEventHandler(object sender, string connectionName);

        public event RasConnectionDisconnectedEventHandler RasConnectionDisconnected;

        #endregion

        #region Members

        /// <summary>
        /// Our helper process.
        /// </summary>
        private Process _monitoringProcess;

        #endregion
        
        #region Public Methods
        
        public void Start()
        {
            // Fails early with the full expected path, so a missing helper is reported before any
            // process is started.
            if (!File.Exists(HelperExe))
            {
                throw new FileNotFoundException(HelperExe);
            }

            // Start the process
            ProcessStartInfo startInfo = new ProcessStartInfo(HelperExe) { RedirectStandardOutput = true, UseShellExecute = false };
            // Redirecting output requires UseShellExecute to be false, and Process.Start may
            // return null, which the next check turns into an exception.
            _monitoringProcess = Process.Start(startInfo);

            if (_monitoringProcess == null)
            {
                throw new Exception("Could not start " + HelperExe);
            }

            _monitoringProcess.OutputDataReceived += MonitoringProcess_OutputDataReceived;
            // The handler is attached before reading begins, so no early line is missed; lines are
            // then delivered on a background thread.
            _monitoringProcess.BeginOutputReadLine();
        }

        public void Stop()
        {
            // No process, nothing to do.
            if (_monitoringProcess == null)
            {
                return;
            }

            // Remove the event handler.
            _monitoringProcess.OutputDataReceived -= MonitoringProcess_OutputDataReceived;

            // Kill the process.
            _monitoringProcess.Kill();
            _monitoringProcess.Dispose();
            // Clearing the field makes a second Stop return at the null check instead of killing a
            // disposed process.
            _monitoringProcess = null;
        }

        #endregion

        #region Private Methods

        private string HelperExe
        {
            get { return Path.Combine(GetServicePath(), "IKEConnectionWatcher.exe"); }
        }

        private string GetServicePath()
        {
            return (Path.GetDirectoryName(HelperFunctions.GetPathFromAssemblyFile(GetType().Assembly.Location)));
        }

        #endregion

        #region Event handling

        private void MonitoringProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Data is null when the stream closes, so the null-conditional trim yields null and
            // nothing is raised.
            var data = e.Data?.Trim();

            if (!string.IsNullOrWhiteSpace(data) && data.Length > 0)
            {
                // Drops the first two characters of the trimmed line, so a line "D:Office" yields
                // "Office".
                var connectionName = data.Substring(2);

                // Emit the event.
                RasConnectionDisconnected?.Invoke(this, connectionName);
            }
        }

        #endregion
    }
}
