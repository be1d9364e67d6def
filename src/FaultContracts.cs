using System.Runtime.Serialization;

namespace MinoTia.RS.FaultContracts
{
    /// <summary>
    /// The ReportingServicesURL setting is missing or is not a URL.
    /// </summary>
    [DataContract(Namespace = "urn:minotia:rs")]
    public class InvalidReportingServerURLException
    {
    }

    /// <summary>
    /// The user_pass_dom setting is missing, empty or malformed.
    /// </summary>
    [DataContract(Namespace = "urn:minotia:rs")]
    public class InvalidUDPException
    {
    }

    /// <summary>
    /// The relative folder does not start with '/' or ends with '/'.
    /// </summary>
    [DataContract(Namespace = "urn:minotia:rs")]
    public class RelativeFolderFormatException
    {
    }

    /// <summary>
    /// The authorization server (PDP) can't be reached.
    /// </summary>
    [DataContract(Namespace = "urn:minotia:rs")]
    public class PDPNotAvailableException
    {
    }

    /// <summary>
    /// The report server can't be reached or answered with an error.
    /// </summary>
    [DataContract(Namespace = "urn:minotia:rs")]
    public class ReportingServerNotAvailableException
    {
        public ReportingServerNotAvailableException(string message)
        {
            Message = message;
        }

        [DataMember]
        public string Message { get; set; }
    }
}
