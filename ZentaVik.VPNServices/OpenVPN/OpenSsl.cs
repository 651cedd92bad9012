/*
 * Drives the openssl executable in a given binary directory to produce key material in an output
 * directory. The constructor copies openssl.txt from the binary directory into the output
 * directory, replacing any earlier copy, and logs failures instead of throwing. ExecOpenSsl starts
 * the process hidden and logs its output. The public creators build an argument string, run it,
 * and return the produced path, or an empty string when the run fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using ZentaVik.VPNServices.Helpers;

namespace ZentaVik.VPNServices.OpenVPN
{
    public class OpenSsl
    {
        const int MKeyStrength = 2048;
        const string MOpenSslConfig = "openssl.txt";

        private readonly string _mKeyOutDir;
        private readonly string _mOpenSslBinDir;
        private readonly string _mOpenSslConfigFile;

        public OpenSsl(string openSslBinDir, string keyOutDir)
        {
            _mKeyOutDir = keyOutDir;
            _mOpenSslBinDir = openSslBinDir;
            _mOpenSslConfigFile = Path.Combine(keyOutDir, MOpenSslConfig);

            var openSslConfigInBasePath = Path.Combine(openSslBinDir, MOpenSslConfig);

            try
            {
                // The old copy is deleted first because File.Copy without overwrite throws when
                // the target already exists.
                if (File.Exists(_mOpenSslConfigFile)) File.Delete(_mOpenSslConfigFile);
            }
            catch (Exception exception)
            {
                Debug.WriteLine("COULD NOT DELETE openssl.txt " + exception.Message);
            }

            try
            {
                File.Copy(openSslConfigInBasePath, _mOpenSslConfigFile);
            }
            catch (Exception exception)
            {
                Debug.WriteLine("COULD NOT COPY openssl.txt " + exception.Message);
            }
        }

        /// <summary>
        /// Returns false only when the helper call throws; otherwise the result stays true.
        /// </summary>
        protected bool ExecOpenSsl(string openSslParams)
        {
            var result = true;

            var processStartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(_mOpenSslBinDir, "openssl.exe"),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                Arguments = openSslParams
            };

            try
            {
                Debug.Write(ZalbeLio.Helpers.HelperFunctions.ExecuteProcessAndGetResult(processStartInfo, false));
            }
            catch (Exception exception)
            {
                Debug.WriteLine("COULD NOT EXECUTE OPENSSL " + exception.Message);
                result = false;
            }

            return result;
        }

        public string CreateDiffieHellmanKeyFile()
        {
            var keyFile = string.Empty;
            // With a strength of 2048, the file is named "dh2048.pem", and the same number is
            // passed as the prime length in bits.
            var diffieHellmanKeyFile = Path.Combine(_mKeyOutDir, string.Format("dh{0}.pem", MKeyStrength));

            if (ExecOpenSsl(string.Format("dhparam -out \"{0}\" {1}", diffieHellmanKeyFile, MKeyStrength)))
            {
                keyFile = diffieHellmanKeyFile;
            }

            return keyFile;
        }

        public string CreateUserCertRequest(string userName)
        {
            var result = string.Empty;
            // Double quotes are removed and trailing backslashes trimmed so the name does not end
            // a quoted argument early or escape its closing quote.
            var safeUserName = userName?.Replace("\"", string.Empty).TrimEnd('\\');
            var basePath = Path.Combine(_mKeyOutDir, safeUserName);

            // For "alice", openssl writes keyOutDir\alice.key and keyOutDir\alice.csr, and the
            // method returns the .csr path. The same name becomes the subject CN. -nodes leaves
            // the key unencrypted, and -batch suppresses prompts.
            if (IsInsideKeyOutDir(basePath) && ExecOpenSsl(string.Format(
                    @"req -days 3650 -nodes -new -keyout ""{0}.key"" -out ""{0}.csr"" -config ""{1}"" -batch -subj ""/C=DE/O=ZentaVik VPN/OU=ZentaVik/CN={2}""",
                    basePath, _mOpenSslConfigFile, safeUserName)))
            {
                result = basePath + ".csr";
            }

            return result;
        }

        /// <summary>
        /// Compares two full paths, so ".." segments are resolved before the check. The separator
        /// is appended so that a sibling such as C:\vpn\keys2 does not pass as a prefix match for
        /// C:\vpn\keys. For example, the name "..\x" resolves to C:\vpn\x, which is outside
        /// C:\vpn\keys\, so the check returns false.
        /// </summary>
        private bool IsInsideKeyOutDir(string path)
        {
            var keyOutDir = Path.GetFullPath(Path.Combine(_mKeyOutDir, "."));
            if (!keyOutDir.EndsWith(Path.DirectorySeparatorChar.ToString())) keyOutDir += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(keyOutDir, StringComparison.OrdinalIgnoreCase);
        }
    }
}
