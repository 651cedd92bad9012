/*
 * Declares the duplex WCF contract through which a client drives a VPN service: connecting and
 * disconnecting, locking internet access, routing, name servers, the TAP adapter, launcher state,
 * logs and client updates. Every operation shares one session per client. Replies that the service
 * sends unprompted go through the IZentaVikComCallback contract, which the client must implement.
 */
using System.Collections.Generic;
using ZentaVik.VPNServices;
using System.ServiceModel;

namespace ZentaVik.Communication
{
    /// <summary>
    /// A binding without sessions fails when the host opens, and a duplex binding is needed for the
    /// callback. The explicit Name and Namespace fix the wire identity, so renaming the interface
    /// or C# namespace leaves clients working, but editing these strings breaks them.
    /// </summary>
    [ServiceContract(Name = "ZentaVikCom", Namespace = "ZentaVikComLib", SessionMode = SessionMode.Required, CallbackContract = typeof(IZentaVikComCallback))]
	public interface IZentaVikCom
	{
        /// <summary>
        /// No operation sets IsOneWay, so even void calls block until the service replies or the
        /// call times out.
        /// </summary>
        [OperationContract]
        void SubscribeToEvents();

        [OperationContract]
        void UnSubscribeFromEvents();

        [OperationContract]
        bool ConnectToVpnServer(VpnServerConnectionParams connectionParams);

        [OperationContract]
        bool DisconnectFromVpnServer(bool doUnlockAndFireEvent);

        [OperationContract]
        ConnectionStatus GetConnectionStatus();

        [OperationContract]
        bool IsInternetConnectionLocked();

        [OperationContract]
        void LockInternetConnection();

        [OperationContract]
        void UnlockInternetConnection();

        [OperationContract]
        string GetConnectionLog();

        [OperationContract]
        void LockInternetConnectionOnConnectionLoose(ZentaVik.VPNServices.ConnectionLostOperation doLockOperation);

        [OperationContract]
        VpnServerLastConnectionInfos GetLastConnectionInfos();

        [OperationContract]
        void ActivateDefaultRoute();

        [OperationContract]
        void DeactivateDefaultRoute();

        [OperationContract]
        bool IsDefaultRouteActivated();

        [OperationContract]
        bool ChangeNameServerForAdapter(NameServerChangeParams nsParams);

        [OperationContract]
        void RevertAllNameServerChanges();

        [OperationContract]
        void WhiteListHostForConnectionLock(List<string> aHostOrIp);

        [OperationContract]
        void SetTapAdapterMediaStatus(MediaStatus aMediaStatus);

        [OperationContract]
        void SetTapAdapterMtu(int aMtu);

        [OperationContract]
        void CorrectTapProtocolls();

        [OperationContract]
        void CorrectTapProtocollsWithParams(bool disableIpV6);

        [OperationContract]
        void SetIpV6Status(string adapter, bool disableIpV6);

        [OperationContract]
        void ClearDebugLog();

        [OperationContract]
        void SetPeLauncherState(PeLauncherOptions peLauncherOptions, PeLauncherOperation operation);

        [OperationContract]
        PeLauncherOptions[] GetPeLauncherStates();

        [OperationContract]
        void AddToDebugLog(string aDebugData);

        [OperationContract]
        bool IsClientUpdateAvailable();

        [OperationContract]
        void StartClientUpdate(bool doForegroundUpdate);

        [OperationContract]
        void CloseApplication(string applicationName);

        [OperationContract]
        void AddHostToConnectionWhiteList(string listIdentifier, List<string> aHostOrIp);

        [OperationContract]
        void ClearConnectionWhiteList(string listIdentifier);

        [OperationContract]
        string[] GetLastLogEntries(int logEntries);
    }

    /// <summary>
    /// The serializer sends these members by name, so renaming one breaks clients built against the
    /// current names. Their implicit values are Remove 0 and Add 1.
    /// </summary>
    public enum PeLauncherOperation
    {
        Remove,
        Add
    }
}
