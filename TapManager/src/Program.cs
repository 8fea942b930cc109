/*
 * A command-line tool that installs, removes or reports the TAP driver, or purges its driver
 * packages. With install, unistall or info it reads the Windows version and architecture through
 * WMI and maps them to a driver folder under the client's install root. For install or unistall it
 * then runs tapinstall.exe from that folder. With pnp it lists the driver packages with PnPutil
 * and force-deletes each one whose provider is TAP-Windows Provider V9. Each path ends through
 * Environment.Exit, with 0 for success and -1 for failure.
 */
using System;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace TapManager
{
    class Program
    {
        private const Int32 EXIT_SUCCESS = 0;
        private const Int32 EXIT_FAILED = -1;

        private const String ROOTDIR_CLIENT = @"C:\Program Files (x86)\Vellavex\Client\";
        private const String DRIVER_OUT = @"c:\driversout.txt";

        static void Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "install" && args[0] != "unistall" && args[0] != "info" && args[0] != "pnp"))
            {
                Console.WriteLine("invalid arguments.");
                // Environment.Exit ends the process here, so args[0] below is never read when args
                // is empty.
                Environment.Exit(EXIT_FAILED);
            }

            // pnp needs neither the WMI lookup nor the driver folder, and exits before reaching
            // them.
            if (args[0] == "pnp")
            {
                try
                {
                    Directory.SetCurrentDirectory(@"C:\Windows\System32");

                    PnpExec();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    Environment.Exit(EXIT_FAILED);
                }

                Environment.Exit(EXIT_SUCCESS);
            }

            String OSVersion = "";  // 10, 8.1, 8, 7
            String OSPlatform = ""; // amd64/i386
            String TargetDirectory = "";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            try
            {
                ManagementObjectCollection results = searcher.Get();
                if (results != null)
                {
                    // Should several rows come back, the last row's values win.
                    foreach (ManagementObject result in results)
                    {
                        OSPlatform = result["OSArchitecture"].ToString();
                        OSVersion = result["Version"].ToString();
                    }
                }

                Console.WriteLine($"Version: {OSVersion}");
                Console.WriteLine($"Platform: {OSPlatform}");

                if (OSVersion.Length > 0 && OSPlatform.Length > 0)
                {
                    // OSArchitecture text such as "64-bit" maps to amd64; anything else maps to
                    // i386.
                    if (OSPlatform.Contains("64")) OSPlatform = "amd64";
                    else OSPlatform = "i386";

                    String[] versionParts = OSVersion.Split('.');

                    // Version is major.minor.build: "10.0.19045" gives "10", "6.3.9600" gives
                    // "8.1" and "6.1.7601" gives "7"; any other version clears both values, so the
                    // check below fails.
                    if (versionParts[0] == "10")
                        OSVersion = "10";
                    else if (versionParts[0] == "6" && versionParts[1] == "3")
                        OSVersion = "8.1";
                    else if (versionParts[0] == "6" && versionParts[1] == "2")
                        OSVersion = "8";
                    else if (versionParts[0] == "6" && versionParts[1] == "1")
                        OSVersion = "7";
                    else
                    {
                        OSVersion = "";
                        OSPlatform = "";
                    }
                }
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }
            }

            if (OSVersion.Length < 1 || OSPlatform.Length < 1)
            {
                Console.WriteLine("invalid.");
                Environment.Exit(EXIT_FAILED);
            }

            // For example, a 64-bit Windows 8.1 gives ROOTDIR_CLIENT + "amd64\8.1".
            TargetDirectory = ROOTDIR_CLIENT + OSPlatform + "\\" + OSVersion;
            Console.WriteLine($"Directory: {TargetDirectory}");

            // info only prints the version, platform and folder, and exits before the folder is
            // entered.
            if (args[0] == "info")
            {
                Environment.Exit(EXIT_SUCCESS);
            }

            try
            {
                // tapinstall.exe and OemVista.inf are named without a path, so they are looked up
                // from this folder.
                Directory.SetCurrentDirectory(TargetDirectory);

                if(args[0] == "install")
                {
                    TapExec("install OemVista.inf tap0901");
                }
                else
                {
                    TapExec("removeall tap0901");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Environment.Exit(EXIT_FAILED);
            }

            Environment.Exit(EXIT_SUCCESS);
        }

        /// <summary>
        /// Prints standard output and then standard error once the tool has closed them. The exit
        /// code is not read, so Main reports success whenever the tool could be started.
        /// </summary>
        private static void TapExec(String arguments)
        {
            using (Process p = new Process())
            {
                p.StartInfo.FileName    = "tapinstall.exe";
                p.StartInfo.Arguments   = arguments;
                p.StartInfo.UseShellExecute         = false;
                p.StartInfo.RedirectStandardOutput  = true;
                p.StartInfo.RedirectStandardError   = true;

                p.Start();

                Console.WriteLine(p.StandardOutput.ReadToEnd());
                Console.WriteLine(p.StandardError.ReadToEnd());
                p.WaitForExit();
            }
        }

        private static void PnpExec()
        {

            // cmd.exe is used so that its > redirection writes PnPutil's listing into DRIVER_OUT,
            // which is read back below. The Sysnative path lets a 32-bit process reach the 64-bit
            // PnPutil on 64-bit Windows.
            Process pListDrivers = new Process()
            {
                StartInfo =
                {
                    UseShellExecute         = false,
                    CreateNoWindow          = true,
                    RedirectStandardOutput  = true,
                    RedirectStandardError   = true,
                    WindowStyle            = ProcessWindowStyle.Minimized,
                    FileName                = "C:\\Windows\\System32\\cmd.exe",
                    Arguments               = @"/c C:\Windows\Sysnative\PnPutil.exe -e > " + DRIVER_OUT
                }
            };


            pListDrivers.Start();
            pListDrivers.WaitForExit();
            pListDrivers.Dispose();

            String line;
            String driver = "";

            // The listing shows each package as a block whose published name (oemN.inf) comes
            // before its provider line. driver keeps the last published name seen, so a TAP
            // provider line deletes the package of its own block.
            StreamReader file = new StreamReader(DRIVER_OUT);
            while ((line = file.ReadLine()) != null)
            {

                Match published = Regex.Match(line, @"\boem\d+\.inf\b", RegexOptions.IgnoreCase);
                if (published.Success)
                {
                    driver = published.Value;
                }

                // The second pattern checks that driver is a single oemN.inf name before it goes
                // onto the command line.
                if (line.Contains("TAP-Windows Provider V9") && driver.Length > 0
                    && Regex.IsMatch(driver, @"^oem\d+\.inf$", RegexOptions.IgnoreCase))
                {

                    // -d deletes the package; -f forces the deletion even while a device still
                    // uses it.
                    Process pRemoveDriver = new Process()
                    {
                        StartInfo =
                        {
                            UseShellExecute         = false,
                            CreateNoWindow          = true,
                            RedirectStandardOutput  = true,
                            RedirectStandardError   = true,
                            WindowStyle             = ProcessWindowStyle.Minimized,
                            FileName                = "C:\\Windows\\System32\\cmd.exe",
                            Arguments               = @"/c C:\Windows\Sysnative\PnPutil.exe -f -d " + driver
                        }
                    };

                    pRemoveDriver.Start();
                    pRemoveDriver.WaitForExit();
                    pRemoveDriver.Dispose();
                }
            }

            file.Close();

            // The listing file is deleted only after the reader has closed it.
            File.Delete(DRIVER_OUT);

        }
    }
}
