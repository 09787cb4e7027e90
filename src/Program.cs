/*
 * Hands one ZalveroService to the Windows service control manager, blocking until it stops.
 */
using System.ServiceProcess;

namespace zalvero
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = { new ZalveroService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
