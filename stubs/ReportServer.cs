// Report server stand-in: answers ReportService2005's ListChildren over SOAP from the folders and
// .rdl files under Reports/ (a folder is a Folder item, X.rdl a Report named X); an unknown folder
// gives a SOAP fault.
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;

namespace Stubs
{
    public class ReportServer : IRawService
    {
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";

        public Message Process(Message request)
        {
            var call = (XElement)XNode.ReadFrom(request.GetReaderAtBodyContents());
            string item = (string)call.Element(Ns + "Item");
            string folder = Path.Combine(Program.Root, "Reports") + item;
            if (!Directory.Exists(folder))
            {
                return Message.CreateMessage(request.Version, MessageFault.CreateFault(new FaultCode("Client", "http://schemas.xmlsoap.org/soap/envelope/"), "The item '" + item + "' cannot be found."), null);
            }
            // Each CatalogItem written here has only Name, Path and Type, while
            // ReportService2005's ListChildren also returns fields such as ID, size, dates and
            // Hidden; in recursive listing a folder's subtree comes right after that folder, and
            // its reports after all its subfolders.
            var items = new XElement(Ns + "CatalogItems");
            List(folder, item.TrimEnd('/'), (bool)call.Element(Ns + "Recursive"), items);
            var response = new XElement(Ns + "ListChildrenResponse", items);
            return Message.CreateMessage(request.Version, null, response.CreateReader());
        }

        private static void List(string folder, string path, bool recursive, XElement items)
        {
            foreach (string child in Directory.GetDirectories(folder))
            {
                string name = Path.GetFileName(child);
                items.Add(Item(name, path + "/" + name, "Folder"));
                if (recursive)
                {
                    List(child, path + "/" + name, true, items);
                }
            }
            foreach (string report in Directory.GetFiles(folder, "*.rdl"))
            {
                string name = Path.GetFileNameWithoutExtension(report);
                items.Add(Item(name, path + "/" + name, "Report"));
            }
        }

        private static XElement Item(string name, string path, string type)
        {
            return new XElement(Ns + "CatalogItem", new XElement(Ns + "Name", name), new XElement(Ns + "Path", path), new XElement(Ns + "Type", type));
        }
    }
}
