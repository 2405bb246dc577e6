// Starts the stand-ins for Dynamics NAV's web services and the Selletec service; they serve until the process ends.
using System;
using System.Threading;

namespace StandIns
{
    public static class Program
    {
        public static void Main()
        {
            using (var nav = new NavWebServices(NavWebServices.DEFAULT_PREFIX))
            using (var selletec = new SelletecService(SelletecService.DEFAULT_PREFIX))
            {
                Console.WriteLine("Serving {0} and {1}; end with Ctrl+C.", nav.Prefix, selletec.Prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
