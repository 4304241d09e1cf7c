/*
 * Describes a rectangular layout region measured in twips, with a position, a size, a column
 * count, a page order and running totals of width and height already taken up. Constructors build
 * the region from explicit numbers, from a RectangleF, or from parsed area, section and
 * header/footer objects by subtracting indents and column gaps and rounding to two decimals. Used
 * and fixed-used amounts are subtracted from the size to give the remaining space, which never
 * drops below zero. Equality and hashing look only at geometry, column and page order.
 * ReportSpaceExt turns a space back into a RectangleF of either its full or its remaining size.
 */
using System;
using System.Drawing;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Domain.Layout
{
    public class ReportSpace
    {
        /// <summary>
        /// Left at the enum's default by the constructors that take no page order argument,
        /// including the five-argument core one.
        /// </summary>
        public CommonConstants.PageOrderType PageOrder { get; set; }
        public int Column { get; set; }

        /// <summary>
        /// Position of the top edge; BottomPosTwips adds HeightTwips to it.
        /// </summary>
        public double TopPosTwips { get; set; }

        // Height

        public double HeightTwips { get; set; }

        /// <summary>
        /// Position of the left edge; RightPosTwips adds WidthTwips to it.
        /// </summary>
        public double LeftPosTwips { get; set; }

        // Width

        public double WidthTwips { get; set; }

        public double BottomPosTwips
        {
            get { return this.TopPosTwips + this.HeightTwips; }
        }

        public double RightPosTwips
        {
            get { return this.LeftPosTwips + this.WidthTwips; }
        }

        public double RemainingWidthTwips
        {
            get
            {
                // Both used amounts count against the width. For example, width 5000 with 3000
                // used and 2500 fixed-used totals 5500, which exceeds 5000, so the result is 0
                // rather than -500.
                var totalUsedWidth = this.UsedWidthTwips + this.FixedUsedWidthTwips;
                return this.WidthTwips >= totalUsedWidth ? (this.WidthTwips - totalUsedWidth) : 0;
            }
        }

        public double RemainingHeightTwips
        {
            get
            {
                // Same clamping as the width: if used plus fixed-used height reaches or passes
                // HeightTwips, the remaining height is 0.
                var totalUsedHeight = this.UsedHeightTwips + this.FixedUsedHeightTwips;
                return this.HeightTwips >= totalUsedHeight ? (this.HeightTwips - totalUsedHeight) : 0;
            }
        }

        public bool IsAtPageTop { get; set; }

        public bool HasFootnotes { get; set; }

        /// <summary>True for a space split into several columns (the grid's repeated columns).</summary>
        public bool HasColumnBreaks { get { return Column > 1; } }

        public string AreaCode { get; set; }

        /// <summary>
        /// WEBVIEW, the only view, unless set.
        /// </summary>
        public CommonConstants.ViewType ViewType { get; set; }

        /// <summary>
        /// Callers add to the used amounts as content is placed; together with the fixed-used
        /// amounts they reduce RemainingWidthTwips and RemainingHeightTwips. Every constructor here
        /// starts them at zero.
        /// </summary>
        public double UsedHeightTwips { get; set; }

        public double UsedWidthTwips { get; set; }

        public double FixedUsedWidthTwips { get; set; }

        public double FixedUsedHeightTwips { get; set; }

        /// <summary>
        /// The short constructors fill in column 1 and/or a 0,0 origin and chain to the
        /// five-argument constructor, so PageOrder and AreaCode keep their defaults.
        /// </summary>
        public ReportSpace(double widthTwips, double heightTwips)
            : this(widthTwips, heightTwips, 1, 0, 0)
        {
        }

        public ReportSpace(double widthTwips, double heightTwips, double topTwips, double leftTwips)
            : this(widthTwips, heightTwips, 1, topTwips, leftTwips)
        {
        }

        public ReportSpace(double widthTwips, double heightTwips, int column)
            : this(widthTwips, heightTwips, column, 0, 0)
        {
        }

        public ReportSpace(double widthTwips, double heightTwips, int columnID, double topTwips, double leftTwips)
        {
            WidthTwips = widthTwips;
            HeightTwips = heightTwips;
            Column = columnID;
            TopPosTwips = topTwips;
            LeftPosTwips = leftTwips;
            UsedHeightTwips = 0;
        }

        public ReportSpace(DRAROVIOArea drarovioArea)
        {
            // Usable width is the area width minus its left and right indents. For example, width
            // 2000 with indents 1200 and 1000 gives -200, which is clamped to 0. The origin is the
            // area's position, not shifted by the indents.
            WidthTwips = Math.Round(drarovioArea.WdTwips - (drarovioArea.LIndTwips + drarovioArea.RIndTwips), 2);
            if (WidthTwips < 0)
            {
                WidthTwips = 0;
            }

            HeightTwips = Math.Round(drarovioArea.HtTwips - (drarovioArea.TIndTwips + drarovioArea.BIndTwips), 2);
            if (HeightTwips < 0)
            {
                HeightTwips = 0;
            }

            LeftPosTwips = drarovioArea.PositionXTwips;
            TopPosTwips = drarovioArea.PositionYTwips;
            UsedHeightTwips = 0;
            AreaCode = drarovioArea.AreaCode;
        }

        public ReportSpace(DRAROVIOSection drarovioSection, double headerBottomTwips)
        {
            // Splits the printable width into NoOfCol equal columns after removing the gaps
            // between them. For example, page width 12000, indents 1000 and 1000, gap 200 and 3
            // columns give a total gap of 400 and a column width of (12000 - 2000 - 400) / 3 =
            // 3200.
            var totalColumnGap = drarovioSection.ColGapTwips * (drarovioSection.NoOfCol - 1);
            WidthTwips = Math.Round((drarovioSection.PWtTwips - (drarovioSection.LIndTwips + drarovioSection.RIndTwips) - totalColumnGap) / drarovioSection.NoOfCol, 2);
            // The body starts below the header, so the header's bottom is subtracted along with
            // the top and bottom indents. This constructor does not clamp negative results to
            // zero.
            HeightTwips = Math.Round(drarovioSection.PHtTwips - (headerBottomTwips + drarovioSection.TIndTwips + drarovioSection.BIndTwips), 2);
            // The width is a single column's share, so this space is marked as one column.
            Column = 1;
            LeftPosTwips = drarovioSection.LIndTwips;
            TopPosTwips = Math.Round(headerBottomTwips + drarovioSection.TIndTwips, 2);
            UsedHeightTwips = 0;
        }

        public ReportSpace(DRAROVIOSection drarovioSection, DRAROVIOHeaderFooter drarovioHeaderFooter)
        {
            WidthTwips = Math.Round(drarovioSection.PWtTwips - (drarovioHeaderFooter.LIndTwips + drarovioHeaderFooter.RIndTwips), 2);
            if (WidthTwips < 0)
            {
                WidthTwips = 0;
            }

            HeightTwips = Math.Round(drarovioSection.PHtTwips - (drarovioHeaderFooter.TIndTwips + drarovioHeaderFooter.BIndTwips), 2);
            if (HeightTwips < 0)
            {
                HeightTwips = 0;
            }

            // Width and height use the header/footer's own indents against the full page size,
            // while Column takes the section's column count.
            Column = drarovioSection.NoOfCol;
            LeftPosTwips = drarovioSection.LIndTwips;
            TopPosTwips = drarovioHeaderFooter.isHeader ? 0 : 0;
            UsedHeightTwips = 0;
        }

        public ReportSpace(DRAROVIOSection drarovioSection, int noCols, double colGapTwips)
        {
            // Same column split as the header-based constructor, but with a caller-supplied column
            // count and gap, no header offset, and negative results clamped to 0.
            WidthTwips = Math.Round((drarovioSection.PWtTwips - (drarovioSection.LIndTwips + drarovioSection.RIndTwips) - colGapTwips * (noCols - 1)) / noCols, 2);
            if (WidthTwips < 0)
            {
                WidthTwips = 0;
            }

            HeightTwips = Math.Round(drarovioSection.PHtTwips - (drarovioSection.TIndTwips + drarovioSection.BIndTwips), 2);
            if (HeightTwips < 0)
            {
                HeightTwips = 0;
            }

            Column = noCols;
            LeftPosTwips = drarovioSection.LIndTwips;
            TopPosTwips = drarovioSection.TIndTwips;
            UsedHeightTwips = 0;
        }

        public ReportSpace(double widthTwips, double heightTwips, CommonConstants.PageOrderType page)
            : this(widthTwips, heightTwips, 1, 0, 0, page)
        {
        }

        public ReportSpace(double widthTwips, double heightTwips, double topTwips, double leftTwips, CommonConstants.PageOrderType page)
            : this(widthTwips, heightTwips, 1, topTwips, leftTwips, page)
        {
        }

        public ReportSpace(double widthTwips, double heightTwips, int columnID, CommonConstants.PageOrderType page)
            : this(widthTwips, heightTwips, columnID, 0, 0, page)
        {
        }

        /// <summary>
        /// Copies only geometry, column and page order; used amounts, AreaCode, ViewType and the
        /// flags start fresh.
        /// </summary>
        public ReportSpace(ReportSpace space)
            : this(space.WidthTwips, space.HeightTwips, space.Column, space.TopPosTwips, space.LeftPosTwips, space.PageOrder)
        {
        }

        public ReportSpace(double widthTwips, double heightTwips, int columnID, double topTwips, double leftTwips, CommonConstants.PageOrderType pageOrder)
            : this(widthTwips, heightTwips, columnID, topTwips, leftTwips, pageOrder, null)
        {
        }

        /// <summary>
        /// Core constructor that all page-order overloads chain to; it is the only one taking an
        /// AreaCode directly.
        /// </summary>
        public ReportSpace(double widthTwips, double heightTwips, int columnID, double topTwips, double leftTwips, CommonConstants.PageOrderType pageOrder, string areaCode)
        {
            WidthTwips = widthTwips;
            HeightTwips = heightTwips;
            Column = columnID;
            TopPosTwips = topTwips;
            LeftPosTwips = leftTwips;
            PageOrder = pageOrder;
            AreaCode = areaCode;
        }

        /// <summary>
        /// Maps the rectangle's Top and Left onto the top and left positions; note the chained call
        /// passes top before left.
        /// </summary>
        public ReportSpace(RectangleF rectF, int columnID, CommonConstants.PageOrderType page)
            : this(rectF.Width, rectF.Height, columnID, rectF.Top, rectF.Left, page)
        {
        }

        /// <summary>
        /// Two spaces are equal when their size, column, position and page order match exactly as
        /// doubles; AreaCode, ViewType, used amounts and flags are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            var castedObj = obj as ReportSpace;
            if (castedObj == null) return false;

            return this.WidthTwips == castedObj.WidthTwips &&
                    this.HeightTwips == castedObj.HeightTwips &&
                    this.Column == castedObj.Column &&
                    this.TopPosTwips == castedObj.TopPosTwips &&
                    this.LeftPosTwips == castedObj.LeftPosTwips &&
                    this.Column == castedObj.Column &&
                    this.PageOrder == castedObj.PageOrder;
        }

        public override int GetHashCode()
        {
            // Combines the hashes of the same fields Equals compares, so equal spaces produce
            // equal hash codes.
            return this.WidthTwips.GetHashCode() ^
                   this.HeightTwips.GetHashCode() ^
                   this.Column.GetHashCode() ^
                   this.TopPosTwips.GetHashCode() ^
                   this.LeftPosTwips.GetHashCode() ^
                   this.Column.GetHashCode() ^
                   this.PageOrder.GetHashCode();
        }
    }

    public static class ReportSpaceExt
    {
        /// <summary>
        /// With usedSpace true, the rectangle keeps the space's own top-left corner but takes the
        /// remaining width and height as its size; the origin is not moved by the used amounts.
        /// </summary>
        public static RectangleF AsRectangleF(this ReportSpace @this, bool usedSpace)
        {
            return (usedSpace)
                       ? new RectangleF((float)@this.LeftPosTwips, (float)@this.TopPosTwips, (float)@this.RemainingWidthTwips, (float)@this.RemainingHeightTwips)
                       : new RectangleF((float)@this.LeftPosTwips, (float)@this.TopPosTwips, (float)@this.WidthTwips, (float)@this.HeightTwips);
        }

        public static RectangleF AsRectangleF(this ReportSpace @this)
        {
            // Defaults to the full size of the space, ignoring anything already used.
            return @this.AsRectangleF(false);
        }
    }
}
