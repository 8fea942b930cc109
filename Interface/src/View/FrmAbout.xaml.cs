using System.Windows;

namespace Interface.View
{
	/// <summary>
	/// The About window: the client's name and version.
	/// </summary>
	public partial class FrmAbout : Window
	{
		public FrmAbout()
		{
			InitializeComponent();
			txtName.Text = Constants.nameClient;
			txtVersion.Text = Constants.agent;
		}

		private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Only hidden, so the same window can be shown again.
			e.Cancel = true;
			Hide();
		}
	}
}
