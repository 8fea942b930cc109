/*
 * Keeps connection profiles as <connection> elements under the root of the XML file at
 * Constants.xmlConnection, held in one XmlDocument that the constructor loads. Readers walk the
 * root's children in document order, skip any node not named connection, and match on the name
 * attribute. Gateways and routes are nested lists, returned either as a List or as a comma-joined
 * string. Writers change the in-memory document and then save it to the same path, and most of
 * them reload it afterwards. Import validates an external XML string, including lookups in Windows
 * certificate stores, before it appends anything, and Export builds a one-connection document in
 * the shape Import reads.
 */
namespace Interface.Controller
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;

    /// <summary>
    /// Connections helper.
    /// </summary>
    public class Connections
    {
        /// <summary>
        /// Xml doc
        /// </summary>
        private XmlDocument doc;

        #region Connections

        /// <summary>
        /// Loads the connections.
        /// </summary>
        public Connections()
        {
            // The file is read at once, so a missing or malformed file throws out of the
            // constructor, and no instance exists without a loaded document.
            this.Load();
        }

        /// <summary>
        /// Loads the configuration.
        /// </summary>
        public void Load()
        {
            // A new XmlDocument replaces the old one, so any XmlNode taken before a reload belongs
            // to the discarded document.
            this.doc = new XmlDocument();
            // Each later save writes back to this same path, so the file and the field stay
            // paired.
            this.doc.Load(Constants.xmlConnection);
        }

        /// <summary>
        /// Gets all connection names.
        /// </summary>
        /// <returns>A list of all connection names.</returns>
        public List<string> GetNames()
        {
            List<string> listNames = new List<string>();
            // Only direct children of the root are examined; connection elements nested deeper are
            // never seen by any method here.
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                // A connection without a name attribute adds null, so the list length always
                // equals the number of connection elements.
                string name = node.Attributes["name"]?.InnerText;
                listNames.Add(name);
            }

            return listNames;
        }

        /// <summary>
        /// Gets the last used connection by the user.
        /// </summary>
        /// <returns>The last connection used.</returns>
        public string GetLast()
        {
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                string name = node.Attributes["name"]?.InnerText;
                // The first connection whose last attribute is exactly "true" wins. The comparison
                // is case-sensitive, so "True" does not match.
                if (node.Attributes["last"]?.InnerText == "true")
                {
                    return name;
                }
            }

            // Returns an empty string, not null, when no connection is marked, so callers can test
            // the length.
            return string.Empty;
        }

        /// <summary>
        /// Sets a value for a connection.
        /// </summary>
        /// <param name="connName">Name of the connection.</param>
        /// <param name="attr">The subkey and attribute modifying.</param>
        /// <param name="value">The value to change.</param>
        public void SetValue(string connName, string attr, string value)
        {
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                // Every connection carrying this name is updated, not only the first, because the
                // loop has no break.
                if (node.Attributes["name"]?.InnerText != connName)
                {
                    continue;
                }

                // The attribute is added if the connection does not have it yet, so attr can
                // introduce a new attribute name.
                this.UpdateOrCreate(node, attr, value);
                // The file is written and the document reloaded after each matching connection.
                this.doc.Save(Constants.xmlConnection);
                this.Load();
            }
        }

        /// <summary>
        /// Sets a value for all connections.
        /// </summary>
        /// <param name="attr">The subkey and attribute modifying.</param>
        /// <param name="value">The value to change.</param>
        public void SetAllValue(string attr, string value)
        {
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                // Every connection element gets the same attribute value, whatever its name.
                this.UpdateOrCreate(node, attr, value);
                // The file is saved once per connection. Unlike SetValue, nothing is reloaded, so
                // the field keeps the same document object.
                this.doc.Save(Constants.xmlConnection);
            }
        }

        /// <summary>
        /// Gets a connection value.
        /// </summary>
        /// <param name="connName">The connection name.</param>
        /// <param name="key">The attribute name.</param>
        /// <returns>The value of the attribute name.</returns>
        public string GetValue(string connName, string key)
        {
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                if (node.Attributes["name"]?.InnerText == connName)
                {
                    // Null comes back both when the attribute is absent and when no connection
                    // matches, so callers cannot tell the two apart.
                    return node.Attributes[key]?.InnerText;
                }
            }

            // Reached only when no connection has the given name.
            return null;
        }

        /// <summary>
        /// Gets all values from the specified connection string.
        /// </summary>
        /// <param name="connName">Name of the connection.</param>
        /// <returns>A dictionary with all of the values.</returns>
        public Dictionary<string, string> GetAllValues(string connName)
        {
            Dictionary<string, string> vals = new Dictionary<string, string>();
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                if (node.Attributes["name"]?.InnerText == connName)
                {
                    // A fixed set of ten keys is filled whatever attributes the element has; a
                    // missing attribute gives a null value, not a missing key.
                    vals.Add("name", connName);
                    vals.Add("auth", node.Attributes["auth"]?.InnerText);
                    vals.Add("ucert", node.Attributes["ucert"]?.InnerText);
                    vals.Add("cacert", node.Attributes["cacert"]?.InnerText);
                    vals.Add("vpn", node.Attributes["vpn"]?.InnerText);
                    vals.Add("vpnssl_port", node.Attributes["vpnssl_port"]?.InnerText);
                    vals.Add("defaultgw", node.Attributes["defaultgw"]?.InnerText);
                    vals.Add("last", node.Attributes["last"]?.InnerText);
                    // Gateways and routes are fetched by name through the string helpers, which
                    // scan the document again and join the values with commas.
                    vals.Add("gateways", this.GetGatewaysStr(connName));
                    vals.Add("routes", this.GetRoutesStr(connName));
                    // Only the first connection with this name is read.
                    break;
                }
            }

            // vals stays empty only when no connection matched, so null here means the name was
            // not found.
            if (vals.Count > 0)
            {
                return vals;
            }

            return null;
        }

        /// <summary>
        /// Gets the gateways as a list.
        /// </summary>
        /// <param name="name">Name of connection.</param>
        /// <returns>The list of gateways.</returns>
        public List<string> GetGateways(string name)
        {
            List<string> gateways = new List<string>();
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                if (node.Attributes["name"]?.InnerText != name)
                {
                    continue;
                }

                // The gateways children of every matching connection are collected, so duplicate
                // names or several gateways elements merge into one list.
                foreach (XmlNode splitNode in node.ChildNodes)
                {
                    if (splitNode.Name != "gateways")
                    {
                        continue;
                    }

                    foreach (XmlNode gateway in splitNode.ChildNodes)
                    {
                        if (gateway.Name == "gateway")
                        {
                            // A gateway element without a value attribute adds null to the list.
                            gateways.Add(gateway.Attributes["value"]?.InnerText);
                        }
                    }
                }
            }

            return gateways;
        }

        /// <summary>
        /// Gets the gateways as a string list.
        /// </summary>
        /// <param name="name">The connection name.</param>
        /// <returns>A comma seperated string of gateways.</returns>
        public string GetGatewaysStr(string name)
        {
            string gateways = string.Empty;
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                if (node.Attributes["name"]?.InnerText != name)
                {
                    continue;
                }

                foreach (XmlNode splitNode in node.ChildNodes)
                {
                    if (splitNode.Name != "gateways")
                    {
                        continue;
                    }

                    foreach (XmlNode gate in splitNode.ChildNodes)
                    {
                        if (gate.Name != "gateway")
                        {
                            continue;
                        }

                        // Each value is followed by a comma, and a missing value adds an empty
                        // segment followed by a comma.
                        gateways += $"{gate.Attributes["value"]?.InnerText},";
                    }
                }
            }

            if (gateways.Length > 0)
            {
                // Values "a:443" and "b" build "a:443,b,", and dropping the last character gives
                // "a:443,b". This is the same comma form Save and UpdateOrCreateList split.
                return gateways.Remove(gateways.Length - 1);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the routes as a list.
        /// </summary>
        /// <param name="name">Name of connection.</param>
        /// <returns>The list of routes.</returns>
        public List<string> GetRoutes(string name)
        {
            List<string> routes = new List<string>();
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                if (node.Attributes["name"]?.InnerText != name)
                {
                    continue;
                }

                // Works like GetGateways but reads routes/route elements; values from all matching
                // connections are merged.
                foreach (XmlNode splitNode in node.ChildNodes)
                {
                    if (splitNode.Name != "routes")
                    {
                        continue;
                    }

                    foreach (XmlNode route in splitNode.ChildNodes)
                    {
                        if (route.Name == "route")
                        {
                            // A route element without a value attribute adds null.
                            routes.Add(route.Attributes["value"]?.InnerText);
                        }
                    }
                }
            }

            return routes;
        }

        /// <summary>
        /// Gets the routes as a string list.
        /// </summary>
        /// <param name="name">The connection name.</param>
        /// <returns>A comma seperated string of routes.</returns>
        public string GetRoutesStr(string name)
        {
            string routes = string.Empty;
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                if (node.Attributes["name"]?.InnerText != name)
                {
                    continue;
                }

                foreach (XmlNode splitNode in node.ChildNodes)
                {
                    if (splitNode.Name != "routes")
                    {
                        continue;
                    }

                    foreach (XmlNode route in splitNode.ChildNodes)
                    {
                        if (route.Name != "route")
                        {
                            continue;
                        }

                        // Built the same way as in GetGatewaysStr, with one trailing comma per
                        // route.
                        routes += $"{route.Attributes["value"]?.InnerText},";
                    }
                }
            }

            if (routes.Length > 0)
            {
                return routes.Remove(routes.Length - 1);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes the given connection.
        /// </summary>
        /// <param name="name">Name of connection to delete.</param>
        /// <returns>0 if successfully deleted, -1 if not.</returns>
        public int Delete(string name)
        {
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                // Only the first connection with this name is removed, since the method returns
                // inside the loop.
                if (node.Attributes["name"]?.InnerText != name)
                {
                    continue;
                }

                // Delete and return
                node.ParentNode.RemoveChild(node);
                // Saved and reloaded before the log file is touched, so the profile is gone from
                // disk even if the file deletion throws.
                this.doc.Save(Constants.xmlConnection);
                this.Load();

                // Delete user logs if exists;
                string logPath = $"{Constants.userDir}\\{name}.log";
                if (File.Exists(logPath))
                {
                    // The log path is built from the connection name under Constants.userDir with
                    // a backslash separator.
                    File.Delete(logPath);
                }

                return 0;
            }

            // -1 tells the caller no connection had that name, and nothing was written.
            return -1;
        }

        /// <summary>
        /// Saves the given changes to the connection.
        /// </summary>
        /// <param name="name">Name of connection (path or create,).</param>
        /// <param name="data">Data container with all valid data.</param>
        /// <returns>0; success. -1; not found. -2; name exists.</returns>
        public int Save(string name, Dictionary<string, string> data)
        {
            // force is false, so an update whose new name is already taken returns -2.
            return this.Save(name, data, false);
        }

        /// <summary>
        /// Saves the given changes to the connection.
        /// </summary>
        /// <param name="name">Name of connection (path or create,).</param>
        /// <param name="data">Data container with all valid data.</param>
        /// <param name="force">If we should ignore an existing name.</param>
        /// <returns>0; success. -1; not found. -2; name exists.</returns>
        public int Save(string name, Dictionary<string, string> data, bool force)
        {
            // Create a new node.
            if (name == "< >")
            {
                // A name of "< >" selects creation. The element gets an attribute only for each
                // key present in data; other keys are ignored.
                XmlElement entry = this.doc.CreateElement("connection");
                if (data.ContainsKey("name"))
                {
                    // If name exists, return code -2
                    if (this.NameExists(data["name"]))
                    {
                        // Returned before anything is added or saved, so a clash leaves the file
                        // unchanged.
                        return -2;
                    }

                    // Without a "name" key the new connection has no name attribute at all.
                    entry.SetAttribute("name", data["name"]);
                }

                if (data.ContainsKey("auth"))
                {
                    entry.SetAttribute("auth", data["auth"]);
                }

                if (data.ContainsKey("ucert"))
                {
                    entry.SetAttribute("ucert", data["ucert"]);
                }

                if (data.ContainsKey("cacert"))
                {
                    entry.SetAttribute("cacert", data["cacert"]);
                }

                if (data.ContainsKey("vpn"))
                {
                    entry.SetAttribute("vpn", data["vpn"]);
                }

                if (data.ContainsKey("vpnssl_port"))
                {
                    entry.SetAttribute("vpnssl_port", data["vpnssl_port"]);
                }

                if (data.ContainsKey("defaultgw"))
                {
                    entry.SetAttribute("defaultgw", data["defaultgw"]);
                }

                // A new connection never starts as the last used one.
                entry.SetAttribute("last", "false");

                if (data.ContainsKey("gateways"))
                {
                    XmlElement gateways = this.doc.CreateElement("gateways");
                    string[] split = data["gateways"].Split(',');
                    foreach (string gw in split)
                    {
                        XmlElement gate = this.doc.CreateElement("gateway");
                        gate.SetAttribute("value", gw);
                        gateways.AppendChild(gate);
                    }

                    entry.AppendChild(gateways);
                }

                if (data.ContainsKey("routes"))
                {
                    XmlElement routes = this.doc.CreateElement("routes");
                    // Routes are split the same way; with no "routes" key the element gets no
                    // routes list.
                    string[] split = data["routes"].Split(',');
                    foreach (string route in split)
                    {
                        XmlElement r = this.doc.CreateElement("route");
                        r.SetAttribute("value", route);
                        routes.AppendChild(r);
                    }

                    entry.AppendChild(routes);
                }

                // PrependChild puts the new connection first, so GetNames and GetLast see it
                // before older ones.
                this.doc.DocumentElement.PrependChild(entry);
                this.doc.Save(Constants.xmlConnection);
                // Reloading makes the field match the saved file before 0 is returned.
                this.Load();
                return 0;
            }

            // Else, update the existing entry.
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                if (node.Attributes["name"]?.InnerText != name)
                {
                    continue;
                }

                // The edited connection still carries its old name, so saving it without a rename
                // finds that name and returns -2 unless force is true.
                if (this.NameExists(data["name"]) && !force)
                {
                    return -2;
                }

                // Update gateways
                if (data.ContainsKey("gateways"))
                {
                    // Without a "gateways" key the existing gateways list is kept as it is.
                    this.UpdateOrCreateList(node, "gateways", "gateway", data["gateways"]);
                }

                // Update Routes
                if (data.ContainsKey("routes"))
                {
                    this.UpdateOrCreateList(node, "routes", "route", data["routes"]);
                }
                else
                {
                    // Unlike gateways, a missing "routes" key removes the routes list, so a caller
                    // must resend routes to keep them.
                    this.DeleteList(node, "routes");
                }

                // Every attribute is rewritten from data. Missing keys become empty strings, or
                // "no" for vpn and "false" for defaultgw, so a partial dictionary clears fields.
                // The last and lock attributes are left as they were.
                this.UpdateOrCreate(node, "name", data.ContainsKey("name") ? data["name"] : string.Empty);
                this.UpdateOrCreate(node, "auth", data.ContainsKey("auth") ? data["auth"] : string.Empty);
                this.UpdateOrCreate(node, "ucert", data.ContainsKey("ucert") ? data["ucert"] : string.Empty);
                this.UpdateOrCreate(node, "cacert", data.ContainsKey("cacert") ? data["cacert"] : string.Empty);
                this.UpdateOrCreate(node, "vpn", data.ContainsKey("vpn") ? data["vpn"] : "no");
                this.UpdateOrCreate(node, "vpnssl_port", data.ContainsKey("vpnssl_port") ? data["vpnssl_port"] : string.Empty);
                this.UpdateOrCreate(node, "defaultgw", data.ContainsKey("defaultgw") ? data["defaultgw"] : "false");

                this.doc.Save(Constants.xmlConnection);
                this.Load();
                return 0;
            }

            // No connection had the given name, and nothing was saved.
            return -1;
        }

        /// <summary>
        /// Sets the "lock" attribute of all connections to false.
        /// </summary>
        public void UnlockAll()
        {
            foreach (XmlElement node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                // The lock attribute is created if it does not exist, and each connection element
                // ends with lock="false".
                node.SetAttribute("lock", "false");
            }

            // One save and reload after all connections are changed.
            this.doc.Save(Constants.xmlConnection);
            this.Load();
        }

        /// <summary>
        /// Imports connections from xml.
        /// </summary>
        /// <param name="xmlString">The xml to import.</param>
        /// <returns>Returns number of connections imported, 0 if invalid XML, or a negative error code.</returns>
        public int Import(string xmlString)
        {
            // Each child of the root is checked in document order, and all are appended to this.doc
            // once every one has passed; the first connection that fails returns its code at once
            // and leaves this.doc as it was. Codes: 0 unparsable XML, -1 format or value error, -2
            // name already present, -3 name missing, too long or rejected by the "name+space"
            // check, -5 user certificate not installed, -6 CA certificate not installed.
            XmlDocument xDoc = new XmlDocument();
            try
            {
                // Any parse failure returns 0 before anything else runs.
                xDoc.LoadXml(xmlString);
            }
            catch
            {
                return 0;
            }

            int numImports = 0;
            // The fragment belongs to this.doc so its nodes can be appended there later; nothing
            // reaches this.doc until every connection has passed.
            XmlDocumentFragment imported = this.doc.CreateDocumentFragment();
            // Names accepted so far in this import, so two entries with the same name in one file
            // give -2.
            List<string> importedNames = new List<string>();

            // Validate each connection within the file.
            foreach (XmlNode node in xDoc.DocumentElement.ChildNodes)
            {
                // Validate <connection> tag.
                if (node.Name != "connection")
                {
                    // Any other child of the root, such as an XML comment, rejects the whole
                    // import.
                    return -1;
                }

                // A new Validate instance is made for each connection.
                Validate validate = new Validate();
                string name = node.Attributes["name"]?.InnerText;

                // Validate length of name.
                if ((name == null) || (name.Length > 20) || !validate.Check("name+space", name))
                {
                    // A missing name gives -3, and the length limit is tested next: a name of 21
                    // characters gives -3 whatever its characters.
                    return -3;
                }

                // Check if connection name exists already, or comes earlier in this file
                if (this.NameExists(name) || importedNames.Contains(name))
                {
                    return -2;
                }

                string auth = node.Attributes["auth"]?.InnerText;
                string ucert = node.Attributes["ucert"]?.InnerText;
                string cacert = node.Attributes["cacert"]?.InnerText;
                string vpn = node.Attributes["vpn"]?.InnerText;
                string vpnssl_port = node.Attributes["vpnssl_port"]?.InnerText;
                string defaultgw = node.Attributes["defaultgw"]?.InnerText;
                string gateways = string.Empty;
                string routes = string.Empty;

                // Validate the cert.
                bool certExists = false;
                // The user certificate is searched only in the current user's personal store. A
                // match needs the subject string to equal ucert exactly and to contain both "CN="
                // and "@".
                if (ucert != null)
                {
                    try
                    {
                        X509Store x509stor = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        x509stor.Open(OpenFlags.ReadOnly);
                        X509Certificate2Enumerator enu = x509stor.Certificates.GetEnumerator();
                        while (enu.MoveNext())
                        {
                            string subject = enu.Current.Subject;
                            if (subject.Contains("CN=") && subject.Contains("@") && subject == ucert)
                            {
                                certExists = true;
                                x509stor.Close();
                                break;
                            }
                        }

                        x509stor.Close();
                    }
                    catch
                    {
                        certExists = false;
                    }
                }

                // Validate CA Cert
                bool cacertExists = false;
                // The CA certificate is searched in the local machine Root store first, then in
                // the current user Root store. Subjects containing "Microsoft" are skipped in
                // both, so such roots never match.
                if (cacert != null)
                {
                    try
                    {
                        X509Store x509stor = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                        x509stor.Open(OpenFlags.ReadOnly);
                        X509Certificate2Enumerator enu = x509stor.Certificates.GetEnumerator();
                        while (enu.MoveNext())
                        {
                            string subject = enu.Current.Subject;
                            if (subject.Contains("Microsoft"))
                            {
                                continue;
                            }

                            if (subject == cacert)
                            {
                                cacertExists = true;
                                x509stor.Close();
                                break;
                            }
                        }

                        x509stor.Close();
                    }
                    catch
                    {
                        cacertExists = false;
                    }

                    if (!cacertExists)
                    {
                        X509Store x509stor = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                        x509stor.Open(OpenFlags.ReadOnly);
                        X509Certificate2Enumerator enu = x509stor.Certificates.GetEnumerator();
                        while (enu.MoveNext())
                        {
                            string subject = enu.Current.Subject;
                            if (subject.Contains("Microsoft"))
                            {
                                continue;
                            }

                            if (subject == cacert)
                            {
                                cacertExists = true;
                                x509stor.Close();
                                break;
                            }
                        }

                        x509stor.Close();
                    }
                }

                // Loop through gw and routes.
                int valueError = 0;
                // Only gateways and routes children are read. Items without a value attribute are
                // skipped, and each value goes through its Validate rule.
                foreach (XmlNode con in node.ChildNodes)
                {
                    if (con.Name == "gateways")
                    {
                        foreach (XmlNode cs in con.ChildNodes)
                        {
                            if (cs.Attributes["value"] == null)
                            {
                                continue;
                            }

                            if (validate.Check("gateway+port", cs.Attributes["value"]?.InnerText))
                            {
                                gateways += $"{cs.Attributes["value"]?.InnerText},";
                            }
                            else
                            {
                                // A failing value only sets the flag, and the loop goes on, so the
                                // check below decides once after all values are seen.
                                valueError = -1;
                            }
                        }
                    }
                    else if (con.Name == "routes")
                    {
                        foreach (XmlNode cs in con.ChildNodes)
                        {
                            if (cs.Attributes["value"] == null)
                            {
                                continue;
                            }

                            if (validate.Check("network", cs.Attributes["value"]?.InnerText))
                            {
                                routes += $"{cs.Attributes["value"]?.InnerText},";
                            }
                            else
                            {
                                valueError = -1;
                            }
                        }
                    }
                }

                // Any invalid gateway or route rejects the connection with -1.
                if (valueError < 0)
                {
                    return valueError;
                }

                // Trim to right format.
                if (gateways.Length > 0)
                {
                    gateways = gateways.Remove(gateways.Length - 1);
                }
                else
                {
                    // A connection with no accepted gateway is rejected, so gateways are required
                    // while routes may be empty.
                    return -1;
                }

                if (routes.Length > 0)
                {
                    routes = routes.Remove(routes.Length - 1);
                }

                // Validate variables.
                if (!(validate.Check("name+space", name)))
                {
                    return -1;
                }

                // auth must be one of five exact strings; a missing auth attribute is null and
                // fails here.
                if ((auth != "simple") && (auth != "simple_cert") && (auth != "win") && (auth != "win_cert") && (auth != "legacy"))
                {
                    return -1;
                }

                // For the two certificate auth modes, a missing or uninstalled user certificate
                // gives -1 here, so -5 below is reached only for the other modes.
                if ((auth == "simple_cert") || (auth == "win_cert"))
                {
                    if (ucert == null || ucert.Length < 1 || !certExists)
                    {
                        return -1;
                    }
                }

                // A missing vpn attribute fails, because null matches none of the three values.
                if (vpn != "no" && vpn != "ipsec" && vpn != "ssl")
                {
                    return -1;
                }

                // The port is optional. It is checked only when it is present and not empty.
                if (vpnssl_port != null && vpnssl_port.Length > 0 && !validate.Check("port", vpnssl_port))
                {
                    return -1;
                }

                // defaultgw must be exactly "true" or "false"; a missing attribute fails.
                if ((defaultgw != "true") && (defaultgw != "false"))
                {
                    return -1;
                }

                // A user certificate that is named but not found in the store gives its own code.
                if (ucert != null && ucert.Length > 0 && !certExists)
                {
                    return -5;
                }

                // Reject unknown roots
                if (cacert != null && cacert.Length > 0 && !cacertExists)
                {
                    return -6;
                }

                // An SSL VPN requires a CA certificate. The certificate's presence in a store was
                // already checked just above.
                if (vpn == "ssl")
                {
                    if ((cacert == null) || (cacert.Length < 1))
                    {
                        return -1;
                    }
                }

                // Save to file.
                XmlElement newNode = this.doc.CreateElement("connection");
                // The new element is created by this.doc, so it can later be appended there.
                newNode.SetAttribute("name", name);
                newNode.SetAttribute("auth", auth);
                newNode.SetAttribute("ucert", ucert);
                newNode.SetAttribute("cacert", cacert);
                newNode.SetAttribute("vpn", vpn);
                newNode.SetAttribute("vpnssl_port", vpnssl_port);
                newNode.SetAttribute("defaultgw", defaultgw);
                // Imported connections never arrive marked as last used.
                newNode.SetAttribute("last", "false");

                if (gateways.Length > 0)
                {
                    XmlElement gatewayList = this.doc.CreateElement("gateways");
                    // The list is rebuilt from the comma-joined string, with one gateway element
                    // per segment.
                    string[] splitGateways = gateways.Split(',');
                    foreach (string gw in splitGateways)
                    {
                        XmlElement gateway = this.doc.CreateElement("gateway");
                        gateway.SetAttribute("value", gw);
                        gatewayList.AppendChild(gateway);
                    }

                    newNode.AppendChild(gatewayList);
                }

                if (routes.Length > 0)
                {
                    XmlElement routeList = this.doc.CreateElement("routes");
                    string[] splitRoutes = routes.Split(',');
                    foreach (string network in splitRoutes)
                    {
                        XmlElement route = this.doc.CreateElement("route");
                        route.SetAttribute("value", network);
                        routeList.AppendChild(route);
                    }

                    newNode.AppendChild(routeList);
                }

                // Add new entry to the end
                imported.AppendChild(newNode);
                importedNames.Add(name);
                numImports++;
            }

            // Every error return sits above this, so this.doc and the file on disk take the
            // imported connections only after all of them passed.
            this.doc.DocumentElement.AppendChild(imported);
            // Saved and reloaded only after every connection passed, so the return value is the
            // number just appended.
            this.doc.Save(Constants.xmlConnection);
            this.Load();
            return numImports;
        }

        /// <summary>
        /// Exports a connection as xml.
        /// </summary>
        /// <param name="name">Name of connection to export</param>
        /// <returns>Returns the exported xml or an empty string.</returns>
        public string Export(string name)
        {
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                // The name is compared exactly, and the first match is exported.
                string sName = node.Attributes["name"]?.InnerText;
                if (sName != name)
                {
                    continue;
                }

                // The copy is built from this.doc but never attached to it. The last and lock
                // attributes are not copied.
                XmlElement newNode = this.doc.CreateElement("connection");
                newNode.SetAttribute("name", sName);
                newNode.SetAttribute("auth", node.Attributes["auth"]?.InnerText);
                newNode.SetAttribute("ucert", node.Attributes["ucert"]?.InnerText);
                newNode.SetAttribute("cacert", node.Attributes["cacert"]?.InnerText);
                newNode.SetAttribute("vpn", node.Attributes["vpn"]?.InnerText);
                newNode.SetAttribute("vpnssl_port", node.Attributes["vpnssl_port"]?.InnerText);
                newNode.SetAttribute("defaultgw", node.Attributes["defaultgw"]?.InnerText);

                // Loop through configurations.
                foreach (XmlNode config in node.ChildNodes)
                {
                    if (config.Name == "gateways")
                    {
                        // Foreach gateway add it to export
                        XmlElement gateways = this.doc.CreateElement("gateways");
                        foreach (XmlNode gateway in config.ChildNodes)
                        {
                            // Items without a value attribute are left out of the export.
                            if (gateway.Attributes["value"] == null)
                            {
                                continue;
                            }

                            XmlElement gw = this.doc.CreateElement("gateway");
                            gw.SetAttribute("value", gateway.Attributes["value"]?.InnerText);
                            gateways.AppendChild(gw);
                        }

                        newNode.AppendChild(gateways);
                    }

                    if (config.Name == "routes")
                    {
                        // Foreach route add it to export
                        XmlElement routes = this.doc.CreateElement("routes");
                        foreach (XmlNode route in config.ChildNodes)
                        {
                            if (route.Attributes["value"] == null)
                            {
                                continue;
                            }

                            XmlElement rou = this.doc.CreateElement("route");
                            rou.SetAttribute("value", route.Attributes["value"]?.InnerText);
                            routes.AppendChild(rou);
                        }

                        newNode.AppendChild(routes);
                    }
                }

                // Wraps the single connection in a connections root with an XML declaration,
                // matching what Import expects under its root.
                return $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<connections>{newNode.OuterXml}</connections>\n";
            }

            // An empty string means no connection had the name.
            return string.Empty;
        }
        #endregion

        // Private Functions.

        #region Private Functions

        /// <summary>
        /// Checks if the name exists in connections.
        /// </summary>
        /// <param name="name">Name of connection.</param>
        /// <returns>True or false.</returns>
        private bool NameExists(string name)
        {
            foreach (XmlNode node in this.doc.DocumentElement.ChildNodes)
            {
                if (node.Name != "connection")
                {
                    continue;
                }

                // The comparison is exact and case-sensitive. A null name matches a connection
                // that has no name attribute, since both sides are null.
                if (node.Attributes["name"]?.InnerText == name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Updates or creates an attribute of a connection.
        /// </summary>
        /// <param name="node">The connection node.</param>
        /// <param name="key">The attribute key name.</param>
        /// <param name="value">The value to change or add.</param>
        private void UpdateOrCreate(XmlNode node, string key, string value)
        {
            // The attribute is made through this.doc, so the node must belong to the current
            // document.
            if (node.Attributes[key] == null)
            {
                XmlAttribute attr = this.doc.CreateAttribute(key);
                attr.Value = value;
                // A new attribute goes after the existing ones; a present one keeps its position
                // and only its value changes.
                node.Attributes.Append(attr);
            }
            else
            {
                node.Attributes[key].Value = value;
            }
        }

        /// <summary>
        /// Updates or creates a list for a connection.
        /// </summary>
        /// <param name="node">The node parent.</param>
        /// <param name="key">The key, IE "gateways".</param>
        /// <param name="subkey">The subkey, IE gateway.</param>
        /// <param name="value">The gateways/routes to create.</param>
        private void UpdateOrCreateList(XmlNode node, string key, string subkey, string value)
        {
            // The old list is removed first, so the connection keeps a single list element for
            // this key.
            this.DeleteList(node, key);

            XmlElement list = this.doc.CreateElement(key);
            string[] split = value.Split(',');
            foreach (string part in split)
            {
                XmlElement item = this.doc.CreateElement(subkey);
                item.SetAttribute("value", part);
                list.AppendChild(item);
            }

            // The rebuilt list is appended after the connection's other children, so a replaced
            // list moves to the end.
            node.AppendChild(list);
        }

        /// <summary>
        /// Deletes a given gateway container.
        /// </summary>
        /// <param name="node">The node to delete from.</param>
        /// <param name="key">The key, IE "gateways".</param>
        private void DeleteList(XmlNode node, string key)
        {
            if (node.ChildNodes.Count > 0)
            {
                foreach (XmlNode psNode in node.ChildNodes)
                {
                    // Only children named key are removed; the connection's other lists stay.
                    if (psNode.Name != key)
                    {
                        continue;
                    }

                    psNode.ParentNode.RemoveChild(psNode);
                }
            }
        }
        #endregion Private Functions
    }
}
