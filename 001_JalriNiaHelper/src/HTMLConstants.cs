/*
 * Holds fixed CSS text fragments for building inline style attributes: property names ending in a
 * colon that take a value appended after them, complete property-value declarations, unit
 * suffixes, the declaration separator and a few element names.
 */
namespace JalriNia.Helper
{
    /// <summary>
    /// This class is to store constants used in Inline styles of HTML tags.
    /// </summary>
    public static class HTMLConstants
    {
        /// <summary>
        /// Constants ending in a colon are prefixes, so joining width, a number, points and
        /// semicolon gives "width:12pt;" for 12.
        /// </summary>
        public const string width = "width:";
        /// <summary>
        /// Complete declarations like this one have no trailing semicolon, so semicolon must be
        /// appended before the next declaration is joined on.
        /// </summary>
        public const string widthAuto = "width:auto";
        public const string width100Percent = "width:100%";
        public const string height = "height:";
        public const string min_height = "min-height:";
        public const string top = "top:";
        public const string left = "left:";
        public const string position_relative = "position:relative";
        public const string position_absolute = "position:absolute";
        public const string overflow_hidden = "overflow:hidden";
        public const string z_index = "z-index:";
        /// <summary>
        /// A ready-made zero length in points, the same text as "0" followed by points.
        /// </summary>
        public const string pointsZero = "0pt";
        public const string points = "pt";
        public const string percent = "%";
        /// <summary>
        /// Separates one declaration from the next within a single style string.
        /// </summary>
        public const string semicolon = ";";
        public const string padding_top = "padding-top:";
        public const string padding_bottom = "padding-bottom:";
        public const string padding_left = "padding-left:";
        public const string padding_right = "padding-right:";
        public const string padding = "padding:";
        public const string paddingZero = "padding:0pt";
        public const string text_align = "text-align:";
        public const string margin_right = "margin-right:";
        public const string margin_left = "margin-left:";
        public const string margin_top = "margin-top:";
        public const string margin_bottom = "margin-bottom:";
        public const string marginZero = "margin:0pt";
        public const string border_spacing = "border-spacing:";
        public const string font_size = "font-size:";
        public const string line_height = "line-height:";
        public const string font_family = "font-family:";
        public const string font_weight = "font-weight:";
        public const string font_weight_bold = "font-weight:bold";
        public const string font_variant_small_caps = "font-variant:small-caps";
        public const string font_style = "font-style:";
        public const string font_style_italic = "font-style:italic";
        public const string text_decoration = "text-decoration:";
        public const string vertical_align = "vertical-align:";
        public const string vertical_align_super = "vertical-align:super";
        public const string vertical_align_sub = "vertical-align:sub";
        public const string vertical_align_top = "vertical-align:top";
        public const string text_shadow = "text-shadow:";
        /// <summary>
        /// The hash is already included, so the appended color must be bare hex digits; appending
        /// "#FF0000" would give "color:##FF0000".
        /// </summary>
        public const string color = "color:#";
        public const string background_color = "background-color:#";
        /// <summary>
        /// A whole declaration, so nothing is appended to it except the separator.
        /// </summary>
        public const string background_color_transparent = "background-color:transparent";
        public const string letter_spacing = "letter-spacing:";
        public const string text_decoration_underline = "text-decoration:underline";
        public const string text_decoration_line_through = "text-decoration:line-through";
        /// <summary>
        /// Element names without angle brackets; unlike the entries above, these are tag names
        /// rather than style text.
        /// </summary>
        public const string DIV = "div";
        public const string BODY = "body";
        public const string TD = "td";
    }
}
