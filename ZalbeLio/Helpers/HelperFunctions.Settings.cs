using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace ZalbeLio.Helpers
{
    /// <summary>
    /// Autostart entry, language, mail servers, random strings and the user's data folder.
    /// </summary>
    public static partial class HelperFunctions
    {
        private const string AutoStartKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string MailAccountsKey = @"SOFTWARE\Microsoft\Internet Account Manager\Accounts";

        /// <summary>
        /// True when the user's Run key holds an entry of that name.
        /// </summary>
        public static bool IsRegisteredAsAutoStartObject(string aName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AutoStartKey))
                return key?.GetValue(aName) != null;
        }

        /// <summary>
        /// Starts the running program with the arguments when the user logs on.
        /// </summary>
        public static void RegisterAsAutoStartObject(string aName, string aArguments)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(AutoStartKey))
                key.SetValue(aName, "\"" + AppExe + "\" " + aArguments);
        }

        public static void UnRegisterAutoStartObject(string aName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AutoStartKey, true))
                key?.DeleteValue(aName, false);
        }

        /// <summary>
        /// The user's UI language when it is available, else the first available one.
        /// </summary>
        public static string GetDefaultLanguage(string[] aAvailableLanguages)
        {
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return aAvailableLanguages.Contains(language) ? language : aAvailableLanguages.FirstOrDefault();
        }

        /// <summary>
        /// The outgoing mail servers of the user's mail accounts.
        /// </summary>
        public static List<string> GetSystemSmtpServers()
        {
            var servers = new List<string>();
            using (var accounts = Registry.CurrentUser.OpenSubKey(MailAccountsKey))
            {
                if (accounts == null) return servers;
                foreach (var name in accounts.GetSubKeyNames())
                {
                    using (var account = accounts.OpenSubKey(name))
                    {
                        if (account?.GetValue("SMTP Server") is string server && server.Trim().Length > 0) servers.Add(server);
                    }
                }
            }
            return servers;
        }

        /// <summary>
        /// Cryptographically random letters and digits.
        /// </summary>
        public static string RandomString(int aLength)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var bytes = new byte[aLength];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }

        /// <summary>
        /// The named folder in the user's application data, created when asked.
        /// </summary>
        public static string GetUserDataAppPath(string aName, bool aCreate)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), aName);
            if (aCreate) Directory.CreateDirectory(path);
            return path;
        }
    }
}
