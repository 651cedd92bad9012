/*
 * Defines the WCF callback contract through which the VPN service pushes connection status, error,
 * traffic and update notifications to the UI. Every operation is marked one-way, so the service
 * sends each notification without waiting for the UI to handle it or reply.
 */
using System.ServiceModel;

using ZentaVik.VPNServices;

namespace ZentaVik.Communication
{
    /// <summary>
    /// Declares the callbacks from the VPN service to the VPN UI
    /// </summary>
    [ServiceContract]
    public interface IZentaVikComCallback
    {
        /// <summary>
        /// One-way operations must return void, and an exception thrown by the UI's handler is not
        /// sent back to the service as a fault.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnConnectionStatusChanged(ConnectionStatusChangedEventArgs e);

        [OperationContract(IsOneWay = true)]
        void OnDebugDataAvailable(string debugData);

        [OperationContract(IsOneWay = true)]
        void OnAuthError();

        [OperationContract(IsOneWay = true)]
        void OnCertificateMissing();

        [OperationContract(IsOneWay = true)]
        void OnConnectionDropped();

        [OperationContract(IsOneWay = true)]
        void OnTapUpdateRequired(string reason);

        [OperationContract(IsOneWay = true)]
        void OnTlsError();

        [OperationContract(IsOneWay = true)]
        void OnMtuError();

        [OperationContract(IsOneWay = true)]
        void OnNetShRouteError();

        [OperationContract(IsOneWay = true)]
        void OnTrafficChanged(TrafficChangeParams e);

        [OperationContract(IsOneWay = true)]
        void OnClientUpdateAvailable();

        [OperationContract(IsOneWay = true)]
        void OnCheckForPlanUpgrade();

        [OperationContract(IsOneWay = true)]
        void OnUpdateDi(string newDi);

        [OperationContract(IsOneWay = true)]
        void OnSetCredentials(string username, string password);
    }

}
