using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace MinoTia.RS.ServiceImplementation
{
    /// <summary>
    /// SOAP client of the report server's ReportService2005 endpoint.
    /// </summary>
    [WebServiceBinding(Name = "ReportingServiceSoap", Namespace = ReportingServiceProxy.Namespace)]
    public class ReportingServiceProxy : SoapHttpClientProtocol
    {
        public const string Namespace = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";

        /// <summary>
        /// Initializes a new instance of the <see cref="ReportingServiceProxy"/> class.
        /// </summary>
        /// <param name="url">The URL of ReportService2005.asmx.</param>
        public ReportingServiceProxy(string url)
        {
            Url = url;
        }

        /// <summary>
        /// Lists the catalog items under a folder.
        /// </summary>
        /// <param name="Item">The folder's full path.</param>
        /// <param name="Recursive">if set to <c>true</c> lists the whole subtree.</param>
        [SoapDocumentMethod(Namespace + "/ListChildren", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("CatalogItems")]
        public CatalogItem[] ListChildren(string Item, bool Recursive)
        {
            DateTime start = DateTime.UtcNow;
            if (Tracing.IWTrace.IsEntryEnabled)
            {
                Tracing.IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), start);
            }

            try
            {
                return (CatalogItem[])Invoke("ListChildren", new object[] { Item, Recursive })[0];
            }
            finally
            {
                if (Tracing.IWTrace.IsExitEnabled)
                {
                    Tracing.IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }
    }

    /// <summary>
    /// An item of the report server's catalog.
    /// </summary>
    [XmlType(Namespace = ReportingServiceProxy.Namespace)]
    public class CatalogItem
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public ItemTypeEnum Type { get; set; }
    }

    /// <summary>
    /// The kinds of catalog item.
    /// </summary>
    [XmlType(Namespace = ReportingServiceProxy.Namespace)]
    public enum ItemTypeEnum
    {
        Unknown,
        Folder,
        Report,
        Resource,
        LinkedReport,
        DataSource,
        Model
    }
}
