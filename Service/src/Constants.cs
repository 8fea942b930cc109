/*
 * Holds the static paths, names and file extensions that the service shares, with the file paths
 * built by appending names to the install or per-user directories.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Service
{
    class Constants
    {

        public static string corpDir = @"C:\Program Files (x86)\Vellavex\";

        /// <summary>
        /// Static fields are initialized in textual order, so corpDir must stay above this line. If
        /// it were moved below, it would still be null here and appDir would be just "Client\".
        /// </summary>
        public static string appDir = Constants.corpDir + @"Client\";

        /// <summary>
        /// Resolved once, when the type is initialized, for the account that the process runs
        /// under.
        /// </summary>
        public static string userDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Vellavex\Client\";

        public static string agent = "Vellavex Client/1.2";

        public static string nameClient = "Vellavex Client";

        public static string nameService = "Vellavex Service";

        public static string nameVpnSSlService = "bbvpnssl";

        public static string nameVpnIpsec = "Vellavex IPsec";

        public static string namedPipe = "VellavexServicePipe";

        public static string xmlConnection = Constants.userDir + "Connections.xml";

        public static string xmli18n = Constants.appDir + "i18n.xml";

        public static string xmli18nPT = Constants.appDir + "i18n_ptBR.xml";

        public static string xmli18nEN = Constants.appDir + "i18n_en.xml";

        public static string rasphonepbk = Constants.userDir + "rasphone.pbk";

        /// <summary>
        /// ServiceActions appends these extensions to a Base64-encoded connection name to name the
        /// files it writes for each connection.
        /// </summary>
        public static string extensionCA = ".ca";

        public static string extensionPem = ".pem";

        public static string extensionPass = ".pass";

        public static string extensionSslLog = ".slog";

    }
}
