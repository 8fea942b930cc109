/*
 * Lists stored connection profiles in a side menu, shows one at a time in an edit form, and saves,
 * deletes, imports and exports profiles through a Connections object. LoadConnections builds one
 * menu item per stored name, keeps each in connList in the same order as the menu, and clicks the
 * first item. That click runs MenuSelect, which fills the form from conn and calls FieldsControl
 * to enable controls for the chosen auth method and VPN. Edits set configChanged, and MenuSelect
 * asks for confirmation before it discards them. ActionSave runs FormValidate, packs the form into
 * a dictionary for conn.Save and rebuilds the menu with ReloadConnections.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Xml;
using Interface.Controller;

namespace Interface.View
{
	/// <summary>
	/// Interaction logic for FrmManager.xaml
	/// </summary>
	public partial class FrmManager : Window
	{
		/// <summary>
		/// Connections object
		/// </summary>
		private Connections conn;

        /// <summary>
        /// Connection list
        /// </summary>
        private List<MenuItem> connList;

		/// <summary>
		/// doc I18n
		/// </summary>
		private XmlDocument doci18n;

		/// <summary>
		/// Menu connection selected name
		/// </summary>
		private string MenuSelectedName;

		#region I18n
		/// <summary>
		/// These texts start empty and are filled by I18n. The constructor runs LoadConnections
		/// before I18n, so any message needed during that first load would still be empty.
		/// </summary>
		private string strWarning = "";
		private string strInvalidFields = "";
		private string strInvalidGateway = "";
		private string strInvalidRoute = "";
		private string strLimitGateway = "";
		private string strExistsGateway = "";
		private string strExistsRoute = "";
		private string strErrorExists = "";
		private string strErrorUnknown = "";
        private string strInvalidCS = "";
        private string strInvalidCA = "";
		private string strOneOrMore = "";
		private string strInvalidXmlFile = "";
		private string strNothingimported = "";
        private string strImportedConnection = "";
		private string strAreYouSureDel = "";
		private string strAreYouSureExit = "";
        private string strVPNPort = "";
        private string strLimitConnection = "";
		#endregion

        /// <summary>
        /// Config is changed
        /// </summary>
        private bool configChanged;


		/// <summary>
		/// Constructor
		/// </summary>
		public FrmManager()
		{
			// Both collections must exist before LoadConnections, which appends to connList and
			// clicks its first item. InitializeComponent must run first because the menu and form
			// controls are used there.
			conn = new Connections();
			connList = new List<MenuItem>();
			InitializeComponent();
			LoadConnections();
			I18n();

			// Reset after the initial load so the first profile shown counts as unmodified.
			configChanged = false;
		}


        private void FrmManager_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape only hides the window, so the instance and any unsaved form contents stay as
            // they are.
            if (e.Key == Key.Escape)
                Hide();
        }

        /// <summary>
        /// I18n this windows
        /// </summary>
		public void I18n()
		{
			// The language file is read again from Constants.xmli18n on every call. Each key read
			// below must exist: SelectSingleNode returns null for a missing node, and reading
			// InnerText on it then throws.
			doci18n = new XmlDocument();
			doci18n.Load(Constants.xmli18n);

			frmManager.Title = "Vellavex Client | " + doci18n.SelectSingleNode("/i18n/Connections").InnerText;
			/* Labels */
			lblName.Content = doci18n.SelectSingleNode("/i18n/Name").InnerText;
			lblRemoteGateway.Content = doci18n.SelectSingleNode("/i18n/RemoteGateway").InnerText;
			lblPort.Content = doci18n.SelectSingleNode("/i18n/Port").InnerText;
			lblAuthMethod.Content = doci18n.SelectSingleNode("/i18n/AuthMethod").InnerText;
			lblUserCert.Content = doci18n.SelectSingleNode("/i18n/UserCert").InnerText;
			lblVpn.Content = doci18n.SelectSingleNode("/i18n/VPN").InnerText;
			no.Content = doci18n.SelectSingleNode("/i18n/Disable").InnerText;
			lblVpnPort.Content = doci18n.SelectSingleNode("/i18n/Port").InnerText;
			lblCACert.Content = doci18n.SelectSingleNode("/i18n/CACert").InnerText;
			chkDefaultgw.Content = doci18n.SelectSingleNode("/i18n/DefaultGateway").InnerText;
			lblRemoteNetwork.Content = doci18n.SelectSingleNode("/i18n/RemoteNetwork").InnerText;
			/* Buttons */
			btnExportLog.ToolTip = doci18n.SelectSingleNode("/i18n/ExportLog").InnerText;
			btnExportConnection.ToolTip = doci18n.SelectSingleNode("/i18n/ExportConnection").InnerText;
			btnImport.ToolTip = doci18n.SelectSingleNode("/i18n/Import").InnerText;
			btnNew.ToolTip = doci18n.SelectSingleNode("/i18n/New").InnerText;
			btnDelete.ToolTip = doci18n.SelectSingleNode("/i18n/Delete").InnerText;
			btnCancel.Content = doci18n.SelectSingleNode("/i18n/Cancel").InnerText;
			btnSave.Content = doci18n.SelectSingleNode("/i18n/Save").InnerText;
			/* Select */
			win.Content = doci18n.SelectSingleNode("/i18n/WindowsLogin").InnerText;
			win_cert.Content = doci18n.SelectSingleNode("/i18n/WindowsLoginCert").InnerText;
			simple.Content = doci18n.SelectSingleNode("/i18n/SimpleLogin").InnerText;
			simple_cert.Content = doci18n.SelectSingleNode("/i18n/SimpleLoginCert").InnerText;
			legacy.Content = doci18n.SelectSingleNode("/i18n/SimpleLoginCertOld").InnerText;
			/* MessageBox */
			strWarning = doci18n.SelectSingleNode("/i18n/Warning").InnerText;
			strInvalidFields = doci18n.SelectSingleNode("/i18n/InvalidFields").InnerText;
			strInvalidGateway = doci18n.SelectSingleNode("/i18n/InvalidGateway").InnerText;
			strInvalidRoute = doci18n.SelectSingleNode("/i18n/InvalidRoute").InnerText;
			strLimitGateway = doci18n.SelectSingleNode("/i18n/LimitGateway").InnerText;
			strExistsGateway = doci18n.SelectSingleNode("/i18n/ExistsGateway").InnerText;
			strExistsRoute = doci18n.SelectSingleNode("/i18n/ExistsRoute").InnerText;
			strErrorExists = doci18n.SelectSingleNode("/i18n/ErrorExists").InnerText;
			strErrorUnknown = doci18n.SelectSingleNode("/i18n/ErrorUnknown").InnerText;
            strInvalidCS = doci18n.SelectSingleNode("/i18n/InvalidCS").InnerText;
            strInvalidCA = doci18n.SelectSingleNode("/i18n/InvalidCA").InnerText;
			strOneOrMore = doci18n.SelectSingleNode("/i18n/OneOrMore").InnerText;
			strInvalidXmlFile = doci18n.SelectSingleNode("/i18n/InvalidXmlFile").InnerText;
			strNothingimported = doci18n.SelectSingleNode("/i18n/Nothingimported").InnerText;
			strImportedConnection = doci18n.SelectSingleNode("/i18n/ImportedConnection").InnerText;
			strAreYouSureDel = doci18n.SelectSingleNode("/i18n/AreYouSureDel").InnerText;
			strAreYouSureExit = doci18n.SelectSingleNode("/i18n/AreYouSureExit").InnerText;
			strVPNPort = doci18n.SelectSingleNode("/i18n/VPNPort").InnerText;
            strLimitConnection = doci18n.SelectSingleNode("/i18n/LimitConnection").InnerText;
		}

		/// <summary>
		/// "&lt; &gt;" is the header of the unsaved placeholder profile. It is inserted at index 0
		/// of both the menu and connList to keep the two in step. Delete, export and log export
		/// compare MenuSelectedName with it to refuse acting on an unsaved profile.
		/// </summary>
		private void NewConnection()
		{
            // The placeholder gets the same style and click handler as stored profiles, so
            // MenuSelect loads it like any other entry.
            MenuItem mnuNew = new MenuItem()
            {
                Header = "< >",
                Style = FindResource("menuLeft") as Style
            };
            mnuNew.Click += MenuSelect;
			// The menu and connList must stay in the same order, because callers use connList[0]
			// to reach the top menu entry.
			mnuConnections.Items.Insert(0, mnuNew);
            connList.Insert(0, mnuNew);
		}

		/// <summary>
		/// Load Connections
		/// </summary>
		private void LoadConnections()
		{
			// Items are created in the order GetNames returns. Each one is also kept in connList,
			// which MenuSelect walks to reset the styles.
			List<String> conns = conn.GetNames();
            for (int i = 0; i < conns.Count; i++)
            {
            	MenuItem mnuItem = new MenuItem() { 
					Header = conns[i],
					Style = FindResource("menuLeft") as Style
				};
            	mnuItem.Click += MenuSelect;
				mnuConnections.Items.Add(mnuItem);
            	connList.Add(mnuItem);
			}

            // With no stored profiles a placeholder is added, so connList[0] exists for the click
            // below.
            if (connList.Count < 1)
            	NewConnection();
			
			// Raising the click event runs MenuSelect for the first entry, which fills the form
			// and marks that entry selected.
			connList[0].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
		}
		
		/// <summary>
		/// Reload Connections
		/// </summary>
		public void ReloadConnections()
		{
			conn = new Connections();
			connList = new List<MenuItem>();
			mnuConnections.Items.Clear();
			// Cleared first: LoadConnections clicks the first profile, which asks about unsaved edits.
			configChanged = false;
			LoadConnections();
			// Cleared again after loading, so nothing marked during the reload carries over into
			// the refreshed form.
			configChanged = false;
		}

		/// <summary>
		/// On menu clicked
		/// </summary>
		private void MenuSelect(object sender, RoutedEventArgs e)
		{			
			// With unsaved edits, answering No keeps the current profile on screen and leaves
			// configChanged set. Any other answer discards the edits.
			if(configChanged)
				if(MessageBox.Show(strAreYouSureExit, "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.No)
					return;
			configChanged = false;
			
			// Every entry is reset to the plain style before the clicked one gets the selected
			// style, so only one entry looks selected.
			for (int i = 0; i < connList.Count; i++)
            	connList[i].Style = FindResource("menuLeft") as Style;
			
            (sender as MenuItem).Style = FindResource("menuLeftSelected") as Style;
            
			// The header text is the key for all conn lookups. For the placeholder this key is "<
			// >".
			string name = (sender as MenuItem).Header.ToString();
			MenuSelectedName = name;
			
			txtName.Text = conn.GetValue(name, "name");
			listGateway.Items.Clear();
			foreach(string s in conn.GetGateways(name))
				listGateway.Items.Add(s);
			// The port box is set to 9803 on every selection. It only feeds new entries in
			// AddDelGateway, because stored gateways already carry their port after the colon.
			txtPort.Text = "9803";
			
			// A missing or empty auth value falls back to "simple", and a missing or empty vpn
			// value falls back to "no".
			string auth = conn.GetValue(name, "auth");
			if(auth == null || auth.Length < 1)
				cboAuthMethod.SelectedValue = "simple";
			else
				cboAuthMethod.SelectedValue = auth;
			
			string vpn = conn.GetValue(name, "vpn");
			if(vpn == null || vpn.Length < 1)
				cboVPN.SelectedValue = "no";
			else
				cboVPN.SelectedValue = vpn;
			
			// This runs before the stored port and defaultgw are applied, because FieldsControl
			// resets the port box, check box and route controls. The stored values below then
			// override that.
			FieldsControl();
			txtVpnPort.Text = conn.GetValue(name, "vpnssl_port");
			
			// Only the exact string "true" counts. Any other stored value unchecks the box and
			// enables the route controls.
			if(conn.GetValue(name, "defaultgw") == "true")
			{
				chkDefaultgw.IsChecked = true;
				listRoute.Items.Clear();
				listRoute.IsEnabled = false;
				txtRemoteNetwork.IsEnabled = false;
				btnAddRNetwork.IsEnabled = false;
				btnDelRNetwork.IsEnabled = false;
			}
			else
			{
				chkDefaultgw.IsChecked = false;
				txtRemoteNetwork.IsEnabled = true;
				listRoute.IsEnabled = true;
				btnAddRNetwork.IsEnabled = true;
				btnDelRNetwork.IsEnabled = true;
			}
			// Routes are cleared and refilled from storage after both branches. A profile with
			// defaultgw "true" therefore still lists its stored routes, in the disabled list.
			listRoute.Items.Clear();
			foreach(string s in conn.GetRoutes(name))
				listRoute.Items.Add(s);

			try
			{
				// Only current-user personal certificates whose subject contains both "CN=" and
				// "@" are offered. The list is rebuilt on every selection.
				X509Store storeUser = new X509Store(StoreName.My, StoreLocation.CurrentUser);
		        storeUser.Open(OpenFlags.ReadOnly);
				cboUserCert.Items.Clear();
		        foreach(X509Certificate2 cert in storeUser.Certificates)
		        {
					string userCert = cert.Subject;
					if(userCert.Contains("CN=") && userCert.Contains("@"))
						cboUserCert.Items.Add(userCert);
		        }
		        storeUser.Close();
				string ucert = conn.GetValue(name, "ucert");
				// The stored subject is selected only when one is stored. Otherwise the combo
				// keeps no selection after the Clear above.
				if(ucert != null && ucert.Length > 0)
					cboUserCert.SelectedItem = ucert;
			}
			catch
			{
            	// If the store cannot be opened or read, the combo is left empty and the rest of
            	// the form is still filled.
            	cboUserCert.Items.Clear();
			}
			
			try
			{
				// CA choices come from the current user's Root store and skip subjects containing
				// the literal text tested below.
				X509Store storeRoot = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
		        storeRoot.Open(OpenFlags.ReadOnly);
				cboCACert.Items.Clear();
				foreach(X509Certificate2 cert in storeRoot.Certificates)
		        {
					string caCert = cert.Subject;
					if(!caCert.Contains("Microsoft"))
						cboCACert.Items.Add(caCert);
		        }
		        storeRoot.Close();
				string cacert = conn.GetValue(name, "cacert");
				if(cacert != null && cacert.Length > 0)
					cboCACert.SelectedItem = cacert;
		    }
			catch
			{
            	// As with the user store, a failure leaves the CA combo empty and does not stop
            	// the selection.
            	cboCACert.Items.Clear();
			}
		}

		/// <summary>
		/// On changed someone field
		/// </summary>
		private void FieldChanged(object sender, RoutedEventArgs e)
		{
			// MenuSelect reads this flag before switching profiles. Save and reload reset it.
			configChanged = true;
		}

		/// <summary>
		/// Close
		/// </summary>
		private void ActionExit(object sender, RoutedEventArgs e)
		{
			// Clearing the two entry boxes drops half-typed gateway and network text before the
			// window closes.
			txtGateway.Text = "";
			txtRemoteNetwork.Text = "";
			Close();
		}

		/// <summary>
		/// Delete connection
		/// </summary>
		private void ActionDel(object sender, RoutedEventArgs e)
		{
			// The unsaved placeholder has nothing stored, so delete is refused for it.
			if(MenuSelectedName == "< >")
				return;

			if(MessageBox.Show(strAreYouSureDel, "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
				// After deleting, the menu is rebuilt. The first remaining profile, or a new
				// placeholder when none remain, is then selected.
				conn.Delete(MenuSelectedName);
				ReloadConnections();
			}
		}

		/// <summary>
		/// Creating new connection
		/// </summary>
		private void ActionNew(object sender, RoutedEventArgs e)
		{
			// Only one placeholder may exist, and it sits at index 0. Checking connList[0] catches
			// it even while another profile is selected.
			if(MenuSelectedName == "< >" || connList[0].Header.ToString() == "< >")
				return;

			// A count above 29 means 30 entries are already listed. The count includes a
			// placeholder if one is present.
			if (connList.Count > 29)
            {
            	MessageBox.Show(strLimitConnection, strWarning);
                return;
            }
            
			NewConnection();
			// Clicking the new placeholder loads its empty form through MenuSelect, which first
			// asks about unsaved edits.
			connList[0].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
		}

		/// <summary>
		/// Save connection
		/// </summary>
		private void ActionSave(object sender, RoutedEventArgs e)
		{
			// Only spaces are trimmed, not tabs or other whitespace, and this happens before
			// validation.
			txtName.Text = txtName.Text.Trim(' ');
			txtVpnPort.Text = txtVpnPort.Text.Trim(' ');

			// FormValidate returns the label texts of the failing fields. For example, a bad name
			// and no gateways list both labels, joined by commas, inside the parentheses.
			List<string> invalid = FormValidate();
			if(invalid.Count > 0)
			{
				MessageBox.Show(strInvalidFields + " (" + string.Join(",", invalid.ToArray()) + ")", strWarning);
				return;
			}

			// A combo with no selection yields null through the null-conditional calls, and that
			// null is stored under its key.
			Dictionary<string, string> dicValues = new Dictionary<string, string>()
			{
				{"name", txtName.Text},
				{"auth", cboAuthMethod.SelectedValue?.ToString()},
				{"ucert", cboUserCert.SelectedItem?.ToString()},
				{"cacert", cboCACert.SelectedItem?.ToString()},
				{"vpn", cboVPN.SelectedValue?.ToString()},
				{"vpnssl_port", txtVpnPort.Text}
			};
			// Gateways and routes are joined with commas in list order, with the trailing comma
			// removed. For example, "a:9803" and "b:9803" become "a:9803,b:9803". An empty list
			// leaves its key out entirely.
			if(listGateway.Items.Count > 0)
			{
				string gateways = "";
				foreach(var item in listGateway.Items)
					gateways += item + ",";
				dicValues.Add("gateways", gateways.Remove(gateways.Length -1));
			}
			if(listRoute.Items.Count > 0)
			{
			        string routes = "";
			        foreach(var item in listRoute.Items)
					routes += item + ",";
				dicValues.Add("routes", routes.Remove(routes.Length -1));
			}
			if(chkDefaultgw.IsChecked == true)
				dicValues.Add("defaultgw", "true");
			else
				dicValues.Add("defaultgw", "false");
			
			int ret;
			// When the name is unchanged, the overload with true is used. A rename or a
			// placeholder save passes the old menu name through the two-argument overload.
			if(MenuSelectedName == txtName.Text)
				ret = conn.Save(MenuSelectedName, dicValues, true);
			else
				ret = conn.Save(MenuSelectedName, dicValues);
			
			// -2 shows the already-exists message and -1 the unknown error. Any other return
			// counts as success.
			if(ret == -2)
			{
				MessageBox.Show(strErrorExists, strWarning);
				return;
			}
			if(ret == -1)
			{
				MessageBox.Show(strErrorUnknown, strWarning);
				return;
			}
			
			// On success the entry boxes are cleared, the menu is rebuilt from storage and the
			// window is closed.
			txtGateway.Text = "";
			txtRemoteNetwork.Text = "";
			ReloadConnections();
			Close();
			configChanged = false;
		}

		/// <summary>
		/// Import connection
		/// </summary>
		private void ActionImport(object sender, RoutedEventArgs e)
		{
			// The same 30-entry limit as ActionNew applies, checked before a file is chosen. The
			// number of profiles inside the file is not checked here.
			if (connList.Count > 29)
            {
            	MessageBox.Show(strLimitConnection, strWarning);
                return;
            }
            
			OpenFileDialog dlg = new OpenFileDialog { Filter = "XML|*.xml" };
			if (dlg.ShowDialog() == true)
			{
				// Import gets the whole file text. The negative codes below choose a message, 0
				// means nothing was imported, and a positive value is the count imported, shown
				// before the menu is rebuilt.
				int ret = conn.Import(File.ReadAllText(dlg.FileName));
				if(ret == -2)
				{
					MessageBox.Show(strOneOrMore, strWarning);
					return;
				}
				if(ret == -5)
				{
					MessageBox.Show(strInvalidCS, strWarning);
					return;
				}
				if(ret == -6)
				{
					MessageBox.Show(strInvalidCA, strWarning);
					return;
				}
				if(ret == -1)
				{
					MessageBox.Show(strInvalidXmlFile, strWarning);
					return;
				}
				if(ret == 0)
				{
					MessageBox.Show(strNothingimported, strWarning);
					return;
				}
				MessageBox.Show(ret + " " + strImportedConnection, strWarning);
				ReloadConnections();
			}
		}

		/// <summary>
		/// Export connection
		/// </summary>
		private void ActionExport(object sender, RoutedEventArgs e)
		{
			// Export is refused for the placeholder. The dialog suggests the profile name plus
			// ".xml" and writes whatever conn.Export returns.
			if(MenuSelectedName == "< >")
				return;

			SaveFileDialog dlg = new SaveFileDialog { FileName = MenuSelectedName + ".xml", Filter = "Xml|*.xml" };
			if (dlg.ShowDialog() == true)
				File.WriteAllText(dlg.FileName, conn.Export(MenuSelectedName));
		}

		/// <summary>
		/// Export Log
		/// </summary>
		private void ActionExportLog(object sender, RoutedEventArgs e)
		{
			if(MenuSelectedName == "< >")
				return;

			// The log is read from Constants.userDir plus the profile name and ".log". When that
			// file is missing, an empty file is written instead, so a confirmed dialog always
			// produces a file.
			SaveFileDialog dlg = new SaveFileDialog { FileName = MenuSelectedName + ".log", Filter = "Log|*.log" };
			if (dlg.ShowDialog() == true)
			{
                if(!File.Exists(Constants.userDir + MenuSelectedName + ".log"))
                   File.WriteAllText(dlg.FileName, "");
				else
				   File.WriteAllText(dlg.FileName, File.ReadAllText(Constants.userDir + MenuSelectedName + ".log"));
			}
		}

		/// <summary>
		/// On select another authmethod
		/// </summary>
		private void ChangeAuthMethod(object sender, SelectionChangedEventArgs e)
		{
			// FieldsControl first unchecks and disables the default gateway and route controls.
			// Changing either combo therefore clears that state unless the SSL or legacy branch
			// turns it back on.
			FieldsControl();
		}

		/// <summary>
		/// On select another vpn
		/// </summary>
		private void ChangeVPN(object sender, SelectionChangedEventArgs e)
		{
			FieldsControl();
		}

		/// <summary>
		/// Any network
		/// </summary>
		private void ChkDefaultgwClick(object sender, RoutedEventArgs e)
		{
			// Checking the box empties the route list at once and disables route entry. Unchecking
			// re-enables entry but does not restore the removed routes.
			if(chkDefaultgw.IsChecked == true)
			{
				listRoute.Items.Clear();
				listRoute.IsEnabled = false;
				txtRemoteNetwork.IsEnabled = false;
				btnAddRNetwork.IsEnabled = false;
				btnDelRNetwork.IsEnabled = false;
			}
			else
			{
				txtRemoteNetwork.IsEnabled = true;
				listRoute.IsEnabled = true;
				btnAddRNetwork.IsEnabled = true;
				btnDelRNetwork.IsEnabled = true;
			}
		}

		/// <summary>
		/// UP and DOWN gateway
		/// </summary>
		private void UpDownGateway(object sender, RoutedEventArgs e)
		{
			// With fewer than two items, or with no selection, there is nothing to move.
			if(listGateway.Items.Count < 2)
				return;
			
			Button btnupdown = sender as Button;
			int currentIndex = listGateway.SelectedIndex;
			if(currentIndex < 0)
				return;
			int newIndex;
			// The direction comes from the sender's name: btnUPGateway moves up and any other
			// button moves down. Moves past either end are ignored.
			if(btnupdown.Name == "btnUPGateway")
			{
				newIndex = listGateway.SelectedIndex - 1;
				if(newIndex < 0)
					return;
			}
			else
			{
				newIndex = listGateway.SelectedIndex + 1;
				if(newIndex >= listGateway.Items.Count)
					return;
			}
			
			//get all item into list
			List<string> arrayItems = new List<string>();
			foreach(var item in listGateway.Items)
				arrayItems.Add(item.ToString());
			
			int countItems = listGateway.Items.Count;
			// order holds, for each position, the source index to take, with only the current and
			// target positions swapped. For example, [A,B,C] with C selected and up gives order
			// [0,2,1], the list [A,C,B] and selection 1.
			List<int> order = new List<int>();
			for(int i = 0; i < countItems; i++)
			{
				if(i == currentIndex)
					order.Add(newIndex);
				else if(i == newIndex)
					order.Add(currentIndex);
				else
					order.Add(i);
			}
			
			List<string> sw = order.Select(i => arrayItems[i]).ToList();
			
			listGateway.Items.Clear();
			foreach(string item in sw)
				listGateway.Items.Add(item);
			
			// The selection follows the moved item, so repeated clicks keep moving the same item.
			listGateway.SelectedIndex = newIndex;
		}
		
		/// <summary>
		/// Enabled/Disabled fields
		/// </summary>
		private void FieldsControl()
		{
			// With no auth method selected, nothing is changed.
			string authmethod = (string)cboAuthMethod.SelectedValue;
			if(authmethod == null)
				return;
			
			// Default gateway and route controls start unchecked and disabled. Only the SSL VPN
			// branch and legacy enable them again.
			chkDefaultgw.IsChecked = false;
			chkDefaultgw.IsEnabled = false;
			txtRemoteNetwork.IsEnabled = false;
			listRoute.IsEnabled = false;
			btnAddRNetwork.IsEnabled = false;
			btnDelRNetwork.IsEnabled = false;
			
			// Any value containing "win" takes this branch. Plain "win" disables and clears the
			// user certificate, while other values keep it enabled. The VPN is forced to index 0,
			// and the port and CA are cleared.
			if(authmethod.Contains("win"))
			{
				if(authmethod == "win"){
					cboUserCert.IsEnabled = false;
					cboUserCert.SelectedIndex = -1;
				}else{
					cboUserCert.IsEnabled = true;
				}
				cboVPN.IsEnabled = false;
				cboVPN.SelectedIndex = 0;
				txtVpnPort.IsEnabled = false;
				txtVpnPort.Text = "";
				cboCACert.IsEnabled = false;
				cboCACert.SelectedIndex = -1;

				return;
			}
			// Values containing "simple" follow the same certificate rule, and the VPN choice
			// decides the rest. A VPN value other than "no" or "ssl" leaves the port and CA
			// controls untouched.
			if(authmethod.Contains("simple"))
			{
				if(authmethod == "simple"){
					cboUserCert.IsEnabled = false;
					cboUserCert.SelectedIndex = -1;
				}else{
					cboUserCert.IsEnabled = true;
				}
				cboVPN.IsEnabled = true;
				string vpn = (string)cboVPN.SelectedValue;
				if(vpn == "no")
				{
					txtVpnPort.IsEnabled = false;
					txtVpnPort.Text = "";
					cboCACert.IsEnabled = false;
					cboCACert.SelectedIndex = -1;
					return;
				}

				if(vpn == "ssl")	
				{
					chkDefaultgw.IsEnabled = true;
					chkDefaultgw.IsChecked = true;
					txtVpnPort.IsEnabled = true;
					// Choosing SSL fills in 9443 and checks the default gateway; MenuSelect then
					// puts back the port and default gateway stored for the profile.
					txtVpnPort.Text = "9443";
					cboCACert.IsEnabled = true;

					txtRemoteNetwork.IsEnabled = true;
					listRoute.IsEnabled = true;
					btnAddRNetwork.IsEnabled = true;
					btnDelRNetwork.IsEnabled = true;
				}
			}
			// "legacy" contains neither "win" nor "simple", so only this branch applies to it. It
			// turns off VPN choices but enables the user certificate, the default gateway
			// (checked) and the route controls.
			if(authmethod == "legacy")
			{
				cboUserCert.IsEnabled = true;
				cboVPN.IsEnabled = false;
				cboVPN.SelectedIndex = 0;
				txtVpnPort.IsEnabled = false;
				txtVpnPort.Text = "";
				cboCACert.IsEnabled = false;
				cboCACert.SelectedIndex = -1;
				chkDefaultgw.IsEnabled = true;
				chkDefaultgw.IsChecked = true;
				txtRemoteNetwork.IsEnabled = true;
				listRoute.IsEnabled = true;
				btnAddRNetwork.IsEnabled = true;
				btnDelRNetwork.IsEnabled = true;
			}
		}

		/// <summary>
		/// Add/Del remote networks
		/// </summary>
		public void AddDelRNetwork(object sender, RoutedEventArgs e)
		{
			Button btn = sender as Button;
			// Delete removes every selected route, going from the end because each removal also
			// drops the item from SelectedItems. With no selection it falls through, and the add
			// branch does not match this button.
			if(btn.Name == "btnDelRNetwork")
			{
				if(listRoute.SelectedIndex != -1)
				{
					for(int i = listRoute.SelectedItems.Count - 1; i >= 0; i--)
						listRoute.Items.Remove(listRoute.SelectedItems[i]);
					return;
				}
			}
			if(btn.Name == "btnAddRNetwork")
			{
				if(txtRemoteNetwork.Text.Length < 1)
				{
					MessageBox.Show(strInvalidRoute, strWarning);
					return;
				}

				string routeNetwork = txtRemoteNetwork.Text;
				string[] netmask = routeNetwork.Split('/');
				if(netmask.Length > 2)
				{
					MessageBox.Show(strInvalidRoute, strWarning);
					return;
				}
				string route, mask;
				if(netmask.Length == 2)
				{
					route = netmask[0];
					mask = netmask[1];
				}
				else
				if(netmask.Length == 1)
				{
					route = netmask[0];
					mask = "32";
				}
				else
				{
					MessageBox.Show(strInvalidRoute, strWarning);
					return;
				}
				// Masks longer than two characters go through Common.TranslateMask, and the result
				// must not be empty.
				if(mask.Length > 2)
					mask = Common.TranslateMask(mask);
				
				if(route.Length < 1 || mask.Length < 1)
				{
					MessageBox.Show(strInvalidRoute, strWarning);
					return;
				}
				routeNetwork = route + "/" + mask;
				
				// The rebuilt "route/mask" text must pass Validate's "network" check.
				Validate validate = new Validate();
				if(!validate.Check("network", routeNetwork))
				{
					MessageBox.Show(strInvalidRoute, strWarning);
					return;
				}
				
				// The route is lower-cased and compared exactly with the listed entries. If new,
				// it is placed first, ahead of the existing routes.
				string nRoute = routeNetwork.ToLower();
				List<string> arrayItems = new List<string>() { nRoute };
				bool existsItem = false;
				foreach(var item in listRoute.Items)
				{
					if(nRoute == item.ToString())
						existsItem = true;
					arrayItems.Add(item.ToString());
				}
				if(existsItem)
				{
					MessageBox.Show(strExistsRoute, strWarning);
					return;
				}

				listRoute.Items.Clear();
				foreach(string item in arrayItems)
					listRoute.Items.Add(item);
				
				txtRemoteNetwork.Text = "";
			}
		}

		/// <summary>
		/// Add/Del gateway
		/// </summary>
		public void AddDelGateway(object sender, RoutedEventArgs e)
		{
			Button btn = sender as Button;
			if(btn.Name == "btnDelGateway")
			{
				if(listGateway.SelectedIndex != -1)
				{
					for(int i = listGateway.SelectedItems.Count - 1; i >= 0; i--)
						listGateway.Items.Remove(listGateway.SelectedItems[i]);
					return;
				}
			}
			if(btn.Name == "btnAddGateway")
			{
				Validate validate = new Validate();
				// The address and port boxes must both be non-empty and pass Validate's "gateway"
				// and "port" checks.
				if(txtGateway.Text.Length < 1 || txtPort.Text.Length < 1 || !validate.Check("gateway", txtGateway.Text) || !validate.Check("port", txtPort.Text))
				{
					MessageBox.Show(strInvalidGateway, strWarning);
					return;
				}
				// Adding is blocked when more than two entries are listed, so at most three
				// gateways are kept.
				if(listGateway.Items.Count > 2)
				{
					MessageBox.Show(strLimitGateway, strWarning);
					return;
				}
				// Entries take the form "host:port" with the host lower-cased. Duplicates are
				// found by comparing the whole string. A new entry goes to the top, which makes it
				// first in the saved order.
				string gateway = txtGateway.Text.ToLower() + ":" + txtPort.Text;
				List<string> arrayItems = new List<string>(){ gateway };
				bool existsItem = false;
				foreach(var item in listGateway.Items)
				{
					if(gateway == item.ToString())
						existsItem = true;
					arrayItems.Add(item.ToString());
				}
				if(existsItem)
				{
					MessageBox.Show(strExistsGateway, strWarning);
					return;
				}
				listGateway.Items.Clear();
				foreach(string item in arrayItems)
					listGateway.Items.Add(item);
				
				txtGateway.Text = "";
			}
		}

		public void RemoveFromList(object sender, SelectionChangedEventArgs e)
		{
		}
		
		public List<string> FormValidate()
		{
            // An empty result means the form may be saved. Otherwise ActionSave shows the
            // collected label texts.
            List<string> invalid = new List<string>();
			Validate validate = new Validate();
			
			if(!validate.Check("name+space", txtName.Text))
				invalid.Add(lblName.Content.ToString());
			
			if(listGateway.Items.Count < 1)
				invalid.Add(lblRemoteGateway.Content.ToString());
			
			// The VPN port is checked only while its box is enabled, which FieldsControl allows
			// only in the SSL branch.
			if(txtVpnPort.IsEnabled)
				if(!validate.Check("port", txtVpnPort.Text))
					invalid.Add(strVPNPort);

			try
			{
				// Any auth value containing "cert" needs a user certificate. With no auth
				// selection, ToString on null throws, and the catch also reports the user
				// certificate field.
				object cboAuthMethodObj = cboAuthMethod.SelectedValue;
				object cboUserCertObj = cboUserCert.SelectedItem;
				if(cboAuthMethodObj.ToString().Contains("cert"))
					if(cboUserCertObj == null || cboUserCertObj.ToString().Length < 1)
						invalid.Add(lblUserCert.Content.ToString());
			}
			catch
			{
				invalid.Add(lblUserCert.Content.ToString());
			}

			try
			{
				// SSL likewise needs a CA certificate. A missing VPN selection lands in the catch
				// and reports the CA field.
				object cboVPNObj = cboVPN.SelectedValue;
				object cboCACertObj = cboCACert.SelectedItem;
				if(cboVPNObj.ToString() == "ssl")
					if(cboCACertObj == null || cboCACertObj.ToString().Length < 1)
						invalid.Add(lblCACert.Content.ToString());
			}
			catch
			{
				invalid.Add(lblCACert.Content.ToString());
			}


			return invalid;
		}

		private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cancelling keeps this window object so it can be shown again. The reload discards
			// unsaved edits and resets configChanged, so the next showing starts from stored
			// profiles.
			e.Cancel = true;
			Hide();
			ReloadConnections();
		}
	}
}
