using System;
using System.IO;
using Xunit;
using ZalbeLio.Helpers;

namespace ZentaVik.Tests
{
    /// <summary>
    /// OpenSSL: both OpenSsl classes drive Debian's openssl, reached as openssl.exe in the tool folder.
    /// </summary>
    public class OpenSslTests
    {
        /// <summary>
        /// Both OpenSsl classes must behave alike, so the same steps run on each through
        /// reflection.
        /// </summary>
        [Theory]
        [InlineData(typeof(ZentaVik.VPNServices.OpenSsl))]
        [InlineData(typeof(ZentaVik.VPNServices.OpenVPN.OpenSsl))]
        public void CreatesDhParamsAndRequest_RefusesNamesOutsideTheKeyFolder(Type openSslType)
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var keys = Directory.CreateDirectory(Path.Combine(root, "keys")).FullName;
            var openSsl = Activator.CreateInstance(openSslType, HelperFunctions.ToolsPath, keys);
            string Call(string method, params object[] args) => (string)openSslType.GetMethod(method).Invoke(openSsl, args);
            try
            {
                // Output goes into the key folder: dh2048.pem holds 2048-bit parameters, and
                // NAME.csr and NAME.key hold the request and its key.
                Assert.Equal(Path.Combine(keys, "dh2048.pem"), Call("CreateDiffieHellmanKeyFile"));
                Assert.Contains("DH Parameters: (2048 bit)", HelperFunctions.ExecuteProcessAndGetResult("openssl", $"dhparam -in \"{keys}/dh2048.pem\" -noout -text", true));
                Assert.Equal(Path.Combine(keys, "alice.csr"), Call("CreateUserCertRequest", "alice"));
                Assert.Contains("PRIVATE KEY", File.ReadAllText(Path.Combine(keys, "alice.key")));
                Assert.Contains("CN = alice", HelperFunctions.ExecuteProcessAndGetResult("openssl", $"req -in \"{keys}/alice.csr\" -noout -subject", true));

                // A name that would leave the key folder gives an empty string and writes nothing
                // into the folder above.
                Assert.Equal(string.Empty, Call("CreateUserCertRequest", "../x"));
                Assert.Empty(Directory.GetFiles(root));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
