// Stand-in for Microsoft.XmlDiffPatch (not served on NuGet): XmlDiff.Compare writes a diffgram (xd:node, xd:add, xd:remove, xd:change
// with 1-based match positions) of what turns the source into the changed XML, and XmlPatch.Patch applies one. Child order is always ignored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Microsoft.XmlDiffPatch
{
    [Flags]
    public enum XmlDiffOptions { None, IgnoreChildOrder, IgnoreComments, IgnorePI = 4, IgnoreWhitespace = 8, IgnoreXmlDecl = 64 }
    public enum XmlDiffAlgorithm { Auto, Fast, Precise }

    public class XmlDiff
    {
        internal const string NS = "http://schemas.microsoft.com/xmltools/2002/xmldiff";
        XmlDocument dg;
        public XmlDiffOptions Options { get; set; }
        /// <summary>
        /// Only stored: Compare never reads it, whereas the library chooses between its fast and
        /// precise diff algorithms by it.
        /// </summary>
        public XmlDiffAlgorithm Algorithm { get; set; }

        public bool Compare(XmlReader source, XmlReader changed, XmlWriter diffgramWriter)
        {
            dg = new XmlDocument();
            var root = (XmlElement)dg.AppendChild(dg.CreateElement("xd", "xmldiff", NS));
            root.SetAttribute("version", "1.0");
            root.SetAttribute("options", Options.ToString());
            Diff(Load(source), Load(changed), root);
            dg.WriteTo(diffgramWriter);
            diffgramWriter.Flush();
            return !root.HasChildNodes;
        }

        static XmlDocument Load(XmlReader r)
        {
            var d = new XmlDocument { PreserveWhitespace = true };
            d.Load(r);
            return d;
        }

        internal static IEnumerable<XmlNode> Kids(XmlNode n, XmlDiffOptions o) => n.ChildNodes.Cast<XmlNode>().Where(c =>
            !(c is XmlDocumentType || c is XmlDeclaration && o.HasFlag(XmlDiffOptions.IgnoreXmlDecl) || c is XmlComment && o.HasFlag(XmlDiffOptions.IgnoreComments)
            || c is XmlProcessingInstruction && o.HasFlag(XmlDiffOptions.IgnorePI) || c is XmlCharacterData && c.Value.Trim() == "" && o.HasFlag(XmlDiffOptions.IgnoreWhitespace)));

        IEnumerable<XmlAttribute> Attrs(XmlNode e) => e.Attributes.Cast<XmlAttribute>().Where(a => a.NamespaceURI != "http://www.w3.org/2000/xmlns/");

        string Text(XmlNode n) => Options.HasFlag(XmlDiffOptions.IgnoreWhitespace) ? n.Value.Trim() : n.Value;

        string Key(XmlNode n) => n is XmlElement ? "<" + n.NamespaceURI + " " + n.LocalName + string.Concat(Attrs(n).Select(a => " " + a.NamespaceURI + " " + a.LocalName + "=" + a.Value).OrderBy(x => x))
            + ">" + string.Concat(Kids(n, Options).Select(Key).OrderBy(x => x)) + "</>" : n.NodeType + Text(n);

        XmlElement Op(string name, object match, XmlElement parent)
        {
            var e = dg.CreateElement("xd", name, NS);
            if (match != null) e.SetAttribute("match", match.ToString());
            return (XmlElement)parent.AppendChild(e);
        }

        void Diff(XmlNode s, XmlNode t, XmlElement op)
        {
            if (s is XmlElement)
            {
                foreach (var a in Attrs(t))
                {
                    var b = s.Attributes[a.LocalName, a.NamespaceURI];
                    if (b == null)
                    {
                        var add = Op("add", null, op);
                        add.SetAttribute("type", "2");
                        add.SetAttribute("name", a.LocalName);
                        add.SetAttribute("ns", a.NamespaceURI);
                        add.InnerText = a.Value;
                    }
                    else if (b.Value != a.Value) Op("change", "@" + b.Name, op).InnerText = a.Value;
                }
                foreach (var b in Attrs(s).Where(b => t.Attributes[b.LocalName, b.NamespaceURI] == null).ToList()) Op("remove", "@" + b.Name, op);
            }
            var sk = Kids(s, Options).ToList();
            var tk = Kids(t, Options).ToList();
            var done = sk.Select(c =>
            {
                var j = tk.FindIndex(x => Key(x) == Key(c));
                if (j >= 0) tk.RemoveAt(j);
                return j >= 0;
            }).ToList();
            for (int i = 0; i < sk.Count; i++)
            {
                if (done[i]) continue;
                var c = sk[i];
                var j = tk.FindIndex(x => x.NodeType == c.NodeType && x.LocalName == c.LocalName && x.NamespaceURI == c.NamespaceURI);
                if (j < 0) Op("remove", i + 1, op);
                else
                {
                    if (c is XmlElement) Diff(c, tk[j], Op("node", i + 1, op));
                    else Op("change", i + 1, op).InnerText = tk[j].Value;
                    tk.RemoveAt(j);
                }
            }
            foreach (var x in tk) Op("add", null, op).AppendChild(dg.ImportNode(x, true));
        }
    }

    public class XmlPatch
    {
        XmlDiffOptions o;

        /// <summary>
        /// The library checks the diffgram's source-document hash and throws on a mismatch; this
        /// stub writes no hash and applies the operations to whatever document it is given.
        /// </summary>
        public void Patch(XmlDocument sourceDoc, XmlReader diffgram)
        {
            var d = new XmlDocument();
            d.Load(diffgram);
            o = (XmlDiffOptions)Enum.Parse(typeof(XmlDiffOptions), d.DocumentElement.GetAttribute("options"));
            Apply(sourceDoc, d.DocumentElement);
        }

        void Apply(XmlNode n, XmlElement ops)
        {
            var kids = XmlDiff.Kids(n, o).ToList();
            var e = n as XmlElement;
            foreach (var op in ops.ChildNodes.OfType<XmlElement>().ToList())
            {
                var m = op.GetAttribute("match");
                XmlNode x = m == "" ? null : m[0] == '@' ? e.GetAttributeNode(m.Substring(1)) : kids[int.Parse(m) - 1];
                switch (op.LocalName)
                {
                    case "node": Apply(x, op); break;
                    case "change": x.Value = op.InnerText; break;
                    case "remove":
                        if (x is XmlAttribute a) e.RemoveAttributeNode(a);
                        else n.RemoveChild(x);
                        break;
                    case "add":
                        if (op.GetAttribute("type") == "2") e.SetAttribute(op.GetAttribute("name"), op.GetAttribute("ns"), op.InnerText);
                        else foreach (XmlNode c in op.ChildNodes) n.AppendChild((n.OwnerDocument ?? (XmlDocument)n).ImportNode(c, true));
                        break;
                }
            }
        }
    }
}
