/*
 * Checks strings against a format picked by a type key, and tests for dotted IPv4 addresses. Check
 * gives false for null or empty values and for unknown keys. The gateway+port case reuses the
 * gateway and port rules on the two halves.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Service
{
    class Validate
    {
        /// <summary>
        /// One value from 0 to 255 with no leading zero: "7", "42" and "255" match, "01" and "256"
        /// do not.
        /// </summary>
        private const string octet = @"(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)";

        /// <summary>
        /// \z ends the match at the true end of the string, so a value with a trailing newline
        /// fails, which $ would let through.
        /// </summary>
        private static readonly Regex ipv4 = new Regex(@"^(" + octet + @"\.){3}" + octet + @"\z");

        /// <summary>
        /// The lookahead limits the whole name to 253 characters; each dot-separated label has 1 to
        /// 63 letters, digits or hyphens and neither starts nor ends with a hyphen.
        /// </summary>
        private static readonly Regex hostName = new Regex(@"^(?=.{1,253}\z)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)*[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\z");

        /// <summary>
        /// Letters and decimal digits of any script, space, underscore and hyphen.
        /// </summary>
        private static readonly Regex nameSpace = new Regex(@"^[\p{L}\p{Nd} _-]+\z");

        public bool Check(string type, string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            switch (type)
            {
                case "name+space":
                    return nameSpace.IsMatch(value);
                case "gateway":
                    // A host name whose last label is all digits can only be a (bad) address.
                    return IsIPv4(value) || (hostName.IsMatch(value) && !Regex.IsMatch(value, @"(^|\.)\d+\z"));
                case "port":
                    int port;
                    // One to five digits, then 1 to 65535: "0", "65536" and "+80" fail.
                    return Regex.IsMatch(value, @"^\d{1,5}\z") && int.TryParse(value, out port) && port >= 1 && port <= 65535;
                case "gateway+port":
                    // Exactly one colon: "host:443" passes; "host" and "a:b:c" split into other
                    // counts and fail.
                    string[] gatewayPort = value.Split(':');
                    return gatewayPort.Length == 2 && Check("gateway", gatewayPort[0]) && Check("port", gatewayPort[1]);
                case "network":
                    string[] network = value.Split('/');
                    int prefix;
                    return network.Length == 2 && IsIPv4(network[0]) && Regex.IsMatch(network[1], @"^\d{1,2}\z") && int.TryParse(network[1], out prefix) && prefix <= 32;
                case "connectionsURI":
                    try
                    {
                        // The file name comparison is case-sensitive; bad path characters can make
                        // these calls throw ArgumentException, which is read as not valid.
                        return Path.IsPathRooted(value) && Path.GetFileName(value) == "Connections.xml";
                    }
                    catch (ArgumentException)
                    {
                        return false;
                    }
                default:
                    return false;
            }
        }

        public bool IsIPv4(string value)
        {
            return value != null && ipv4.IsMatch(value);
        }
    }
}
