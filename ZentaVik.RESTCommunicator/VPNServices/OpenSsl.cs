/*
 * Runs the OpenSSL executable from a given folder to write Diffie-Hellman parameters and per-user
 * RSA keys with certificate requests into an output folder. The constructor copies the OpenSSL
 * config there, and requests use that copy, so construction comes first. Each public method builds
 * arguments for ExecOpenSsl and returns the output path on success or an empty string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ZentaVik.RESTCommunicator.Helpers;

namespace ZentaVik.RESTCommunicator.VPNServices
{
    public class OpenSsl
    {
        private readonly string _keyOutDir;
        private readonly string _openSslBinDir;
        private readonly string _openSslConfig;

        public OpenSsl(string openSslBinDir, string keyOutDir)
        {
            string configSrc = Path.Combine(openSslBinDir, ConstStrings.OpenSslCnfFile);

            _openSslBinDir = openSslBinDir;
            _keyOutDir = keyOutDir;
            _openSslConfig = Path.Combine(_keyOutDir, ConstStrings.OpenSslCnfFile);

            // File.Copy without overwrite throws if the target exists, so an old copy is removed
            // first.
            if (File.Exists(_openSslConfig))
            {
                File.Delete(_openSslConfig);
            }
            try
            {
                File.Copy(configSrc, _openSslConfig);
            }
            catch (Exception ex)
            {
                // A failed copy is only logged, and the object is still built without the config
                // copy.
                Debug.WriteLine("Copy OpenSSl.cnf failed: " + ex.Message);
            }
        }

        protected async Task<bool> ExecOpenSsl(string openSslParams)
        {
            bool readyOk = true;
            var openSslStartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(_openSslBinDir, ConstStrings.OpenSslExeFile),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                Arguments = openSslParams
            };
            // Success means only that the helper call did not throw; its returned text goes to
            // debug output and is not checked.
            try
            {
                Debug.Write(await Helper.ExecuteProcessAndGetResult(openSslStartInfo, false));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ConstStrings.OpenSslExeFile + ": " + ex.Message);
                readyOk = false;
            }
            return readyOk;
        }

        /// <summary>
        ///     Generate and save 2048 bit Diffie-Hellman parameters with OpenSSL
        /// </summary>
        /// <returns>Path of the created file, or an empty string on failure</returns>
        public async Task<string> CreateDiffieHellmanKeyFile()
        {
            string res = string.Empty;
            string keyFile = Path.Combine(_keyOutDir, string.Format(ConstStrings.OpenSslDhKeyFile, 2048));
            bool keyCreated = await
                ExecOpenSsl(string.Format(@"dhparam -out ""{0}"" {1}", keyFile, 2048));
            if (keyCreated)
            {
                res = keyFile;
            }
            return res;
        }

        public async Task<string> CreateUserCertRequest(string userName)
        {
            string res = string.Empty;

            string keyFileOut = Path.Combine(_keyOutDir, userName);
            // Trailing separators are trimmed and exactly one is appended, so a base of C:\keys
            // rejects C:\keys2\bob; an empty key folder means the current directory.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(_keyOutDir) ? "." : _keyOutDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A user name that resolves outside the key folder (for example one holding ".." or a
            // rooted path) gets no files and an empty result.
            if (!Path.GetFullPath(keyFileOut).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                return res;
            }
            // Every value placed inside double quotes goes through EscapeQuoted; -nodes writes the
            // new private key unencrypted.
            bool requestCreated = await
                ExecOpenSsl(string.Format(@"req -subj ""{2}"" -config ""{1}"" -nodes -newkey rsa:2048 -keyout ""{0}"" -out ""{3}""",
                    EscapeQuoted(keyFileOut + ".key"), EscapeQuoted(_openSslConfig),
                    EscapeQuoted("/C=RO/CN=" + userName), EscapeQuoted(keyFileOut + ".req")));
            if (requestCreated)
            {
                res = keyFileOut + ".req";
            }
            // On failure res is empty.
            return res;
        }

        /// <summary>
        /// Escapes text placed between double quotes on a Windows-style command line, where
        /// backslashes are literal except before a quote.
        /// </summary>
        private static string EscapeQuoted(string value)
        {
            var sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes before a quote are doubled plus one, so a\" becomes a\\\"; before
                // any other character they stay as counted.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled because the caller's closing quote follows, so
            // C:\dir\ becomes C:\dir\\.
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }
    }
}
