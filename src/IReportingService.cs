using System;
using System.ServiceModel;
using MinoTia.RS.DataContracts;
using MinoTia.RS.FaultContracts;

namespace MinoTia.RS.ServiceContracts
{
    /// <summary>
    /// Where the report server is, how to reach it, which reports the caller may see and the caller's context.
    /// </summary>
    [ServiceContract(Namespace = "urn:minotia:rs")]
    public interface IReportingService
    {
        [OperationContract]
        [FaultContract(typeof(InvalidReportingServerURLException))]
        Uri GetReportingServerURL();

        [OperationContract]
        [FaultContract(typeof(InvalidUDPException))]
        UPD GetReportingServerCredentials();

        [OperationContract]
        [FaultContract(typeof(RelativeFolderFormatException))]
        [FaultContract(typeof(ReportingServerNotAvailableException))]
        [FaultContract(typeof(PDPNotAvailableException))]
        ReportsTree GetReports(string relativeFolder);

        [OperationContract]
        string GetContextInfo();
    }
}
