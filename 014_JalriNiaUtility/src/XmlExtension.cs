using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JalriNia.Utility
{
    /// <summary>
    /// LINQ to XML helpers for the configuration patches: find, add, move and remove child
    /// elements by name.
    /// </summary>
    public static class XmlExtension
    {
        public enum ChildNodeAddMode
        {
            First,
            LastChild
        }

        public enum SiblingNodeAddMode
        {
            After
        }

        /// <summary>
        /// The first child element with this name, or null.
        /// </summary>
        public static XElement GetNode(this XElement element, string name)
        {
            return element.Element(name);
        }

        /// <summary>
        /// The first child element with this name in the namespace (empty for none), or null.
        /// </summary>
        public static XElement GetNode(this XElement element, string name, string namespaceName)
        {
            return element.Element(XNamespace.Get(namespaceName) + name);
        }

        /// <summary>
        /// The child with this name, or a new one holding value added as the last child.
        /// </summary>
        public static XElement GetOrCreateChild(this XElement element, string name, string value)
        {
            return element.GetOrCreateChild(name, value, ChildNodeAddMode.LastChild);
        }

        /// <summary>
        /// The child with this name, or a new one holding value added first or last. An existing
        /// child keeps its value.
        /// </summary>
        public static XElement GetOrCreateChild(this XElement element, string name, string value, ChildNodeAddMode mode)
        {
            XElement child = element.Element(name);
            if (child == null)
            {
                child = new XElement(name, value);
                if (mode == ChildNodeAddMode.First) element.AddFirst(child); else element.Add(child);
            }
            return child;
        }

        /// <summary>
        /// The child with this name whose attributes hold all the given values, or a new last
        /// child with those attributes.
        /// </summary>
        public static XElement GetOrCreateChild(this XElement element, string name, IDictionary<string, string> attributes)
        {
            XElement child = element.Elements(name).FirstOrDefault(e => attributes.All(a => (string)e.Attribute(a.Key) == a.Value));
            if (child == null)
            {
                child = new XElement(name, attributes.Select(a => new XAttribute(a.Key, a.Value)));
                element.Add(child);
            }
            return child;
        }

        /// <summary>
        /// The sibling with this name, or a new one holding value placed right after this element.
        /// </summary>
        public static XElement GetOrCreateSibling(this XElement element, string name, string value, SiblingNodeAddMode mode)
        {
            XElement sibling = element.Parent == null ? null : element.Parent.Element(name);
            if (sibling == null)
            {
                sibling = new XElement(name, value);
                element.AddAfterSelf(sibling);
            }
            return sibling;
        }

        /// <summary>
        /// Removes the child with this name and returns its value, or null when there is none.
        /// </summary>
        public static string GetValueAndDelete(this XElement element, string name)
        {
            return element.GetValueAndDelete(name, null);
        }

        /// <summary>
        /// Removes the child with this name and returns its value, or defaultValue when there is
        /// none.
        /// </summary>
        public static string GetValueAndDelete(this XElement element, string name, string defaultValue)
        {
            XElement child = element.Element(name);
            if (child == null) return defaultValue;
            child.Remove();
            return child.Value;
        }

        /// <summary>
        /// Gives the element a new name in place, keeping its value, attributes and children.
        /// </summary>
        public static XElement RenameNode(this XElement element, string newName)
        {
            element.Name = newName;
            return element;
        }
    }
}
