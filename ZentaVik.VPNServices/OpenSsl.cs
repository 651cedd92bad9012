/*
 * Runs the openssl executable to create key material in an output directory. The constructor
 * copies the openssl.txt config template from the binary directory into the output directory,
 * replacing any old copy, and the certificate request later passes that copy via -config. Each
 * generator builds an argument string, runs it through ExecOpenSsl and returns the output path, or
 * an empty string when the run threw. User names are kept inside the output directory and quoted
 * for the Windows command line before reaching openssl.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ZentaVik.VPNServices.Helpers;

namespace ZentaVik.VPNServices
{
    public class OpenSsl
    {
        private const int MKeyStrength = 2048;
        private const string MOpenSslConfig = "openssl.txt";
        private readonly string _mKeyOutDir;
        private readonly string _mOpenSslBinDir;
        private readonly string _mOpenSslConfigFile;

        public OpenSsl(string openSslBinDir, string keyOutDir)
        {
            _mKeyOutDir = keyOutDir;
            _mOpenSslBinDir = openSslBinDir;
            _mOpenSslConfigFile = Path.Combine(keyOutDir, MOpenSslConfig);

            //cleanup old open ssl config
            string openSslConfigTemplate = Path.Combine(openSslBinDir, MOpenSslConfig);
            // Deleting first lets File.Copy, which is not asked to overwrite, succeed when an old
            // copy exists.
            if (File.Exists(_mOpenSslConfigFile))
            {
                File.Delete(_mOpenSslConfigFile);
            }
            try
            {
                File.Copy(openSslConfigTemplate, _mOpenSslConfigFile);
            }
            catch (Exception e)
            {
                // A failed copy is only logged, so construction still completes.
                Debug.WriteLine("COULD NOT COPY " + MOpenSslConfig + " " + e.Message);
            }
        }

        protected bool ExecOpenSsl(string openSslParams)
        {
            bool succeeded = true;
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(_mOpenSslBinDir, "openssl.exe"),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                Arguments = openSslParams
            };
            // The result is false only when the helper call throws; whatever it returns is just
            // echoed to debug output.
            try
            {
                Debug.Write(ZalbeLio.Helpers.HelperFunctions.ExecuteProcessAndGetResult(processStartInfo, false));
            }
            catch (Exception e)
            {
                Debug.WriteLine("COULD NOT EXECUTE OPENSSL " + e.Message);
                succeeded = false;
            }

            return succeeded;
        }

        public string CreateDiffieHellmanKeyFile()
        {
            string dhFilePath = string.Empty;
            // With a strength of 2048 this gives "dh2048.pem" in the output folder.
            string dhFile = Path.Combine(_mKeyOutDir, $"dh{MKeyStrength}.pem");
            if (ExecOpenSsl($"dhparam -out \"{dhFile}\" {MKeyStrength}"))
            {
                dhFilePath = dhFile;
            }

            return dhFilePath;
        }

        public string CreateUserCertRequest(string userName)
        {
            string certId = string.Empty;
            string certIdPath = Path.Combine(_mKeyOutDir, userName);
            // Rejects names that resolve outside the key folder, e.g. with folder C:\keys the name
            // ..\x resolves to C:\x, which does not start with C:\keys\.
            if (!IsInsideKeyOutDir(certIdPath))
            {
                Debug.WriteLine("INVALID USER NAME FOR CERT REQUEST");
                // On any failure the result is empty, the same as when openssl fails below.
                return certId;
            }

            // Slashes separate fields in an openssl subject, so the user name is escaped to stay
            // one CN value.
            string subject = "/C=DE/O=ZentaVik VPN/OU=ZentaVik/CN=" + EscapeSubjectValue(userName);
            if (ExecOpenSsl(
                $"req -days 3650 -nodes -new -keyout {QuoteArgument(certIdPath + ".key")} -out {QuoteArgument(certIdPath + ".csr")} -config {QuoteArgument(_mOpenSslConfigFile)} -batch -subj {QuoteArgument(subject)}"))
            {
                // Success yields the .csr path; the private key is written unencrypted (-nodes)
                // beside it as the .key file.
                certId = certIdPath + ".csr";
            }

            return certId;
        }

        private bool IsInsideKeyOutDir(string path)
        {
            // The appended separator stops a sibling such as C:\keys2 from matching C:\keys, and
            // an empty folder means the current directory.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(_mKeyOutDir) ? "." : _mKeyOutDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private static string EscapeSubjectValue(string value)
        {
            // Backslashes are escaped first so the ones added before slashes are not doubled, e.g.
            // a/b becomes a\/b.
            return value.Replace("\\", "\\\\").Replace("/", "\\/");
        }

        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote, so
                    // a\"b becomes a\\\"b.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are taken literally and stay as they
                    // are.
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows, so C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
