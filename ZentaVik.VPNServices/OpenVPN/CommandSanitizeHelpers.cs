/*
 * Screens an OpenVPN command-line string in two ways. One reports whether it holds certain control
 * characters or any option from a block list. The other strips every option that is not on an
 * allow list. Both parse the same way: the string is unescaped and split on "--" into segments.
 * Each segment's first space- or tab-separated token is trimmed of quotes, spaces and escape
 * characters, lowercased, and compared with a fixed list. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using ZalbeLio.Helpers;

namespace ZentaVik.VPNServices.OpenVPN
{
    public static class CommandSanitizeHelpers
    {
        /// <summary>
        /// Checks for a NUL, a backslash-quote pair and a vertical tab before any option parsing;
        /// any one of them returns true at once without looking at options.
        /// </summary>
        public static bool ContainsCodeInjection(string openVpnCommandLineString)
        {
            if (openVpnCommandLineString.Contains('\0')) {
                return true;
            }
            if (openVpnCommandLineString.Contains("\\\"")) {
                return true;
            }
            if (openVpnCommandLineString.Contains("\v")) {
                return true;
            }
            if (openVpnCommandLineString.Contains("\v")) {
                return true;
            }
            // Matching is exact on the lowercased option name, so "--Up x.sh" hits "up" and
            // "--route-up x" hits "route-up", but "--upx" matches nothing.
            return ContainsCommand(openVpnCommandLineString, new[]
            {
                "@@injection@@", "up", "down", "cd", "plugin", "engine", "ipchange", "iproute",
                "route-up", "route-pre-down", "down-pre", "client-connect",
                "client-disconnect", "learn-address", "tls-verify", "log", "log-append", "writepid", "status",
                "tmp-dir", "client-config-dir", "chroot", "config", "dir", "win-sys", "capath"
            });
        }

        /// <summary>
        /// Keeps only segments whose option name is on this list. Segments with a blank first
        /// token, such as the text before the first "--", are kept unchanged.
        /// </summary>
        public static string RemoveNonWhitelistedCommands(string openVpnCommandLineString)
        {
            return RemoveUnknownCommands(openVpnCommandLineString, new[]
            {
                "dev", "auth-user-pass", "client", "proto", "dhcp-renew", "resolv-retry",
                "persist-key", "persist-tun", "nobind", "cipher", "auth", "ping", "ping-restart", "ping-exit",
                "explicit-exit-notify", "remote-cert-tls", "tun-mtu", "tun-mtu-extra",
                "fragment", "mssfix", "route-delay", "mute-replay-warnings", "proto-force", "remote-random",
                "connect-retry", "connect-retry-max", "topology", "route", "route-gateway", "route-metric",
                "allow-pull-fqdn", "client-nat", "redirect-gateway", "sndbuf", "rcvbuf", "socket-flags",
                "inactive", "keepalive", "persist-local-ip", "persist-remote-ip", "fast-io",
                "compress", "comp-lzo", "comp-noadapt", "push-peer-info", "pull", "prng", "keysize", "replay-window",
                "tls-client", "tls-timeout", "block-outside-dns", "service", "management", "management-hold",
                "management-query-passwords", "ca", "cert", "key", "remote", "ncp-ciphers",
                "data-ciphers", "windows-driver", "pull-filter",
                "ip-win32", "route-method", // WINDOWS Properties
                "reneg-sec", // ANDROID Properties
            });


        }

        /// <summary>
        /// Splitting on "--" leaves whatever precedes the first option as the first segment, often
        /// empty. Each later segment begins with an option name followed by its arguments.
        /// </summary>
        private static List<string> SplitOpenVpnCommands(string commandLineString)
        {
            commandLineString = HelperFunctions.UnEscapeCommandLine(commandLineString, " ");
            return new List<string>(Regex.Split(commandLineString, "--"));
        }
        /// <summary>
        /// A null command gives null through the null-conditional. Lowercasing makes the comparison
        /// case-insensitive, because both lists are written in lowercase.
        /// </summary>
        private static string TrimOpenVpnCommand(string command)
        {
            var toTrim = new[] { '"', '\'', ' ' }.Concat(HelperFunctions.TrimEscapingChars).ToArray();
            return command?.Trim(toTrim).ToLower();
        }

        private static bool ContainsCommand(string commandLineString, string[] commandsToCheck)
        {
            try
            {
                var splitCommands = SplitOpenVpnCommands(commandLineString);

                foreach (var command in splitCommands)
                {
                    var splitLine = command.Split(new[] { ' ', '\t' });

                    if (splitLine.Length == 0) continue;

                    var trimmedCommand = TrimOpenVpnCommand(splitLine[0]);

                    // Empty first tokens, as in the leading segment, are skipped rather than
                    // matched against the list.
                    if (string.IsNullOrWhiteSpace(trimmedCommand)) continue;

                    if (commandsToCheck.Contains(trimmedCommand))
                    {
                        Debug.WriteLine("ERROR: DETECTED \"" + trimmedCommand + "\"!");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception exception)
            {
                Debug.WriteLine(HelperFunctions.ExceptionDetails(exception));
            }
            // Any exception during parsing is logged and falls through to true, so a string that
            // cannot be parsed is treated as containing injection.
            return true;
        }

        private static string RemoveUnknownCommands(string commandLineString, string[] whiteList)
        {
            var splitCommands = SplitOpenVpnCommands(commandLineString);
            var removed = true;
            // The list cannot be changed inside a foreach, so each removal breaks out and the
            // outer loop rescans from the start. The loop ends after a full pass removes nothing.
            // Remove drops the first equal string, so each pass removes one copy of a repeated
            // segment.
            while (removed)
            {
                removed = false;
                foreach (var command in splitCommands)
                {
                    var splitLine = command.Split(new[] { ' ', '\t' });

                    if (splitLine.Length == 0) continue;

                    var trimmedCommand = TrimOpenVpnCommand(splitLine[0]);

                    if (string.IsNullOrWhiteSpace(trimmedCommand)) continue;

                    if (!whiteList.Contains(trimmedCommand))
                    {
                        splitCommands.Remove(command);
                        Debug.WriteLine("WARNING: DETECTED \"" + trimmedCommand + "\". REMOVING THIS, AS IT'S NOT WHITELISTED!");
                        removed = true;
                        break;
                    }
                }
            }
            // Rejoins the kept segments with "--". For example, "", "dev tun " joins back to
            // "--dev tun "; with no segment left the result is empty.
            return string.Join("--", splitCommands);
        }
    }
}
