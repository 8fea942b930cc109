/*
 * Hands a VpnService to the Windows service controller to run.
 */
using System.ServiceProcess;

namespace Service
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new VpnService());
        }
    }
}
