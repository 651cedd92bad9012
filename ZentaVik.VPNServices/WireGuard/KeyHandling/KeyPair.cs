/*
 * Holds a WireGuard key pair that can only be obtained from Generate. Generate fills two 32-byte
 * buffers through the native generator of a short-lived LibraryLoader and stores both keys as
 * Base64. The result is immutable after construction.
 */
using System;
using ZentaVik.VPNServices.WireGuard.Helper;
using ZalbeLio.Helpers;

namespace ZentaVik.VPNServices.WireGuard.KeyHandling
{
    public class KeyPair
    {
        #region Properties

        public readonly string PrivateKey;

        public readonly string PublicKey;

        #endregion

        #region Constructor

        private KeyPair(string publicKey, string privateKey)
        {
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        #endregion

        #region Methods

        public static KeyPair Generate()
        {
            using (var helper = new LibraryLoader())
            {
                var publicKey = new byte[32];
                var privateKey = new byte[32];

                helper.WireGuardKeyGenerator(publicKey, privateKey);

                // Each 32-byte key encodes to a 44-character Base64 string ending in one '='.
                return new KeyPair(Convert.ToBase64String(publicKey), Convert.ToBase64String(privateKey));
            }
        }

        #endregion
    }
}
