/*
 * Registers the current public key with a VPN server and returns the server's connection data.
 * AddKey first creates a key pair if none exists. On a thread-pool thread it then sends an HTTPS
 * GET to /addKey with Basic authentication, maps the host name to the given IP, and parses the
 * JSON reply. Any failure yields null and is passed to logCallback. CurrentKey persists between
 * calls until RegenerateKeyPair replaces it.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using ZentaVik.VPNServices.Helpers;
using ZentaVik.VPNServices.WireGuard.Helper;
using ZalbeLio.Helpers;
using Newtonsoft.Json;

namespace ZentaVik.VPNServices.WireGuard.KeyHandling
{
    using System.Threading.Tasks;

    using ZalbeLio.Components.Http;

    public class KeySender
    {
        #region Properties

        public KeyPair CurrentKey { get; private set; }

        public void RegenerateKeyPair()
        {
            CurrentKey = KeyPair.Generate();
        }

        #endregion

        #region Methods

        public async Task<ServerData> AddKey(string serverUri, string serverIp, int serverPort, string userToken, string userSecret, Action<string> logCallback)
        {
            // We require an key pair. Generate a new one in case it's missing.
            if (CurrentKey == null)
            {
                RegenerateKeyPair();
            }

            return await Task.Run(
                       () =>
                           {
                               try
                               {
                                   using (var client = new DnsStaticWebClient())
                                   {
                                       // The URL keeps serverUri as its host while the static
                                       // entry maps that name to serverIp; an invalid IP string
                                       // throws here and ends in the null result.
                                       client.AddStaticEntry(serverUri, IPAddress.Parse(serverIp));

                                       // Set the authentication data.
                                       var authData = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(userToken + ":" + userSecret));
                                       client.Headers.Add("Authorization", "Basic " + authData);

                                       // Build the url parameters
                                       var urlParam = "pubkey=" + HttpUtility.UrlEncode(CurrentKey.PublicKey);

                                       // The request runs inside a scope built from this client, a
                                       // 20-second span and no cancellation token.
                                       using (Helpers.Helpers.CreateTimeoutScope(client, TimeSpan.FromSeconds(20), CancellationToken.None))
                                       {
                                           var result = client.DownloadString($"https://{serverUri}:{serverPort}/addKey?{urlParam}");

                                           // An empty body yields null rather than a deserialized
                                           // object.
                                           return string.IsNullOrEmpty(result) ? null : JsonConvert.DeserializeObject<ServerData>(result);
                                       }
                                   }
                               }
                               catch (Exception ex)
                               {
                                   Debug.WriteLine($"https://{serverUri}:{serverPort}");
                                   Debug.WriteLine(HelperFunctions.ExceptionDetails(ex));

                                   logCallback?.Invoke(HelperFunctions.ExceptionDetails(ex));
                                   return null;
                               }
                           });
        }

        #endregion
    }
}
