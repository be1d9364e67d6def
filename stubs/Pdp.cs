// PDP stand-in (authorization server): reads the XACMLAuthzDecisionQuery and decides each
// action-id against policy.txt: Permit where a line "subject-id|action-id" allows one of the
// request's subject-ids that action, else Deny; one Result per action-id, in request order.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Channels;
using System.Xml.Linq;

namespace Stubs
{
    public class Pdp : IRawService
    {
        private static readonly XNamespace Context = "urn:oasis:names:tc:xacml:2.0:context:schema:os";
        private static readonly XNamespace Saml = "urn:oasis:xacml:2.0:saml:assertion:schema:os";

        public Message Process(Message request)
        {
            var query = (XElement)XNode.ReadFrom(request.GetReaderAtBodyContents());
            string[] policy = File.ReadAllLines(Path.Combine(Program.Root, "policy.txt"));
            // Resource attributes are never read, so each decision depends only on the subject-ids
            // and action-ids, whatever resource the query names.
            List<string> subjects = Values(query, "Subject", "urn:oasis:names:tc:xacml:1.0:subject:subject-id").ToList();
            var response = new XElement(Context + "Response",
                Values(query, "Action", "urn:oasis:names:tc:xacml:1.0:action:action-id").Select(action =>
                    new XElement(Context + "Result", new XElement(Context + "Decision",
                        subjects.Any(subject => policy.Contains(subject + "|" + action)) ? "Permit" : "Deny"))));
            var statement = new XElement(Saml + "XACMLAuthzDecisionStatement", response);
            return Message.CreateMessage(request.Version, "", statement.CreateReader());
        }

        private static IEnumerable<string> Values(XElement query, string item, string attributeId)
        {
            return query.Descendants(Context + item).Elements(Context + "Attribute")
                .Where(attribute => (string)attribute.Attribute("AttributeId") == attributeId)
                .Select(attribute => (string)attribute.Element(Context + "AttributeValue"));
        }
    }
}
