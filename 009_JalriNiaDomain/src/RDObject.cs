using System;
using System.Collections.Generic;
using System.Xml;
using JalriNia.Domain.RD;

namespace JalriNia.Domain
{
    /// <summary>
    /// Base of the parser objects. Each object handles start, value and end events until its top
    /// tag closes, then hands control back to its parent.
    /// </summary>
    [Serializable()]
    abstract public class RDObject
    {
        /// <summary>
        /// parent of this object
        /// </summary>
        public RDObject _parent { get; set; }
        /// <summary>
        /// top object of this object
        /// </summary>
        protected RDObject _topObject { get; set; }
        /// <summary>
        /// Current tag being parsed
        /// </summary>
        protected string _currentTag { get; set; }
        /// <summary>
        /// Top level tag of object
        /// </summary>
        protected string _topTag { get; set; }
        /// <summary>
        /// Collection of colours for use during definition
        /// </summary>
        protected List<DRAROVIOColour> _currentColours { get; set; }
        /// <summary>
        /// Collection of lines for use during definition
        /// </summary>
        protected List<DRAROVIOLine> _currentLines { get; set; }
        /// <summary>
        /// Index collection of colours for use during definition
        /// </summary>
        protected Dictionary<string, DRAROVIOColour> _currentIdxColours { get; set; }
        /// <summary>
        /// Index collection of fonts for use during definition
        /// </summary>
        protected Dictionary<string, DRAROVIOFont2> _currentIdxFonts { get; set; }
        /// <summary>
        /// Index collection of font faces for use during definition
        /// </summary>
        protected Dictionary<string, DRAROVIOFont2> _currentIdxFaces { get; set; }
        /// <summary>
        /// Index collection of lines for use during definition
        /// </summary>
        protected Dictionary<string, DRAROVIOLine> _currentIdxLines { get; set; }
        /// <summary>
        /// Constructor: sets the parent and topObject 
        /// </summary>
        /// <param name="parent">parent RDObject</param>
        public RDObject(RDObject parent, string topTag)
        {
            _parent = parent;
            // A root object is its own top object. Every child copies its parent's top object, so
            // a whole tree shares one root.
            _topObject = _parent == null ? this : parent._topObject;
            _topTag = topTag;
        }
        /// <summary>
        /// RDObject starting tag event: assume when xml reader has not moved forward yet
        /// </summary>
        /// <param name="reader">xml reader</param>
        /// <returns>current RDObject or new RDobject</returns>
        public RDObject StartTag(XmlTextReader reader)
        {
            // Stays null when the element has no attributes, so overrides receive null rather than
            // an empty dictionary.
            Dictionary<string, string> attributes = null;
            if (reader.HasAttributes) {
                attributes = new Dictionary<string, string>();
                for (int i = 0; i < reader.AttributeCount; i++) {
                    reader.MoveToAttribute(i);
                    attributes.Add(reader.Name, reader.Value);
                }
                // After the attribute loop the reader sits on the last attribute. Moving back here
                // makes Name and IsEmptyElement below describe the element, not that attribute.
                reader.MoveToElement();
            }
            return StartTag(reader.Name, reader.IsEmptyElement, attributes); ;
        }
        /// <summary>
        /// RDObject starting tag event: assume when xml reader has already been moved to the tag (ie LookAhead being applied)
        /// </summary>
        /// <param name="tag">xml tag</param>
        /// <param name="isEmptyTag">indicator for self-standing tag</param>
        /// <param name="attributes">collection of attribute</param>
        /// <returns>current RDObject or new RDobject</returns>
        public virtual RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            // Records the tag so that a following ValueTag call knows which element its text
            // belongs to.
            _currentTag = tag;
            return this;
        }
        /// <summary>
        /// RDObject data value for the tag event
        /// </summary>
        /// <param name="value">tag value</param>
        public void ValueTagParse(string value)
        {
            ValueTag(value);
        }
        abstract public void ValueTag(string value);
        /// <summary>
        /// RDObject ending tag event
        /// </summary>
        /// <param name="tag">ending tag name</param>
        /// <returns>parent RDObject when the top tag ends, otherwise current RDObject</returns>
        public virtual RDObject EndTag(string tag)
        {
            // Matching is by name only, so any closing tag equal to the top tag ends this object.
            // A root object has no parent and stays current.
            if (tag.Equals(_topTag)) {
                if (_parent != null) {
                    return _parent;
                }
                else {
                    return this;
                }
            }
            else {
                return this;
            }
        }
        /// <summary>
        /// get top RDObject
        /// </summary>
        public object TopObject { get { return _topObject; } }
    }
}
