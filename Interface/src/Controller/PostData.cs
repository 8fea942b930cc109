namespace Interface.Controller
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    /// <summary>
    /// Posts forms to the appliance's authentication page.
    /// </summary>
    public static class PostData
    {
        /// <summary>
        /// Posts data as a form and returns the response body.
        /// </summary>
        /// <param name="request">"url", "certDN" (the client certificate's subject, or empty) and "connName".</param>
        /// <param name="data">The form fields.</param>
        /// <param name="timeoutSeconds">How long the request may take.</param>
        /// <returns>The response body, or the error's message when the request failed.</returns>
        public static string Execute(Dictionary<string, string> request, Dictionary<string, string> data, int timeoutSeconds)
        {
            try
            {
                HttpWebRequest web = (HttpWebRequest)WebRequest.Create(request["url"]);
                web.Method = "POST";
                web.ContentType = "application/x-www-form-urlencoded";
                web.UserAgent = Constants.agent;
                web.Timeout = timeoutSeconds * 1000;
                web.ReadWriteTimeout = timeoutSeconds * 1000;

                // The appliance is reached by its gateway or by its address inside the tunnel, so
                // its certificate is taken as presented.
                web.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;

                if (!string.IsNullOrEmpty(request["certDN"]))
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        if (cert.Subject == request["certDN"])
                        {
                            web.ClientCertificates.Add(cert);
                        }
                    }

                    store.Close();
                }

                string form = string.Join("&", data.Select(field => Uri.EscapeDataString(field.Key) + "=" + Uri.EscapeDataString(field.Value ?? string.Empty)));
                byte[] body = Encoding.UTF8.GetBytes(form);
                web.ContentLength = body.Length;
                using (Stream stream = web.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                using (WebResponse response = web.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                string connName = request != null && request.ContainsKey("connName") ? request["connName"] : string.Empty;
                Log.Write(connName, "[Client] PostData - error: " + e.Message);
                return e.Message;
            }
        }
    }
}
