/*
 * Tests the service side against a temporary Connections.xml that holds one office profile. One
 * test starts the service in-process and talks to it over its named pipe. The others call
 * ServiceActions, Validate and Common directly to check message and profile parsing, OpenVPN log
 * analysis, input rules and netmask arithmetic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Service;
using Xunit;

namespace Tests
{
    public class ServiceTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));

        private readonly string connFile;

        public ServiceTests()
        {
            Directory.CreateDirectory(dir);
            connFile = Path.Combine(dir, "Connections.xml");
            File.WriteAllText(connFile,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<connections>\n" +
                "  <connection name=\"office\" auth=\"simple\" ucert=\"\" cacert=\"CN=Office CA\" vpn=\"ssl\" vpnssl_port=\"1194\" defaultgw=\"false\" last=\"true\">\n" +
                "    <gateways><gateway value=\"vpn.example.com:443\" /><gateway value=\"127.0.0.1:8443\" /></gateways>\n" +
                "    <routes><route value=\"10.0.0.0/24\" /></routes>\n" +
                "  </connection>\n</connections>\n");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Each field of a pipe message is base64 of its UTF-8 text, and so is the whole message.
        /// </summary>
        private static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Exposes the protected start and stop hooks so the pipe server runs inside the test
        /// process.
        /// </summary>
        private class StartedService : VpnService
        {
            public void Start() { OnStart(null); }
            public void End() { OnStop(); }
        }

        /// <summary>
        /// The server greets with "Start Connection", the client sends one base64 line, and one
        /// line comes back. Connect waits up to 5000 ms. Flush sends the buffered line.
        /// </summary>
        private static string Ask(string message)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", Constants.namedPipe, PipeDirection.InOut))
            {
                client.Connect(5000);
                StreamReader reader = new StreamReader(client);
                StreamWriter writer = new StreamWriter(client);
                Assert.Equal("Start Connection", reader.ReadLine());
                writer.WriteLine(B64(message));
                writer.Flush();
                return reader.ReadLine();
            }
        }

        [Fact]
        public void PipeAnswersDisconnectAndRejectsOtherFiles()
        {
            StartedService service = new StartedService();
            service.Start();
            try
            {
                // Fields are joined by '?', which base64 never contains. The copy has identical
                // content but a different path, and it still gets ERROR~.
                Assert.Equal("OK", Ask("disconnect?" + B64(connFile) + "?" + B64("office") + "?"));
                string other = Path.Combine(dir, "Other.xml");
                File.Copy(connFile, other);
                Assert.StartsWith("ERROR~", Ask("disconnect?" + B64(other) + "?" + B64("office") + "?"));
            }
            finally
            {
                // Runs in finally so the pipe is released even when an assertion fails.
                service.End();
            }
        }

        [Fact]
        public void ParsesMessageAndProfile()
        {
            string message = "connect?" + B64(connFile) + "?" + B64("office") + "?" + B64("ana") + "?" + B64("s3cret");
            ServiceActions actions = new ServiceActions(B64(message), new VpnService().eventLog1);

            // ParseMessage fills the fields from the message. ParseXmlFile then reads that named
            // profile's attributes.
            Assert.True(actions.ParseMessage());
            Assert.Equal(("connect", "office", "ana", "s3cret"), (actions.action, actions.connName, actions.login, actions.pass));
            Assert.True(actions.ParseXmlFile());
            Assert.Equal(("simple", "ssl", "CN=Office CA", "1194", "false"), (actions.auth, actions.vpn, actions.caCert, actions.sslPort, actions.defaultGW));
            Assert.Equal(new object[] { "vpn.example.com:443", "127.0.0.1:8443" }, actions.gateways.ToArray());
            Assert.Equal(new object[] { "10.0.0.0/24" }, actions.routes.ToArray());

            actions.connName = "missing";
            Assert.False(actions.ParseXmlFile());
        }

        [Fact]
        public void AnalysesOpenVpnLogs()
        {
            ServiceActions actions = new ServiceActions("", new VpnService().eventLog1);
            string log = Path.Combine(dir, "office.slog");
            File.WriteAllText(log,
                "OpenVPN 2.4.9 x86_64-w64-mingw32\n" +
                "Set TAP-Windows TUN subnet mode network/local/netmask = 10.8.0.0/10.8.0.6/255.255.255.0 [SUCCEEDED]\n" +
                "Initialization Sequence Completed\n");

            Dictionary<string, string> result = actions.AnalysisLogFile(ref log);
            Assert.Equal("OK", result["status"]);
            Assert.Equal("10.8.0.1", result["serverAuth"]);
            Assert.Equal("10.8.0.6/24", result["virtualAdd"]);

            // This log never reaches "Initialization Sequence Completed".
            File.WriteAllText(log, "OpenVPN 2.4.9 x86_64-w64-mingw32\nUDP link remote: [AF_INET]192.0.2.1:1194\n");
            Assert.Equal("INDETERMINATE", actions.AnalysisLogFile(ref log)["status"]);

            File.WriteAllText(log, "AUTH: Received control message: AUTH_FAILED\nSIGTERM[soft,auth-failure] received, process exiting\n");
            result = actions.AnalysisLogFile(ref log);
            Assert.Equal("ERROR", result["status"]);
            Assert.Contains("AUTH_FAILED", result["preservLog"]);
        }

        [Fact]
        public void ValidatesNamesAndFiles()
        {
            Validate v = new Validate();
            // Check picks its rule by name. Angle brackets, empty input, null and an unknown rule
            // name all fail.
            Assert.True(v.Check("name+space", "Main office_2-b"));
            Assert.False(v.Check("name+space", "< >"));
            Assert.False(v.Check("name+space", ""));
            Assert.False(v.Check("name+space", null));
            Assert.False(v.Check("unknown", "abc"));
            // The full path passes. A bare file name and an absent Other.xml both fail.
            Assert.True(v.Check("connectionsURI", connFile));
            Assert.False(v.Check("connectionsURI", "Connections.xml"));
            Assert.False(v.Check("connectionsURI", Path.Combine(dir, "Other.xml")));
        }

        [Fact]
        public void ValidatesAddresses()
        {
            Validate v = new Validate();
            // Octets run from 0 to 255 and ports from 1 to 65535. An underscore makes a host name
            // fail.
            Assert.True(v.IsIPv4("192.168.0.254"));
            Assert.False(v.IsIPv4("256.1.1.1"));
            Assert.True(v.Check("gateway", "vpn-1.example.com"));
            Assert.False(v.Check("gateway", "999.1.1.1"));
            Assert.False(v.Check("gateway", "bad_host"));
            Assert.True(v.Check("port", "65535"));
            Assert.False(v.Check("port", "0"));
            Assert.False(v.Check("port", "65536"));
            // gateway+port needs the ":port", and network needs a "/prefix" of at most 32.
            Assert.True(v.Check("gateway+port", "10.1.1.1:443"));
            Assert.False(v.Check("gateway+port", "10.1.1.1"));
            Assert.True(v.Check("network", "10.0.0.0/24"));
            Assert.False(v.Check("network", "10.0.0.0/33"));
            Assert.False(v.Check("network", "10.0.0.0"));
        }

        [Fact]
        public void TranslatesMasksAndFindsNetworks()
        {
            // Converts in both directions. A non-contiguous mask or a prefix above 32 gives an
            // empty string.
            Assert.Equal("24", Common.TranslateMask("255.255.255.0"));
            Assert.Equal("255.255.255.0", Common.TranslateMask("24"));
            Assert.Equal("0", Common.TranslateMask("0.0.0.0"));
            Assert.Equal("", Common.TranslateMask("255.0.255.0"));
            Assert.Equal("", Common.TranslateMask("33"));
            Assert.Equal("10.8.0.1", Common.GetNetwork("10.8.0.6", "24"));
            Assert.Equal("172.16.0.1", Common.GetNetwork("172.16.40.2", "16"));
            Assert.Equal("", Common.GetNetwork("10.8.0.6", "40"));
            Assert.Equal("", Common.GetNetwork("not an ip", "24"));
        }
    }
}
