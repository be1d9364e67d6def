// Starts the report server and PDP stand-ins at the addresses of App.config and runs until stopped.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Stubs
{
    /// <summary>A service that takes any SOAP request and answers it whole.</summary>
    [ServiceContract]
    public interface IRawService
    {
        [OperationContract(Action = "*", ReplyAction = "*")]
        Message Process(Message request);
    }

    public static class Program
    {
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

        public static void Main()
        {
            new ServiceHost(typeof(ReportServer)).Open();
            new ServiceHost(typeof(Pdp)).Open();
            Console.WriteLine("Stand-ins listening");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
