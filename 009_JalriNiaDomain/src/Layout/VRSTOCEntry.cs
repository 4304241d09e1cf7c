/*
 * Turns table-of-contents text that carries $...$ directives into formatting data. TOCLevel reads
 * the first $tocformat(...)$, $toctabstop(...)$ and $toccolour(...)$ in a text. It records them as
 * keyed string overrides plus a list of tab stops in twips, and its Equals and GetHashCode let two
 * levels with the same settings be treated as one. TOCEntry takes text of the same kind together
 * with a ready-made TOCLevel. It strips the directives for display, leaves a $ts$ marker where a
 * tab stop directive stood, and keeps any $tocidentifier value along with a bookmark name built
 * from it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

using JalriNia.Utility;
using log4net;

namespace JalriNia.Domain.Layout
{
    public class TOCLevel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public int Id { get; set; }
        /// <summary>
        /// Keys are the constants below. Sizes hold a number as a string, each style flag holds an
        /// empty string, and RGB holds hex digits. The constructor adds each key at most once,
        /// because it reads each directive type only once, so Add never meets a duplicate there.
        /// </summary>
        public Dictionary<string, string> overrides = new Dictionary<string, string>();
        /// <summary>
        /// Tab stop positions in twips, in the order they were added. The constructor adds at most
        /// one.
        /// </summary>
        public List<double> tabOverrides = new List<double>();

        #region Constants

        /// <summary>
        /// Override keys. Entries for the names ending in Twips hold values already converted by
        /// MeasureConverter, while FontSize holds the number as written with any pt suffix removed.
        /// </summary>
        public const string LeftIndTwips = "LI";
        public const string FontSize = "FS";
        public const string SPAboveTwips = "SP";
        public const string SPBelowTwips = "SB";
        public const string Bold = "BO";
        public const string Italic = "IT";
        public const string Underline = "UL";
        public const string Superscript = "SS";
        public const string Subscript = "SU";
        public const string Strike = "SK";
        public const string RGB = "RG";

        #endregion Constants

        /// <summary>
        /// Each pass searches with IndexOf, so only the first directive of each type is read. The
        /// search runs on a lower-cased copy so directive names are case-insensitive, but the
        /// parameter is cut from the text as given.
        /// </summary>
        public TOCLevel(string tocText)
        {
            // The three directive types are handled one after another in this order. Each pass
            // works on the text left over by the passes before it.
            string[] formatTypes = { "$tocformat(", "$toctabstop(", "$toccolour(" };
            for (int lType = 0; lType < formatTypes.Length; lType++)
            {
                string parameter = "";
                int pStart = tocText.ToLower().IndexOf(formatTypes[lType]);
                int pEnd = -1;

                if (pStart != -1)
                {
                    // The search for the closing ")$" starts at the directive itself, so it finds
                    // the close of this directive rather than an earlier one.
                    pEnd = tocText.ToLower().IndexOf(")$", pStart);
                }

                // If there is no closing ")$", parameter stays empty and the text is not cut. The
                // branches below still run because they only test pStart, so an empty parameter
                // reaches them and ends in a warning or error log.
                if (pStart != -1 && pEnd > pStart)
                {
                    parameter = tocText.Substring(pStart + formatTypes[lType].Length, pEnd - (pStart + formatTypes[lType].Length));
                    // Only the local copy loses the directive; the caller's string is left as it
                    // was.
                    tocText = tocText.Substring(0, pStart) + tocText.Substring(pEnd + 2);
                }

                if (pStart != -1 && formatTypes[lType].Equals("$tocformat("))
                {
                    // For example "$tocformat(1cm, bold italic, 12pt, 6, 3pt)$" gives five fields:
                    // indent, styles, font size, space above and space below. A field may be
                    // empty, as in "1cm,,12,,".
                    string[] parameters = parameter.Split(new char[] { ',' });
                    if (parameters.Length != 5)
                    {
                        // With the wrong field count nothing from this directive is recorded; only
                        // the warning is logged.
                        log.Warn("TOC custom formatting string is not in the correct format - TOC will not be rendered correctly : " + parameter);
                    }
                    else
                    {
                        for (int i = 0; i < parameters.Length; i++)
                        {
                            // Fields are trimmed and lower-cased, so unit suffixes and style words
                            // match in any case. One pair of matching double or single quotes
                            // around a field is removed.
                            parameter = parameters[i].Trim().ToLower();
                            if ((parameter.StartsWith("\"") && parameter.EndsWith("\"")) || (parameter.StartsWith("'") && parameter.EndsWith("'")))
                            {
                                parameter = parameter.Substring(1, parameter.Length - 2);
                            }
                            switch (i)
                            {
                                // Indent units: "cm" and "in" are converted from those units, and
                                // anything else is read as points with an optional "pt". So
                                // "1.5cm" goes to CentimetersToTwips(1.5), and both "10" and
                                // "10pt" go to PointsToTwips(10). A number that fails to parse
                                // throws FormatException out of the constructor, since this branch
                                // has no catch.
                                case 0:
                                    if (parameter != "")
                                    {
                                        double indent = 0;
                                        if (parameter.EndsWith("cm"))
                                        {
                                            indent = Utility.MeasureConverter.CentimetersToTwips((float.Parse(parameter.Substring(0, parameter.Length - 2))));
                                        }
                                        else if (parameter.EndsWith("in"))
                                        {
                                            indent = Utility.MeasureConverter.InchesToTwips((float.Parse(parameter.Substring(0, parameter.Length - 2))));
                                        }
                                        else
                                        {
                                            if (parameter.EndsWith("pt"))
                                            {
                                                parameter = parameter.Substring(0, parameter.Length - 2);
                                            }
                                            indent = Utility.MeasureConverter.PointsToTwips((float.Parse(parameter)));
                                        }
                                        overrides.Add(LeftIndTwips, indent.ToString());
                                    }
                                    break;
                                case 1:
                                    // Each style word is found by substring, in any order and with
                                    // any separator. So "bold underline" adds BO and UL, and
                                    // "superscript" adds only SS because it does not contain
                                    // "subscript".
                                    if (parameter.IndexOf("bold") > -1) { overrides.Add(Bold, ""); }
                                    if (parameter.IndexOf("italic") > -1) { overrides.Add(Italic, ""); }
                                    if (parameter.IndexOf("underline") > -1) { overrides.Add(Underline, ""); }
                                    if (parameter.IndexOf("strike") > -1) { overrides.Add(Strike, ""); }
                                    if (parameter.IndexOf("superscript") > -1) { overrides.Add(Superscript, ""); }
                                    if (parameter.IndexOf("subscript") > -1) { overrides.Add(Subscript, ""); }
                                    break;
                                case 2:
                                    if (parameter != "")
                                    {
                                        if (parameter.EndsWith("pt"))
                                        {
                                            parameter = parameter.Substring(0, parameter.Length - 2);
                                        }
                                        // The font size is parsed and written back, so "12pt" is
                                        // stored as "12" and "10.50" as "10.5". It is kept in
                                        // points, not converted.
                                        overrides.Add(FontSize, double.Parse(parameter).ToString());
                                    }
                                    break;
                                case 3:
                                    // Space above uses the same unit rules as the indent in field
                                    // 0.
                                    if (parameter != "")
                                    {
                                        double spAbove = 0;
                                        if (parameter.EndsWith("cm"))
                                        {
                                            spAbove = Utility.MeasureConverter.CentimetersToTwips((float.Parse(parameter.Substring(0, parameter.Length - 2))));
                                        }
                                        else if (parameter.EndsWith("in"))
                                        {
                                            spAbove = Utility.MeasureConverter.InchesToTwips((float.Parse(parameter.Substring(0, parameter.Length - 2))));
                                        }
                                        else
                                        {
                                            if (parameter.EndsWith("pt"))
                                            {
                                                parameter = parameter.Substring(0, parameter.Length - 2);
                                            }
                                            spAbove = Utility.MeasureConverter.PointsToTwips((float.Parse(parameter)));
                                        }
                                        overrides.Add(SPAboveTwips, spAbove.ToString());
                                    }
                                    break;
                                case 4:
                                    // Space below uses the same unit rules again.
                                    if (parameter != "")
                                    {
                                        double spBelow = 0;
                                        if (parameter.EndsWith("cm"))
                                        {
                                            spBelow = Utility.MeasureConverter.CentimetersToTwips((double.Parse(parameter.Substring(0, parameter.Length - 2))));
                                        }
                                        else if (parameter.EndsWith("in"))
                                        {
                                            spBelow = Utility.MeasureConverter.InchesToTwips((double.Parse(parameter.Substring(0, parameter.Length - 2))));
                                        }
                                        else
                                        {
                                            if (parameter.EndsWith("pt"))
                                            {
                                                parameter = parameter.Substring(0, parameter.Length - 2);
                                            }
                                            spBelow = Utility.MeasureConverter.PointsToTwips((float.Parse(parameter)));
                                        }
                                        overrides.Add(SPBelowTwips, spBelow.ToString());
                                    }
                                    break;
                            }
                        }
                    }
                }

                // Unlike $tocformat, a tab stop that fails to parse is caught and only logged.
                // This includes the empty parameter left when the closing ")$" is missing.
                // Example: "$toctabstop(2cm)$" adds CentimetersToTwips(2).
                if (pStart != -1 && formatTypes[lType].Equals("$toctabstop("))
                {
                    double tabStopTwips = 0;
                    try
                    {
                        if (parameter.EndsWith("cm"))
                        {
                            tabStopTwips = Utility.MeasureConverter.CentimetersToTwips((double.Parse(parameter.Substring(0, parameter.Length - 2))));
                        }
                        else if (parameter.EndsWith("in"))
                        {
                            tabStopTwips = Utility.MeasureConverter.InchesToTwips((double.Parse(parameter.Substring(0, parameter.Length - 2))));
                        }
                        else
                        {
                            if (parameter.EndsWith("pt"))
                            {
                                parameter = parameter.Substring(0, parameter.Length - 2);
                            }
                            tabStopTwips = Utility.MeasureConverter.PointsToTwips((double.Parse(parameter)));
                        }

                        this.tabOverrides.Add(tabStopTwips);
                    }
                    catch
                    {
                        log.Warn("TOC TOCTabStop string is not in the correct format - TOC will not be rendered correctly: " + parameter);
                    }
                }

                // Expects three decimal integers, red, green and blue. For example
                // "$toccolour(255,128,0)$" is stored under RG as "FF8000".
                if (pStart != -1 && formatTypes[lType].Equals("$toccolour("))
                {
                    string[] parameters = parameter.Split(new char[] { ',' });
                    if (parameters.Length != 3)
                    {
                        log.Error("TOC TOCColour string is not in the correct format - TOC will not be rendered correctly:" + parameter);
                    }
                    else
                    {
                        int r = 0;
                        int g = 0;
                        int b = 0;
                        try
                        {
                            r = int.Parse(parameters[0]);
                            g = int.Parse(parameters[1]);
                            b = int.Parse(parameters[2]);
                            // X2 pads each value to at least two hex digits, so 5 becomes "05". A
                            // value above 255 gives three or more digits.
                            overrides.Add(RGB, r.ToString("X2") + g.ToString("X2") + b.ToString("X2"));
                        }
                        catch
                        {
                            log.Error("TOC TOCColour string is not in the correct format - TOC will not be rendered correctly:" + parameter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Two levels are equal when their tab lists match element by element in the same order and
        /// all eleven override keys compare equal. Id plays no part, and any object that is not a
        /// TOCLevel gives false.
        /// </summary>
        public override bool Equals(object olvlToCompare)
        {
            TOCLevel octCompTo = olvlToCompare as TOCLevel;
            if (octCompTo == null)
            {
                return false;
            }
            // The tab comparison only sets a flag. The override check below still decides the
            // result, and both must pass.
            bool tabsAreEqual = true;
            // Compare tab stops.
            if (octCompTo.tabOverrides != null)
            {
                if (this.tabOverrides.Count == octCompTo.tabOverrides.Count)
                {
                    for (int i = 0; i < this.tabOverrides.Count; i++)
                    {
                        if (this.tabOverrides[i] != octCompTo.tabOverrides[i])
                        {
                            tabsAreEqual = false;
                        }
                    }
                }
                else
                {
                    tabsAreEqual = false;
                }
            }
            else
            {
                tabsAreEqual = false;
            }

            // Compare dictionary values
            if (this.overrides.Get(TOCLevel.LeftIndTwips) == octCompTo.overrides.Get(TOCLevel.LeftIndTwips) &&
                this.overrides.Get(TOCLevel.SPAboveTwips) == octCompTo.overrides.Get(TOCLevel.SPAboveTwips) &&
                this.overrides.Get(TOCLevel.SPBelowTwips) == octCompTo.overrides.Get(TOCLevel.SPBelowTwips) &&
                this.overrides.Get(TOCLevel.FontSize) == octCompTo.overrides.Get(TOCLevel.FontSize) &&
                this.overrides.Get(TOCLevel.Bold) == octCompTo.overrides.Get(TOCLevel.Bold) &&
                this.overrides.Get(TOCLevel.Italic) == octCompTo.overrides.Get(TOCLevel.Italic) &&
                this.overrides.Get(TOCLevel.Underline) == octCompTo.overrides.Get(TOCLevel.Underline) &&
                this.overrides.Get(TOCLevel.Strike) == octCompTo.overrides.Get(TOCLevel.Strike) &&
                this.overrides.Get(TOCLevel.Superscript) == octCompTo.overrides.Get(TOCLevel.Superscript) &&
                this.overrides.Get(TOCLevel.Subscript) == octCompTo.overrides.Get(TOCLevel.Subscript) &&
                this.overrides.Get(TOCLevel.RGB) == octCompTo.overrides.Get(TOCLevel.RGB)
            )
            {
                // Reached only when every override matches, so the result now depends on the tabs
                // alone.
                return tabsAreEqual;
            }
            return false;
        }

        /// <summary>
        /// This hash is built from the tab stops, so two levels that are Equal hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            // Overrides are left out of the hash. That is still consistent with Equals, because
            // equal levels need equal tab lists.
            if (this.tabOverrides == null)
            {
                return 0;
            }
            // Unchecked makes overflow in the running hash wrap around instead of throwing under a
            // checked build.
            unchecked
            {
                // An empty tab list hashes to 17 * 31 + 0 = 527, and each tab then folds in as
                // hash * 31 + its own hash.
                int hash = 17 * 31 + this.tabOverrides.Count;
                foreach (double tab in this.tabOverrides)
                {
                    // Adding 0.0 turns a negative zero into positive zero. This makes 0.0 and
                    // -0.0, which compare equal in Equals, hash the same.
                    hash = hash * 31 + (tab + 0.0).GetHashCode();
                }
                return hash;
            }
        }
    }

    /// <summary>
    /// One table-of-contents line: its display text, bookmark name, page-number flag and optional
    /// identifier, plus the slide number read from its component.
    /// </summary>
    public class TOCEntry
    {
        /// <summary>
        /// Stored from the constructor argument as given. The entry does not build a level from its
        /// own text.
        /// </summary>
        public TOCLevel Level { get; set; }
        private string _tocTextOriginal;
        /// <summary>
        /// The text after the constructor has removed $tochidepagenum$ and the directives, and
        /// turned a tab stop directive into "$ts$".
        /// </summary>
        private string _tocTextOutput;
        private uint _id;
        private string _bookmarkText;
        private bool _hidePageNum;
        private string _tocIdentifier;
        private string _tocIdBookmark;
        private RD.DRAROVIOComponent _drarovioComp;

        public uint Id
        {
            get { return _id; }
        }

        public string BookmarkText
        {
            get { return _bookmarkText; }
        }

        public bool HidePageNum
        {
            get { return _hidePageNum; }
        }

        public string TOCTextOriginal
        {
            get { return _tocTextOriginal; }
        }

        public string TOCTextOutput
        {
            get { return _tocTextOutput; }
        }

        public String TOCIdentifier
        {
            get { return this._tocIdentifier; }
        }

        public String TOCIdBookmark
        {
            get { return this._tocIdBookmark; }
        }

        /// <summary>
        /// Read from the component on every access. It throws NullReferenceException if the entry
        /// was built with a null component.
        /// </summary>
        public int SlideNumber
        {
            get { return this._drarovioComp.SlideNumber; }
        }

        #region Constructors

        public TOCEntry(string tocText, TOCLevel tocLevel, uint id, RD.DRAROVIOComponent drarovioComp)
        {
            _tocTextOriginal = tocText;
            _tocTextOutput = tocText;
            _drarovioComp = drarovioComp;

            // Check for HidePageNum
            _hidePageNum = false;
            // Only the first $tochidepagenum$ is removed and turns the flag on. It is matched
            // case-insensitively.
            int pStart = _tocTextOutput.ToLower().IndexOf("$tochidepagenum$");
            if (pStart != -1)
            {
                _tocTextOutput = _tocTextOutput.Substring(0, pStart) + _tocTextOutput.Substring(pStart + "$tochidepagenum$".Length);
                _hidePageNum = true;
            }

            // Like the list in TOCLevel, plus $tocidentifier(. Again only the first directive of
            // each type is handled.
            string[] formatTypes = { "$tocformat(", "$toctabstop(", "$toccolour(", "$tocidentifier(" };
            // Strip out formatting
            for (int lType = 0; lType < formatTypes.Length; lType++)
            {
                pStart = _tocTextOutput.ToLower().IndexOf(formatTypes[lType]);
                int pEnd = -1;

                if (pStart != -1)
                {
                    pEnd = _tocTextOutput.ToLower().IndexOf(")$", pStart);
                }

                if (pStart != -1 && pEnd > pStart)
                {
                    if (formatTypes[lType].Equals("$toctabstop("))
                    {
                        // The tab stop directive becomes a "$ts$" marker instead of vanishing. So
                        // "Intro$toctabstop(2cm)$7" becomes "Intro$ts$7".
                        _tocTextOutput = _tocTextOutput.Substring(0, pStart) + "$ts$" + _tocTextOutput.Substring(pEnd + 2);
                    }
                    else
                    {
                        if (formatTypes[lType].Equals("$tocidentifier("))
                        {
                            // The identifier is the raw text between "$tocidentifier(" and ")$",
                            // with case and spacing kept.
                            this._tocIdentifier = _tocTextOutput.Substring(pStart + "$tocidentifier(".Length,
                                pEnd - (pStart + "$tocidentifier(".Length)
                            );
                            // The lazy +? matches one disallowed character at a time, so each one
                            // becomes its own underscore. "Sec 1.2" gives "XSec_1_2", and "a--b"
                            // gives "Xa__b". The "X" prefix always comes first.
                            this._tocIdBookmark = "X" + Regex.Replace(this._tocIdentifier, "[^A-Z|a-z|0-9|_]+?", "_");
                        }
                        // Format, colour and identifier directives are removed outright.
                        _tocTextOutput = _tocTextOutput.Substring(0, pStart) + _tocTextOutput.Substring(pEnd + 2);
                    }
                }
            }

            _id = id;
            // For id 7 the bookmark is "_Toc7".
            _bookmarkText = "_Toc" + id.ToString();

            this.Level = tocLevel;
        }

        #endregion Constructors
    }
}
