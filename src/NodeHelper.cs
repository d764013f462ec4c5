/*
 * Helper base for querying and building an XmlDocument with XPath. Elements are found either by a
 * Type attribute anywhere in the document or by element name plus one attribute value. The Add and
 * Set methods create the element when the search finds nothing. RootNode caches the document
 * element on first read, so the document needs its root before that first access.
 */
using System;
using System.Xml;

namespace CommunicationServer.Protocols
{
    public abstract class NodeHelper
    {
        //XPath means "XML Path Language"
        public const string ElementAttributeValueXPath = "{0}[@{1}=\"{2}\"]";
        public const string TypeXPath = "//*[@Type='{0}']";
        protected XmlDocument m_XmlDocument;
        protected XmlElement m_RootNode;

        public NodeHelper() {}

        public NodeHelper( ref XmlDocument xmlDocument)
        {
            m_XmlDocument = xmlDocument;
        }

        public virtual XmlElement RootNode
        {
            get
            {
                // Once cached, the element is kept; if the document's root is replaced later, this
                // still returns the old element.
                if (m_XmlDocument != null && m_RootNode == null)
                {
                    m_RootNode = m_XmlDocument.DocumentElement;
                }
                return m_RootNode;
            }
        }

        protected XmlElement LastChild
        {
            get
            {
                if (m_XmlDocument == null || RootNode == null)
                    return null;

                // Follows FirstChild while it is an element, so for Root containing A (which holds
                // B) and then C, the result is B, not C. A first child that is not an element,
                // such as text, yields null through the as cast. An empty root yields the root
                // itself.
                if (RootNode.HasChildNodes)
                {
                    XmlNode childNode = RootNode.FirstChild;
                    while(childNode.FirstChild is XmlElement)
                    {
                        childNode = childNode.FirstChild;
                    }
                    return childNode as XmlElement;
                }
                
                return RootNode;
            }
        }

        protected virtual string GetNodeAttribute(string nodeType, string attributeName)
        {
            if (RootNode == null)
                return String.Empty;

            var node = GetSingleNode(nodeType);
            if (node == null)
                return String.Empty;

            return node.GetAttribute(attributeName);
        }

        protected virtual XmlElement GetSingleNode(string nodeType)
        {
            var node = RootNode.SelectSingleNode(String.Format(TypeXPath, nodeType));
            return node as XmlElement;
        }

        public virtual string GetNodeAttributeFromName(string nodeName, string attributeName)
        {
            if (RootNode == null)
                return String.Empty;

                // descendant:: matches by element name at any depth below the root and returns the
                // first match in document order.
                var node = RootNode.SelectSingleNode(string.Format("descendant::{0}", nodeName));
            if (node == null)
                return String.Empty;

            return (node as XmlElement).GetAttribute(attributeName);
        }

        public virtual XmlElement GetNode(string valueType, string valueID, string value, bool isValueCaseSensitive)
        {
            if (RootNode == null)
                return null;

            return GetNode(RootNode, valueType, valueID, value, isValueCaseSensitive);
        }

        public virtual XmlElement GetNode(XmlElement parentElement, string valueType, string valueID, string value, bool isValueCaseSensitive)
        {
            if (parentElement == null)
                return null;

            // With isValueCaseSensitive false only the searched value is lowercased, not the
            // stored attribute, so the attribute must already be lowercase to match. The .//
            // prefix limits the search to descendants of parentElement.
            string searchWhat = isValueCaseSensitive ? value : value.ToLower();
            var node = parentElement.SelectSingleNode(String.Format(@".//{0}[@{1}=""{2}""]", valueType, valueID, searchWhat));
            return node as XmlElement;
        }

        public virtual XmlElement AddNode(string parentType, string parentID, string parentValue, string valueType, string valueID, string value, bool isValueCaseSensitive)
        {
            if (RootNode == null)
                return null;

            // The parent is looked up anywhere in the document. If none matches, the other
            // overload falls back to the root.
            var parentNode = RootNode.SelectSingleNode(String.Format("//{0}[@{1}=\"{2}\"]", parentType, parentID, parentValue));
            var parentElement = parentNode as XmlElement;

            return AddNode(parentElement, valueType, valueID, value, isValueCaseSensitive);
        }

        public virtual XmlElement AddNode(XmlElement parentElement, string valueType, string valueID, string value, bool isValueCaseSensitive)
        {
            // Find-or-create among parentElement's direct children only, so a second call with the
            // same value returns the element the first call added. Returns null only when there is
            // neither a parent nor a root.
            string searchWhat = isValueCaseSensitive ? value : value.ToLower();
            XmlElement element = null;

            if (parentElement == null)
            {
                parentElement = RootNode;                
            }

            if (parentElement != null)
            {
                var node = parentElement.SelectSingleNode(String.Format(ElementAttributeValueXPath, valueType, valueID, searchWhat));
                element = node as XmlElement;
                if (element == null)
                {
                    element = m_XmlDocument.CreateElement(valueType);
                    element.SetAttribute(valueID, searchWhat);
                    parentElement.AppendChild(element);
                }
            }
            return element;
        }

        protected virtual void SetNodeAttribute(string nodeType, string attributeName, string value)
        {
            if (RootNode == null)
                return;

            var node = RootNode.SelectSingleNode(String.Format(TypeXPath, nodeType));
            var element = node as XmlElement;
            // A missing element is created directly under the root with its Type set to nodeType,
            // then receives the attribute.
            if (element == null)
            {
                element = m_XmlDocument.CreateElement(nodeType);
                element.SetAttribute("Type", nodeType);
                RootNode.AppendChild(element);
            }
            element.SetAttribute(attributeName, value);
        }

        protected virtual void AddNodeAttribute(string valueType, string valueID, string value, string attributeId, string attributeValue)
        {
            // Does nothing when no element in the document matches.
            var element = RootNode.SelectSingleNode(String.Format("//{0}[@{1}=\"{2}\"]", valueType, valueID, value)) as XmlElement;
            if (element == null)
                return;

            element.SetAttribute(attributeId, attributeValue);
        }

        protected virtual void AddNodeAttribute(XmlElement parentElement, string attributeId, string attributeValue)
        {            
            if(parentElement == null)
                return;
            
            parentElement.SetAttribute(attributeId, attributeValue);
        }
    }
}
