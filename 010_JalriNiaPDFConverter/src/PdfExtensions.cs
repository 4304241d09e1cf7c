using System.Windows;

using log4net;

namespace JalriNia.PDFConverter
{
    #region PageSizeExtensions (re)Definition

    /// <summary>
    /// Extensions to the PageSize structure
    /// </summary>
    public static class PageSizeExtensions
    {
        #region InchExtensions
        /// <summary>
        /// Inches as an extension to the pagesize
        /// </summary>
        /// <param name="_this"></param>
        /// <returns></returns>
        public static PageSize ToInches(this PageSize _this)
        {
            // PageSize is a struct, so the caller gets a copy with the same Height, Width and Unit
            // it passed in.
            return _this;
        }
        #endregion

        #region Pica Extensions
        /// <summary>
        /// Picas as an extension to the pagesize
        /// </summary>
        /// <param name="_this"></param>
        /// <returns></returns>
        public static PageSize ToPicas(this PageSize _this)
        {
            // Returns a copy with Height, Width and Unit as given.
            return _this;
        }
        #endregion

        #region Point
        /// <summary>
        /// Points as an extension to the pagesize
        /// </summary>
        /// <param name="_this"></param>
        /// <returns></returns>
        public static PageSize ToPoints(this PageSize _this)
        {
            // Returns a copy with Height, Width and Unit as given.
            return _this;
        }
        #endregion

        #region Pitch
        /// <summary>
        /// Pitch as an extension to the pagesize
        /// </summary>
        /// <param name="_this"></param>
        /// <returns></returns>
        public static PageSize ToPitch(this PageSize _this)
        {
            // Returns a copy with Height, Width and Unit as given.
            return _this;
        }
        #endregion

        #region Twips
        /// <summary>
        /// Twips as an extension to the pagesize
        /// </summary>
        /// <param name="_this"></param>
        /// <returns></returns>
        public static PageSize ToTwips(this PageSize _this)
        {
            // Returns a copy with Height, Width and Unit as given.
            return _this;
        }
        #endregion

        #region Millimeter
        /// <summary>
        /// Millimeters as an extension to the pagesize
        /// </summary>
        /// <param name="_this"></param>
        /// <returns></returns>
        public static PageSize ToMillimeter(this PageSize _this)
        {
            // Returns a copy with Height, Width and Unit as given.
            return _this;
        }
        #endregion

        #region Centimeter
        /// <summary>
        /// Centimeters as an extension to the pagesize
        /// </summary>
        /// <param name="_this"></param>
        /// <returns></returns>
        public static PageSize ToCentimeter(this PageSize _this)
        {
            // Returns a copy with Height, Width and Unit as given.
            return _this;
        }
        #endregion
    }

    #endregion

    #region Instance Structures

    /// <summary>
    /// Height, Width and Size units of a PDF page
    /// </summary>
    public struct PageSize
    {
        /// <summary>
        /// Height as expressed in Unit
        /// </summary>
        public double Height;
        /// <summary>
        /// Width as expressed in Unit
        /// </summary>
        public double Width;
        /// <summary>
        /// The Unit in which height and width have been measured
        /// </summary>
        public SizeUnit Unit;

        /// <summary>
        /// PageSize struct constructor
        /// </summary>
        /// <param name="height"></param>
        /// <param name="width"></param>
        /// <param name="unit"></param>
        public PageSize(double height, double width, SizeUnit unit)
        {
            // Parameters run height first, then width. The Size overload and PageInfo's float
            // overload both pass them in that order, so swapping them here would report every page
            // with its sides reversed. A default PageSize has zero sides in Inches, because Inches
            // is the zero value of SizeUnit.
            Height = height;
            Width = width;
            Unit = unit;
        }

        /// <summary>
        /// PageSize constructor using a Size object and the size unit
        /// </summary>
        /// <param name="size"></param>
        /// <param name="unit"></param>
        public PageSize(Size size, SizeUnit unit) : this(size.Height, size.Width, unit) { }

        /// <summary>
        /// PageSize constructor for copying a page size
        /// </summary>
        /// <param name="pageSize"></param>
        public PageSize(PageSize pageSize) : this(pageSize.Height, pageSize.Width, pageSize.Unit) { }
    }
    /// <summary>
    /// Page information to be returned by web services and any other calling code on this assembly
    /// </summary>
    public struct PageInfo
    {
        /// <summary>
        /// Returns the page's size expressed in the Unit requested
        /// </summary>
        public PageSize Size;
        /// <summary>
        /// Landscape or Portrait
        /// </summary>
        public PageOrientation Orientation;
        /// <summary>
        /// Information on the page's original rotation
        /// </summary>
        public int Rotate;

        /// <summary>
        /// Default constructor for a PageInfo object
        /// </summary>
        /// <param name="size"></param>
        /// <param name="orient"></param>
        /// <param name="rotate"></param>
        public PageInfo(PageSize size, PageOrientation orient, int rotate)
        {
            // Size is copied by value, so later changes to the caller's PageSize do not reach this
            // PageInfo. A default PageInfo is Portrait with rotation 0, since Portrait is the zero
            // value of PageOrientation.
            Size = size;
            Orientation = orient;
            // GetPageInfo fills this from the page's /Rotate entry, which the PDF standard limits
            // to multiples of 90 degrees.
            Rotate = rotate;
        }

        /// <summary>
        /// Alternative constructor for a PageInfo object
        /// </summary>
        /// <param name="height"></param>
        /// <param name="width"></param>
        /// <param name="unit"></param>
        /// <param name="orient"></param>
        /// <param name="rotate"></param>
        public PageInfo(float height, float width, SizeUnit unit, PageOrientation orient, int rotate) :
            this(new PageSize(height, width, unit), orient, rotate) { }
    }

    #endregion

    #region Enumerations

    /// <summary>
    /// The possible Orientation of a PDF page
    /// </summary>
    public enum PageOrientation : int
    {
        /// <summary>
        /// Portrait Mode
        /// </summary>
        Portrait = 0X0,
        /// <summary>
        /// Landscape Mode
        /// </summary>
        Landscape = 0X1
    }
    /// <summary>
    /// Possible Units for a page size
    /// </summary>
    public enum SizeUnit : int
    {
        /// <summary>
        /// US Inches
        /// </summary>
        Inches = 0X0,
        /// <summary>
        /// Pica
        /// </summary>
        Picas = 0X1,
        /// <summary>
        /// Points
        /// </summary>
        Points = 0X2,
        /// <summary>
        /// Pitch
        /// </summary>
        Pitch = 0X3,
        /// <summary>
        /// Twips
        /// </summary>
        Twips = 0X4,
        /// <summary>
        /// Metric Millimeter
        /// </summary>
        Millimeter = 0X5,
        /// <summary>
        /// Metric Centimeter
        /// </summary>
        Centimeter = 0X6,
    }

    #endregion
}
