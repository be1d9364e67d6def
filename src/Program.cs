using System;
using System.ServiceModel;
using System.Threading;
using MinoTia.RS.ServiceImplementation;

namespace MinoTia.RS.Host
{
    /// <summary>
    /// Console host: opens ReportingService's endpoints from the configuration file and runs until stopped.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var host = new ServiceHost(typeof(ReportingService));
            host.Open();
            Console.WriteLine("ReportingService listening at " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
