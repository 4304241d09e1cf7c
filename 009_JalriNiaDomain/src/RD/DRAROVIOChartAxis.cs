/*
 * Receives the settings of one chart axis from a tag-by-tag parse. StartTag hands the FontFore,
 * FontBG and Axis tags to new colour and line objects and records the tag name for everything
 * else. ValueTag then maps that name to a field. Yes/no tags accept "1" or "Y", numbers go through
 * double.Parse or StringExtension.Val, and date and unit values are kept as text. Every Calc* tag
 * also sets HasCalc, and several X- and Y-named tags share one field, so whichever is read last
 * wins.
 */
using System;
using JalriNia.Utility;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOChartAxis : RDObject
    {
        /// <summary>
        /// Starts as "Category" and is replaced only when a non-empty XAxisType tag is read.
        /// </summary>
        public string XAxisType = "Category";
        public bool ShowAxis;
        /// <summary>
        /// Stays null unless a non-empty Axis tag is met.
        /// </summary>
        public DRAROVIOLine AxisLine;
        public string MajTick;
        public string MinTick;
        public string ValLabPos;
        public string Title;
        public string TitlePlace;
        public double TitleRotDegs;
        /// <summary>
        /// Filled from the AxisCoordX and AxisCoordY tags rather than tags named after the title.
        /// </summary>
        public double TitleXPts, TitleYPts;
        public string LabelForm;
        public double LabelRotDegs;
        public DRAROVIOFont Font;
        public string Crosses;
        public bool InRev;
        public bool UseLog;
        /// <summary>
        /// The Auto* flags default to false, so an axis with no such tags reads as having explicit
        /// limits and steps.
        /// </summary>
        public bool AutoMin;
        public double Min;
        public bool AutoMax;
        public double Max;
        public bool AutoMnrStep;
        public double MnrStep;
        public bool AutoMajStep;
        public double MajStep;
        /// <summary>
        /// CalcMin and CalcMax are stored as raw text, while the calculated steps are parsed
        /// numbers.
        /// </summary>
        public string CalcMin;
        public string CalcMax;
        public double CalcMnrStep;
        public double CalcMajStep;
        public bool CenZero;
        /// <summary>
        /// Becomes true as soon as any non-empty Calc* value is read and is never reset by this
        /// class.
        /// </summary>
        public bool HasCalc;

        // for XY chart, crosses category numer for x axis
        public string XYAxisCrossesCatNum;
        // for category chart
        public string CatTickLabels;
        // for category chart
        public string CatTicks;
        //for Date chart
        public bool AutoMinDate;
        public string MinDat;//2089-09-09T09:09
        public bool AutoMaxDate;
        /// <summary>
        /// Stored as the raw text from the tag, not parsed into a date.
        /// </summary>
        public string MaxDat;
        /// <summary>
        /// The date unit and step-unit fields keep the tag text as it is.
        /// </summary>
        public string DateUnit;
        public string MnrStepUnit;
        public bool AutoMnrPnt;
        public string MnrPnt;
        public string MajStepUnit;
        public bool AutoMajPnt;
        public string MajPnt;
        // for category chart
        public string YAxisCrosses;

        //calc
        public string CalcMinDate;
        public string CalcMaxDate;
        /// <summary>
        /// Text units for the calculated steps, each also setting HasCalc when read.
        /// </summary>
        public string CalcMnrStepUnit;
        public string CalcMajStepUnit;

        /// <summary>
        /// Set by the XAxisCrossesBetween, YAxisCrossesBetween and YAxisCrossesCatDate tags.
        /// </summary>
        public bool XYAxisCrossesBetween;
        /// <summary>
        /// Set by both the XAxisCrossesMax and YAxisCrossesMax tags.
        /// </summary>
        public bool XYAxisCrossesMax;

        public DRAROVIOChartAxis(DRAROVIOChartStyle parent, string topTag)
            : base(parent, topTag)
        {
            // The font exists from construction, so Font* value tags can write into it without a
            // null check.
            this.Font = new DRAROVIOFont(this._topObject);
        }

        public override RDObject StartTag(string tag, bool isEmptyTag,
            System.Collections.Generic.Dictionary<string, string> attributes)
        {
            RDObject obj = this;
            switch (tag)
            {
                case "FontFore":
                    if (!isEmptyTag)
                    {
                        // The colour object is parented to the axis but stored on the font, and it
                        // receives the following tags until the parser moves on.
                        this.Font.FontFore = new DRAROVIOColour(this, "Color");
                        obj = this.Font.FontFore;
                    }
                    break;

                case "FontBG":
                    if (!isEmptyTag)
                    {
                        this.Font.FontBG = new DRAROVIOColour(this, "Color");
                        obj = this.Font.FontBG;
                    }
                    break;

                case "Axis":
                    if (!isEmptyTag)
                    {
                        this.AxisLine = new DRAROVIOLine(this, "Line");
                        obj = this.AxisLine;
                    }
                    break;
            }
            // Recorded for every tag, including FontFore, FontBG and Axis, so ValueTag always
            // switches on the most recent tag name.
            this._currentTag = tag;
            return obj;
        }

        public override void ValueTag(string value)
        {
            // Null or empty values are skipped, so defaults such as XAxisType stay in place.
            if (value != null && value.Length > 0)
            {
                switch (this._currentTag)
                {
                    case "Show":
                        // The match is case-sensitive and exact: "1" and "Y" give true, while "y",
                        // "yes" or "true" give false.
                        this.ShowAxis = value.Equals("1") || value.Equals("Y");
                        break;

                    case "MajTick":
                        this.MajTick = value;
                        break;

                    case "MinTick":
                        this.MinTick = value;
                        break;

                    case "ValLabPos":
                        this.ValLabPos = value;
                        break;

                    case "Title":
                        this.Title = value;
                        break;

                    case "TitAlign":
                        this.TitlePlace = value;
                        break;

                    case "TitRot":
                        // double.Parse uses the current culture and throws FormatException on text
                        // that is not a number.
                        this.TitleRotDegs = double.Parse(value);
                        break;

                    case "AxisCoordX":
                        this.TitleXPts = double.Parse(value);
                        break;

                    case "AxisCoordY":
                        this.TitleYPts = double.Parse(value);
                        break;

                    case "ValLabFor":
                        this.LabelForm = value;
                        break;

                    case "ValLabRot":
                        this.LabelRotDegs = double.Parse(value);
                        break;

                    case "FontName":
                        this.Font.FontName = value;
                        break;

                    case "FontCase":
                        this.Font.FontCase = value;
                        break;

                    case "FontSize":
                        this.Font.FontSize = double.Parse(value);
                        break;

                    case "FontBold":
                        this.Font.FontBold = value.Equals("1") || value.Equals("Y");
                        break;

                    case "FontItalic":
                        this.Font.FontItalic = value.Equals("1") || value.Equals("Y");
                        break;

                    case "FontUnderline":
                        this.Font.FontUnderline = value.Equals("1") || value.Equals("Y");
                        break;

                    case "FontStrike":
                        this.Font.FontStrike = value.Equals("1") || value.Equals("Y");
                        break;

                    case "FontSuperscript":
                        this.Font.FontSuperscript = value.Equals("1") || value.Equals("Y");
                        break;

                    case "FontSubscript":
                        this.Font.FontSubscript = value.Equals("1") || value.Equals("Y");
                        break;

                    case "FontShadow":
                        this.Font.FontShadow = value.Equals("1") || value.Equals("Y");
                        break;

                    case "FontBackground":
                        this.Font.FontBackground = value;
                        break;

                    case "Cross":
                        this.Crosses = value;
                        break;

                    case "InRev":
                        this.InRev = value.Equals("1") || value.Equals("Y");
                        break;

                    case "UseLog":
                        this.UseLog = value.Equals("1") || value.Equals("Y");
                        break;

                    case "AutoMin":
                        this.AutoMin = value.Equals("1") || value.Equals("Y");
                        break;

                    case "Min":
                        // Min and Max go through StringExtension.Val, unlike the step values,
                        // which use double.Parse.
                        this.Min = StringExtension.Val(value);
                        break;

                    case "AutoMax":
                        this.AutoMax = value.Equals("1") || value.Equals("Y");
                        break;

                    case "Max":
                        this.Max = StringExtension.Val(value);
                        break;

                    case "AutoMnrStep":
                        this.AutoMnrStep = value.Equals("1") || value.Equals("Y");
                        break;

                    case "MnrStep":
                        // Rounded to six decimal places, so "0.12345678" is stored as 0.123457.
                        this.MnrStep = Math.Round(double.Parse(value), 6);
                        break;

                    case "AutoMajStep":
                        this.AutoMajStep = value.Equals("1") || value.Equals("Y");
                        break;

                    case "MajStep":
                        this.MajStep = Math.Round(double.Parse(value), 6);
                        break;

                    case "CalcMin":
                        this.CalcMin = value;
                        // Any calculated value marks the axis as having calculated settings.
                        this.HasCalc = true;
                        break;

                    case "CalcMax":
                        this.CalcMax = value;
                        this.HasCalc = true;
                        break;

                    case "CalcMnrStep":
                        // Calculated steps get the same six-place rounding as the user steps.
                        this.CalcMnrStep = Math.Round(double.Parse(value), 6);
                        this.HasCalc = true;
                        break;

                    case "CalcMajStep":
                        this.CalcMajStep = Math.Round(double.Parse(value), 6);
                        this.HasCalc = true;
                        break;

                    case "CenZero":
                        this.CenZero = value.Equals("1") || value.Equals("Y");
                        break;

                    case "XAxisCrossesCatNum":
                        // The X and Y tags both write XYAxisCrossesCatNum, so if both appear the
                        // one read later is kept.
                        this.XYAxisCrossesCatNum = value;
                        break;

                    case "YAxisCrossesCatNum":
                        this.XYAxisCrossesCatNum = value;
                        break;

                    case "YAxisCrossesCatDate":
                        this.XYAxisCrossesBetween = value.Equals("1") || value.Equals("Y");
                        break;

                    case "CatTickLabels":
                        this.CatTickLabels = value;
                        break;

                    case "CatTicks":
                        this.CatTicks = value;
                        break;

                    //date axis

                    case "AutoMinDate":
                        // Date-axis flags use the same "1"/"Y" rule as the other booleans.
                        this.AutoMinDate = value.Equals("1") || value.Equals("Y");
                        break;

                    case "MinDat":
                        // Kept as the raw text, in the form shown on the field.
                        this.MinDat = value;
                        break;

                    case "AutoMaxDate":
                        this.AutoMaxDate = value.Equals("1") || value.Equals("Y");
                        break;

                    case "MaxDat":
                        this.MaxDat = value;
                        break;

                    case "DateUnit":
                        this.DateUnit = value;
                        break;

                    case "MnrStepUnit":
                        this.MnrStepUnit = value;
                        break;

                    case "AutoMnrPnt":
                        this.AutoMnrPnt = value.Equals("1") || value.Equals("Y");
                        break;

                    case "MnrPnt":
                        this.MnrPnt = value;
                        break;

                    case "MajStepUnit":
                        this.MajStepUnit = value;
                        break;

                    case "AutoMajPnt":
                        this.AutoMajPnt = value.Equals("1") || value.Equals("Y");
                        break;

                    case "MajPnt":
                        this.MajPnt = value;
                        break;

                    case "YAxisCrosses":
                        // Stored as text, separate from the shared crossing fields above.
                        this.YAxisCrosses = value;
                        break;

                    case "CalcMinDate":
                        // Calculated dates are kept as text and also set HasCalc.
                        this.CalcMinDate = value;
                        this.HasCalc = true;
                        break;

                    case "CalcMaxDate":
                        this.CalcMaxDate = value;
                        this.HasCalc = true;
                        break;

                    case "CalcMnrStepUnit":
                        this.CalcMnrStepUnit = value;
                        this.HasCalc = true;
                        break;

                    case "CalcMajStepUnit":
                        this.CalcMajStepUnit = value;
                        this.HasCalc = true;
                        break;

                    case "XAxisType":
                        // Overrides the "Category" default with whatever text the tag holds.
                        this.XAxisType = value;
                        break;

                    case "XAxisCrossesBetween":
                        this.XYAxisCrossesBetween = value.Equals("1") || value.Equals("Y");
                        break;

                    case "YAxisCrossesBetween":
                        this.XYAxisCrossesBetween = value.Equals("1") || value.Equals("Y");
                        break;

                    case "XAxisCrossesMax":
                        // The X and Y tags share XYAxisCrossesMax, so the later one wins.
                        XYAxisCrossesMax = value.Equals("1") || value.Equals("Y");
                        break;

                    case "YAxisCrossesMax":
                        XYAxisCrossesMax = value.Equals("1") || value.Equals("Y");
                        break;
                }
            }
        }
    }
}
