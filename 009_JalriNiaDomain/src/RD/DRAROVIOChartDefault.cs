/*
 * Reads a chart style's "Default" element, tag by tag, and stores its values: position and size,
 * background and plot-area fill and borders, colour, line, marker and label series, 3D view
 * settings and bar options. StartTag creates child colour, line or marker objects and returns them
 * so their own tags go to them. The container tags Colors, ValueLabelColors, Lines and Markers
 * open a working list that child tags add to, and EndTag moves that list into the matching public
 * series field. ValueTag writes text into the field picked by the last tag seen. EndTag on the top
 * tag returns control to the parent.
 */
using JalriNia.Domain.RD;
using System.Collections.Generic;

namespace JalriNia.Domain.RD
{
    [System.Serializable]
    public class DRAROVIOChartDefault : RDObject
    {
        private const string TOP_TAG = "Default";

        /// <summary>
        /// Returns the object that should get the following tags: a new child for a non-empty
        /// element tag, otherwise this object. An empty element tag creates nothing and leaves the
        /// field unchanged.
        /// </summary>
        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject returnObj = this;

            switch (tag)
            {
                case "Bar":
                    // The content of Bar is read as a line, and the result is kept as the series
                    // border.
                    if (!isEmptyTag) { SeriesBorder = new DRAROVIOLine(this, "Line"); returnObj = SeriesBorder; }
                    break;
                case "Colors":
                // Both tags share one working list, so EndTag decides by tag name whether it
                // becomes ColourSeries or LabelSeries.
                case "ValueLabelColors":
                    _currentColours = new List<DRAROVIOColour>();
                    break;
                case "Color":
                    if (!isEmptyTag)
                    {
                        DRAROVIOColour colour = new DRAROVIOColour(this, "Color");
                        // A Colors or ValueLabelColors tag must come first to open the list this
                        // colour is added to.
                        _currentColours.Add(colour);
                        returnObj = colour;
                    }
                    break;
                case "BG":
                    if (!isEmptyTag) { BGColour = new DRAROVIOColour(this, "Color"); returnObj = BGColour; }
                    break;
                case "BGBor":
                    if (!isEmptyTag) { BGBorder = new DRAROVIOLine(this, "Line"); returnObj = BGBorder; }
                    break;
                case "Lines":
                    _currentLines = new List<DRAROVIOLine>();
                    break;
                case "Line":
                    if (!isEmptyTag)
                    {
                        DRAROVIOLine line = new DRAROVIOLine(this, "Line");
                        _currentLines.Add(line);
                        returnObj = line;
                    }
                    break;
                case "Markers":
                    _currentMarkers = new List<DRAROVIOChartMarker>();
                    break;
                case "Marker":
                    if (!isEmptyTag)
                    {
                        DRAROVIOChartMarker marker = new DRAROVIOChartMarker(this);
                        _currentMarkers.Add(marker);
                        returnObj = marker;
                    }
                    break;
                case "ChArea":
                    if (!isEmptyTag) { PlotAreaColour = new DRAROVIOColour(this, "Color"); returnObj = PlotAreaColour; }
                    break;
                case "ChAreaBor":
                    if (!isEmptyTag) { PlotAreaBorder = new DRAROVIOLine(this, "Line"); returnObj = PlotAreaBorder; }
                    break;
            }

            // Every tag is recorded, including ones not matched above, so ValueTag can send the
            // next text value to the right field.
            _currentTag = tag;
            return returnObj;
        }

        /// <summary>
        /// This is the working list between Markers opening and closing, and it is null outside
        /// that span.
        /// </summary>
        private List<DRAROVIOChartMarker> _currentMarkers = null;

        public double PositionXPts = 0;
        public double PositionYPts = 0;
        public double WdPts = 0;
        public double HtPts = 0;

        public DRAROVIOColour PlotAreaColour = null;
        public DRAROVIOLine PlotAreaBorder = null;

        /// <summary>
        /// EndTag replaces these lists whole when their container closes. If no container tag
        /// appears, they stay empty as set here.
        /// </summary>
        public List<DRAROVIOColour> ColourSeries = new List<DRAROVIOColour>();
        public List<DRAROVIOLine> LineSeries = new List<DRAROVIOLine>();
        public List<DRAROVIOChartMarker> MarkerSeries = new List<DRAROVIOChartMarker>();

        /// <summary>
        /// This stays null unless a non-empty VBScripts value is read.
        /// </summary>
        public List<string> VBScripts;

        public double BGWdPts = 0;
        public double BGHtPts = 0;
        public DRAROVIOColour BGColour = null;
        public DRAROVIOLine BGBorder = null;

        public bool Is3D = false;
        public double Ele3D;
        public double Rot3D;
        public double Pers3D = 0;

        public DRAROVIOLine SeriesBorder = null;
        public bool BarIsStack = false;
        public bool BarColWdAuto = false;
        /// <summary>
        /// The bar column width is kept as raw text and is not parsed.
        /// </summary>
        public string BarColWd;
        public double BarColOverlap;
        public List<DRAROVIOColour> LabelSeries = new List<DRAROVIOColour>();

        /// <summary>
        /// The parent is passed on as the object that control returns to when the Default tag
        /// closes.
        /// </summary>
        public DRAROVIOChartDefault(DRAROVIOChartStyle parent)
            : base((RDObject)parent, TOP_TAG)
        {
        }

        public override void ValueTag(string value)
        {
            // Null or empty text is ignored, so fields keep their defaults.
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    case "TocDt":
                    case "Toc":
                        ((DRAROVIOComponentStyle)_parent).TOCText = (string)value;
                        break;
                    case "PositionX":
                        // double.Parse uses the current culture and throws FormatException on text
                        // that is not a number.
                        PositionXPts = double.Parse(value);
                        break;
                    case "PositionY":
                        PositionYPts = double.Parse(value);
                        break;
                    case "Wd":
                        WdPts = double.Parse(value);
                        break;
                    case "Ht":
                        HtPts = double.Parse(value);
                        break;
                    case "Stack":
                        // Only the exact strings "1" and "Y" mean true. For example, "y", "0" and
                        // "N" all give false.
                        BarIsStack = value.Equals("1") || value.Equals("Y");
                        break;
                    case "UseAutoWidth":
                        BarColWdAuto = value.Equals("1") || value.Equals("Y");
                        break;
                    case "BarColWidth":
                        BarColWd = (string)value;
                        break;
                    // BarOverLap and ColOverLap both set the same field, so whichever comes later
                    // wins.
                    case "BarOverLap":
                        BarColOverlap = double.Parse(value);
                        break;
                    case "ColOverLap":
                        BarColOverlap = double.Parse(value);
                        break;
                    case "BGWd":
                        BGWdPts = double.Parse(value);
                        break;
                    case "BGHt":
                        BGHtPts = double.Parse(value);
                        break;
                    case "TrDShow":
                        Is3D = value.Equals("1") || value.Equals("Y");
                        break;
                    case "Ele":
                        Ele3D = double.Parse(value);
                        break;
                    case "Rot":
                        Rot3D = double.Parse(value);
                        break;
                    case "Pers":
                        Pers3D = double.Parse(value);
                        break;
                    case "VBScripts":
                        if (value != string.Empty)
                        {
                            // Entries are split on commas and then trimmed, so " a, b " gives
                            // ["a", "b"]. Reading any scripts also sets hasVBA on the component
                            // two levels up.
                            VBScripts = new List<string>(value.Split(','));
                            for (int i = 0; i < VBScripts.Count; i++)
                                VBScripts[i] = VBScripts[i].Trim();

                            ((_parent as DRAROVIOChartStyle)._parent as DRAROVIOComponent).hasVBA = true;
                        }
                        break;
                }
            }
        }

        public override RDObject EndTag(string tag)
        {
            // Closing this object's own top tag hands control back to the parent, or keeps it here
            // when there is no parent.
            if (tag.Equals(_topTag))
            {
                return _parent != null ? _parent : this;
            }

            switch (tag)
            {
                case "Colors":
                    // The working list is handed over and then cleared, so a later Color tag needs
                    // a new container tag to open a list.
                    ColourSeries = _currentColours;
                    _currentColours = null;
                    break;
                case "ValueLabelColors":
                    LabelSeries = _currentColours;
                    _currentColours = null;
                    break;
                case "Lines":
                    LineSeries = _currentLines;
                    _currentLines = null;
                    break;
                case "Markers":
                    MarkerSeries = _currentMarkers;
                    _currentMarkers = null;
                    break;
            }

            // Closing any other tag keeps this object as the one that gets the next tags.
            return this;
        }
    }
}
