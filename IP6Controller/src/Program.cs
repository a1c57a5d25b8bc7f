/*
 * Hands the process to the service host, which runs one Service1.
 */
using System.ServiceProcess;

namespace IP6Controller
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new Service1());
        }
    }
}
