/*
 * Runs openvpn.exe as a child process for one VPN session at a time and turns its console output
 * and management-interface messages into events. ConnectToVpnServer checks the certificate files
 * and builds the command line with remote, management port, certificates, routes and proxy. It
 * passes that to ExecOpenVpn, which ends any earlier process, starts the new one with redirected
 * output and starts a thread that talks to the management port. Output lines are matched against
 * known texts and routed to handlers that change the connection status, raise events and sometimes
 * call DisconnectFromVpnServer. _mConnectionStatus, _exitOpenVpn and _mSendDisconnectedEvent are
 * shared by the caller, the process callbacks and the management thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZentaVik.VPNServices.Components;
using ZentaVik.VPNServices.Helpers;
using Microsoft.Win32.SafeHandles;

namespace ZentaVik.VPNServices
{
    public sealed class OpenVpn : IDisposable
    {
        /// <summary>
        /// Access mask passed to OpenEvent so the returned handle can both Set and Reset the named
        /// quit event.
        /// </summary>
        private const uint EventAllAccess = 0x1F0003;

        /// <summary>
        /// Directory that ExecOpenVpn combines with "openvpn.exe" to get the program path.
        /// </summary>
        private readonly string _mOpenVpnBinDir;
        /// <summary>
        /// Set by DisconnectFromVpnServer to turn away repeated disconnect calls and to stop
        /// management connect retries. Cleared again only at the start of ExecOpenVpn.
        /// </summary>
        private bool _exitOpenVpn = false;
        /// <summary>
        /// Temporary file holding the HTTP proxy user and password. It is empty when no proxy auth
        /// is used and is removed by DeleteAuthFile.
        /// </summary>
        private string _mAuthFile;
        private string _mCaPath;
        /// <summary>
        /// Backing field of ConnectStatus. Handlers read it directly to see the stored state even
        /// after the process has exited, when the ConnectStatus getter would report NotConnected.
        /// </summary>
        private ConnectionStatus _mConnectionStatus;
        private Thread _mManagementThread;
        /// <summary>
        /// The running openvpn.exe process. It is replaced on each connect and set to null after a
        /// forced kill, so later code starts a fresh Process.
        /// </summary>
        private Process _mOpenVpnEx;
        /// <summary>
        /// Captures the two digit runs of a byte count notification. For example,
        /// "&gt;BYTECOUNT:1024,512" gives groups "1024" and "512".
        /// </summary>
        private readonly Regex _mByteCountRegEx = new Regex(">BYTECOUNT:([0-9]*),([0-9]*)");
        /// <summary>
        /// Decides whether OnDisconnected is raised when the process ends. ConnectToVpnServer
        /// resets it to false and DisconnectFromVpnServer sets it from its argument.
        /// </summary>
        private bool _mSendDisconnectedEvent;
        /// <summary>
        /// Passed to openvpn as the --management port and dialled by the management thread, so both
        /// must use the same value for a given run.
        /// </summary>
        private int _mOpenVpnManagementPort;
        /// <summary>
        /// Credentials sent when the management interface asks for 'Auth'. The user name also names
        /// the .crt and .key files.
        /// </summary>
        private string _mPassword;
        private string _mUserKeyPath;
        private string _mUserName;

        /// Events

        public event NotifyEvent OnAuthError;
        public event NotifyEvent OnConnectedWithErrors;
        public event NotifyEvent OnConnected;
        public event NotifyEvent OnDisconnected;
        public event NotifyEvent OnConnectionDropped;
        public event NotifyEvent OnNeedsReconnect;
        public event NotifyEvent OnTlsError;
        public event NotifyEvent OnMtuError;
        public event NotifyEvent OnCertificateMissing;
        public event NotifyEvent OnTapUpdateRequired;
        public event NotifyEvent OnServerNotReachable;
        public event NotifyEvent OnOptionsError;
        public event DebugDataEvent OnDebugDataAvailable;
        /// <summary>
        /// Raised only while the status is Connected, with the received count first and the sent
        /// count second.
        /// </summary>
        public event TrafficDataEvent OnTrafficDataAvailable;
        public event NotifyEvent OnNetShError;
        public event NotifyEvent OnVpnExited;

        /// TAP-Win32 specific OpenEvent
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr OpenEvent(UInt32 dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] Boolean bInheritHandle, string lpName);


        /// <summary>
        /// Stores the program directory and picks the first random management port.
        /// </summary>
        public OpenVpn(string openVpnBinDir)
        {

            _mOpenVpnBinDir = openVpnBinDir;
            RandOpenVpnPort();
            ConnectStatus = ConnectionStatus.NotConnected;
            // With false, HandleInactivityTimeOut only raises OnConnectionDropped and does not
            // call DisconnectFromVpnServer.
            DisconnectOnDroppedConnection = false;
        }
        /// <summary>
        /// if openvpn is disconnected by force the connection should be restart or not?
        /// </summary>
        public bool DisconnectOnDroppedConnection { get; set; }
        /// <summary>
        /// current connection status
        /// </summary>
        public ConnectionStatus ConnectStatus
        {
            // Reports NotConnected whenever there is no process, it has exited, or HasExited
            // throws (for example when the Process was never started). Otherwise it returns the
            // stored status.
            get
            {
                if (_mOpenVpnEx == null)
                {
                    return ConnectionStatus.NotConnected;
                }

                try
                {
                    if (_mOpenVpnEx.HasExited)
                    {
                        return ConnectionStatus.NotConnected;
                    }
                }
                catch (Exception)
                {
                    return ConnectionStatus.NotConnected;
                }
                return _mConnectionStatus;
            }

            // Only writes the field and raises no event, so callers raise any event themselves.
            private set
            {
                _mConnectionStatus = value;
            }
        }

        /// <summary>
        /// Closes the Process object if it has not exited. Any exception, including the one thrown
        /// when no process was ever created, is reported through OnDebugDataAvailable.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!_mOpenVpnEx.HasExited)
                {
                    _mOpenVpnEx.Close();
                }
            }
            catch (Exception ex)
            {
                OnDebugDataAvailable?.Invoke("COULD NOT CLOSE OPENVPN: " + ex.Message);
            }
        }


        /// <summary>
        /// Called at construction and again when openvpn reports that it could not bind its
        /// management address.
        /// </summary>
        private void RandOpenVpnPort()
        {
            // The seed is the current millisecond, so it is one of only 1000 values from 0 to 999.
            var random = new Random(DateTime.Now.Millisecond);
            // The upper bound is exclusive, so the port lies between 2000 and 65499.
            _mOpenVpnManagementPort = random.Next(2000, 65500);
        }

        /// <summary>
        /// Ends any earlier openvpn process, starts a new one with the given arguments and starts
        /// the management thread. Returns false only if starting fails.
        /// </summary>
        private async Task<bool> ExecOpenVpn(string openVpnParams)
        {
            // Cleared so that the new management thread keeps retrying its connect instead of
            // giving up at once.
            _exitOpenVpn = false;
            var res = true;
            if (_mOpenVpnEx != null)
            {
                try
                {
                    // Reading Handle throws for a Process that was never started or has been
                    // closed. The catch below logs that and carries on.
                    if (_mOpenVpnEx.Handle.ToInt32() != 0)
                    {
                        if (!_mOpenVpnEx.HasExited)
                        {
                            // Kills the old process and then waits five seconds before the new one
                            // is started.
                            _mOpenVpnEx.Kill();
                            await Task.Delay(5000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnDebugDataAvailable?.Invoke("RESTARTING A NEW CONNECTION WHILE CONNECTION WAS NOT NULL EX " + ex.Message);
                }
            }


            // Passes CloseProcess the program name and a callback that calls RestartAllTapV9 and
            // then waits five seconds.
            await Helpers.Helpers.CloseProcess("openvpn.exe", async s =>
            {
                Helpers.Helpers.RestartAllTapV9();
                await Task.Delay(5000);
            });

          

            _mOpenVpnEx = new Process();
            // Handlers are attached before Start so that no early output or exit is missed.
            _mOpenVpnEx.OutputDataReceived += m_OpenVPNEx_OutputDataReceived;
            _mOpenVpnEx.ErrorDataReceived += m_OpenVpnEx_ErrorDataReceived;
            _mOpenVpnEx.Exited += _mOpenVpnEx_Exited;
            _mOpenVpnEx.StartInfo.FileName = Path.Combine(_mOpenVpnBinDir, "openvpn.exe");
            _mOpenVpnEx.StartInfo.CreateNoWindow = true;
            _mOpenVpnEx.StartInfo.UseShellExecute = false;
            _mOpenVpnEx.StartInfo.RedirectStandardOutput = true;
            _mOpenVpnEx.StartInfo.RedirectStandardInput = true;
            _mOpenVpnEx.StartInfo.RedirectStandardError = true;
            // Without EnableRaisingEvents, Process never raises Exited and _mOpenVpnEx_Exited
            // would not run.
            _mOpenVpnEx.EnableRaisingEvents = true;
            // Newlines become spaces and carriage returns are dropped, so a multi-line connection
            // string forms one argument line. For example, "--dev tun\r\n--proto udp" becomes
            // "--dev tun --proto udp".
            _mOpenVpnEx.StartInfo.Arguments = openVpnParams.Replace("\n", " ").Replace("\r", "");
            try
            {
                // Set before Start so that output handlers already see Connecting. If the process
                // then exits, HandleExiting reports OnServerNotReachable.
                ConnectStatus = ConnectionStatus.Connecting;
                _mOpenVpnEx.Start();
                // Asynchronous reads can only begin after Start, and they feed
                // m_OpenVPNEx_OutputDataReceived and m_OpenVpnEx_ErrorDataReceived.
                _mOpenVpnEx.BeginOutputReadLine();
                _mOpenVpnEx.BeginErrorReadLine();
                // Set after Start, because PriorityClass needs a running process.
                _mOpenVpnEx.PriorityClass = ProcessPriorityClass.High;
                // Started last. The thread retries until openvpn has opened its management port.
                HandleOpenVpnManagementThreaded();
            }
            catch (Exception ex)
            {
                // Any failure in the start sequence sets GeneralError, raises OnVpnExited and
                // returns false.
                Debug.WriteLine("!!! INTERNAL OPENVPN EXCEPTION  !!! " + ex.Message);
                ConnectStatus = ConnectionStatus.GeneralError;
                OnVpnExited?.Invoke(this);
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Ignores the text of error lines. It only checks whether the process has exited and, if
        /// so, sets GeneralError and raises OnVpnExited.
        /// </summary>
        private void m_OpenVpnEx_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (_mOpenVpnEx.HasExited)
                {
                    ConnectStatus = ConnectionStatus.GeneralError;
                    OnVpnExited?.Invoke(this);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"m_OpenVpnEx_ErrorDataReceived: {ex}");
            }
        }

        #region Public Methods

        /// <summary>
        /// Builds the openvpn command line and starts it. Returns false if the certificate files
        /// are missing or the connection string is empty, and otherwise returns ExecOpenVpn's
        /// result.
        /// </summary>
        public async Task<bool> ConnectToVpnServer(string serverIp,
            int serverPort,
            string userName,
            string userPassword,
            string userCertificateBasePath,
            string caCertificateBasePath,
            string connectionString,
            bool addDefaultRoutes,
            IEnumerable<IpAddressWithMask> routingExceptions,
            ProxyServer proxy)
        {
            // Detaches the handlers from the previous process so that its late output or exit
            // cannot change the new session's state.
            if (_mOpenVpnEx != null)
            {
                _mOpenVpnEx.OutputDataReceived -= m_OpenVPNEx_OutputDataReceived;
                _mOpenVpnEx.ErrorDataReceived -= m_OpenVpnEx_ErrorDataReceived;
                _mOpenVpnEx.Exited -= _mOpenVpnEx_Exited;
            }
            _mSendDisconnectedEvent = false;
            Debug.WriteLine("######################### STARTING A NEW CONNECTION #########################");
            OnDebugDataAvailable?.Invoke("######################### STARTING A NEW CONNECTION #########################");
            // "ZentaVik5OVPNQuit" must match the name passed to --service below. That is how the
            // same named event is later opened to ask openvpn.exe to exit.
            var openEvent = OpenEvent(EventAllAccess, true, "ZentaVik5OVPNQuit");
            // A non-zero handle means a quit event with this name is still open. It is Set to ask
            // that openvpn.exe to exit, then Reset each time WaitOneAsync returns true, and the
            // loop ends at the first false result.
            if (IntPtr.Zero != openEvent)
            {
                // ownsHandle is true, so disposing quitEvent at the end of this block also closes
                // the native handle from OpenEvent.
                using var quitEvent = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(openEvent, true) };
                quitEvent.Set();
                while (await Helpers.Helpers.WaitOneAsync(quitEvent, TimeSpan.FromMilliseconds(100)))
                {
                    OnDebugDataAvailable?.Invoke("RESET EVENT");
                    quitEvent.Reset();
                }
            }

            _mUserKeyPath = userCertificateBasePath;
            _mCaPath = caCertificateBasePath;

            var caPath = Path.Combine(_mCaPath, "ca.crt");
            var userKeyPath = Path.Combine(_mUserKeyPath, userName);
            var certsOk = File.Exists(caPath) && File.Exists(string.Format("{0}.crt", userKeyPath)) && File.Exists(string.Format("{0}.key", userKeyPath));

            if (!certsOk)
            {
                // Sets GeneralError and raises OnCertificateMissing before the false return.
                HandleCertificateLoadError();
                Debug.WriteLine("!!! CERTIFICATE ERROR !!!");
                return false;
            }


            var openVpnParams = new StringBuilder();
            // Stored before start because the management thread sends them when openvpn asks for
            // them.
            _mUserName = userName;
            _mPassword = userPassword;
            // Index {4} is the management port. --management-hold makes openvpn wait for the "hold
            // release" that the management thread sends, and --management-query-passwords makes it
            // ask for credentials over that port.
            openVpnParams.AppendFormat(
                "--remote {0} {1} --service ZentaVik5OVPNQuit --management 127.0.0.1 {4} --management-hold --management-query-passwords --ca \"{2}\" --cert \"{3}.crt\" --key \"{3}.key\"",
                serverIp, serverPort, caPath, userKeyPath, _mOpenVpnManagementPort);
            if (addDefaultRoutes)
            {
                openVpnParams.Append(" --redirect-gateway def1");
            }
            // Checked after the base arguments are built and the credentials are stored. It
            // returns false without changing the status or raising an event.
            if (string.IsNullOrEmpty(connectionString))
            {
                Debug.WriteLine("!!! NO CONNECTION STRING !!!");
                return false;
            }
            openVpnParams.Append(" ").Append(connectionString);

            if (routingExceptions != null)
            {
                var addedRoutes = new List<string>();
                foreach (var ipSubnetClient in routingExceptions)
                {
                    if (ipSubnetClient.Ip.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        var v6route = $"{ipSubnetClient.Ip}/128";
                        if (!addedRoutes.Contains(v6route))
                        {
                            addedRoutes.Add(v6route);
                        }
                        continue;
                    }

                    var routeString = $"{ipSubnetClient.Ip} {ipSubnetClient.Mask}";
                    if (!addedRoutes.Contains(routeString))
                    {
                        openVpnParams.AppendFormat(" --route {0} net_gateway default", routeString);
                        addedRoutes.Add(routeString);
                    }
                }
                addedRoutes.Clear();
            }
            // Any earlier credentials file is deleted before a new one may be written. Clearing
            // the path stops DeleteAuthFile from touching it again.
            DeleteAuthFile();
            _mAuthFile = string.Empty;
            // proxy is a struct: its default, with ProxyServerType.None, means no proxy, and its
            // other fields are then not read.
            if (proxy.ProxyType != ProxyServerType.None)
            {
                if (proxy.ProxyType == ProxyServerType.Http)
                {
                    openVpnParams.AppendFormat(" --http-proxy {0} {1}", proxy.ProxyAdress, proxy.ProxyPort);
                    if (proxy.ProxyAuth != ProxyAuthType.None)
                    {
                        _mAuthFile = Helpers.Helpers.GetTempFile("txt", false);
                        File.WriteAllLines(_mAuthFile, new string[] { proxy.ProxyUser, proxy.ProxyPass });
                        if (proxy.ProxyAuth == ProxyAuthType.Basic)
                        {
                            openVpnParams.AppendFormat(" \"{0}\" basic", _mAuthFile);
                        }
                        else if (proxy.ProxyAuth == ProxyAuthType.Ntlm)
                        {
                            openVpnParams.AppendFormat(" \"{0}\" ntlm", _mAuthFile);
                        }
                    }
                }
                else if (proxy.ProxyType == ProxyServerType.Socks5)
                {
                    // The SOCKS5 proxy gets only host and port, and no credentials file is written
                    // for it.
                    openVpnParams.AppendFormat(" --socks-proxy {0} {1}", proxy.ProxyAdress, proxy.ProxyPort);
                }
            }

            return await ExecOpenVpn(openVpnParams.ToString().Trim());
        }

        /// <summary>
        /// Deletion failures are reported through OnDebugDataAvailable and never thrown.
        /// </summary>
        private void DeleteAuthFile()
        {
            if ((!string.IsNullOrEmpty(_mAuthFile) && File.Exists(_mAuthFile)))
            {



                try
                {
                    File.Delete(_mAuthFile);
                }
                catch (Exception ex)
                {
                    OnDebugDataAvailable?.Invoke("COULD NOT DELETE AUTHFILE: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Signals the quit event, gives openvpn up to 30 seconds to exit and then kills it. The
        /// result tells only whether the quit event could be opened, not whether the process ended.
        /// While _exitOpenVpn is set, repeated calls return false at once.
        /// </summary>
        public async Task<bool> DisconnectFromVpnServer(bool sendDisconnectEvent = true)
        {
            if (_exitOpenVpn)
            {
                return false;
            }
            _exitOpenVpn = true;
            _mSendDisconnectedEvent = sendDisconnectEvent;
            if (_mOpenVpnEx != null)
            {
                // Detached so that the exit during shutdown does not set GeneralError and raise
                // OnVpnExited from the stderr handler.
                _mOpenVpnEx.ErrorDataReceived -= m_OpenVpnEx_ErrorDataReceived;
            }

            // Disconnecting steers the later paths: _mOpenVpnEx_Exited and HandleExiting turn it
            // into NotConnected and may raise OnDisconnected.
            ConnectStatus = ConnectionStatus.Disconnecting;
            var openEvent = OpenEvent(EventAllAccess, true, "ZentaVik5OVPNQuit");
            if (IntPtr.Zero != openEvent)
            {
                using var quitEvent = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(openEvent, true) };
                // Setting the event named by --service asks openvpn.exe to exit by itself. The
                // handle is closed when quitEvent is disposed.
                quitEvent.Set();
            }
            if (_mOpenVpnEx != null)
            {
                try
                {
                    if (!_mOpenVpnEx.HasExited)
                    {

                        // openvpn gets 30 seconds to quit on the event; after that it is killed.
                        var cancelSource = new CancellationTokenSource(30 * 1000);
                        // ContinueWith turns the cancellation after 30 seconds into a normal
                        // completion, so the code goes on to check HasExited instead of throwing.
                        await Helpers.Helpers.WaitForExitAsync(_mOpenVpnEx, cancelSource.Token).ContinueWith(wait => wait.IsCanceled);

                        if (!_mOpenVpnEx.HasExited)
                        {
                            try
                            {
                                _mOpenVpnEx.Kill();
                                // After null, the block below is skipped and ExecOpenVpn creates a
                                // new Process next time.
                                _mOpenVpnEx = null; //force create new
                                if (sendDisconnectEvent)
                                {
                                    // With the status at Disconnecting, HandleExiting sets
                                    // NotConnected and raises OnDisconnected if that was
                                    // requested.
                                    await HandleExiting();
                                }
                            }
                            catch (Exception ex)
                            {
                                OnDebugDataAvailable?.Invoke("COULD NOT KILL PROCESS: " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("COULD NOT CHECK EXITED1 " + ex.Message);
                }
            }
            if (sendDisconnectEvent)
            {
                if (_mOpenVpnEx != null)
                {
                    try
                    {
                        if (_mOpenVpnEx.HasExited)
                        {
                            // Setting NotConnected first makes HandleExiting skip its status
                            // switch, so here it only deletes the proxy auth file.
                            ConnectStatus = ConnectionStatus.NotConnected;
                            await HandleExiting();
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("COULD NOT CHECK EXITED2 " + ex.Message);
                    }
                }
            }

            return (IntPtr.Zero != openEvent);
        }

        #endregion

        #region EventHandler

        //Stopped but never received a DISCONNECTED status back from openvpn
        //we initiate a disconnect here and reset the tap interface and call
        //all event handlers that have been defined
        private void _mOpenVpnEx_Exited(object sender, EventArgs e)
        {
            // Runs when the process ends. If it was Connected, this is treated as a crash: it
            // calls RestartAllTapV9, raises OnConnectionDropped and raises OnDisconnected only if
            // requested.
            if (_mConnectionStatus == ConnectionStatus.Connected)
            {
                Debug.WriteLine("OPENVPN CRASH DETECTED ... RESETTING INTERFACE");
                Helpers.Helpers.RestartAllTapV9();
                Debug.WriteLine("RESET DONE");

                OnConnectionDropped?.Invoke(this);
                if (_mSendDisconnectedEvent)
                {
                    Thread.Sleep(100);
                    OnDisconnected?.Invoke(this);
                    return;
                }
            }
            // A requested disconnect ends here as NotConnected, with OnDisconnected only when
            // _mSendDisconnectedEvent is set.
            if (_mConnectionStatus == ConnectionStatus.Disconnecting)
            {
                _mConnectionStatus = ConnectionStatus.NotConnected;
                if (_mSendDisconnectedEvent)
                {
                    OnDisconnected?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Every non-blank line goes to the debug output, and then the first matching text picks a
        /// handler. "Initialization Sequence Completed with errors" must be tested before
        /// "Initialization Sequence Completed", because the shorter text is also found inside the
        /// longer one.
        /// </summary>
        private async void m_OpenVPNEx_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Skips null and whitespace-only lines. Process sends null Data when the stream ends.
            if (string.IsNullOrEmpty(e?.Data?.Trim()))
            {
                return;
            }
            HandleDebugData(e.Data);
            if (e.Data.IndexOf("SIGTERM[hard,] received, process exiting", StringComparison.InvariantCultureIgnoreCase) >=
                0)
            {
                await HandleSigtermHard();
            }
            else if (e.Data.IndexOf("TLS Error: ", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                await HandleTlsError();
            }
            else if (e.Data.IndexOf("SIGUSR1[soft,ping-restart]", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                // The ping-restart and connection-reset signals and the connect timeout below are
                // all treated as an inactivity timeout.
                await HandleInactivityTimeOut();
            }
            else if (e.Data.IndexOf("SIGUSR1[soft,connection-reset]", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                await HandleInactivityTimeOut();
            }
            else if (
                e.Data.IndexOf("failed, will try again in 5 seconds: Connection timed out (WSAETIMEDOUT)",
                    StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                await HandleInactivityTimeOut();
            }
            else if (e.Data.IndexOf("SIGTERM[soft,auth-failure]", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleAuthError();
            }
            else if (e.Data.IndexOf("AUTH: Received control message: AUTH_FAILED",
                StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleAuthError();
            }
            else if (e.Data.IndexOf("Cannot load", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleCertificateLoadError();
            }
            else if (e.Data.IndexOf("Error: private key password verification failed",
                StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleCertificateLoadError();
            }
            else if (
                e.Data.IndexOf("This version of OpenVPN requires a TAP-Win32 driver that is at least version",
                    StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleTapUpdateRequired();
            }
            else if (
                e.Data.IndexOf("There are no TAP-Windows adapters on this system", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleTapUpdateRequired();
            }
            else if (e.Data.IndexOf("Socket bind failed on local address", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                // Picks a new port for the next start only. The running process and management
                // thread keep the old one, so the listener must reconnect after OnNeedsReconnect.
                HandleManagementPortInUse();
            }
            else if (e.Data.IndexOf("ERROR_GEN_FAILURE", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                // Both ERROR_GEN_FAILURE and replay-window backtrack lines are reported as an MTU
                // error.
                HandleMtuTooHighError();

            }
            else if (e.Data.IndexOf("Replay-window backtrack occurred", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleMtuTooHighError();
            }
            else if (e.Data.IndexOf("ERROR: netsh command failed: returned error code 1", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleDynamicAdapterError();
            }
            else if (e.Data.IndexOf("Options error:", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                await HandleOptionsError();
            }
            else if (e.Data.IndexOf("Exiting due to fatal error", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                await HandleExiting();
            }
            else if (
                e.Data.IndexOf("Initialization Sequence Completed with errors",
                    StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleInitCompleteWithErrors();
            }
            else if (e.Data.IndexOf("Initialization Sequence Completed", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                HandleInitComplete();
            }
        }

        private void HandleDynamicAdapterError()
        {
            OnNetShError?.Invoke(this);
        }

        /// <summary>
        /// Stops the process without OnDisconnected and then raises OnOptionsError.
        /// </summary>
        private async Task HandleOptionsError()
        {
            ConnectStatus = ConnectionStatus.NotConnected;
            await DisconnectFromVpnServer(false);
            OnOptionsError?.Invoke(this);
        }

        private void HandleMtuTooHighError()
        {
            OnMtuError?.Invoke(this);
        }


        /// <summary>
        /// Only sets the status and raises the event. It does not stop the process.
        /// </summary>
        private void HandleAuthError()
        {
            ConnectStatus = ConnectionStatus.NotConnected;
            OnAuthError?.Invoke(this);
        }

        private void HandleDebugData(string aDataLine)
        {
            Debug.WriteLine(aDataLine);
            OnDebugDataAvailable?.Invoke(aDataLine);
        }

        private void HandleTapUpdateRequired()
        {
            OnTapUpdateRequired?.Invoke(this);
        }

        /// <summary>
        /// Also used by ConnectToVpnServer when a certificate file is missing.
        /// </summary>
        private void HandleCertificateLoadError()
        {
            ConnectStatus = ConnectionStatus.GeneralError;
            OnCertificateMissing?.Invoke(this);
        }

        /// <summary>
        /// Always deletes the auth file, then decides from the stored status. Disconnecting ends as
        /// a normal disconnect, Connecting means the server could not be reached, and any other
        /// state means the connection dropped. The status is set to NotConnected before events
        /// fire, so a second call returns early. For example, "Exiting due to fatal error" and a
        /// management EXITING state do not both raise OnConnectionDropped.
        /// </summary>
        private async Task HandleExiting()
        {
            DeleteAuthFile();

            if (_mConnectionStatus == ConnectionStatus.NotConnected)
            {

                return;
            }

            switch (_mConnectionStatus)
            {
                case ConnectionStatus.Disconnecting:
                    _mConnectionStatus = ConnectionStatus.NotConnected;
                    if (_mSendDisconnectedEvent)
                    {
                        OnDisconnected?.Invoke(this);
                    }
                    return;
                case ConnectionStatus.Connecting:
                    _mConnectionStatus = ConnectionStatus.NotConnected;
                    OnServerNotReachable?.Invoke(this);
                    OnVpnExited?.Invoke(this);
                    // Full disconnect with OnDisconnected requested, after the unreachable-server
                    // events.
                    await DisconnectFromVpnServer();
                    return;
                default:
                    _mConnectionStatus = ConnectionStatus.NotConnected;
                    OnConnectionDropped?.Invoke(this);
                    OnVpnExited?.Invoke(this);
                    // Quiet disconnect, because OnConnectionDropped has already told listeners.
                    await DisconnectFromVpnServer(false);
                    break;
            }
        }

        private void HandleInitComplete()
        {
            // Completion after a disconnect has begun is ignored so that OnConnected does not
            // follow a stop request.
            if (ConnectStatus == ConnectionStatus.Disconnecting)
            {
                return;
            }
            ConnectStatus = ConnectionStatus.Connected;
            OnConnected?.Invoke(this);
        }

        private void HandleInitCompleteWithErrors()
        {
            // Unlike HandleInitComplete, it has no Disconnecting check.
            ConnectStatus = ConnectionStatus.ConnectedWithErrors;
            OnConnectedWithErrors?.Invoke(this);
        }

        private async Task HandleSigtermHard()
        {
            await HandleExiting();
        }

        private async Task HandleTlsError()
        {
            // Only the first TLS error is acted on, because the status becomes NotConnected before
            // the quiet disconnect.
            if (ConnectStatus == ConnectionStatus.NotConnected)
            {
                return;
            }
            ConnectStatus = ConnectionStatus.NotConnected;
            OnTlsError?.Invoke(this);
            await DisconnectFromVpnServer(false);
        }

        /// <summary>
        /// The only callers use the default, so a disconnect from here never raises OnDisconnected.
        /// </summary>
        private async Task HandleInactivityTimeOut(bool sendDisconnectEvent = false)
        {
            // OnConnectionDropped is skipped while not connected or already disconnecting.
            switch (_mConnectionStatus)
            {
                case ConnectionStatus.NotConnected:
                case ConnectionStatus.Disconnecting:
                    break;
                default:
                    OnConnectionDropped?.Invoke(this);
                    break;
            }
            if (DisconnectOnDroppedConnection)
            {
                await DisconnectFromVpnServer(sendDisconnectEvent);
            }
        }

        private void HandleManagementPortInUse()
        {
            RandOpenVpnPort();
            OnNeedsReconnect?.Invoke(this);
        }
        #endregion

        #region Management Interface

        private void HandleOpenVpnManagementThreaded()
        {
            // A dedicated thread is used because the loop blocks in Connect, Thread.Sleep and
            // ReadLine.
            _mManagementThread = new Thread(HandleOpenVpnManagement);
            _mManagementThread.Start();
        }
        /// <summary>
        /// Connects to openvpn's management port and reacts to its messages until the socket
        /// closes.
        /// </summary>
        private async void HandleOpenVpnManagement()
        {

            var retryCount = 0;
            TcpClient managementSocket;
            try
            {
                managementSocket = new TcpClient();
            }
            catch (Exception ex)
            {
                OnDebugDataAvailable?.Invoke("COULD NOT CREATE MANAGEMENT SOCKET: " + ex.Message);
                return;
            }
            // Each failed connect adds one retry and waits 500 ms. After 21 failures (about 10.5
            // seconds of waiting) retryCount is 21 and the loop stops. If a disconnect is in
            // progress, 999 stops it at once.
            do
            {
                try
                {
                    managementSocket.Connect("127.0.0.1", _mOpenVpnManagementPort);
                }
                catch (Exception ex)
                {
                    OnDebugDataAvailable?.Invoke("COULD NOT CONNECT TO MANAGEMENT SOCKET: " + ex.Message);
                    if (_exitOpenVpn)
                    {
                        retryCount = 999;
                    }
                    else
                    {
                        retryCount++;
                        Thread.Sleep(500);
                    }
                }
            } while (!managementSocket.Connected && retryCount <= 20);
            // Still at most 20 only when the connect succeeded, so the read part is skipped after
            // giving up.
            if (retryCount <= 20)
            {
                try
                {
                    // Reader and writer share the socket's stream. Disposing them at the end
                    // closes it.
                    using (var reader = new StreamReader(managementSocket.GetStream(), Encoding.ASCII))
                    using (var writer = new StreamWriter(managementSocket.GetStream(), Encoding.ASCII))
                    {
                        try
                        {

                            if (managementSocket.Connected)
                            {
                                // "bytecount 1" asks for a byte count notification every second
                                // and "state on" turns on state notifications. StreamWriter does
                                // not flush by itself, so these go out with the Flush in the
                                // hold-release or auth handler.
                                writer.WriteLine("bytecount 1");
                                writer.WriteLine("state on");
                            }

                            string line;
                            // The loop ends when openvpn closes the connection and ReadLine
                            // returns null.
                            while (managementSocket.Connected && (line = reader.ReadLine()) != null)
                            {
                                if (!string.IsNullOrEmpty(line))
                                {
                                    // This prompt comes from --management-hold. openvpn does not
                                    // connect until the release is sent.
                                    if (line.Contains("HOLD:Waiting for hold release"))
                                    {
                                        Management_HandleHoldRelease(writer);
                                    }
                                    else if (line.Contains("PASSWORD:Need 'Auth' username/password"))
                                    {
                                        Management_HandleAuth(writer);
                                    }
                                    else if (line.Contains(">BYTECOUNT:"))
                                    {
                                        Management_HandleByteCount(line);
                                    }
                                    else if (line.Contains(">STATE:"))
                                    {
                                        OnDebugDataAvailable?.Invoke("--> MANAGEMENT STATE CHANGE: " + line);
                                        await Management_HandleState(line);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            OnDebugDataAvailable?.Invoke("MANAGEMENT EX: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnDebugDataAvailable?.Invoke("MANAGEMENT EX GLOBAL: " + ex.Message);
                }
            }
            managementSocket.Close();
        }

        /// <summary>
        /// A state line has the form "&gt;STATE:&lt;time&gt;,&lt;name&gt;,&lt;description&gt;,...".
        /// For "&gt;STATE:123,EXITING,SIGTERM", stateFlag is "EXITING" and stateDescription is
        /// "SIGTERM".
        /// </summary>
        private async Task Management_HandleState(string line)
        {
            var bits = line.Split(new[] { ',' });
            var stateFlag = bits[1];
            var stateDescription = "";
            if (bits.Length >= 3)
            {
                stateDescription = bits[2];
            }

            switch (stateFlag)
            {
                case "CONNECTING":
                case "WAIT":
                case "AUTH":
                case "GET_CONFIG":
                case "ASSIGN_IP":
                case "ADD_ROUTES":
                    break;
                case "CONNECTED":
                    break;
                case "RECONNECTING":
                    break;
                // Only EXITING acts. The auth-failure case is left out so that an auth failure is
                // reported through OnAuthError from the output, and not also as a drop or
                // unreachable server.
                case "EXITING" when !stateDescription.Equals("auth-failure", StringComparison.CurrentCultureIgnoreCase):
                    await HandleExiting();
                    break;
            }
        }

        private void Management_HandleByteCount(string line)
        {
            // Counts are ignored in every state but Connected, including ConnectedWithErrors.
            if (ConnectStatus != ConnectionStatus.Connected)
            {
                return;
            }
            var match = _mByteCountRegEx.Match(line);

            // A failed parse leaves the value at 0. For ">BYTECOUNT:," both values are reported as
            // 0.
            ulong.TryParse(match.Groups[1].Value, out var bytesReceived);
            ulong.TryParse(match.Groups[2].Value, out var bytesSent);
            OnTrafficDataAvailable?.Invoke(bytesReceived, bytesSent);

        }
        private void Management_HandleHoldRelease(StreamWriter writer)
        {
            try
            {
                writer.WriteLine("hold release");
                // Flush also sends the bytecount and state commands written when the connection
                // opened.
                writer.Flush();
            }
            catch (Exception ex)
            {
                OnDebugDataAvailable?.Invoke("COULD NOT SEND HOLD RELEASE: " + ex.Message);
            }
        }

        private void Management_HandleAuth(StreamWriter writer)
        {
            try
            {
                // "Auth" matches the credential type named in openvpn's request. Both values go
                // through ToLiteral before being sent.
                writer.WriteLine("username \"Auth\" {0}", Helpers.Helpers.ToLiteral(_mUserName));
                writer.WriteLine("password \"Auth\" {0}", Helpers.Helpers.ToLiteral(_mPassword));
                writer.Flush();
            }
            catch (Exception ex)
            {
                OnDebugDataAvailable?.Invoke("COULD NOT HANDLE AUTH DATA: " + ex.Message);
            }
        }

        #endregion

        public delegate void NotifyEvent(object sender);

        public delegate void DebugDataEvent(string debugData);

        public delegate void TrafficDataEvent(ulong bytesReceived, ulong bytesSent);
    }
}
