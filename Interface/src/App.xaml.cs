/*
 * Handles an exit event: if the login form has a connection name, its values are read and passed
 * to ThreadExitLogout on a new thread; otherwise, or if that throws, the application shuts down
 * immediately.
 */
using System.Windows;

namespace Interface
{
    public partial class App : Application
    {
        private void WindowExit(object sender, RoutedEventArgs e)
        {
            FrmLogin login = new FrmLogin(true);
            
            // A null or empty connection name both go to the immediate shutdown branch.
            if (login.connName != null && login.connName.Length > 0)
            {
                try
                {
                    System.Collections.Generic.Dictionary<string, string> d = login.conn.GetAllValues(login.connName);
                    // On this path the handler does not call Shutdown itself.
                    System.Threading.Thread t = new System.Threading.Thread(login.ThreadExitLogout);
                    t.Start(d);
                }
                catch
                {
                    Current.Shutdown();
                }
            }
            else
            {
                Current.Shutdown();
            }
        }
    }
}
