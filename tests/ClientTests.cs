/*
 * Tests the client's profile store, form posting, logging, hashing and PEM export, all inside a
 * private temporary folder. The constructor points the client's static userDir and xmlConnection
 * at a new folder holding an empty connections document, and Dispose deletes that folder, so each
 * test starts with no profiles and no logs. Several tests read back through a new Connections
 * instance to show that changes were written to the file.
 */
extern alias client;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Service;
using Xunit;
using ClientConstants = client::Service.Constants;
using Connections = client::Interface.Controller.Connections;
using Log = client::Interface.Controller.Log;
using PostData = client::Interface.Controller.PostData;

namespace Tests
{
    // The client's files live in Constants.userDir; each test points it at a folder of its own.
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Ends in "/" because the tests append file names directly, as in dir + "office.log".
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N")) + "/";

        public ClientTests()
        {
            Directory.CreateDirectory(dir);
            // These are static fields, so every test instance overwrites them before it creates
            // any Connections object.
            ClientConstants.userDir = dir;
            ClientConstants.xmlConnection = dir + "Connections.xml";
            File.WriteAllLines(ClientConstants.xmlConnection, new[] { "<?xml version=\"1.0\" encoding=\"utf-8\"?>", "<connections>", "</connections>" });
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Every field is fixed except the name: two comma-separated host:port gateways and one
        /// route.
        /// </summary>
        private static Dictionary<string, string> Profile(string name)
        {
            return new Dictionary<string, string>
            {
                { "name", name }, { "auth", "simple" }, { "ucert", "" }, { "cacert", "" }, { "vpn", "no" },
                { "vpnssl_port", "" }, { "gateways", "fw.example.com:9803,10.0.0.1:9803" }, { "routes", "10.1.0.0/16" }, { "defaultgw", "false" }
            };
        }

        [Fact]
        public void SavesEditsRefusesAndDeletesProfiles()
        {
            Connections conn = new Connections();
            // The test expects 0 for each new name and -2 for a name already stored. The first
            // argument names the profile being replaced, and "< >" matches none.
            Assert.Equal(0, conn.Save("< >", Profile("office")));
            Assert.Equal(0, conn.Save("< >", Profile("home")));
            Assert.Equal(-2, conn.Save("< >", Profile("home")));

            Dictionary<string, string> edited = Profile("office");
            edited["gateways"] = "fw2.example.com:9803";
            // The existing name plus true edits office in place, and a fresh instance reads the
            // new gateway from the file.
            Assert.Equal(0, conn.Save("office", edited, true));
            Assert.Equal("fw2.example.com:9803", new Connections().GetGatewaysStr("office"));
            // Renaming home to office collides with the stored office profile.
            Assert.Equal(-2, conn.Save("home", Profile("office")));

            // This creates office.log so the next lines can show that Delete also removes the
            // profile's log. A second delete gives -1.
            Log.Write("office", "[Client] Login - initialize", true);
            Assert.Equal(0, conn.Delete("office"));
            Assert.Equal(new[] { "home" }, conn.GetNames());
            Assert.False(File.Exists(dir + "office.log"));
            Assert.Equal(-1, conn.Delete("office"));
        }

        [Fact]
        public void ExportedProfileImportsBack()
        {
            Connections conn = new Connections();
            conn.Save("< >", Profile("office"));
            Dictionary<string, string> before = conn.GetAllValues("office");
            string exported = conn.Export("office");

            conn.Delete("office");
            // The test expects 1 for this single new profile, and -2 when the same text is
            // imported over it again.
            Assert.Equal(1, conn.Import(exported));

            Dictionary<string, string> after = new Connections().GetAllValues("office");
            foreach (string key in new[] { "auth", "vpn", "defaultgw", "gateways", "routes" })
                Assert.Equal(before[key], after[key]);
            Assert.Equal(-2, conn.Import(exported));
        }

        [Fact]
        public void ImportRefusesBadProfiles()
        {
            Connections conn = new Connections();
            conn.Save("< >", Profile("office"));
            string exported = conn.Export("office");

            // Each change breaks one rule. A 21-character name gives -3, a stored name -2, auth
            // kerberos -1, text that is not XML 0, and a missing name attribute -3. No profile is
            // added by any of them.
            Assert.Equal(-3, conn.Import(exported.Replace("\"office\"", "\"a name of over twenty\"")));
            Assert.Equal(-2, conn.Import(exported));
            Assert.Equal(-1, conn.Import(exported.Replace("\"office\"", "\"other\"").Replace("auth=\"simple\"", "auth=\"kerberos\"")));
            Assert.Equal(0, conn.Import("this is not xml"));
            Assert.Equal(-3, conn.Import(exported.Replace("name=\"office\" ", "")));
            Assert.Equal(new[] { "office" }, conn.GetNames());

            // A file whose second profile fails leaves nothing behind, even after another save.
            string home = exported.Replace("\"office\"", "\"home\"");
            string lab = home.Replace("\"home\"", "\"lab\"").Replace("auth=\"simple\"", "auth=\"kerberos\"");
            // This puts lab's connection element and its closing tag in place of home's closing
            // tag, so home comes first and lab second.
            Assert.Equal(-1, conn.Import(home.Replace("</connections>", lab.Substring(lab.IndexOf("<connection ")))));
            // SetValue writes the store again, so a home profile left in memory would show up in
            // the fresh instance.
            conn.SetValue("office", "last", "true");
            Assert.Equal(new[] { "office" }, new Connections().GetNames());
        }

        [Fact]
        public void MarksTheLastProfile()
        {
            Connections conn = new Connections();
            conn.Save("< >", Profile("office"));
            conn.Save("< >", Profile("home"));
            Assert.Equal("", conn.GetLast());

            // Every mark is cleared first so that only one profile is marked.
            conn.SetAllValue("last", "false");
            conn.SetValue("office", "last", "true");
            Assert.Equal("office", new Connections().GetLast());

            conn.SetAllValue("last", "false");
            conn.SetValue("home", "last", "true");
            Assert.Equal("home", conn.GetLast());
        }

        [Fact]
        public async Task PostsFormsAndReportsFailures()
        {
            // Binding to port 0 lets the system choose a free port. The probe stops at once so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string received = null;
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // Serves exactly one request and records its content type and body. It then
                // answers with a fixed line that Execute should return unchanged.
                Task server = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        received = context.Request.ContentType + "|" + reader.ReadToEnd();
                    byte[] body = System.Text.Encoding.UTF8.GetBytes("110 AUTH_LOGIN_OK ticket:42 fw");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                Dictionary<string, string> request = new Dictionary<string, string> { { "url", "http://127.0.0.1:" + port + "/authd.fcgi" }, { "certDN", "" }, { "connName", "office" } };
                // The fields go out as url-encoded pairs in dictionary order, joined by &.
                string answer = PostData.Execute(request, new Dictionary<string, string> { { "Action", "AUTH_LOGIN" }, { "Login", "616e61" } }, 10);
                await server;

                Assert.Equal("110 AUTH_LOGIN_OK ticket:42 fw", answer);
                Assert.Equal("application/x-www-form-urlencoded|Action=AUTH_LOGIN&Login=616e61", received);
            }

            // The listener is disposed, so nothing answers on the port. The error text must also
            // appear in the log of the profile named in connName.
            Dictionary<string, string> refused = new Dictionary<string, string> { { "url", "http://127.0.0.1:" + port + "/authd.fcgi" }, { "certDN", "" }, { "connName", "office" } };
            string error = PostData.Execute(refused, new Dictionary<string, string> { { "Action", "AUTH_KEEPALIVE" } }, 5);
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Contains(error, File.ReadAllText(dir + "office.log"));
        }

        [Fact]
        public void LogAppendsAndStartsAfresh()
        {
            // true starts the log afresh and false appends. Each line is a timestamp, a space,
            // then the message.
            Log.Write("office", "one", true);
            Log.Write("office", "two");
            string[] lines = File.ReadAllLines(dir + "office.log");
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" two", lines[1]);

            Log.Write("office", "three", true);
            lines = File.ReadAllLines(dir + "office.log");
            Assert.Single(lines);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d three$", lines[0]);
        }

        [Fact]
        public void HashesAndHexOfLoginFields()
        {
            // The hex result has six bytes for four characters because each accented character
            // takes two. The encode key is the input reversed.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Common.DigestHashMD5("abc"));
            Assert.Equal("61c3a7c3a36f", Common.StringToHex("a\u00e7\u00e3o"));
            Assert.Equal("cba", new string(Common.GetEncodeKey("abc")));
        }

        [Fact]
        public void ExportsCertificateAndPrivateKeyAsPem()
        {
            string pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "user.pfx");
            X509Certificate2 cert = new X509Certificate2(File.ReadAllBytes(pfx), "test", X509KeyStorageFlags.Exportable);

            string certPem = Common.ExportCertificate(cert);
            Assert.Equal(cert.RawData, PemBody(certPem, "CERTIFICATE"));

            byte[] key = PemBody(Common.ExportPrivateKey(cert), "RSA PRIVATE KEY");
            // RSAPrivateKey: SEQUENCE { INTEGER version, INTEGER modulus, ... }
            int at = 0;
            // Checks the outer SEQUENCE tag 0x30, then the version INTEGER: tag 2, length 1, value
            // 0.
            Assert.Equal(0x30, key[at]);
            ReadLength(key, ref at);
            Assert.Equal(new byte[] { 0x02, 0x01, 0x00 }, new[] { key[at], key[at + 1], key[at + 2] });
            at += 3;
            Assert.Equal(0x02, key[at]);
            int length = ReadLength(key, ref at);
            byte[] modulus = new byte[length];
            Array.Copy(key, at, modulus, 0, length);
            // DER adds a leading zero byte to an INTEGER whose top bit is set. Only the trailing
            // bytes are compared: a 2048-bit key reads 257 bytes against 256 expected.
            byte[] expected = cert.GetRSAPublicKey().ExportParameters(false).Modulus;
            Assert.Equal(expected, modulus.Skip(modulus.Length - expected.Length));
        }

        private static byte[] PemBody(string pem, string label)
        {
            // Requires these exact lines with \n endings. Convert.FromBase64String ignores the
            // line breaks inside the body.
            string header = "-----BEGIN " + label + "-----\n", footer = "\n-----END " + label + "-----\n";
            Assert.StartsWith(header, pem);
            Assert.EndsWith(footer, pem);
            return Convert.FromBase64String(pem.Substring(header.Length, pem.Length - header.Length - footer.Length));
        }

        // Reads the DER length after the tag at 'at' and leaves 'at' on the content.
        private static int ReadLength(byte[] der, ref int at)
        {
            // In short form, a first byte below 0x80 is the length itself. In long form its low
            // seven bits count the big-endian bytes that follow: 0x82 0x01 0x0A gives 266, and
            // 'at' ends four past the tag.
            int first = der[at + 1];
            at += 2;
            if (first < 0x80)
                return first;
            int length = 0;
            for (int i = 0; i < (first & 0x7f); i++)
                length = (length << 8) | der[at++];
            return length;
        }
    }
}
