/*
 * Holds one piece of HTML markup together with the CSS rules it needs, so that HTMLPage can later
 * gather the rules of all its chunks into one style element and join their markup into the page
 * body. Markup can be appended after construction. Styles come either as a raw block set at
 * construction or as a list that can keep growing.
 */
using System.Collections.Generic;
using System.Text;
using log4net;
using System.Reflection;

namespace JalriNia.Helper
{
    public class HTMLChunk
    {
        private List<string> _styles = new List<string>();
        private string _rawStyles = string.Empty;
        private StringBuilder _htmlChunk = new StringBuilder();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public HTMLChunk(string htmlChunk)
        {
            _htmlChunk.Append(htmlChunk);
        }

        public HTMLChunk(string htmlChunk, List<string> styles)
        {
            _htmlChunk.Append(htmlChunk);
            // The list is stored by reference, so later AddStyle calls on this chunk also change
            // the caller's list, and changes the caller makes show up here.
            _styles = styles;
        }

        public HTMLChunk(string htmlChunk, string styles)
        {
            _htmlChunk.Append(htmlChunk);
            // The raw block is written first and exactly as given, with no newline added after it.
            _rawStyles = styles;
        }

        public void AddStyle(string styleString)
        {
            _styles.Add(styleString);
        }

        public void AddStyles(List<string> styles)
        {
            foreach(string s in styles)
            {
                _styles.Add(s);
            }
        }

        public void AddHTML(string html)
        {
            _htmlChunk.Append(html);
        }

        public string GetStyles()
        {
            // With raw "a{}" and list ["b{}","c{}"], the result is "a{}b{}" newline "c{}" newline.
            StringBuilder sb = new StringBuilder(_rawStyles);
            foreach(string style in _styles)
            {
                sb.Append(style).Append(HTMLHelper.newLine);
            }
            return sb.ToString();
        }

        /// <summary>
        /// This lowercase method is separate from object.ToString, which is not overridden, so
        /// ToString() still returns the type name rather than the markup.
        /// </summary>
        public string toString()
        {
            return _htmlChunk.ToString();
        }
    }
}
