using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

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

        // Lowercase hex MD5 of the text's UTF-8 bytes.
        public static string DigestHashMD5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        // The text's characters in reverse order.
        public static char[] GetEncodeKey(string text)
        {
            char[] key = text.ToCharArray();
            Array.Reverse(key);
            return key;
        }

        // Lowercase hex of the text's UTF-8 bytes.
        public static string StringToHex(string text)
        {
            return ToHex(Encoding.UTF8.GetBytes(text));
        }

        // The certificate in PEM, laid out as ServiceActions.WriteCAFile writes the CA.
        public static string ExportCertificate(X509Certificate2 cert)
        {
            return ToPem("CERTIFICATE", cert.Export(X509ContentType.Cert));
        }

        // The certificate's RSA private key in PKCS#1 PEM; "" when the key cannot be exported.
        public static string ExportPrivateKey(X509Certificate2 cert)
        {
            RSAParameters key;
            try
            {
                key = cert.GetRSAPrivateKey().ExportParameters(true);
            }
            catch (Exception)
            {
                return "";
            }

            // RSAPrivateKey ::= SEQUENCE { version 0, n, e, d, p, q, d mod (p-1), d mod (q-1), q^-1 mod p }
            List<byte> body = new List<byte>();
            foreach (byte[] integer in new[] { new byte[] { 0 }, key.Modulus, key.Exponent, key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ })
                body.AddRange(DerInteger(integer));
            return ToPem("RSA PRIVATE KEY", DerElement(0x30, body.ToArray()));
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static string ToPem(string label, byte[] der)
        {
            return "-----BEGIN " + label + "-----\n" + Convert.ToBase64String(der) + "\n-----END " + label + "-----\n";
        }

        // An unsigned big-endian number as a DER INTEGER: no leading zeros but one before a high bit.
        private static byte[] DerInteger(byte[] number)
        {
            int start = 0;
            while (start < number.Length - 1 && number[start] == 0)
                start++;
            MemoryStream value = new MemoryStream();
            if ((number[start] & 0x80) != 0)
                value.WriteByte(0);
            value.Write(number, start, number.Length - start);
            return DerElement(0x02, value.ToArray());
        }

        private static byte[] DerElement(byte tag, byte[] content)
        {
            MemoryStream element = new MemoryStream();
            element.WriteByte(tag);
            if (content.Length < 0x80)
            {
                element.WriteByte((byte)content.Length);
            }
            else
            {
                byte[] length = BitConverter.GetBytes(content.Length);
                Array.Reverse(length);
                int skip = 0;
                while (length[skip] == 0)
                    skip++;
                element.WriteByte((byte)(0x80 | (length.Length - skip)));
                element.Write(length, skip, length.Length - skip);
            }
            element.Write(content, 0, content.Length);
            return element.ToArray();
        }
    }
}
