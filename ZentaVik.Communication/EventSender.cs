/*
 * Wraps a duplex WCF named-pipe channel to a local service. Each wrapper method checks that a
 * channel is open, sends one call to the service proxy, and turns any failure into a default
 * return value plus an event or a log entry, never a thrown exception. InitPipe builds the factory
 * and channel and subscribes for notifications. TestAndReInitPipe runs it again before a call
 * whenever the factory or channel is not open, and the factory's Closed event also runs it. The
 * service calls back into the IZentaVikComCallback methods at the end, and each of these raises a
 * matching .NET event for subscribers. All of these paths share _mPipeFactory and _mProxy, which
 * are replaced on each reconnect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ZentaVik.VPNServices;
using ZalbeLio.Helpers;

namespace ZentaVik.Communication
{
    /// <summary>
    /// Reentrant lets the service call back into this object while an outgoing call on the same
    /// channel is still waiting for its reply. With UseSynchronizationContext off, callbacks and
    /// the events they raise run on WCF worker threads, not on the thread that created this object.
    /// UI subscribers must therefore marshal back to their own thread.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    public class EventSender : IZentaVikComCallback, IDisposable
    {
        #region Events
        /// <summary>
        /// Unlike the other delegates, this one carries no sender. Only the event args received
        /// from the service are passed on.
        /// </summary>
        public delegate void ConnectionStatusChanged(ConnectionStatusChangedEventArgs e);
        public delegate void NotifyEvent(object sender);
        /// <summary>
        /// Used by OnTapUpdateRequiredEvent for the reason text and by OnUpdateDiEvent for the
        /// value from OnUpdateDi.
        /// </summary>
        public delegate void StringParamEvent(object sender, string aString);
        public delegate void TrafficChanged(object sender, TrafficChangeParams e);
        public delegate void DebugDataAvailableEvent(object sender, string debugData);
        /// <summary>
        /// Receives the two strings exactly as the service sent them in OnSetCredentials.
        /// </summary>
        public delegate void SetCredentialsEvent(object sender, string username, string password);

        #endregion

        #region Members

        /// <summary>
        /// Appended as the last segment of the endpoint address. It is set once in the constructor
        /// and reused on every reconnect, so all channels of one instance go to the same pipe.
        /// </summary>
        private readonly string _mPipeName;
        /// <summary>
        /// Replaced on every successful InitPipe. Its Closed event is hooked so that a factory
        /// which closes on its own rebuilds the connection.
        /// </summary>
        private DuplexChannelFactory<IZentaVikCom> _mPipeFactory;
        /// <summary>
        /// Stays null until the first CreateChannel succeeds. After a reconnect that fails partway,
        /// it can still point at the channel of an older, aborted factory. A non-null proxy
        /// therefore does not by itself mean the channel is usable.
        /// </summary>
        private IZentaVikCom _mProxy = null;

        #endregion

        #region Ctor

        /// <summary>
        /// Connects right away. InitPipe catches everything, so construction succeeds even when the
        /// service is down. Events raised during this first attempt cannot reach any subscriber,
        /// because none can be attached before the constructor returns.
        /// </summary>
        public EventSender(string pipeName = "CyherGhostPipe")
        {
            _mPipeName = pipeName;
            InitPipe();
        }

        #endregion

        /// <summary>
        /// Only disconnects. A later call on this object finds the factory not open and reconnects
        /// through TestAndReInitPipe.
        /// </summary>
        public void Dispose()
        {
            DisconnectFromService();
        }

        #region Pipe

        /// <summary>
        /// Builds a fresh factory and channel, then subscribes to notifications. It never throws,
        /// because every exception is caught and mapped to an event or the log, so
        /// TestAndReInitPipe and the retry blocks can call it freely. On failure, the fields keep
        /// whatever was assigned before the failing step. A factory from before is aborted first,
        /// with its channel, and without starting a reconnect.
        /// </summary>
        private void InitPipe()
        {
            try
            {
                // Abort raises the factory's Closed event. Removing the handler first keeps that
                // event from calling InitPipe again in the middle of this rebuild.
                if (_mPipeFactory != null)
                {
                    _mPipeFactory.Closed -= _mPipeFactory_Closed;
                    _mPipeFactory.Abort();
                }
                // The address is the fixed service pipe path with this instance's pipe name as its
                // final segment, so client and service must agree on that name.
                EndpointAddress epAddress = new EndpointAddress(String.Format("{0}/{1}", "net.pipe://localhost/ZentaVik6ServicePipe", _mPipeName));
                NetNamedPipeBinding netPipeBinding = new NetNamedPipeBinding();
                // Wrapping the pipe binding in a CustomBinding exposes its transport element, so
                // message size and connection pool settings can be changed below.
                CustomBinding binding = new CustomBinding(netPipeBinding);
                // Find returns null when the binding has no element of that type, which is why the
                // settings are applied only inside the check.
                NamedPipeTransportBindingElement npbe = binding.Elements.Find<NamedPipeTransportBindingElement>();
                if (npbe != null)
                {
                    // 4194304 bytes is 4 MiB (4 × 1024 × 1024), the largest single message this
                    // client will accept from the service, for example a long connection log.
                    npbe.MaxReceivedMessageSize = 4194304L;
                    // Together with the two timeouts below, the 20-day idle timeout keeps a quiet
                    // pipe and its pooled connection open far longer than the binding defaults
                    // would over a long session.
                    npbe.ConnectionPoolSettings.IdleTimeout = TimeSpan.FromDays(20);
                }
                binding.ReceiveTimeout = TimeSpan.FromDays(20);
                binding.SendTimeout = TimeSpan.FromDays(20);
                netPipeBinding.ReceiveTimeout = TimeSpan.FromDays(20);

                // Passing this object as the callback instance routes the service's notifications
                // to the callback methods below for as long as this channel lives.
                _mPipeFactory = new DuplexChannelFactory<IZentaVikCom>(this, binding, epAddress);
                // Hooked only after the new factory is stored, so the handler always belongs to
                // the current factory.
                _mPipeFactory.Closed += _mPipeFactory_Closed;
                // CreateChannel opens the factory if it is not yet open. The channel itself opens
                // on its first operation, which is SubscribeToEvents on the next line.
                _mProxy = _mPipeFactory.CreateChannel();
                // The first call over the pipe. If the service is not running, it fails here with
                // EndpointNotFoundException and is reported as not reachable. In that case the new
                // factory and channel stay assigned, and the next call retries.
                _mProxy.SubscribeToEvents();
            }
            catch (TimeoutException)
            {
                // Transport-level failures, including a timeout while opening or subscribing,
                // count as the service not being reachable.
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                // A fault sent back by the service, or a configuration error while building the
                // channel, is reported as a service that does not match this client, not as a
                // missing service.
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (System.Configuration.ConfigurationErrorsException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                // Anything else is only logged. No event is raised, so subscribers see neither
                // success nor failure for this attempt.
                HelperFunctions.LogException(ex);
                return;
            }
            // Reached only when every step above succeeded, including the subscription.
            OnFunctionCallOk?.Invoke(this);
        }

        /// <summary>
        /// Fires whenever the current factory closes other than through InitPipe or
        /// DisconnectFromService, both of which remove this handler first. It reconnects at once,
        /// and any failure is reported through the usual events.
        /// </summary>
        private void _mPipeFactory_Closed(object sender, EventArgs e)
        {
            InitPipe();
        }

        /// <summary>
        /// Reconnects when the factory or the channel is not open, or no channel exists. The pipe
        /// can still close before the call that follows, which is why some calls below retry once
        /// after a failure.
        /// </summary>
        private void TestAndReInitPipe()
        {
            try
            {
                // If the first InitPipe failed before a factory was assigned, _mPipeFactory is
                // null and this access throws. That lands in the catch below, which reconnects
                // anyway. The cast works because channels from CreateChannel also implement
                // ICommunicationObject.
                if (_mPipeFactory.State != CommunicationState.Opened || _mProxy == null || ((ICommunicationObject)_mProxy).State != CommunicationState.Opened)
                {
                    InitPipe();
                }
            }
            catch (Exception e)
            {
                // Debug.WriteLine is compiled only into DEBUG builds, so release builds reconnect
                // without any trace here.
                Debug.WriteLine($"!!! PIPE IS INACTIVE !!! EX: {e.Message}");
                InitPipe();
            }
        }

        /// <summary>
        /// Unsubscribes, then tears down the factory. Each step has its own try, so a dead channel
        /// in the first step does not stop the second. A null field also throws into that step's
        /// catch, which writes only to debug output.
        /// </summary>
        public void DisconnectFromService()
        {
            try
            {
                _mProxy.UnSubscribeFromEvents();
            }
            catch (Exception e) { Debug.WriteLine($"UnSubscribeFromEvents: {e.Message}"); }

            try
            {
                // Removing the handler before Abort keeps the abort from firing
                // _mPipeFactory_Closed, which would immediately build a new connection and undo
                // the disconnect.
                _mPipeFactory.Closed -= _mPipeFactory_Closed;
                _mPipeFactory.Abort();
                _mPipeFactory.Close();
            }
            catch (Exception e) { Debug.WriteLine($"CloseServiceConnection: {e.Message}"); }
        }
        #endregion

        #region Interface methods

        /// <summary>
        /// Unlike most wrappers here, it can call the service twice. A pipe-level failure of the
        /// first call rebuilds the pipe and repeats the request once. The result is the service's
        /// answer, or false together with an event or a log entry.
        /// </summary>
        public bool ConnectToVpnServer(VpnServerConnectionParams connectionParams)
        {
            bool result;
            try
            {
                TestAndReInitPipe();

                //Try in case that the pipe was closed between TestAndReInitPipe and the actual call 
                try
                {
                    // A failure of the pipe leads to a reconnect and a second call. A fault sent back
                    // by the service or a timeout does not, since the service may have connected.
                    result = _mProxy.ConnectToVpnServer(connectionParams);
                    // Raised here on the fast path. The method then returns early, so the raise at
                    // the end belongs only to the second attempt.
                    OnFunctionCallOk?.Invoke(this);
                    return result;
                }
                catch (Exception e) when (!(e is FaultException || e is TimeoutException))
                {
                    // A null _mProxy throws NullReferenceException on the first call, which the
                    // filter accepts, so a missing channel also gets one reconnect. InitPipe never
                    // throws, so control always reaches the second call. If the reconnect failed,
                    // that second call fails and the outer catches handle it.
                    InitPipe();
                }

                // The second attempt has no retry of its own. Any exception from it goes straight
                // to the catches below.
                result = _mProxy.ConnectToVpnServer(connectionParams);
            }
            catch (CommunicationObjectFaultedException)
            {
                // CommunicationObjectFaultedException, EndpointNotFoundException and
                // ProtocolException are all reported as the service not being reachable, and the
                // method returns false.
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (FaultException)
            {
                // Only a FaultException raised by the second attempt arrives here, because the
                // first attempt's FaultException skips the filter and comes here directly. Both
                // cases are reported as an outdated service.
                OnServiceOutDated?.Invoke(this);
                return false;
            }
            catch (Exception ex)
            {
                // For example, a TimeoutException from the first call skips the filter and matches
                // none of the catches above, so it ends here. It is logged and false is returned,
                // and OnServiceNotReachable is not raised, unlike a timeout inside InitPipe.
                HelperFunctions.LogException(ex);
                return false;
            }
            OnFunctionCallOk?.Invoke(this);
            return result;
        }
        /// <summary>
        /// Same retry pattern as ConnectToVpnServer.
        /// </summary>
        public bool DisconnectFromVpnServer(bool doUnlockAndFireEvent)
        {
            bool result;
            try
            {
                TestAndReInitPipe();

                //Try in case that the pipe was closed between TestAndReInitPipe and the actual call 
                try
                {
                    // doUnlockAndFireEvent is passed through unchanged. The service alone decides
                    // what it unlocks and which events it fires back.
                    result = _mProxy.DisconnectFromVpnServer(doUnlockAndFireEvent);
                    OnFunctionCallOk?.Invoke(this);
                    return result;
                }
                catch (Exception e) when (!(e is FaultException || e is TimeoutException))
                {
                    // Because a pipe failure repeats the call, the service can receive the
                    // disconnect request twice if it processed the first call before the pipe
                    // broke.
                    InitPipe();
                }

                result = _mProxy.DisconnectFromVpnServer(doUnlockAndFireEvent);
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return false;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return false;
            }
            OnFunctionCallOk?.Invoke(this);
            return result;
        }
        /// <summary>
        /// Returns ConnectionStatus.Unknown for every failure, so a failed query looks the same as
        /// a service that reports Unknown. The event raised alongside it, or its absence, tells the
        /// two apart.
        /// </summary>
        public ConnectionStatus GetConnectionStatus()
        {
            ConnectionStatus result;

            try
            {
                TestAndReInitPipe();
                // After TestAndReInitPipe, _mProxy is null only when no channel has ever been
                // created. A leftover channel from a failed reconnect passes this check and fails
                // on the call instead. The same check guards every non-retrying wrapper below.
                if (_mProxy != null)
                {
                    result = _mProxy.GetConnectionStatus();
                }
                else
                {
                    // Reported like a transport failure even though no exception occurred, so
                    // subscribers cannot tell the two apart.
                    OnServiceNotReachable?.Invoke(this);
                    return ConnectionStatus.Unknown;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return ConnectionStatus.Unknown;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return ConnectionStatus.Unknown;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return ConnectionStatus.Unknown;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return ConnectionStatus.Unknown;
            }
            catch (Exception ex)
            {
                // In the wrappers without a retry, a TimeoutException matches none of the specific
                // catches and is only logged, with no event raised.
                HelperFunctions.LogException(ex);
                return ConnectionStatus.Unknown;
            }
            OnFunctionCallOk?.Invoke(this);
            return result;

        }
        /// <summary>
        /// false doubles as the failure value. A false result means "not locked" only if
        /// OnFunctionCallOk was raised for this call.
        /// </summary>
        public bool IsInternetConnectionLocked()
        {
            bool result;

            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    result = _mProxy.IsInternetConnectionLocked();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return false;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return false;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return false;
            }
            OnFunctionCallOk?.Invoke(this);
            return result;
        }
        /// <summary>
        /// Returns nothing, so the caller learns the outcome only from the three events or the log.
        /// </summary>
        public void LockInternetConnection()
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.LockInternetConnection();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {

                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {

                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);

        }
        /// <summary>
        /// Mirror of LockInternetConnection with the same single call and the same error mapping.
        /// </summary>
        public void UnlockInternetConnection()
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.UnlockInternetConnection();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {

                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {

                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// sResult is assigned only by a successful call, so every catch returns String.Empty, the
        /// same value as for a missing proxy.
        /// </summary>
        public string GetConnectionLog()
        {
            string sResult = String.Empty;
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    // The log arrives as one message, so its size is bounded by the 4 MiB receive
                    // limit set in InitPipe.
                    sResult = _mProxy.GetConnectionLog();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return String.Empty;
                }

            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return sResult;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return sResult;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return sResult;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return sResult;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return sResult;
            }
            OnFunctionCallOk?.Invoke(this);
            return sResult;
        }
        /// <summary>
        /// Forwards the chosen ConnectionLostOperation unchanged. There is no retry, unlike the
        /// whitelist and VPN connect methods.
        /// </summary>
        public void LockInternetConnectionOnConnectionLoose(ZentaVik.VPNServices.ConnectionLostOperation doLockOperation)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.LockInternetConnectionOnConnectionLoose(doLockOperation);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {

                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {

                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// Returns null on every failure path, so callers must check for null before reading the
        /// infos.
        /// </summary>
        public VpnServerLastConnectionInfos GetLastConnectionInfos()
        {

            VpnServerLastConnectionInfos result;

            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    result = _mProxy.GetLastConnectionInfos();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return null;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return null;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return null;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return null;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return null;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return null;
            }
            OnFunctionCallOk?.Invoke(this);
            return result;
        }
        /// <summary>
        /// Like the other void wrappers, the outcome is visible only through the events or the log.
        /// </summary>
        public void ActivateDefaultRoute()
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.ActivateDefaultRoute();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {

                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {

                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        public void DeactivateDefaultRoute()
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.DeactivateDefaultRoute();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// false is also the failure value here, so it means "not activated" only when
        /// OnFunctionCallOk accompanies it.
        /// </summary>
        public bool IsDefaultRouteActivated()
        {
            bool result;

            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    result = _mProxy.IsDefaultRouteActivated();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return false;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return false;
            }

            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return false;
            }
            OnFunctionCallOk?.Invoke(this);
            return result;
        }
        /// <summary>
        /// nsParams is forwarded as is. true or false comes from the service, and false also stands
        /// for any failure on this side.
        /// </summary>
        public bool ChangeNameServerForAdapter(NameServerChangeParams nsParams)
        {
            bool result;
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    result = _mProxy.ChangeNameServerForAdapter(nsParams);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return false;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return false;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return false;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return false;
            }
            OnFunctionCallOk?.Invoke(this);
            return result;
        }
        /// <summary>
        /// Takes no arguments, so which changes are reverted is decided entirely by the service.
        /// </summary>
        public void RevertAllNameServerChanges()
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.RevertAllNameServerChanges();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// Retries like ConnectToVpnServer, but the bare catch accepts every exception,
        /// FaultException and TimeoutException included. After any failure of the first call, the
        /// same list is sent a second time.
        /// </summary>
        public void WhiteListHostForConnectionLock(List<string> aHostOrIp)
        {
            try
            {
                TestAndReInitPipe();
                //Try in case that the pipe was closed between TestAndReInitPipe and the actual call 
                try
                {
                    // No null check is made first. A null _mProxy throws here and takes the retry
                    // path.
                    _mProxy.WhiteListHostForConnectionLock(aHostOrIp);
                    OnFunctionCallOk?.Invoke(this);
                    return;
                }
                catch
                {
                    // InitPipe never throws, so the second call below always runs, even when the
                    // reconnect failed.
                    InitPipe();
                }
                // An exception from this call goes to the outer catches. Success falls through to
                // the OnFunctionCallOk raise after them.
                _mProxy.WhiteListHostForConnectionLock(aHostOrIp);
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            // Reached only after the second call succeeds. When the first call succeeds, the
            // method returns early above.
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// aMediaStatus is forwarded unchanged. The service applies it.
        /// </summary>
        public void SetTapAdapterMediaStatus(MediaStatus aMediaStatus)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.SetTapAdapterMediaStatus(aMediaStatus);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// aMtu is passed without any range check on this side, so an invalid value can only be
        /// rejected by the service, which would surface as a fault.
        /// </summary>
        public void SetTapAdapterMtu(int aMtu)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.SetTapAdapterMtu(aMtu);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// This overload calls the service's CorrectTapProtocollsWithParams. The parameterless
        /// overload below calls CorrectTapProtocolls instead.
        /// </summary>
        public void CorrectTapProtocolls(bool disableIpV6)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.CorrectTapProtocollsWithParams(disableIpV6);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        public void CorrectTapProtocolls()
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.CorrectTapProtocolls();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// adapter and disableIpV6 are forwarded unchanged. No null or empty check is made on the
        /// adapter here.
        /// </summary>
        public void SetIpV6Status(string adapter, bool disableIpV6)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.SetIpV6Status(adapter, disableIpV6);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// Same single-call pattern. Clearing happens on the service side, and nothing is cached
        /// here.
        /// </summary>
        public void ClearDebugLog()
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.ClearDebugLog();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// Both arguments are forwarded unchanged. The service holds the resulting state, which
        /// GetPeLauncherStates reads back.
        /// </summary>
        public void SetPeLauncherState(PeLauncherOptions peLauncherOptions, PeLauncherOperation operation)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.SetPeLauncherState(peLauncherOptions, operation);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return;
            }
            OnFunctionCallOk?.Invoke(this);
        }
        /// <summary>
        /// Here OnFunctionCallOk is raised inside the try. An exception thrown by a subscriber of
        /// that event is therefore caught by the catch-all, logged, and null is returned even
        /// though the service call succeeded.
        /// </summary>
        public PeLauncherOptions[] GetPeLauncherStates()
        {
            try
            {
                TestAndReInitPipe();
                PeLauncherOptions[] result;
                if (_mProxy != null)
                {
                    result = _mProxy.GetPeLauncherStates();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return null;
                }
                // Raised only after a result was received, just before returning it.
                OnFunctionCallOk?.Invoke(this);
                return result;
            }
            catch (CommunicationObjectFaultedException)
            {
                OnServiceNotReachable?.Invoke(this);
                return null;
            }
            catch (EndpointNotFoundException)
            {
                OnServiceNotReachable?.Invoke(this);
                return null;
            }
            catch (ProtocolException)
            {
                OnServiceNotReachable?.Invoke(this);
                return null;
            }
            catch (FaultException)
            {
                OnServiceOutDated?.Invoke(this);
                return null;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogException(ex);
                return null;
            }
        }
        /// <summary>
        /// Same pattern in compact form. The catches end the method, since there is no value to
        /// return, and OnFunctionCallOk is raised inside the try as in GetPeLauncherStates.
        /// </summary>
        public void AddToDebugLog(string aDebugData)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.AddToDebugLog(aDebugData);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
                OnFunctionCallOk?.Invoke(this);
            }
            catch (CommunicationObjectFaultedException) { OnServiceNotReachable?.Invoke(this); }
            catch (EndpointNotFoundException) { OnServiceNotReachable?.Invoke(this); }
            catch (ProtocolException) { OnServiceNotReachable?.Invoke(this); }
            catch (FaultException) { OnServiceOutDated?.Invoke(this); }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        /// <summary>
        /// doForegroundUpdate is passed through. How the update runs is decided by the service.
        /// </summary>
        public void StartClientUpdate(bool doForegroundUpdate)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.StartClientUpdate(doForegroundUpdate);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
                OnFunctionCallOk?.Invoke(this);
            }
            catch (CommunicationObjectFaultedException) { OnServiceNotReachable?.Invoke(this); }
            catch (EndpointNotFoundException) { OnServiceNotReachable?.Invoke(this); }
            catch (ProtocolException) { OnServiceNotReachable?.Invoke(this); }
            catch (FaultException) { OnServiceOutDated?.Invoke(this); }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        /// <summary>
        /// Every catch falls through to the final return false, so false means either "no update"
        /// or "call failed".
        /// </summary>
        public bool IsClientUpdateAvailable()
        {
            try
            {
                TestAndReInitPipe();
                bool result;
                if (_mProxy != null)
                {
                    result = _mProxy.IsClientUpdateAvailable();
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return false;
                }
                OnFunctionCallOk?.Invoke(this);
                return result;
            }
            catch (CommunicationObjectFaultedException) { OnServiceNotReachable?.Invoke(this); }
            catch (EndpointNotFoundException) { OnServiceNotReachable?.Invoke(this); }
            catch (ProtocolException) { OnServiceNotReachable?.Invoke(this); }
            catch (FaultException) { OnServiceOutDated?.Invoke(this); }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
            // Reached only from a catch block, because both non-failing paths return inside the
            // try.
            return false;
        }
        /// <summary>
        /// applicationName is forwarded unchanged, and the service acts on it.
        /// </summary>
        public void CloseApplication(string applicationName)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.CloseApplication(applicationName);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
                OnFunctionCallOk?.Invoke(this);
            }
            catch (CommunicationObjectFaultedException) { OnServiceNotReachable?.Invoke(this); }
            catch (EndpointNotFoundException) { OnServiceNotReachable?.Invoke(this); }
            catch (ProtocolException) { OnServiceNotReachable?.Invoke(this); }
            catch (FaultException) { OnServiceOutDated?.Invoke(this); }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        /// <summary>
        /// Same two-attempt pattern as WhiteListHostForConnectionLock, with the bare catch, but it
        /// writes to the list named by listIdentifier.
        /// </summary>
        public void AddHostToConnectionWhiteList(string listIdentifier, List<string> aHostOrIp)
        {
            try
            {
                TestAndReInitPipe();
                //Try in case that the pipe was closed between TestAndReInitPipe and the actual call 
                try
                {
                    _mProxy.AddHostToConnectionWhiteList(listIdentifier, aHostOrIp);
                    OnFunctionCallOk?.Invoke(this);
                    return;
                }
                catch
                {
                    // Never throws, so the second call always runs, and a failure from it is
                    // mapped by the outer catches.
                    InitPipe();
                }
                _mProxy.AddHostToConnectionWhiteList(listIdentifier, aHostOrIp);
            }
            catch (CommunicationObjectFaultedException) { OnServiceNotReachable?.Invoke(this); }
            catch (EndpointNotFoundException) { OnServiceNotReachable?.Invoke(this); }
            catch (ProtocolException) { OnServiceNotReachable?.Invoke(this); }
            catch (FaultException) { OnServiceOutDated?.Invoke(this); }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        /// <summary>
        /// listIdentifier selects which list the service clears, matching the identifier used with
        /// AddHostToConnectionWhiteList.
        /// </summary>
        public void ClearConnectionWhiteList(string listIdentifier)
        {
            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    _mProxy.ClearConnectionWhiteList(listIdentifier);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return;
                }
                OnFunctionCallOk?.Invoke(this);
            }
            catch (CommunicationObjectFaultedException) { OnServiceNotReachable?.Invoke(this); }
            catch (EndpointNotFoundException) { OnServiceNotReachable?.Invoke(this); }
            catch (ProtocolException) { OnServiceNotReachable?.Invoke(this); }
            catch (FaultException) { OnServiceOutDated?.Invoke(this); }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        /// <summary>
        /// result starts as null and is set only by a successful call. Every catch falls through to
        /// the final return, so any failure yields null.
        /// </summary>
        public string[] GetLastLogEntries(int logEntries)
        {
            string[] result = null;

            try
            {
                TestAndReInitPipe();
                if (_mProxy != null)
                {
                    // logEntries is forwarded without a range check. How many entries come back is
                    // decided by the service.
                    result = _mProxy.GetLastLogEntries(logEntries);
                }
                else
                {
                    OnServiceNotReachable?.Invoke(this);
                    return null;
                }
                OnFunctionCallOk?.Invoke(this);
            }
            catch (CommunicationObjectFaultedException) { OnServiceNotReachable?.Invoke(this); }
            catch (EndpointNotFoundException) { OnServiceNotReachable?.Invoke(this); }
            catch (ProtocolException) { OnServiceNotReachable?.Invoke(this); }
            catch (FaultException) { OnServiceOutDated?.Invoke(this); }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
            return result;
        }
        #endregion

        #region Event registration
        /// <summary>
        /// Each event below is raised from the matching callback method, on a WCF worker thread.
        /// </summary>
        public event ConnectionStatusChanged OnConnectionStatusChangedEvent;
        public event DebugDataAvailableEvent OnDebugDataAvailableEvent;
        public event TrafficChanged OnTrafficChangedEvent;
        public event NotifyEvent OnAuthErrorEvent;
        public event NotifyEvent OnCertificateMissingEvent;
        public event NotifyEvent OnConnectionDroppedEvent;
        public event StringParamEvent OnTapUpdateRequiredEvent;
        public event NotifyEvent OnTlsErrorEvent;
        public event NotifyEvent OnMtuErrorEvent;        
        public event NotifyEvent OnNetShRouteErrorEvent;
        /// <summary>
        /// Raised when the pipe cannot be opened or a call fails at the transport level. It is also
        /// raised, with no exception, when no channel exists at all.
        /// </summary>
        public event NotifyEvent OnServiceNotReachable;
        /// <summary>
        /// Raised for a FaultException from the service. From InitPipe it is also raised for a
        /// configuration error.
        /// </summary>
        public event NotifyEvent OnServiceOutDated;
        /// <summary>
        /// Raised after each call that completes without an exception and after each successful
        /// InitPipe. One public call can raise it twice when TestAndReInitPipe reconnects first.
        /// </summary>
        public event NotifyEvent OnFunctionCallOk;
        public event NotifyEvent OnClientUpdateAvailableEvent;
        public event NotifyEvent OnCheckForPlanUpgradeEvent;
        public event StringParamEvent OnUpdateDiEvent;
        public event SetCredentialsEvent OnSetCredentialsEvent;
        #endregion

        #region Interface callback methods
        /// <summary>
        /// Each callback wraps the raise in try and catch. An exception thrown by a subscriber is
        /// logged and does not leave the callback toward the service. This and the next six
        /// callbacks are virtual, so an override replaces the raise unless it calls the base
        /// method.
        /// </summary>
        public virtual void OnConnectionStatusChanged(ConnectionStatusChangedEventArgs e)
        {
            try
            {
                OnConnectionStatusChangedEvent?.Invoke(e);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        public virtual void OnDebugDataAvailable(string debugData)
        {
            try
            {
                // debugData is forwarded unchanged with this object as sender.
                OnDebugDataAvailableEvent?.Invoke(this, debugData);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        public virtual void OnAuthError()
        {
            try
            {
                OnAuthErrorEvent?.Invoke(this);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        public virtual void OnCertificateMissing()
        {
            try
            {
                OnCertificateMissingEvent?.Invoke(this);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        public virtual void OnConnectionDropped()
        {
            try
            {
                OnConnectionDroppedEvent?.Invoke(this);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        public virtual void OnTapUpdateRequired(string reason)
        {
            try
            {
                // reason is forwarded unchanged as the string argument of the event.
                OnTapUpdateRequiredEvent?.Invoke(this, reason);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }

        public virtual void OnTlsError()
        {
            try
            {
                OnTlsErrorEvent?.Invoke(this);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }

        /// <summary>
        /// Not virtual, unlike the callbacks above, so a subclass cannot intercept it.
        /// </summary>
        public void OnMtuError()
        {
            try
            {
                OnMtuErrorEvent?.Invoke(this);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }


        public void OnNetShRouteError()
        {
            try
            {
                OnNetShRouteErrorEvent?.Invoke(this);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        #endregion

        #region Callback methods
        /// <summary>
        /// Traffic updates are forwarded with this object as sender, on the callback thread.
        /// </summary>
        public void OnTrafficChanged(TrafficChangeParams e)
        {
            try
            {
                OnTrafficChangedEvent?.Invoke(this, e);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }
        public void OnClientUpdateAvailable()
        {
            try
            {
                OnClientUpdateAvailableEvent?.Invoke(this);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }

        public void OnCheckForPlanUpgrade()
        {
            try
            {
                OnCheckForPlanUpgradeEvent?.Invoke(this);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }

        /// <summary>
        /// The string is forwarded unchanged as the StringParamEvent argument.
        /// </summary>
        public void OnUpdateDi(string newDi)
        {
            try
            {
                OnUpdateDiEvent?.Invoke(this, newDi);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }

        /// <summary>
        /// Both strings are passed to subscribers as received. This class does not store them.
        /// </summary>
        public void OnSetCredentials(string username, string password)
        {
            try
            {
                OnSetCredentialsEvent?.Invoke(this, username, password);
            }
            catch (Exception ex) { HelperFunctions.LogException(ex); }
        }

        #endregion
    }
}
