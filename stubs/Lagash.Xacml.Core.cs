// Stand-in for the third-party Lagash.Xacml.Core library: only the XACML 2.0 context
// types and members that the service calls, writing a Request and reading a Response.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Lagash.Xacml.Core
{
    public enum XacmlVersion
    {
        Version10,
        Version11,
        Version20
    }
}

namespace Lagash.Xacml.Core.Context
{
    public enum ResourceScope
    {
        Immediate,
        Children,
        Descendants
    }

    public enum Decision
    {
        Permit,
        Deny,
        Indeterminate,
        NotApplicable
    }

    public class AttributeElement
    {
        private readonly string _attributeId, _dataType, _issuer, _value;

        public AttributeElement(string attributeId, string dataType, string issuer, string issueInstant, string value, XacmlVersion version)
        {
            _attributeId = attributeId;
            _dataType = dataType;
            _issuer = issuer;
            _value = value;
        }

        public void WriteDocument(XmlWriter writer)
        {
            writer.WriteStartElement("Attribute", RequestElement.Namespace);
            writer.WriteAttributeString("AttributeId", _attributeId);
            writer.WriteAttributeString("DataType", _dataType);
            if (_issuer != null)
            {
                writer.WriteAttributeString("Issuer", _issuer);
            }
            writer.WriteElementString("AttributeValue", RequestElement.Namespace, _value);
            writer.WriteEndElement();
        }
    }

    public class AttributeCollection : List<AttributeElement>
    {
    }

    /// <summary>A Subject, Resource, Action or Environment element: a list of attributes.</summary>
    public abstract class TargetItemElement
    {
        private readonly string _name;
        private readonly AttributeCollection _attributes;

        protected TargetItemElement(string name, AttributeCollection attributes)
        {
            _name = name;
            _attributes = attributes;
        }

        public void WriteDocument(XmlWriter writer)
        {
            writer.WriteStartElement(_name, RequestElement.Namespace);
            foreach (AttributeElement attribute in _attributes)
            {
                attribute.WriteDocument(writer);
            }
            writer.WriteEndElement();
        }
    }

    public class SubjectElement : TargetItemElement
    {
        public SubjectElement(string subjectCategory, AttributeCollection attributes, XacmlVersion version)
            : base("Subject", attributes)
        {
        }
    }

    public class SubjectCollection : List<SubjectElement>
    {
    }

    public class ResourceElement : TargetItemElement
    {
        public ResourceElement(object resourceContent, ResourceScope scope, AttributeCollection attributes, XacmlVersion version)
            : base("Resource", attributes)
        {
        }
    }

    public class ResourceCollection : List<ResourceElement>
    {
    }

    public class ActionElement : TargetItemElement
    {
        public ActionElement(AttributeCollection attributes, XacmlVersion version)
            : base("Action", attributes)
        {
        }
    }

    public class EnvironmentElement : TargetItemElement
    {
        public EnvironmentElement(AttributeCollection attributes, XacmlVersion version)
            : base("Environment", attributes)
        {
        }
    }

    public class RequestElement
    {
        public const string Namespace = "urn:oasis:names:tc:xacml:2.0:context:schema:os";

        private readonly List<TargetItemElement> _items = new List<TargetItemElement>();

        public RequestElement(SubjectCollection subjects, ResourceCollection resources, ActionElement action, EnvironmentElement environment, XacmlVersion version)
        {
            _items.AddRange(subjects);
            _items.AddRange(resources);
            _items.Add(action);
            _items.Add(environment);
        }

        public void WriteDocument(XmlWriter writer)
        {
            writer.WriteStartElement("Request", Namespace);
            foreach (TargetItemElement item in _items)
            {
                item.WriteDocument(writer);
            }
            writer.WriteEndElement();
        }
    }

    public class ResultElement
    {
        public Decision Decision { get; set; }
    }

    public class ResponseElement
    {
        /// <summary>Reads the Response element at the reader: the Decision of each Result.</summary>
        public ResponseElement(XmlReader reader, XacmlVersion version)
        {
            Results = new List<ResultElement>();
            using (XmlReader response = reader.ReadSubtree())
            {
                // Only each Decision is read, wherever it sits in the Response subtree, and a
                // decision text that is not a Decision name makes Enum.Parse throw; Status,
                // Obligations and ResourceId are never read, whereas the library's ResponseElement
                // builds full results that carry them.
                while (response.ReadToFollowing("Decision", RequestElement.Namespace))
                {
                    Results.Add(new ResultElement { Decision = (Decision)Enum.Parse(typeof(Decision), response.ReadElementContentAsString()) });
                }
            }
        }

        public List<ResultElement> Results { get; private set; }
    }
}
