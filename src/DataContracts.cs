using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MinoTia.RS.DataContracts
{
    /// <summary>
    /// User, password and domain with which the report server is reached.
    /// </summary>
    [DataContract(Namespace = "urn:minotia:rs")]
    public class UPD
    {
        [DataMember]
        public string User { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public bool HasDomain { get; set; }
    }

    /// <summary>
    /// The folders and reports that the caller may see.
    /// </summary>
    [DataContract(Namespace = "urn:minotia:rs")]
    public class ReportsTree
    {
        public ReportsTree()
        {
            Root = new Node(null, null);
        }

        [DataMember]
        public Node Root { get; set; }

        /// <summary>
        /// A folder or a report; Lnk holds a folder's children.
        /// </summary>
        [DataContract(Namespace = "urn:minotia:rs")]
        public class Node
        {
            public Node(string name, string path)
            {
                Name = name;
                Path = path;
            }

            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public string Path { get; set; }

            [DataMember]
            public List<Node> Lnk { get; set; }
        }
    }
}
