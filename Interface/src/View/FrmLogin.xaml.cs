/*
 * Runs the client's login window: it signs a user in to a remote authentication daemon over HTTPS,
 * can first bring up a VPN through a local service reached by a named pipe, and then keeps the
 * session alive until logout. ActionLogin or AutoLogin checks the input and calls EventLogin,
 * which builds the request payloads and hands the connection settings to ThreadLogin on a worker
 * thread. ThreadLogin optionally exports a user certificate, asks VpnConnect for a tunnel and
 * tries gateways until one returns a ticket. On success it starts keepTimer, whose ticks run
 * ThreadKeepalive. Logout, exit and keepalive failure all end in AuxLogout or an equivalent UI
 * reset plus VpnDisconnect. Worker threads share connName, authServerPort, vpnType, authType and
 * the postData dictionaries with the UI thread, and they touch controls only through
 * Dispatcher.Invoke.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Globalization;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using Hardcodet.Wpf.TaskbarNotification;
using Interface.View;
using Interface.Controller;

namespace Interface {
    public partial class FrmLogin : Window {

        /// <summary>
        /// Connection store backed by the connections XML file; handlers call Load again before
        /// reading it so they pick up edits made in the manager window.
        /// </summary>
        public Connections conn;
        /// <summary>
        /// Named mutex held for the life of the process so that a second launch detects the first
        /// and shuts itself down.
        /// </summary>
        private readonly Mutex Mutex;
        /// <summary>
        /// Milliseconds that NamedPipeClientStream.Connect waits for the local VPN service before
        /// VpnConnect or VpnDisconnect gives up.
        /// </summary>
        private readonly int pipeTimeout = 5000;
        /// <summary>
        /// Timeout passed to PostData.Execute for login and keepalive requests; logout passes its
        /// own literal 30 instead.
        /// </summary>
        private readonly int httpTimeout = 60;
        /// <summary>
        /// Keepalive period in milliseconds (30000 ms is 30 s) used as the System.Timers.Timer
        /// interval.
        /// </summary>
        private readonly int _interval = 30000;
        XmlDocument doci18n;
        public bool SSOMode = false;
        readonly FrmManager formManager;
        readonly FrmAbout formAbout;
        /// <summary>
        /// UI-thread timer that advances _time by one second per tick and redraws the session
        /// duration label.
        /// </summary>
        DispatcherTimer _timer;
        TimeSpan _time;
        /// <summary>
        /// Connection used by the current session; logout and keepalive read it later, so it must
        /// still name the connection that logged in.
        /// </summary>
        public string connName;
        /// <summary>
        /// Last values read by ActionLogin or AutoLogin; VpnDisconnect decides from these two
        /// whether there is a tunnel to tear down.
        /// </summary>
        string vpnType;
        string authType;
        /// <summary>
        /// Gateway (as configured, possibly host:port) that accepted the login; logout and
        /// keepalive requests are sent only to it.
        /// </summary>
        string authServerPort;
        string virtualIP;
        /// <summary>
        /// Localised message texts, filled by I18n and read by the worker threads for message boxes
        /// and tray balloons.
        /// </summary>
        string strWarning = "";
        string strInvalidConnection = "";
        string strInvalidLogin = "";
        string strInvalidPassword = "";
        string strConnectionFailed = "";
        string strAuthFailed = "";
        string strAuthSuccess = "";
        string strLogoutSuccess = "";
        string strKeepAliveFailed = "";
        string strNotification = "";
        string strAppFatalError = "";
        string strTimeDays = "";
        /// <summary>
        /// Form payloads built by EventLogin from the login field; ThreadLogin fills the keepalive
        /// "id" once a ticket arrives.
        /// </summary>
        Dictionary<string, string> postDataLogin;
        Dictionary<string, string> postDataLogout;
        Dictionary<string, string> postDataKeep;
        System.Timers.Timer keepTimer;
        /// <summary>
        /// Count of consecutive keepalive failures or reconnect attempts; only a successful
        /// keepalive or login sets it back to 0.
        /// </summary>
        int keepAttempts = 0;
        /// <summary>
        /// Tray icon loaded from window resources; it shows result balloons and brings the window
        /// back on double-click.
        /// </summary>
        readonly TaskbarIcon task;

        public FrmLogin() {

            // WaitOne with a zero timeout returns at once; false means another process already
            // owns the mutex, so this instance exits.
            Mutex = new Mutex(false, "VellavexClient");
            if (!Mutex.WaitOne(0, true)) { //verify if there already is a instance...
                Application.Current.Shutdown(); //kill it if so
                return;
            }

            // Directories are created before any file below is written or enumerated in them.
            Directory.CreateDirectory(Constants.corpDir);
            Directory.CreateDirectory(Constants.userDir);

            string[] arguments;

            // Seeds an empty <connections> document on first run so that Connections.Load always
            // finds a root element.
            if (!File.Exists(Constants.xmlConnection)) {
                string[] data = {
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
                    "<connections>",
                    "</connections>"
                };
                File.WriteAllLines(Constants.xmlConnection, data);
            }

            //remove old ticket/ca files
            Directory.EnumerateFiles(Constants.userDir, "*.ticket").ToList().ForEach(x => File.Delete(x));
            Directory.EnumerateFiles(Constants.userDir, "*.ca").ToList().ForEach(x => File.Delete(x));
            Directory.EnumerateFiles(Constants.userDir, "*.credential").ToList().ForEach(x => File.Delete(x));

            conn = new Connections();
            InitializeComponent();

            arguments = Environment.GetCommandLineArgs();
            // The /sso switch is honoured at any position among the arguments.
            for (int i=0; i<arguments.Length; ++i) {
                if (arguments[i] == "/sso")
                    this.SSOMode = true;
            }

            cboConnection.VerticalContentAlignment = VerticalAlignment.Center;
            txtLogin.VerticalContentAlignment = VerticalAlignment.Center;
            txtPassword.VerticalContentAlignment = VerticalAlignment.Center;

            // AutoSetLanguage must run first because I18n loads the language file and fails if it
            // does not exist yet.
            AutoSetLanguage();
            I18n();

            task = (TaskbarIcon)FindResource("IconTray");
            // Double-clicking the tray icon only shows the window again; closing it just hides it
            // (see WindowClosing).
            task.DoubleClickCommand = new RelayCommand(new Action<object>((param) => Show()));

            formAbout = new FrmAbout();
            formManager = new FrmManager();

            WinLogin.Focus();
            txtLogin.Focus();

            Show();

            // Silent sign-in happens only when started with /sso and AutoLogin accepts the
            // selected connection; the window then hides to the tray.
            if (SSOMode && AutoLogin())
                Hide();
        }

        /// <summary>
        /// Lighter constructor that only loads the connections and selects the last used one; it
        /// skips the mutex, language setup, tray icon and child windows, so formManager, formAbout
        /// and task stay null in this instance.
        /// </summary>
        public FrmLogin(bool exitMode) {

            conn = new Connections();

            InitializeComponent();

            conn.Load();
            cboConnection.ItemsSource = conn.GetNames();
            string selected = conn.GetLast();

            // GetLast yields an empty string when no connection is marked as last, so the first
            // entry is chosen instead.
            if (selected.Length < 1)
                cboConnection.SelectedIndex = 0;
            else
                cboConnection.SelectedValue = selected;

            if (cboConnection != null && cboConnection.SelectedItem != null)
                connName = cboConnection.SelectedItem.ToString();
        }

        /// <summary>
        /// Reads the language marker (/i18n/i18n) of the active file, overwrites that file with the
        /// matching Portuguese or English template and reloads it, so the marker alone decides the
        /// language. Every label, menu header and message string is then taken from that document;
        /// a missing node throws when InnerText is read.
        /// </summary>
        private void I18n() {
            doci18n = new XmlDocument();
            doci18n.Load(Constants.xmli18n);

            mnuLanguagePT.IsChecked = false;
            mnuLanguageEN.IsChecked = false;

            if (doci18n.SelectSingleNode("/i18n/i18n").InnerText == "ptBR") {
                mnuLanguagePT.IsChecked = true;
                File.Delete(Constants.xmli18n);
                File.Copy(Constants.xmli18nPT, Constants.xmli18n);
            }
            else {
                mnuLanguageEN.IsChecked = true;
                File.Delete(Constants.xmli18n);
                File.Copy(Constants.xmli18nEN, Constants.xmli18n);
            }

            // Reload is needed because the document still holds the file as it was before the
            // template copy.
            doci18n.Load(Constants.xmli18n);

            mnuFile.Header = doci18n.SelectSingleNode("/i18n/File").InnerText;
            mnuConnections.Header = doci18n.SelectSingleNode("/i18n/Connections").InnerText;
            mnuLanguage.Header = doci18n.SelectSingleNode("/i18n/Language").InnerText;
            mnuLanguagePT.Header = doci18n.SelectSingleNode("/i18n/LanguagePT").InnerText;
            mnuLanguageEN.Header = doci18n.SelectSingleNode("/i18n/LanguageEN").InnerText;
            mnuExit.Header = doci18n.SelectSingleNode("/i18n/Exit").InnerText;
            mnuHelp.Header = doci18n.SelectSingleNode("/i18n/Help").InnerText;
            mnuAbout.Header = doci18n.SelectSingleNode("/i18n/About").InnerText;

            lblConnection.Content = doci18n.SelectSingleNode("/i18n/Connection").InnerText;
            lblLogin.Content = doci18n.SelectSingleNode("/i18n/Login").InnerText;
            lblPassword.Content = doci18n.SelectSingleNode("/i18n/Password").InnerText;

            lblConnectionS.Text = doci18n.SelectSingleNode("/i18n/Connection").InnerText;
            lblLoginS.Text = doci18n.SelectSingleNode("/i18n/Login").InnerText;
            lblGatewayS.Text = doci18n.SelectSingleNode("/i18n/RemoteGateway2").InnerText;
            lblDurantionS.Text = doci18n.SelectSingleNode("/i18n/Duration").InnerText;
            lblVpnS.Text = doci18n.SelectSingleNode("/i18n/VPN").InnerText;
            lblVirtualS.Text = doci18n.SelectSingleNode("/i18n/VirtualAddress").InnerText;

            btnLogin.Content = doci18n.SelectSingleNode("/i18n/Login").InnerText;
            btnLogout.Content = doci18n.SelectSingleNode("/i18n/Logout").InnerText;

            //Warning
            strWarning = doci18n.SelectSingleNode("/i18n/Warning").InnerText;
            strInvalidConnection = doci18n.SelectSingleNode("/i18n/InvalidConnection").InnerText;
            strInvalidLogin = doci18n.SelectSingleNode("/i18n/InvalidLogin").InnerText;
            strInvalidPassword = doci18n.SelectSingleNode("/i18n/InvalidPassword").InnerText;
            strConnectionFailed = doci18n.SelectSingleNode("/i18n/ConnectionFailed").InnerText;
            strAuthFailed = doci18n.SelectSingleNode("/i18n/AuthFailed").InnerText;
            strAuthSuccess = doci18n.SelectSingleNode("/i18n/AuthSuccess").InnerText;
            strLogoutSuccess = doci18n.SelectSingleNode("/i18n/LogoutSuccess").InnerText;
            strKeepAliveFailed = doci18n.SelectSingleNode("/i18n/KeepAliveFailed").InnerText;
            strNotification = doci18n.SelectSingleNode("/i18n/Notification").InnerText;
            strAppFatalError = doci18n.SelectSingleNode("/i18n/AppFatalError").InnerText;
            strTimeDays = doci18n.SelectSingleNode("/i18n/TimeDays").InnerText;
        }

        /// <summary>
        /// Re-enabling the fields goes through ConnectionSelectionArrange, so a Windows-auth
        /// connection gets its login and password fields disabled again right away.
        /// </summary>
        private void EnableAllFields(bool on) {
            if (on) {
                cboConnection.IsEnabled = true;
                txtLogin.IsEnabled = true;
                txtPassword.IsEnabled = true;
                ConnectionSelectionArrange();
            } else {
                cboConnection.IsEnabled = false;
                txtLogin.IsEnabled = false;
                txtPassword.IsEnabled = false;
            }
            return;
        }

        /// <summary>
        /// Switches between the login panel and the session status panel; exactly one of them is
        /// visible after each call.
        /// </summary>
        private void VisibleStatus(bool on) {
            if (on) {
                pnlLogin.Visibility = Visibility.Hidden;
                pnlStatus.Visibility = Visibility.Visible;
            } else {
                pnlStatus.Visibility = Visibility.Hidden;
                pnlLogin.Visibility = Visibility.Visible;
            }
            return;
        }

        private void ConnectionSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (cboConnection != null && cboConnection.SelectedItem != null && cboConnection.SelectedItem.ToString().Length > 0) {
                ConnectionSelectionArrange();
            }
        }

        /// <summary>
        /// Skips all work while the loading button shows, i.e. during a login, so the fields are
        /// not unlocked mid-login. Any auth value that contains "win" takes the user name from the
        /// current Windows account and locks both fields.
        /// </summary>
        private void ConnectionSelectionArrange() {
            if (btnLoading.IsVisible)
                return;

            this.authType = conn.GetValue(cboConnection.SelectedItem.ToString(), "auth");

            if (authType.Contains("win")) {
                txtLogin.IsEnabled = false;
                txtPassword.IsEnabled = false;

                WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
                string[] login = windowsIdentity.Name.Split('\\');
                if (login.Length > 1)
                    txtLogin.Text = login[1];
                else
                    txtLogin.Text = windowsIdentity.Name;

                txtPassword.Password = "";

            } else {
                txtLogin.IsEnabled = true;
                txtPassword.IsEnabled = true;
            }
        }

        /// <summary>
        /// The connection store is reloaded before the manager opens so it lists what is currently
        /// saved; a window that is already visible is not shown again.
        /// </summary>
        private void ClickMenuItem(object sender, RoutedEventArgs e) {
            MenuItem clicked = sender as MenuItem;
            if (clicked.Name == "mnuConnections" && formManager.Visibility != Visibility.Visible) {
                conn.Load();
                formManager.ReloadConnections();
                formManager.Show();
            }

            if (clicked.Name == "mnuAbout" && formAbout.Visibility != Visibility.Visible)
                formAbout.Show();
        }

        /// <summary>
        /// Replaces the active language file with the chosen template; I18n then reads its marker
        /// and refreshes this window, and the manager window is refreshed as well.
        /// </summary>
        private void ClickMenuLang(object sender, RoutedEventArgs e) {
            if (File.Exists(Constants.xmli18n))
                File.Delete(Constants.xmli18n);

            MenuItem clicked = sender as MenuItem;

            if (clicked.Name == "mnuLanguagePT")
                File.Copy(Constants.xmli18nPT, Constants.xmli18n);
            else if (clicked.Name == "mnuLanguageEN")
                File.Copy(Constants.xmli18nEN, Constants.xmli18n);

            I18n();
            formManager.I18n();
        }

        /// <summary>
        /// Only runs when no language file exists yet: a pt-BR installed UI culture gets the
        /// Portuguese template, any other culture gets English.
        /// </summary>
        private void AutoSetLanguage() {
            if (!File.Exists(Constants.xmli18n)) {
                if (CultureInfo.InstalledUICulture.Name == "pt-BR")
                    File.Copy(Constants.xmli18nPT, Constants.xmli18n);
                else
                    File.Copy(Constants.xmli18nEN, Constants.xmli18n);
            }
        }

        /// <summary>
        /// Fills the connection list and preselects the last used entry; with no saved connections
        /// the manager window opens so one can be created.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e) {
            this.KeyDown += new KeyEventHandler(WindowKeyDown);
            conn.Load();
            cboConnection.ItemsSource = conn.GetNames();
            string selected = conn.GetLast();

            if (selected.Length < 1)
                cboConnection.SelectedIndex = 0;
            else
                cboConnection.SelectedValue = selected;

            if (conn.GetNames().Count < 1) {
                formManager.Show();
                formManager.Focus();
            }
        }

        /// <summary>
        /// Enter acts like the login button, but only while that button is visible, not while the
        /// loading button replaces it.
        /// </summary>
        private void WindowKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return && btnLogin.Visibility == Visibility.Visible)
                ActionLogin(btnLogin, new RoutedEventArgs());
        }

        /// <summary>
        /// Reloads connections every time the window gets focus; setting the index to -1 and back
        /// forces SelectionChanged so the auth-dependent field state is applied to the refreshed
        /// data.
        /// </summary>
        private void WindowActivated(object sender, EventArgs e) {
            conn.Load();
            cboConnection.ItemsSource = conn.GetNames();
            int reload = cboConnection.SelectedIndex;
            cboConnection.SelectedIndex = -1;
            cboConnection.SelectedIndex = reload;
        }

        /// <summary>
        /// Closing is cancelled and the windows are hidden instead, so the app keeps running in the
        /// tray; real shutdown goes through WindowExit.
        /// </summary>
        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            e.Cancel = true;
            if (formManager != null && formManager.Visibility == Visibility.Visible)
                formManager.Hide();
            if (formAbout != null && formAbout.Visibility == Visibility.Visible)
                formAbout.Hide();
            Hide();
        }

        /// <summary>
        /// Exit logs out on a worker thread with the tray and exit flags set, and AuxLogout shuts
        /// the application down afterwards.
        /// </summary>
        private void WindowExit(object sender, RoutedEventArgs e) {

            Dictionary<string, string> xmlValues = conn.GetAllValues(connName);
            btnLogout.Visibility = Visibility.Hidden;
            btnLogoutLoading.Visibility = Visibility.Visible;

            Thread thrdExit = new Thread(ThreadExitLogout);
            thrdExit.Start(xmlValues);
        }

        /// <summary>
        /// Automatic login is possible only for a connection whose auth contains "win" and whose
        /// vpn setting is "no"; anything else returns false and the window stays visible.
        /// </summary>
        private bool AutoLogin() {

            connName = cboConnection.SelectedItem.ToString();
            authType = conn.GetValue(connName, "auth");
            if (!authType.Contains("win"))
                return false;

            vpnType = conn.GetValue(connName, "vpn");
            if (vpnType != "no") // only SSO via SPNEGO
                return false;

            Log.Write(connName, "[Client] Login - initialize", true);
            EventLogin(false);
            return true;
        }

        /// <summary>
        /// Login and password are required only when their fields are enabled; Windows-auth
        /// connections lock them, so those checks are skipped.
        /// </summary>
        private void ActionLogin(object sender, RoutedEventArgs e) {
            if (cboConnection.SelectedValue == null) {
                MessageBox.Show(strInvalidConnection, strWarning);
                return;
            }

            connName = cboConnection.SelectedItem.ToString();
            vpnType = conn.GetValue(connName, "vpn");
            authType = conn.GetValue(connName, "auth");

            if (txtLogin.IsEnabled) {
                if (txtLogin == null || txtLogin.Text.Length < 1) {
                    MessageBox.Show(strInvalidLogin, strWarning);
                    if (!authType.Contains("win"))        //POP-UP login.
                        txtLogin.Focus();
                    return;
                }
            }

            if (txtPassword.IsEnabled) {
                if (txtPassword == null || txtPassword.Password.Length < 1) {
                    MessageBox.Show(strInvalidPassword, strWarning);
                    if (!authType.Contains("win"))       //POP-UP login.
                        txtPassword.Focus();
                    return;
                }
            }

            Log.Write(connName, "[Client] Login - initialize", true);
            EventLogin(false);
        }

        /// <summary>
        /// Prepares a login on the UI thread and starts ThreadLogin on a new thread. hiddenMessages
        /// is true for the silent re-login from ThreadKeepalive, which suppresses failure dialogs.
        /// </summary>
        private void EventLogin(bool hiddenMessages) {

            // A running keepalive timer is stopped first so its ticks cannot overlap the new login
            // attempt.
            if (keepTimer != null)
                keepTimer.Stop();

            connName = cboConnection.SelectedItem.ToString();
            Dictionary<string, string> xmlValues = conn.GetAllValues(connName);
            if (xmlValues == null)
                return;

            // The flag travels inside the settings dictionary because that dictionary is the only
            // argument the worker thread receives.
            xmlValues["hiddenMessages"] = ((hiddenMessages) ? "true" : "false");

            // Controls stay locked and the loading button shows until ThreadLogin restores them on
            // either outcome.
            EnableAllFields(false);
            btnLogin.Visibility = Visibility.Hidden;
            btnLoading.Visibility = Visibility.Visible;
            formAbout.Hide();
            formManager.Hide();

            if (xmlValues["auth"].Contains("win")) {

                // get Windows tokens
                WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
                // Windows login sends two MD5 digests from Common instead of a password: one of
                // the current token handle text, and one that combines a key derived from that
                // digest, the digest itself and the account domain SID.
                string tokenHash = Common.DigestHashMD5(windowsIdentity.Token.ToString());
                string objectHash = (Common.DigestHashMD5(new string(Common.GetEncodeKey(tokenHash)) + tokenHash + windowsIdentity.User.AccountDomainSid.ToString()));

                postDataLogin = new Dictionary<string, string> {
                    { "Action",      "AUTH_SSO_WIN"                          },
                    { "Login",       Common.StringToHex(txtLogin.Text)   },
                    { "HashWinToken",tokenHash                               },
                    { "HashWinObjectSid", objectHash                         },
                    { "UserAgent",   Common.StringToHex(Constants.agent) }
                };
            } else {
                postDataLogin = new Dictionary<string, string> {
                    { "Action",      "AUTH_LOGIN"                            },
                    { "Login",       Common.StringToHex(txtLogin.Text)   },
                    { "Password",    Common.StringToHex(txtPassword.Password)},
                    { "UserAgent",   Common.StringToHex(Constants.agent) }
                };
            }

            // Logout and keepalive payloads are prepared now from the current login text and
            // reused by later worker threads; the keepalive id stays empty until a ticket is
            // received.
            postDataLogout = new Dictionary<string, string> {
                { "Action",      "AUTH_LOGOUT"                           },
                { "Login",       Common.StringToHex(txtLogin.Text)   }
            };

            postDataKeep = new Dictionary<string, string> {
                { "Action",      "AUTH_KEEPALIVE"                        },
                { "Login",       Common.StringToHex(txtLogin.Text)   },
                { "id",          ""                                      }
            };

            Thread thrdLogin = new Thread(ThreadLogin);

            thrdLogin.Start(xmlValues);
        }

        /// <summary>
        /// Runs on a worker thread and performs the whole login: certificate export, optional VPN
        /// setup, ticket request per gateway, then keepalive start and the status view, or a UI
        /// reset on failure.
        /// </summary>
        private void ThreadLogin(object data) {
            Dictionary<string, string> xmlValues = data as Dictionary<string, string>;
            EventHandler handler = null;
            bool xAuth = false;
            string xEstado = "";
            bool certOk = true;

            // With a configured "ucert", the CurrentUser personal store is searched for a
            // certificate whose Subject equals it exactly. If none matches, certOk stays true and
            // no raw certificate is added.
            if (xmlValues.ContainsKey("ucert") && xmlValues["ucert"].Length > 0) {
                try {
                    X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    my.Open(OpenFlags.ReadOnly);

                    foreach (X509Certificate2 cert in my.Certificates) {
                        if (cert.Subject == xmlValues["ucert"]) {
                            if (!cert.HasPrivateKey) {
                                Log.Write(connName, "[Client] Login - error. Certificate does not have a private key [" + xmlValues["ucert"] + "].");
                                certOk = false;
                                break;
                            }

                            // Certificate and private key are exported in text form and joined
                            // (certificate first) into rawucert, which VpnConnect forwards to the
                            // service.
                            xmlValues["rawucert"] = Common.ExportCertificate(cert);    //.CERT
                            xmlValues["rawupkey"] = Common.ExportPrivateKey(cert);     //.KEY

                            // An empty export means the key could not be exported, which ends the
                            // login with a failure.
                            if (xmlValues["rawupkey"] == null || xmlValues["rawupkey"].Length < 1) {
                                Log.Write(connName, "[Client] Login - error. Was not possible to export the certificate, reinstall user certificate marking as exportable on the screen that asks for the password [" + xmlValues["ucert"] + "].");
                                certOk = false;
                                break;
                            }

                            xmlValues["rawucert"] += xmlValues["rawupkey"];  //PEM
                            break;
                        }
                    }

                    my.Close();

                } catch (Exception ex) {
                    Log.Write(connName, "[Client] Login - error invalid certificate: " + ex.Message + ".");
                    certOk = false;
                }
            }

            // The MessageBox blocks this worker until dismissed, so the controls are restored only
            // afterwards. Windows-auth connections re-enable just the combo box, because their
            // fields stay filled from the account.
            if (!certOk) {
                if (xmlValues.ContainsKey("hiddenMessages") && xmlValues["hiddenMessages"] == "false")
                    MessageBox.Show(strAuthFailed, strWarning);
                this.Dispatcher.Invoke(() => {
                    if (!xmlValues["auth"].Contains("win"))
                        EnableAllFields(true);
                    else
                        cboConnection.IsEnabled = true;
                    btnLogin.Visibility = Visibility.Visible;
                    btnLoading.Visibility = Visibility.Hidden;
                    txtPassword.Password = "";
                });
                return;
            }

            // Legacy auth always goes through an IPsec tunnel; since authType is "legacy",
            // VpnDisconnect will also act on it later.
            if (xmlValues["auth"] == "legacy")
                xmlValues["vpn"] = "ipsec";

            List<string> lstGateways = new List<string>();
            // Create VPN
            if (xmlValues["vpn"] != "no") {
                Dictionary<string, string> xConfigsVpn = VpnConnect(ref xmlValues);

                // Any status other than "true" (missing service, empty reply, ERROR or a non-OK
                // code) aborts the login before any gateway is contacted.
                if (xConfigsVpn["status"] == "false") {
                    Log.Write(connName, "[Client] Login - error \"" + connName + "\" [" + xmlValues["gateways"] + "] " + xEstado);
                    if (xmlValues.ContainsKey("hiddenMessages") && xmlValues["hiddenMessages"] == "false")
                        MessageBox.Show(strAuthFailed, strWarning);
                    this.Dispatcher.Invoke(() => {
                        if (!xmlValues["auth"].Contains("win"))
                            EnableAllFields(true);
                        else
                            cboConnection.IsEnabled = true;
                        btnLogin.Visibility = Visibility.Visible;
                        btnLoading.Visibility = Visibility.Hidden;
                        txtPassword.Password = "";
                    });
                    return;
                }

                virtualIP = xConfigsVpn["ip"];
                lstGateways.Add(xConfigsVpn["gw"]);

            } else {
                lstGateways.AddRange(xmlValues["gateways"].Split(','));
            }

            foreach (string gateway in lstGateways.ToArray()) {
                // The ticket file for this connection is deleted before every attempt so that a
                // stale ticket is not mistaken for a fresh one.
                string url = "https://" + gateway + "/authd.fcgi";
                string ticketFile = Constants.userDir + xmlValues["name"] + ".ticket";
                if (File.Exists(ticketFile))     //NOT REMOVES CREDENTIAL FILE
                    File.Delete(ticketFile);

                try {
                    var request = new Dictionary<string, string> {
                        { "url",        url                                                                          },
                        { "certDN",     (xmlValues["auth"].Contains("cert")) ? xmlValues["ucert"] : ""           },
                        { "connName",   connName                                                                     }
                    };

                    // Result blocks until PostData finishes; a null reply or any exception just
                    // moves on to the next gateway.
                    Task<String> login = Task.Run<String>(() => PostData.Execute(request, postDataLogin, httpTimeout));
                    if (login == null || login.Result == null)
                        continue;

                    xEstado = login.Result.Trim();
                    // Success is recognised only by the "110 AUTH_LOGIN_OK" or "510
                    // AUTH_SSO_WIN_OK" codes anywhere in the reply. The gateway is kept for logout
                    // and keepalive, and its host part is appended to the status: "host:8443" adds
                    // "host".
                    if (login.Result.Contains("110 AUTH_LOGIN_OK") || login.Result.Contains("510 AUTH_SSO_WIN_OK")) {   //ticket

                        authServerPort = gateway;
                        xEstado += " " + gateway.Split(':')[0];
                        xAuth = true;
                        break;
                    }
                } catch {
                }
            }

            // The code expects the ticket as the third space-separated token. For "110
            // AUTH_LOGIN_OK ticket:abc" plus " host", arrAuth is
            // ["110","AUTH_LOGIN_OK","ticket:abc","host"], the keepalive id is "abc" and the
            // gateway label is the last token, "host".
            if (xAuth && xEstado.Length > 0) {
                Log.Write(connName, "[Client] Login - " + xEstado);

                string[] arrAuth = xEstado.Split(' ');

                postDataKeep["id"] = arrAuth[2].Replace("ticket:", "");

                if (keepTimer != null)
                    keepTimer.Stop();

                // Auto-reset timer, already enabled by the initializer, whose Elapsed runs
                // ThreadKeepalive on a pool thread every _interval ms.
                keepTimer = new System.Timers.Timer {
                    Interval = _interval,
                    AutoReset = true,
                    Enabled = true
                };

                //We inform you of the method that controls the event
                keepTimer.Elapsed += new ElapsedEventHandler(ThreadKeepalive);


                keepAttempts = 0;
                keepTimer.Start();
                Thread.Sleep(3000);

                this.Dispatcher.Invoke(() => {

                    // Marks this connection as the only "last" one so the next start preselects
                    // it.
                    conn.SetAllValue("last", "false");
                    conn.SetValue(connName, "last", "true");

                    lblStsConnection.Content = cboConnection.SelectedValue;
                    lblStsLogin.Content = txtLogin.Text;
                    lblDuration.Content = "00:00:00";

                    if (xmlValues["vpn"] == "no") {
                        lblStsGateway.Content = arrAuth[arrAuth.Length - 1];
                        lblVPN.Content = "-";
                        lblVirtualIP.Content = "-";
                    } else {
                        lblStsGateway.Content = arrAuth[arrAuth.Length - 1];
                        lblVPN.Content = xmlValues["vpn"].ToUpper();
                        lblVirtualIP.Content = virtualIP;
                    }

                    //Prepare label Duration Timer!
                    handler = delegate {
                        if (_time.ToString("%d") != "0")
                            lblDuration.Content = _time.ToString("%d") + " " + strTimeDays + " " + _time.ToString("hh\\:mm\\:ss");
                        else
                            lblDuration.Content = _time.ToString("hh\\:mm\\:ss");
                        _time = _time.Add(TimeSpan.FromSeconds(1));
                    };
                    _timer = new DispatcherTimer(new TimeSpan(0, 0, 1), DispatcherPriority.Normal, handler, Application.Current.Dispatcher);

                    _timer.Start();

                    EnableAllFields(false);
                    VisibleStatus(true);
                    btnLogin.Visibility = Visibility.Visible;
                    btnLoading.Visibility = Visibility.Hidden;
                    // Connection editing stays disabled while a session is active and is enabled
                    // again by every logout or failure path.
                    mnuConnections.IsEnabled = false;
                    txtPassword.Password = "";

                    if (formManager.Visibility == Visibility.Visible)
                        formManager.Hide();
                    if (formAbout.Visibility == Visibility.Visible)
                        formAbout.Hide();

                    task.ShowBalloonTip(strNotification, strAuthSuccess, BalloonIcon.Info);

                });
                return;
            }

            // Reached when no gateway returned a ticket; VpnDisconnect tears down any tunnel set
            // up above before the controls are unlocked.
            Log.Write(connName, "[Client] Login - error \"" + connName + "\" [" + xmlValues["gateways"] + "] " + xEstado);
            if (xmlValues.ContainsKey("hiddenMessages") && xmlValues["hiddenMessages"] == "false")
                MessageBox.Show(strAuthFailed, strWarning);
            VpnDisconnect();

            this.Dispatcher.Invoke(() => {
                if (!xmlValues["auth"].Contains("win"))
                    EnableAllFields(true);
                else
                    cboConnection.IsEnabled = true;
                btnLogin.Visibility = Visibility.Visible;
                btnLoading.Visibility = Visibility.Hidden;
                txtPassword.Password = "";
            });
            return;
        }

        /// <summary>
        /// Logout runs on a worker thread because AuxLogout blocks on the HTTP request; the spinner
        /// replaces the logout button until it finishes.
        /// </summary>
        private void ActionLogout(object sender, RoutedEventArgs e) {

            Dictionary<string, string> xmlValues = conn.GetAllValues(connName);
            btnLogout.Visibility = Visibility.Hidden;
            btnLogoutLoading.Visibility = Visibility.Visible;

            Thread thrdLogout = new Thread(ThreadLogout);
            thrdLogout.Start(xmlValues);
        }

        public void ThreadLogout(object data) {
            Dictionary<string, string> xmlValues = data as Dictionary<string, string>;
            AuxLogout(xmlValues, false, false);
        }

        public void ThreadExitLogout(object data) {
            Dictionary<string, string> xmlValues = data as Dictionary<string, string>;
            AuxLogout(xmlValues, true, true);
        }

        /// <summary>
        /// Sends AUTH_LOGOUT to the gateway that accepted the login, waits for the reply, then
        /// resets the UI and the VPN on the UI thread. bytray skips stopping the timers and skips
        /// the log entry and balloon; exit shuts down afterwards. With null settings no request is
        /// sent, but exit is still honoured.
        /// </summary>
        private void AuxLogout(Dictionary<string, string> xmlValues, bool bytray, bool exit) {

            if (xmlValues != null) {
                string sUrl = "https://" + authServerPort + "/authd.fcgi";

                var request = new Dictionary<string, string> {
                    { "url",        sUrl                                                                         },
                    { "certDN",     (xmlValues["auth"].Contains("cert")) ? xmlValues["ucert"] : ""          },
                    { "connName",   connName                                                                    }
                };

                Task<String> logoff = Task.Run<String>(() =>
                    PostData.Execute(request, postDataLogout, 30)
                );

                // Wait blocks this worker until the request finishes, so the UI reset below always
                // comes after the server reply or timeout.
                logoff.Wait();
                Thread.Sleep(0);

                this.Dispatcher.Invoke(() => {

                    btnLogout.IsEnabled = true;
                    if (!bytray) {
                        keepTimer.Stop();
                        _time = TimeSpan.Zero;
                        _timer.Stop();
                    }
                    EnableAllFields(true);
                    VisibleStatus(false);
                    btnLogin.Visibility = Visibility.Visible;
                    btnLoading.Visibility = Visibility.Hidden;
                    mnuConnections.IsEnabled = true;

                    btnLogout.Visibility = Visibility.Visible;
                    btnLogoutLoading.Visibility = Visibility.Hidden;
                    // Runs inside the Invoke, so the pipe exchange with the service happens on the
                    // UI thread.
                    VpnDisconnect();

                });

                if (!bytray) {
                    Log.Write(connName, "[Client] Logout - " + logoff.Result?.Trim());
                    task.ShowBalloonTip(strNotification, strLogoutSuccess, BalloonIcon.Info);
                }
            }

            if (exit) {
                this.Dispatcher.Invoke(() => {
                    Application.Current.Shutdown();
                });
                return;
            }
        }

        /// <summary>
        /// Runs on a pool thread for each timer tick. A reply with "310 AUTH_KEEPALIVE_OK" resets
        /// the failure count. Otherwise Windows-auth sessions tear down and log in again silently
        /// up to three times. Any other failure is counted, and once three are already counted the
        /// next one ends the session with an error balloon.
        /// </summary>
        private void ThreadKeepalive(object source, ElapsedEventArgs e) {

            Dictionary<string, string> xmlValues = conn.GetAllValues(connName);

            string sUrl = "https://" + authServerPort + "/authd.fcgi";

            Task<String> keep = null;
            try {
                var request = new Dictionary<string, string> {
                            { "url",        sUrl                                                                     },
                            { "certDN",     (xmlValues["auth"].Contains("cert")) ? xmlValues["ucert"] : ""          },
                            { "connName",   connName                                                                }
                };

                keep = Task.Run<String>(() =>
                    PostData.Execute(request, postDataKeep, httpTimeout)
                );
                // Wait rethrows a failed request as an exception, which the catch turns into a
                // null task so it counts as a failure.
                keep.Wait();
            } catch { keep = null; };

            if ((keep != null) && keep.Result != null && keep.Result.Contains("310 AUTH_KEEPALIVE_OK")) {
                Log.Write(connName, "[Client] Keepalive - " + keep.Result.Trim());
                keepAttempts = 0;
                return;
            }


            // Each silent re-login adds to keepAttempts and only a successful login sets it back
            // to 0. After three reconnects in a row, the next failure falls through to the
            // counting branch below, and with the count already at 3 the session ends there.
            if (keepAttempts < 3 && xmlValues["auth"].Contains("win")) {
                Log.Write(connName, "[Client] Keepalive error - try reconnect");
                keepAttempts += 1;

                this.Dispatcher.Invoke(() => {
                    btnLogout.IsEnabled = true;
                    _time = TimeSpan.Zero;
                    _timer.Stop();
                    EnableAllFields(true);
                    VisibleStatus(false);
                    btnLogin.Visibility = Visibility.Visible;
                    btnLoading.Visibility = Visibility.Hidden;
                    mnuConnections.IsEnabled = true;
                    if (keepTimer != null)
                        keepTimer.Stop();
                    // The timer is dropped before EventLogin so the new login creates a fresh one.
                    keepTimer = null;
                    VpnDisconnect();
                    EventLogin(true);
                });
                return;
            }

            if (keep == null)
                Log.Write(connName, "[Client] Keepalive error - Unknown [" + sUrl + "]");
            else
                Log.Write(connName, "[Client] Keepalive error - Unknown [" + sUrl + "] " + keep.Result?.Trim());

            // Trace for a non-Windows session: three failed ticks raise the count 0→1→2→3; the
            // fourth finds it at 3 and logs the user out locally.
            if (keepAttempts < 3) {
                keepAttempts += 1;
            } else {
                this.Dispatcher.Invoke(() => {

                    btnLogout.IsEnabled = true;
                    _time = TimeSpan.Zero;
                    _timer.Stop();
                    EnableAllFields(true);
                    VisibleStatus(false);
                    btnLogin.Visibility = Visibility.Visible;
                    btnLoading.Visibility = Visibility.Hidden;
                    mnuConnections.IsEnabled = true;
                    if (keepTimer != null)
                        keepTimer.Stop();
                    keepTimer = null;
                    VpnDisconnect();
                    task.ShowBalloonTip(strNotification, strKeepAliveFailed, BalloonIcon.Error);
                });
            }
        }

        /// <summary>
        /// Asks the local service over a named pipe to open the tunnel and returns a dictionary
        /// with "status", and on a reply also "ip" and "gw". Every error path returns the default
        /// status "false".
        /// </summary>
        private Dictionary<string, string> VpnConnect(ref Dictionary<string, string> xmlValues) {

            Dictionary<string, string> configs = new Dictionary<string, string>() {
                                                                                                            { "status", "false" }
                                                                                                        };
            string vpnUp = xmlValues["vpn"].ToUpper();

            //Create a pipe request
            NamedPipeClientStream pipeClient = null;
            try {
                pipeClient = new NamedPipeClientStream(".", Constants.namedPipe, PipeDirection.InOut, PipeOptions.None);
                pipeClient.Connect(pipeTimeout);
            } catch (Exception e) {
                pipeClient?.Close();
                Log.Write(connName, "[VPN-" + vpnUp + "] Error: failed to connect to Vellavex Service " + e.Message);
                return configs;
            }

            // The request is "connect?" followed by '?'-separated Base64 fields: connection file
            // path, connection name, login, password and, when present, the exported certificate.
            // The whole string is Base64-encoded again and sent as one line.
            string dataSend = "connect?" +
                                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Constants.xmlConnection)) + "?" +
                                    Convert.ToBase64String(Encoding.UTF8.GetBytes(connName)) + "?";
            // Login and password are read through the dispatcher because this method runs on the
            // login worker thread.
            this.Dispatcher.Invoke(() => {
                dataSend += Convert.ToBase64String(Encoding.UTF8.GetBytes(txtLogin.Text)) + "?" +
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(txtPassword.Password));
            });
            if (xmlValues.ContainsKey("rawucert") && xmlValues["rawucert"].Length > 0) {
                dataSend += "?" +
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlValues["rawucert"]));
            }


            //Send the second signal
            StreamReader readerPipe = new StreamReader(pipeClient);
            StreamWriter writerPipe = new StreamWriter(pipeClient);

            string buff = "";
            try {
                // Handshake: the service first sends the line "Start Connection", then the request
                // is written and drained, and exactly one reply line is read. Any other greeting
                // or an IOException leaves buff empty.
                if (readerPipe.ReadLine() == "Start Connection") {
                    writerPipe.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(dataSend)));
                    writerPipe.Flush();
                    pipeClient.WaitForPipeDrain();

                    //Read data of response
                    buff = readerPipe.ReadLine();
                }
            } catch (IOException) {
            }

            //Close connection!
            try {
                writerPipe.Close();
                readerPipe.Close();
                pipeClient.Close();
            } catch { }

            // Drops the reference to the request string, which still holds the encoded password.
            dataSend = string.Empty;

            if (buff == null || buff.Length < 1) {
                Log.Write(connName, "[VPN-" + vpnUp + "] Error: Unknown error. Vellavex service is not responding");
                return configs;
            }

            buff = buff.Trim();
            string[] resMSG = System.Text.RegularExpressions.Regex.Split(buff, "~");

            if (resMSG.Length < 4) {
                Log.Write(connName, "[VPN-" + vpnUp + "] Error: Unknown response error");
                return configs;
            }

            resMSG[0] = resMSG[0].Trim();
            resMSG[1] = resMSG[1].Trim();
            resMSG[2] = resMSG[2].Trim();

            // An "ERROR" status logs the fourth field; any other status is logged as success, but
            // only "OK" yields status "true".
            if (resMSG[0] == "ERROR") {
                Log.Write(connName, "[VPN-" + vpnUp + "] Error: " + resMSG[3].Trim());
                return configs;
            } else {
                Log.Write(connName, "[VPN-" + vpnUp + "] Success Virtual-IP: " + resMSG[1].Trim() + " Remote-Gateway: " + resMSG[2].Trim());

                return new Dictionary<string, string>() {
                                                                                    { "status", ((resMSG[0].Trim() == "OK") ? "true" : "false")     },
                                                                                    { "ip", resMSG[1].Trim()                                        },
                                                                                    { "gw", resMSG[2].Trim()                                        }
                                                                                };
            }
        }

        /// <summary>
        /// Tells the local service to close the tunnel for connName using the same handshake as
        /// VpnConnect, with only the file path and connection name sent. The reply line is read and
        /// ignored. Connections without a VPN return at once unless their auth is legacy, which
        /// always uses one.
        /// </summary>
        private void VpnDisconnect() {
            if (vpnType == "no" && authType != "legacy")
                return;

            //Create a pipe request
            NamedPipeClientStream pipeClient = null;
            try {
                pipeClient = new NamedPipeClientStream(".", Constants.namedPipe, PipeDirection.InOut, PipeOptions.None);
                pipeClient.Connect(pipeTimeout);
            } catch (Exception e) {
                pipeClient?.Close();
                Log.Write(connName, "[VPN] Error: " + e.Message);
                return;
            }

            string dataSend = "disconnect?" +
                                    Convert.ToBase64String(Encoding.UTF8.GetBytes(Constants.xmlConnection)) + "?" +
                                    Convert.ToBase64String(Encoding.UTF8.GetBytes(connName)) + "?";

            //Send the second signal
            StreamReader readerPipe = new StreamReader(pipeClient);
            StreamWriter writerPipe = new StreamWriter(pipeClient);
            try {
                if (readerPipe.ReadLine() == "Start Connection") {
                    writerPipe.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(dataSend)));
                    writerPipe.Flush();
                    pipeClient.WaitForPipeDrain();
                    readerPipe.ReadLine();
                }
            } catch (IOException) {
            }

            //Close connection!
            try {

                writerPipe.Close();
                readerPipe.Close();
                pipeClient.Close();
            } catch { }
            return;
        }
    }
}
