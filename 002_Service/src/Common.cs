using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Service
{
    static class Common
    {
        private static readonly Validate validate = new Validate();

        // "255.255.255.0" -> "24" and "24" -> "255.255.255.0"; "" when the value is neither.
        public static string TranslateMask(string mask)
        {
            if (mask == null)
                return "";

            if (mask.Contains("."))
            {
                byte? cidr;
                if (validate.IsIPv4(mask) && IPNetwork.TryToCidr(IPAddress.Parse(mask), out cidr) && cidr.HasValue)
                    return cidr.Value.ToString();
                return "";
            }

            byte prefix;
            IPAddress netmask;
            if (byte.TryParse(mask, out prefix) && prefix <= 32 && IPNetwork.TryToNetmask(prefix, AddressFamily.InterNetwork, out netmask))
                return netmask.ToString();
            return "";
        }

        // The first usable address of the network of ip with the prefix length mask; "" when invalid.
        public static string GetNetwork(string ip, string mask)
        {
            byte prefix;
            IPNetwork network;
            if (validate.IsIPv4(ip) && byte.TryParse(mask, out prefix) && prefix <= 32 && IPNetwork.TryParse(ip, prefix, out network))
                return network.FirstUsable.ToString();
            return "";
        }

        // The first address that answers a ping among the first usable addresses of the
        // virtual address's /24, /16 and /8 networks; "" when none does.
        public static string TestAllNetworks(string virtualIp)
        {
            foreach (string prefix in new[] { "24", "16", "8" })
            {
                string address = GetNetwork(virtualIp, prefix);
                if (address.Length < 1)
                    continue;
                try
                {
                    using (Ping ping = new Ping())
                    {
                        if (ping.Send(address, 1000).Status == IPStatus.Success)
                            return address;
                    }
                }
                catch (Exception)
                {
                }
            }
            return "";
        }

        // Ends every process of that name.
        public static void KillService(string name)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
    }
}
