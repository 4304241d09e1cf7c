/*
 * Parses the Style section of a text component from streamed tag events. It creates heading,
 * caption, default and list children, and StartTag returns each one in place of this object. An
 * OriginalStyle section switches StartTag off until its end tag. ValueTag reads no values itself,
 * so any text directly under Style is dropped. EndTag returns the parent when the Style tag
 * closes.
 */
using System;
using System.Collections.Generic;

namespace JalriNia.Domain.RD
{
    /// <summary>
    /// DRAROVIOTextStyle document objet parsing
    /// </summary>
    [Serializable()]
    public class DRAROVIOTextStyle : DRAROVIOComponentStyle
    {
        /// <summary>
        /// Text default
        /// </summary>
        public DRAROVIOTextDefault Default;
        /// <summary>
        /// List defaults
        /// </summary>
        public DRAROVIOTextList Lists;

        /// <summary>
        /// Flag indicates OriginalStyle tag has been entered
        /// </summary>
        private bool _isOriginalStyle;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">owning component</param>
        public DRAROVIOTextStyle(DRAROVIOComponent parent)
            : base(parent)
        {
        }

        #region RDObject
        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject ret = this;
            // Inside OriginalStyle no tag is acted on, not even a nested OriginalStyle, so its
            // first end tag lifts the suppression.
            if (!_isOriginalStyle) {
                switch (tag) {
                case "OriginalStyle": _isOriginalStyle = true; break;
                // Text components use Hd and Caption for these children, where the grid style uses
                // PrcHd and Cp. Empty elements create nothing and keep any earlier object.
                case "Hd": if (!isEmptyTag) { PrecedingHeading = new DRAROVIOHeading(this, "Hd"); ret = PrecedingHeading; } break;
                case "Caption": if (!isEmptyTag) { Caption = new DRAROVIOCaption(this, "Caption"); ret = Caption; } break;
                case "Default": if (!isEmptyTag) { Default = new DRAROVIOTextDefault(this); ret = Default; } break;
                case "Lists": if (!isEmptyTag) { Lists = new DRAROVIOTextList(this); ret = Lists; } break;
                }
            }
            // Recorded for every tag, including ones ignored inside OriginalStyle.
            _currentTag = tag;

            return ret;
        }

        public override void ValueTag(string value)
        {
            if (!_isOriginalStyle && value != null && value.Length > 0) {
            }
        }

        public override RDObject EndTag(string tag)
        {
            // OriginalStyle's end is tested first so that suppression can end. The Style end tag
            // then returns the owning parent, and any other end tag keeps events with this object.
            if (tag.Equals("OriginalStyle")) {
                _isOriginalStyle = false;
                return this;
            }
            else if (tag.Equals(_topTag)) {
                if (_parent != null) {
                    return _parent;
                }
                else {
                    return this;
                }
            }
            return this;
        }

        #endregion
    }
}
