using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Lagash.Xacml.Core;
using Lagash.Xacml.Core.Context;

namespace MinoTia.Security.Xacml.Saml
{
    /// <summary>
    /// The XACML 2.0 SAML profile's XACMLAuthzDecisionQuery, around an xacml-context Request.
    /// </summary>
    [XmlRoot("XACMLAuthzDecisionQuery", Namespace = "urn:oasis:xacml:2.0:saml:protocol:schema:os")]
    public class XACMLAuthzDecisionQueryType : IXmlSerializable
    {
        public RequestElement Request { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            throw new NotSupportedException();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("ID", "_" + Guid.NewGuid().ToString("N"));
            writer.WriteAttributeString("Version", "2.0");
            writer.WriteAttributeString("IssueInstant", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc));
            Request.WriteDocument(writer);
        }
    }

    /// <summary>
    /// The XACML 2.0 SAML profile's XACMLAuthzDecisionStatement, around an xacml-context Response.
    /// </summary>
    public class XACMLAuthzDecisionStatementType
    {
        public ResponseElement Response { get; set; }

        /// <summary>
        /// Reads the statement at the reader.
        /// </summary>
        /// <param name="reader">The reader, at the XACMLAuthzDecisionStatement.</param>
        public static XACMLAuthzDecisionStatementType CreateFrom(XmlReader reader)
        {
            reader.ReadToDescendant("Response", "urn:oasis:names:tc:xacml:2.0:context:schema:os");
            return new XACMLAuthzDecisionStatementType { Response = new ResponseElement(reader, XacmlVersion.Version20) };
        }
    }
}
