/*
 * Carries out one connect or disconnect request for a VPN profile, keeping the request and profile
 * data in the public fields of a single instance. The expected call order is ParseMessage to
 * decode the request, then ParseXmlFile to load the named connection, then ExecuteAction to
 * dispatch by VPN type and action. SSL connections start an external executable with generated CA,
 * credential and log files, then poll that log through AnalysisLogFile. IPsec connections write a
 * phonebook entry and dial it through DotRas. Results reach the caller in the response field,
 * formatted as status~address~server:port~log, while details go to the event log.
 */
using DotRas;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;

namespace Service
{
    class ServiceActions
    {
        /// <summary>
        /// Set by SSLConnect to the started process, which is killed if the connection is not
        /// confirmed.
        /// </summary>
        public Process vpnProcess;

        /// <summary>
        /// Every Log call writes here, so it must be assigned before any method that logs runs.
        /// </summary>
        public EventLog eventLog1;

        /// <summary>
        /// Base64 of the whole request, decoded by ParseMessage.
        /// </summary>
        public string msg = "";

        /// <summary>
        /// Holds "OK" after a disconnect; after a connect it holds four '~'-separated parts:
        /// status, virtual address, server:port and log text.
        /// </summary>
        public string response = "";

        public string login = "";

        public string pass = "";

        public string action = "";

        public string connFile = "";

        public string connName = "";

        public string auth = "";

        /// <summary>
        /// Certificate subject from the profile, compared exactly with Subject in the LocalMachine
        /// My store.
        /// </summary>
        public string ucert = "";

        /// <summary>
        /// Optional sixth request field holding certificate text. SSL writes it to one file passed
        /// as both cert and key; IPsec imports it into the machine store.
        /// </summary>
        public string rawucert = "";

        public string ucertFile = "";

        /// <summary>
        /// Subject of the CA that WriteCAFile looks up in the LocalMachine Root store.
        /// </summary>
        public string caCert = "";

        public string caFile = "";

        public string credentialfile = "";

        public string logfile = "";

        public string vpn = "";

        /// <summary>
        /// Network found from the SSL log, or Common.TestAllNetworks result for IPsec; used as the
        /// gateway of static routes.
        /// </summary>
        public string vpnServer = "";

        public string vpnGateway = "";

        public string virtualAdd = "";

        /// <summary>
        /// Taken from the vpnssl_port attribute; SSLConnect accepts it only as a non-zero unsigned
        /// 16-bit number.
        /// </summary>
        public string sslPort = "";

        /// <summary>
        /// Compared as the strings "true" and "false": "false" enables static routes and "true"
        /// sends all traffic through the tunnel.
        /// </summary>
        public string defaultGW = "";

        /// <summary>
        /// Current gateway as "host:port", overwritten on each loop pass, so after a loop it names
        /// the last gateway tried.
        /// </summary>
        public string serverPort = "";

        /// <summary>
        /// Filtered log lines joined by '^', rebuilt on every AnalysisLogFile call.
        /// </summary>
        public string preservLog = "";

        public string rasphonepbk = "";

        /// <summary>
        /// Gateway strings from the profile, tried in document order.
        /// </summary>
        public ArrayList gateways = new ArrayList();

        /// <summary>
        /// "network/prefix" strings added as static routes after an SSL or IPsec connect succeeds.
        /// </summary>
        public ArrayList routes = new ArrayList();

        private int vpnsslTimeout = 60;

        /// <summary>
        /// eventLog1 stays null with this constructor, so Log would throw until it is assigned.
        /// </summary>
        public ServiceActions()
        {
        }

        public ServiceActions(string msg, EventLog eventLog1)
        {
            this.eventLog1 = eventLog1;
            this.msg = msg;
        }

        /// <summary>
        /// SSL disconnect returns straight from the first block. A profile with vpn "ssl" and auth
        /// "legacy" reaches both connect branches, and the IPsec result then replaces the SSL one
        /// in success.
        /// </summary>
        internal bool ExecuteAction()
        {
            bool success = false;
            if (vpn == "ssl")
            {
                if (action == "connect")
                {
                    success = VPNSSLConnect();
                }
                if (action == "disconnect")
                {
                    return VPNSSLDisconnect();
                }
            }

            if (vpn == "ipsec" || auth == "legacy")
            {
                if (action == "connect")
                {
                    success = VPNIPsecConnect();
                }
                if (action == "disconnect")
                {
                    return VPNIPsecDisconnect();
                }
            }

            // Routes are added only when defaultGW is exactly "false"; a null or "true" value
            // skips them.
            if (success && routes.Count > 0 && defaultGW == "false")
            {
                foreach (string row in routes)
                {
                    string[] network = row.Split('/');

                    if(network.Length > 1)
                    {
                        string mask = Common.TranslateMask(network[1]);
                        IPAddress routeNetwork, routeMask, routeGateway;
                        if (!IPAddress.TryParse(network[0], out routeNetwork) || !IPAddress.TryParse(mask, out routeMask) || !IPAddress.TryParse(vpnServer, out routeGateway))
                        {
                            Log("Invalid static route " + row);
                            continue;
                        }
                        Log("Added static route " + network[0] + " to " + vpnServer);
                        string args = "ADD " + routeNetwork.ToString() + " MASK " + routeMask.ToString() + " " + routeGateway.ToString();
                        // route.exe is started without waiting, so a failed route does not change
                        // the returned result.
                        System.Diagnostics.Process.Start("route.exe", args);

                    }
                }
            }

            return success;
        }

        internal bool ParseMessage()
        {
            bool valid = false;
            // The outer Base64 decodes to a UTF-8 string split on '?'. Each field after the action
            // is itself Base64, so values may contain '?'. Bad Base64 throws FormatException,
            // which this method does not catch.
            string[] messageAr = Encoding.UTF8.GetString(System.Convert.FromBase64String(msg)).Split('?');
            if(messageAr.Length > 0)
            {
                action = messageAr[0];
                // Connect needs the action plus four fields (file, name, login, password); a sixth
                // field is the optional user certificate.
                if (action == "connect" && messageAr.Length > 4)
                {
                    connFile =      Encoding.UTF8.GetString(System.Convert.FromBase64String(messageAr[1]));
                    connName =      Encoding.UTF8.GetString(System.Convert.FromBase64String(messageAr[2]));
                    login =         Encoding.UTF8.GetString(System.Convert.FromBase64String(messageAr[3]));
                    pass =          Encoding.UTF8.GetString(System.Convert.FromBase64String(messageAr[4]));
                    if (messageAr.Length > 5)
                    {
                        rawucert = Encoding.UTF8.GetString(System.Convert.FromBase64String(messageAr[5]));
                    }

                    Validate val = new Validate();
                    // Only the connection file path is validated; the name and credentials are
                    // accepted as decoded.
                    if(val.Check("connectionsURI", connFile))valid = true;
                }
                else if (action == "disconnect")
                {
                    connFile =      Encoding.UTF8.GetString(System.Convert.FromBase64String(messageAr[1]));
                    connName =      Encoding.UTF8.GetString(System.Convert.FromBase64String(messageAr[2]));

                    Validate val = new Validate();
                    if (val.Check("connectionsURI", connFile)) valid = true;
                }
            }
            return valid;
        }

        /// <summary>
        /// Reads the connection whose name attribute equals connName. Missing attributes become
        /// null through ?., and a later Length on a null field throws inside the try and returns
        /// false.
        /// </summary>
        internal bool ParseXmlFile()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(connFile);
                gateways.Clear();
                routes.Clear();
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (node.Name == "connection")
                    {
                        // If several connections share the name, later ones overwrite the
                        // attributes and append more gateways and routes.
                        if(node.Attributes["name"]?.InnerText == connName)
                        {
                            auth =          node.Attributes["auth"]?.InnerText;
                            ucert =         node.Attributes["ucert"]?.InnerText;
                            caCert =        node.Attributes["cacert"]?.InnerText;
                            vpn =           node.Attributes["vpn"]?.InnerText;
                            sslPort =       node.Attributes["vpnssl_port"]?.InnerText;
                            defaultGW =     node.Attributes["defaultgw"]?.InnerText;

                            foreach (XmlNode subnode in node.ChildNodes)
                            {
                                // parse gateways
                                if (subnode.Name == "gateways")
                                {
                                    foreach (XmlNode subnode2 in subnode.ChildNodes)
                                    {
                                        if (subnode2.Name == "gateway")
                                        {
                                            // A gateway element without a value attribute adds a
                                            // null entry.
                                            gateways.Add(subnode2.Attributes["value"]?.InnerText);
                                        }
                                    }
                                }

                                // parse routes
                                if (subnode.Name == "routes")
                                {
                                    foreach (XmlNode subnode2 in subnode.ChildNodes)
                                    {
                                        if (subnode2.Name == "route")
                                        {
                                            routes.Add(subnode2.Attributes["value"]?.InnerText);
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
                // A profile needs auth, vpn and at least one gateway; SSL also needs a CA subject.
                if (auth.Length < 1 || vpn.Length < 1 || gateways.Count < 1)
                {
                    return false;
                }

                if (vpn == "ssl" && caCert.Length < 1)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gateways are tried in order, and the first SSLConnect result of 0 ends the loop with
        /// success. One gateway failing validation aborts the loop, even if later gateways are
        /// valid.
        /// </summary>
        internal bool VPNSSLConnect()
        {
            Validate val = new Validate();
            foreach (string gateway in gateways)
            {
                serverPort = gateway;
                if (!val.Check("gateway+port", serverPort))
                {
                    Log("Invalid VPN-SSL gateway " + serverPort);
                    return false;
                }

                if (SSLConnect() == 0)
                {
                    return true;
                }
                else
                {
                    Log("Error connecting VPN " + vpn.ToUpper() + " ["+serverPort.Split(':')[0]+"]");
                }
            }
            Log("Error connecting profile " + connName + " [" + string.Join(", ", gateways.ToArray()) + "]");
            return false;
        }

        /// <summary>
        /// Stops the SSL service, resets the TAP adapter, then deletes the host route to each
        /// gateway address. Errors are logged, and the method reports success in every case.
        /// </summary>
        internal bool VPNSSLDisconnect()
        {
            try
            {
                Common.KillService(Constants.nameVpnSSlService);

                // WMI lists only adapters that have a connection ID. An adapter whose Name matches
                // exactly is disabled, then enabled after a one-second pause.
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapter");
                mc
                    .GetInstances()
                    .OfType<ManagementObject>()
                    .Where(mObj => !string.IsNullOrEmpty(mObj["NetConnectionID"] as string))
                    .ToList()
                    .ForEach(mObj =>
                    {
                        if (mObj["Name"].Equals("TAP-Windows Adapter V9"))
                        {
                            mObj.InvokeMethod("Disable", null);
                            System.Threading.Thread.Sleep(1000);
                            mObj.InvokeMethod("Enable", null);
                        }
                    });

                // remover rotas
                Validate val = new Validate();
                foreach (string server in gateways)
                {
                    serverPort = server;
                    // Host names resolve through DNS, and a route is deleted for each address. A
                    // lookup failure falls to the outer catch and skips the remaining gateways.
                    string serverGW = serverPort.Split(':')[0];
                    if (val.IsIPv4(serverGW))
                    {
                        // delete static route
                        try
                        {
                            System.Diagnostics.Process.Start("cmd", "/C route.exe DELETE " + serverGW);
                        }
                        catch(Exception te)
                        {
                            Log(te.Message);
                        }

                    }
                    else {
                        // delete static route
                        foreach (IPAddress currentAddress in System.Net.Dns.GetHostAddresses(serverGW))
                        {
                            try
                            {
                                System.Diagnostics.Process.Start("cmd", "/C route.exe DELETE " + currentAddress.ToString());
                            }
                            catch (Exception te)
                            {
                                Log(te.Message);
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Log(e.Message);
            }
            response = "OK";
            return true;
        }

        internal bool VPNIPsecConnect()
        {

            Validate val = new Validate();
            foreach (string gateway in gateways)
            {
                serverPort = gateway;
                if (!val.Check("gateway+port", serverPort))
                {
                    Log("Invalid VPN-SSL gateway " + serverPort);
                    return false;
                }

                try
                {
                    // Hangs up any existing entry before each dial so that every gateway attempt
                    // starts without an active connection.
                    VPNIPsecDisconnect();
                }
                catch { }

                if (IPsecConnect() == 0)
                {
                    return true;
                }
                else
                {
                    Log("Error connecting VPN " + vpn.ToUpper() + " [" + serverPort.Split(':')[0] + "]");
                }
            }
            Log("Error connecting profile " + connName + " [" + string.Join(", ", gateways.ToArray()) + "]");
            return false;
        }

        internal bool VPNIPsecDisconnect()
        {
            try
            {
                IEnumerable<RasConnection> rasconnections = RasConnection.GetActiveConnections();
                // With no matching connection, FirstOrDefault gives null and HangUp throws; the
                // empty catch swallows this, so the result is "OK" either way.
                rasconnections.Where(c => c.EntryName == Constants.nameVpnIpsec).FirstOrDefault().HangUp();
            }
            catch { }
            response = "OK";
            return true;
        }

        /// <summary>
        /// Returns 0 on success, -4 when setup fails before launch, and -1 when the connection is
        /// not confirmed or the adapter query throws.
        /// </summary>
        internal int SSLConnect()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapter");
            mc
                .GetInstances()
                .OfType<ManagementObject>()
                .Where(mObj => !string.IsNullOrEmpty(mObj["NetConnectionID"] as string))
                .ToList()
                .ForEach(mObj =>
                {
                    if (mObj["Name"].Equals("TAP-Windows Adapter V9"))
                    {
                        mObj.InvokeMethod("Disable", null);
                        System.Threading.Thread.Sleep(1000);
                        mObj.InvokeMethod("Enable", null);
                    }
                });

            // vars
            string[] serverAr = serverPort.Split(':');
            string server = serverAr[0];
            // The gateway's own port is used only in the response; the process connects on
            // sslPort.
            string port = serverAr[1];

            ushort sslPortNumber;
            // NumberStyles.None rejects signs and spaces. "1194" passes, while " 443", "0" and
            // "70000" are refused.
            if (!ushort.TryParse(sslPort, NumberStyles.None, CultureInfo.InvariantCulture, out sslPortNumber) || sslPortNumber == 0)
            {
                Log("Invalid VPN-SSL port " + sslPort);
                return -4;
            }

            // write ca file
            caFile = WriteCAFile();
            // WriteCAFile returns "" when caCert is null, when no Root certificate matches, or on
            // error.
            if (caFile.Length < 1)
            {
                Log("Error write ca file. Check write permission file or directory " + caFile);
                return -4;
            }

            // Define user certificate file
            ucertFile = connFile.Replace("Connections.xml", Convert.ToBase64String(Encoding.UTF8.GetBytes(connName)) + Constants.extensionPem);
            // Files left from an earlier attempt are removed first; deletion errors are ignored.
            try
            {
                File.Delete(ucertFile);
            }
            catch { }

            // write user/pass file
            credentialfile = connFile.Replace("Connections.xml", Convert.ToBase64String(Encoding.UTF8.GetBytes(connName)) + Constants.extensionPass);
            try
            {
                File.Delete(credentialfile);
            }
            catch { }


            // define log file
            logfile = connFile.Replace("Connections.xml", Convert.ToBase64String(Encoding.UTF8.GetBytes(connName)) + Constants.extensionSslLog);
            try
            {
                File.Delete(logfile);
            }
            catch { }

            // Login on the first line and password on the second, written as a hidden file.
            string SSLLogin = this.login + "\n" + this.pass;
            File.WriteAllText(credentialfile, SSLLogin);
            File.SetAttributes(credentialfile, FileAttributes.Hidden);


            // vpn-ssl process params
            var binPath = Constants.appDir + Constants.nameVpnSSlService + ".exe";
            if (!File.Exists(binPath))
            {
                Log("File not exists (" + binPath + "). Reinstall or repair instalation");
                return -4;
            }

            // Options end in a space so they can be appended in sequence. Paths are quoted so that
            // spaces in directory names such as Program Files survive.
            string sslconcat = "--client --dev tun --proto udp --resolv-retry infinite --connect-retry-max 2 --cipher AES-128-CBC --comp-lzo --auth SHA256 --persist-tun --persist-key --explicit-exit-notify 3 --nobind --suppress-timestamps ";
            sslconcat += "--verb 3 ";
            sslconcat += "--ca \""+ caFile + "\" ";
            sslconcat += "--remote \"" + server + "\" ";
            sslconcat += "--port \"" + sslPort + "\" ";
            sslconcat += "--auth-user-pass \"" + credentialfile + "\" ";
            sslconcat += "--log \"" + logfile + "\" ";
            // The same file is passed for both cert and key, so rawucert has to contain both.
            if(rawucert.Length > 0)
            {
                // write user certificate file
                File.WriteAllText(ucertFile, rawucert);
                sslconcat += "--cert \"" + ucertFile + "\" ";
                sslconcat += "--key \"" + ucertFile + "\" ";
            }
            if (defaultGW == "true") 
                sslconcat += "--redirect-gateway def1 ";

            var options = new ProcessStartInfo
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = binPath,
                Arguments = sslconcat,
                WorkingDirectory = Constants.corpDir,
                UseShellExecute = false
            };

            Log("Try connect vpn in " + server +":" + sslPort + "");
            vpnProcess = Process.Start(options);

            // Waits 8 seconds, then polls the log up to 10 times at 2-second intervals, about 28
            // seconds at most. INDETERMINATE keeps polling, while ERROR or OK stops.
            Thread.Sleep(8000);
            try
            {
                File.SetAttributes(logfile, FileAttributes.Hidden);
            }
            catch { }

            string status = "ERROR";
            for (int i = 10; i > 0; i--)
            {
                var analysis = AnalysisLogFile(ref logfile);
                if (analysis.ContainsKey("status") && analysis["status"] != "INDETERMINATE")
                {
                    if (analysis["status"] == "ERROR")
                    {
                        break;
                    }
                    if (analysis["status"] == "OK")
                    {
                        status = analysis["status"];
                        // serverAuth becomes the gateway that ExecuteAction uses for static
                        // routes.
                        vpnServer = analysis["serverAuth"];
                        virtualAdd = analysis["virtualAdd"];
                        break;
                    }
                }
                Thread.Sleep(2000);
            }

            // remover arquivos temporarios
            try { File.Delete(caFile); } catch { }
            try { File.Delete(ucertFile); } catch { }
            try { File.Delete(credentialfile); } catch { }
            try { File.Delete(logfile); } catch { }

            if (status == "OK")
            {
                Log("Vpn SSL connect SUCCESS in " + server +":"+ sslPort);
                response = status + "~" + virtualAdd + "~" + vpnServer + ":" + port + "~" + preservLog;

                return 0;
            }

            // Matar o processo se ele falhar apos algum tempo
            try
            {
                // Exceptions, such as the process having already exited, are ignored.
                vpnProcess.Kill();
                vpnProcess.Close();
            }
            catch { }

            // remover arquivos temporarios
            try { File.Delete(caFile); } catch { }
            try { File.Delete(ucertFile); } catch { }
            try { File.Delete(credentialfile); } catch { }
            try { File.Delete(logfile); } catch { }

            // Blank fields are single spaces, so splitting on '~' still yields four parts.
            response = status + "~ ~ ~" + preservLog;

            Thread.Sleep(1000);
            return -1;
        }

        /// <summary>
        /// Writes a fresh phonebook entry, installs the user certificate if needed, and dials. It
        /// succeeds only when an up interface named after the entry has an address for which
        /// Common.TestAllNetworks returns a non-empty server. Every other outcome that is not a
        /// dial failure ends in the "Invalid empty VPN gateway" response.
        /// </summary>
        internal int IPsecConnect()
        {
            // vars
            string[] serverAr = serverPort.Split(':');
            string server = serverAr[0];
            string port = serverAr[1];

            // adicionar conexao IPsec
            if (IPsecCreateLegacy(server))
            {
                if (rawucert.Length > 0)
                {
                    bool haveCert = false;
                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    var enumerator = store.Certificates.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        // Matching is by exact Subject string against ucert; a match skips the
                        // import.
                        if (enumerator.Current.Subject == ucert)
                        {
                            haveCert = true;
                            break;
                        }
                    }

                    if (!haveCert)
                    {
                        try
                        {
                            X509Certificate2 certificate = new X509Certificate2();
                            // Imported with an empty password into the machine key set, with the
                            // key persisted so it outlives this process.
                            certificate.Import(Encoding.UTF8.GetBytes(rawucert), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                            store.Add(certificate);
                        }
                        catch (Exception e)
                        {
                            Log(e.Message);
                            Log(e.StackTrace);
                            return -1;
                        }
                    }

                    store.Close();
                }

                RasDialer dialer = new RasDialer();
                dialer.EntryName = Constants.nameVpnIpsec;
                dialer.PhoneBookPath = this.rasphonepbk;
                dialer.PhoneNumber = server;
                // Empty credentials are passed; the entry requires machine certificates instead.
                dialer.Credentials = new NetworkCredential("", "");
                RasHandle rasHandle;
                try
                {
                    rasHandle = dialer.Dial();
                    if (rasHandle.IsClosed || rasHandle.IsInvalid)
                    {
                        Log("Error dial VPN-IPsec Legacy. Check CA / user certificate / login / pass");
                        response = "ERROR~ ~ ~Error dial VPN-IPsec Legacy. Check CA / user certificate / login / pass";
                        return -1;
                    }
                }
                catch(Exception e) {
                    Log("Error dial VPN-IPsec Legacy. Check CA / user certificate / login / pass");
                    Log(e.Message);
                    Log(e.StackTrace);
                    response = "ERROR~ ~ ~Error dial VPN-IPsec Legacy. Check CA / user certificate / login / pass";
                    return -1;

                }

                // get virtual IP
                NetworkInterface[] infs = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var inf in infs)
                {
                    // Matches on name or description. If several interfaces are up, the last
                    // match's first unicast address wins.
                    if (inf.Name == Constants.nameVpnIpsec || inf.Description == Constants.nameVpnIpsec)
                    {
                        if (inf.OperationalStatus == OperationalStatus.Up)
                        {
                            if (inf.GetIPProperties().UnicastAddresses.Count > 0)
                            {
                                virtualAdd = inf.GetIPProperties().UnicastAddresses[0].Address.ToString();
                            }
                        }
                    }
                }

                if (virtualAdd.Length > 0)
                {
                    vpnServer = Common.TestAllNetworks(virtualAdd);
                }

                if (vpnServer.Length > 0)
                {

                    Log("Vpn IPSEC connect SUCCESS in " + server + ":" + sslPort);
                    response = "OK~" + virtualAdd + "~" + vpnServer + ":" + port + "~" + "Vpn IPSEC connect SUCCESS in " + server + ":" + sslPort;
                    return 0;
                }


            }

            Log("Invalid empty VPN gateway");
            response = "ERROR~ ~ ~Invalid empty VPN gateway";

            return -1;
        }


        internal bool IPsecCreateLegacy(string server)
        {
            // The phonebook is recreated empty beside the connections file each time, so it holds
            // only this one entry.
            this.rasphonepbk = this.connFile.Replace("Connections.xml", "rasphone.pbk");
            if (File.Exists(this.rasphonepbk))
            {
                File.Delete(this.rasphonepbk);
            }
            File.WriteAllText(this.rasphonepbk, "");

            RasEntry entry = new RasEntry(Constants.nameVpnIpsec);
            entry.PhoneNumber = server;
            entry.Device = RasDevice.Create(Constants.nameVpnIpsec, RasDeviceType.Vpn);
            // The entry allows only IKEv2 and requires machine certificates and data encryption.
            // The default gateway follows defaultGW, and only IPv4 is negotiated.
            entry.VpnStrategy = RasVpnStrategy.IkeV2Only;
            entry.EntryType = RasEntryType.Vpn;
            entry.FramingProtocol = RasFramingProtocol.Ppp;
            entry.CustomAuthKey = 0;
            entry.EncryptionType = RasEncryptionType.Optional;

            entry.Options.IPv6RemoteDefaultGateway = true;
            entry.Options.ModemLights = true;
            entry.Options.PreviewDomain = true;
            entry.Options.PreviewUserPassword = true;
            entry.Options.ReconnectIfDropped = true;
            entry.Options.ShowDialingProgress = true;
            entry.Options.DoNotNegotiateMultilink = true;
            entry.Options.RemoteDefaultGateway = (defaultGW == "true");
            entry.Options.RequireMachineCertificates = true;
            entry.Options.RequireDataEncryption = true;

            entry.NetworkProtocols = new RasNetworkProtocols() { IP = true, IPv6 = false, Ipx = false };

            RasPhoneBook pb = new RasPhoneBook();
            pb.Open(this.rasphonepbk);
            pb.Entries.Add(entry);
            pb.Dispose();

            return true;
        }


        /// <summary>
        /// Exports the Root-store certificate whose Subject equals caCert as DER, Base64-encodes it
        /// on a single line between PEM markers, and writes it as a hidden file. It returns the
        /// path, or "" if nothing is written.
        /// </summary>
        internal string WriteCAFile()
        {
            if (caCert != null)
            {
                try
                {
                    X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);   
                    store.Open(OpenFlags.ReadOnly);

                    var enumerator = store.Certificates.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var x509Certificate2 = enumerator.Current;
                        if (x509Certificate2.Subject == caCert)
                        {
                            var caFilePath = connFile.Replace("Connections.xml", Convert.ToBase64String(Encoding.UTF8.GetBytes(connName)) + Constants.extensionCA);

                            var header = "-----BEGIN CERTIFICATE-----\n";
                            var content = Convert.ToBase64String(x509Certificate2.Export(X509ContentType.Cert));
                            var footer = "\n-----END CERTIFICATE-----\n";

                            if (File.Exists(caFilePath))
                            {
                                File.Delete(caFilePath);
                            }
                            File.WriteAllText(caFilePath, header+content+footer);
                            File.SetAttributes(caFilePath, FileAttributes.Hidden);
                            caFile = caFilePath;

                            store.Close();

                            return caFilePath;
                        }
                    }

                    store.Close();
                }
                catch (Exception ex)
                {
                    // Writes the stack trace directly rather than through Log.
                    eventLog1.WriteEntry(ex.StackTrace);

                    return "";
                }
            }

            return "";
        }

        internal void Debug(int i)
        {
            Log("DEBUG= " + i.ToString());
        }

        internal void Debug(string msg)
        {
            Log("DEBUG= "+msg);
        }

        internal void Log(string msg)
        {
            this.eventLog1.WriteEntry(msg);
        }

        /// <summary>
        /// Opened with FileShare.ReadWrite so the log can be read while the process is still
        /// writing it. A missing or unreadable file yields INDETERMINATE, which lets the caller
        /// keep polling.
        /// </summary>
        internal Dictionary<string, string> AnalysisLogFile(ref string logFile)
        {
            if (!File.Exists(logFile))
            {
                return new Dictionary<string, string> { { "status", "INDETERMINATE" } };
            }
            string status = "INDETERMINATE", sslNetwork = "", sslMask = "", allSsl = "";
            preservLog = "";
            try
            {
                FileStream fs = File.Open(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] b = new byte[4096];
                UTF8Encoding utf8 = new UTF8Encoding(true);

                int read;
                while ((read = fs.Read(b, 0, b.Length)) > 0)
                {
                    allSsl += utf8.GetString(b, 0, read);
                }
                fs.Close();
            }
            catch (Exception e)
            {
                Log(e.StackTrace);
                return new Dictionary<string, string> { { "status", "INDETERMINATE" } };
            }

            string[] allSslAr = allSsl.Split('\n');

            foreach (string line in allSslAr)
            {
                if (line.Contains("Set TAP-Windows") && line.Contains("[SUCCEEDED]") && sslNetwork.Length < 1)
                {
                    string[] lineAr = line.Split('/');
                    if (lineAr.Length > 0)
                    {
                        sslNetwork = lineAr[3];
                        sslMask = lineAr[4].Replace(" [SUCCEEDED]", "").Trim();
                    }
                }
                else if (line.Contains("Initialization Sequence Completed") || line.Contains("Successful ARP Flush on interface"))
                {
                    status = "OK";
                }
                else if (line.Contains("fatal error"))
                {
                    Log("VPN authentication failed. Check credentials and try again.");
                    status = "ERROR";
                }
                else if (line.Contains("AUTH_FAILED"))
                {
                    Log("VPN authentication failed. Check credentials and try again.");
                    status = "AUTH_ERROR";
                }else if (line.Contains("no TAP-Windows"))
                {
                    Log("TAP-Windows adapters not found. Reinstall ou repair instalation.");
                    status = "TAP_ERROR";
                }
                // Noise lines are dropped; all other lines, status lines included, are kept with
                // '^' as the separator.
                if (!line.Contains("WARNING:") && !line.Contains("mingw") && !line.Contains("ROUTE:") && !line.Contains("Windows version") && !line.Contains("library versions"))
                {
                    preservLog += line.Trim() + "^";
                }
            }
            if (preservLog.Length > 0)
            {
                preservLog = preservLog.Remove(preservLog.Length - 1);
            }
            // OK counts only with both an address and a mask, and with Common.GetNetwork returning
            // a non-empty network; otherwise the result is ERROR.
            if (status == "OK" && sslNetwork.Length > 0 && sslMask.Length > 0)
            {
                string mask = Common.TranslateMask(sslMask);
                string net = Common.GetNetwork(sslNetwork, mask);
                if (net.Length > 0)
                {
                    return new Dictionary<string, string> { { "status", "OK" }, { "serverAuth", net }, { "virtualAdd", sslNetwork +"/"+ mask }, {"preservLog", preservLog } };
                }else
                {
                    return new Dictionary<string, string> { { "status", "ERROR" }, {"preservLog", preservLog }};
                }
            }
            else
            {
                Log(preservLog.Replace("^", "\n"));
                // AUTH_ERROR and TAP_ERROR are reported as ERROR; INDETERMINATE passes through.
                // The kept log is written to the event log on every such poll.
                return new Dictionary<string, string> { { "status", (status == "INDETERMINATE") ? status : "ERROR" }, { "preservLog", preservLog } };
            }
        }

    }
}
