using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriNia.Settings
{
    /// <summary>
    /// Shared string codes, folder fragments and configuration key names. The key constants are the
    /// element names looked up in the XML files, where names match case-sensitively.
    /// </summary>
    public static class CommonConstants
    {
        /// <summary>
        /// Output format codes, compared as plain strings. The trailing notes give the markup each
        /// one produces.
        /// </summary>
        public const string OP_HTML = "HTML"; //html
        public const string OP_WORD = "WORD"; //html wordml
        public const string OP_WORD2010 = "WORD2010"; //html wordml
        public const string OP_EXCEL = "EXCEL"; //excelml
        public const string OP_EXCEL2010 = "EXCEL2010"; //excelml
        public const string OP_PDF = "PDF"; //pdf
        public const string OP_PS = "PS"; //postscript
        public const string OP_PPT = "PPT"; //ppt
        public const string OP_PPT2010 = "PPT2010"; //ppt
        public const string OP_PDFPPT = "PDFPPT"; //ppt    
        public const string OP_INDD = "INDD"; // InDesign ICML
        public const string OP_XML = "XML";
        public const string OP_CSV = "CSV";
        public const string OP_THUMBNAIL = "THUMBNAIL";
        public const string OP_SECTTHUMBNAIL = "SECTTHUMBNAIL";
        

        /// <summary>
        /// Component type names. COMP_TOC and COMP_TOC2 are two separate names for table of
        /// contents components.
        /// </summary>
        public const string COMP_GRID = "Grid";
        public const string COMP_FILEEXTRACT = "Raw";
        public const string COMP_TEXT = "Text";
        public const string COMP_TOC = "TableOfContents";
        public const string COMP_TOC2 = "TOC";
        public const string COMP_COLUMNCHART = "ColumnChart";
        public const string COMP_BARCHART = "BarChart";
        public const string COMP_LINECHART = "LineChart";
        public const string COMP_PIECHART = "PieChart";
        public const string COMP_STOCKCHART = "StockChart";
        public const string COMP_SCATTERCHART = "ScatterChart";
        public const string COMP_TEMPLATEDATA = "TemplateData";

        public const string NOIMAGE = "NoPicture";

        public const string TenancyURLPattern = "DRAROVIOTenantId";

        public const string ERROR_DATADOESNTEXIST = "Data doesn't exist.";

        /// <summary>
        /// 24-hour time with the full month name, whose spelling follows the formatting culture.
        /// </summary>
        public const string DATE_FORMAT = "dd MMMM yyyy HH:mm:ss";

        public const string INSERTION_MARKER = "{CIP}"; //cip stands for content insertion point 
        /// <summary>
        /// Six hex digits in red, green, blue order, with no leading "#".
        /// </summary>
        public const string DEFAULT_GREENSCREEN_RGB = "A945A9";
        /// <summary>
        /// Folder fragments with a leading and trailing slash, joined to ConfigPath.
        /// GetOutputFolder appends the report id to OutputLocalPath.
        /// </summary>
        public const string OutputLocalPath = "/Output/";
        public const string ChartLocalPath = "/Charts/";
        public const string GridLocalPath = "/Grids/";
        public const string HTMLLocalPath = "/Html/";
        public const string HTMLOutputImagesPath = "/_files/";
        public const string PictureLocalPath = "/Images/Pictures/";
        public const string BulletLocalPath = "/Images/Bullets/";
        public const string ImportsLocalPath = "/Images/Imports/";
        public const string TemplatesLocalPath = "/Images/Templates/";
        public const string GeneratedReportsLocalPath = "/Images/GeneratedReports/";

        /// <summary>
        /// The same suffix as HTMLOutputImagesPath, without the slashes.
        /// </summary>
        public const string HTMLFolderExtn = "_files";
        
        public const string DB_Oracle = "ORACLE";
        public const string DB_MSSQL = "MSSQL";
        
        public const string JALVORO_MACRO_FILE = "JALVOROMacro.xls";

        /// <summary>
        /// Base names only; a timestamp is appended to each.
        /// </summary>
        public const string HTML_IMAGE_FILE = "image"; //appended with timestamp
        public const string HTML_BULLET_FILE = "bullet"; //appended with timestamp
        public const string HTML_RAW_FILE = "raw";//appended with timestamp
        public const string HTML_CHART_FILE = "chart";//appended with timestamp

        public const string FACING_PAGES_ALL_PAGES = "ALL";
        // A slide number that imports every slide.
        public const string All_PAGES = "*";
        public const string FACING_PAGES_FIRST_PAGE_ONLY = "1PG";
        public const string FACING_PAGES_ALL_PAGES_EXCEPT_FIRST = "EX1";
        public const string FACING_PAGES_ODD_PAGES = "ODD";
        public const string FACING_PAGES_EVEN_PAGES = "EVN";

        /// <summary>
        /// U+2010 HYPHEN, not the ASCII hyphen-minus. The next constant is U+2011 NON-BREAKING
        /// HYPHEN.
        /// </summary>
        public const char CHAR_HYPHEN = '‐';
        public const char CHAR_NONBREAK_HYPHEN = '‑';

        public const string RED_PNG = "red.png";
        public const string FM_FACTOR = "FM_FACTOR";

        public const string VerboseErrorMessages = "VerboseErrorMessages";
        /// <summary>
        /// In .NET custom format strings the brackets are literal, so this prints the time with
        /// milliseconds inside square brackets.
        /// </summary>
        public const string NonVerboseErrorMessagesTimePattern = "[yyyy-MM-dd HH:mm:ss,fff]";
        /// <summary>
        /// Indicates whether to enable debug logging and config file reading.
        /// </summary>
        public const string IsDebug = "IsDebug";
        /// <summary>
        /// Indicate the Local Port of JALVORO that listen to request from DRAROVIO
        /// </summary>
        public const string DRAROVIOLocalPort = "DRAROVIOLocalPort";

        public const string DRAROVIOLocalActive = "DRAROVIOLocalActive";
        /// <summary>
        /// Indicate the Tenancies in JALVORO (comma delimited value)
        /// </summary>
        public const string JALVOROTenancies = "JALVOROTenancies";

        /// <summary>
        /// Characters rejected in file names. The next list covers Excel sheet names.
        /// </summary>
        public static readonly char[] INVALID_FILE_CHARS = { '/', '\\', '?', '%', '*', ':', '|', '"', '<', '>' };
        public static readonly char[] INVALID_XLSHEET_CHARS = { ':', '\\', '/', '?', '*', '[', ']' };

        /// <summary>
        /// In twips, 1/1440 inch: 357 is about 0.25 inch (6.3 mm), and the legacy 539 is about 0.37
        /// inch (9.5 mm).
        /// </summary>
        public static readonly int BULLET_INDENT_TWIPS = 357;
        public static readonly int BULLET_INDENT_TWIPS_LEGACY = 539;

        /// <summary>
        /// Indicates whether to open the OpenXML in Word, PPT and Excel format to validate if the structure are right.
        /// </summary>
        public const string ValidateOpenXML = "ValidateOpenXML";
        public const string CreateOutputXMLFiles = "CreateOutputXMLFiles";
        public const string OfficeSaveVersion = "OfficeSaveVersion";

        public const string OutputRetentionDays = "OutputRetentionDays";
        public const string GeneratedReportRetentionDays = "GeneratedReportRetentionDays";

        public const string DownloadTimeout = "DownloadTimeout";

        public const string DoChartsAsImages = "DoChartsAsImages";

        public const string DoNotCompressWordImages = "DoNotCompressWordImages";

        public const string UseSSO = "UseSSO";

        public const string BypassHTTPProxy = "BypassHTTPProxy";

        public const string UpdateRefsForPDF = "UpdateRefsForPDF";

        /// <summary>
        /// Indicates whether to use apply restart monitor.
        /// </summary>
        public const string UseRestartMonitor = "UseRestartMonitor";

        /// <summary>
        /// Indicates how long (in minutes) before JALVORO shuts itself if no legitimate requests have been made
        /// </summary>
        public const string MonitorInactivityTimeoutMins = "MonitorInactivityTimeoutMins";

        /// <summary>
        /// Indicates the file JALVORO will created when existing to indicate via it's scheduled task to restart itself
        /// </summary>
        public const string JALVORORestartFile = "JALVORORestartFile";

        public const string OfficeCheckResiliency = "OfficeCheckResiliency";

        /// <summary>
        /// Indicates the file containing a hook to be called before processing a message
        /// </summary>
        public const string JalvoroHookFile = "JalvoroHookFile";
        /// <summary>
        /// Indicates the argument to be passed to the hook specified by <see cref="JalvoroHookFile"/>
        /// </summary>
        public const string JalvoroHookFileArgument = "JalvoroHookFileArgument";

        /// <summary>
        /// Element and attribute names for ThreadPool sections. The loader reads the pool id from a
        /// literal "id" attribute, not from ThreadPoolIdAttrib.
        /// </summary>
        public const string ThreadPoolsTag = "ThreadPools";
        public const string ThreadPoolTag = "ThreadPool";
        public const string ThreadPoolIdAttrib = "Id";
        public const string RenderThreadPoolTag = "Renderer";
        public const string FinalizerThreadPoolTag = "Finalizer";
        public const string ConverterThreadPoolTag = "Converter";

        public const string ThreadPoolPriorityTag = "ThreadPoolPriority";
        /// <summary>
        /// Lower case, unlike ThreadPoolIdAttrib; XML attribute names are case-sensitive. The id
        /// value is parsed case-insensitively into ThreadPoolPriorityEnum.
        /// </summary>
        public const string ThreadPoolPriorityIdAttrib = "id";
        public const string ThreadPoolPrioritySizeAttrib = "poolsize";

        /// <summary>
        /// Indicate the message queue names that JALVORO Service will listen to and process messages
        /// </summary>
        public const string InQueueNameTag = "InQueueName";

        /// <summary>
        /// Indicate the message queue names that JALVORO Service will receives from the In Queue for processing
        /// </summary>
        public const string ProcessingQueueNameTag = "ProcessingQueueName"; 

        /// <summary>
        /// Indicate the number of hour messages will expire in queues if not received and messaged deleted.
        /// </summary>
        public const string ExpireMessageInHour = "ExpireMessageInHour";

        public const string MaxMessageRun = "MaxMessageRun";

        /// <summary>
        /// Indicate how many hour before a message to become visible again in the queue
        /// </summary>
        public const string RunAfterInHour = "RunAfterInHour";

        /// <summary>
        /// Indicate the DRAROVIO Database Source.
        /// </summary>
        public const string DRAROVIODbDataSource = "DRAROVIODbDataSource";

        /// <summary>
        /// Indicate the DRAROVIO Database UserID.
        /// </summary>
        public const string DRAROVIODbUserId = "DRAROVIODbUserID";

        /// <summary>
        /// Indicate the DRAROVIO Database Password.
        /// </summary>
        public const string DRAROVIODbPassword = "DRAROVIODbPassword";

        /// <summary>
        /// Indicate the DRAROVIO Database encrypted Password.
        /// </summary>
        public const string DRAROVIODbEncryptedPassword = "DRAROVIODbEncryptedPassword";

        /// <summary>
        /// Indicate the DRAROVIO Database Password encryption key location.
        /// </summary>
        public const string DRAROVIODbEncryptionKeyLocation = "DRAROVIODbEncryptionKeyLocation";

        /// <summary>
        /// Indicate the DRAROVIO Database MinPoolSize
        /// </summary>
        public const string DRAROVIODbMinPoolSize = "DRAROVIODbMinPoolSize";

        /// <summary>
        /// Indicate the DRAROVIO Database MaxPoolSize
        /// </summary>
        public const string DRAROVIODbMaxPoolSize = "DRAROVIODbMaxPoolSize";

        /// <summary>
        /// Indicate the DRAROVIO Database Connection lifetime
        /// </summary>
        public const string DRAROVIODbConnectionLifetime = "DRAROVIODbConnectionLifetime";

        /// <summary>
        /// Indicate the DRAROVIO Database Type.
        /// </summary>
        public const string DRAROVIODbType = "DRAROVIODbType";

        /// <summary>
        /// Indicate the Image Folder path
        /// </summary>
        public const string ImageFolderPath = "ImageFolderPath";

        /// <summary>
        /// Indicate the Bullet Folder path
        /// </summary>
        public const string BulletFolderPath = "BulletFolderPath";

        /// <summary>
        /// Indicate the RawData Folder path, This will map to ConfigFolder + FolderPath
        /// </summary>
        public const string RawDataFolderPath = "RawDataFolderPath";
        
        /// <summary>
        /// Indicate the Template Folder path, This will map to ConfigFolder + FolderPath
        /// </summary>
        public const string TemplateFolderPath = "TemplateFolderPath";

        /// <summary>
        /// Indicate the Generated Reports Folder path, This will map to ConfigFolder + FolderPath
        /// </summary>
        public const string GeneratedReportFolderPath = "GeneratedReportFolderPath";
        
        /// <summary>
        /// Indicate the direct save report path, This will map to ConfigFolder + FolderPath
        /// </summary>
        public const string DirectSavePath = "DirectSavePath";

        /// <summary>
        /// Indicate the FTP Host Name for delivery Image, Bullets,Output ,RawData and Chart files back to DRAROVIO 
        /// </summary>
        public const string FtpHostName = "FtpHostName";

        /// <summary>
        /// Indicate the FTP Host Port for delivery Image, Bullets,Output ,RawData and Chart files back to DRAROVIO 
        /// </summary>
        public const string FtpPortNumber = "FtpPortNumber";

        /// <summary>
        /// Indicate the FTP User ID for delivery Image, Bullets,Output ,RawData and Chart files back to DRAROVIO 
        /// </summary>
       public const string FtpUserName = "FtpUserName";

        /// <summary>
        /// Indicate the FTP password for delivery Image, Bullets,Output ,RawData and Chart files back to DRAROVIO 
        /// </summary>
       public const string FtpPassword = "FtpPassword";

        /// <summary>
        /// Indicate the encrypted FTP password for delivery Image, Bullets, Output, RawData and Chart files back to DRAROVIO 
        /// </summary>
        public const string FtpEncryptedPassword = "FtpEncryptedPassword";

        /// <summary>
        /// Indicate the encrypted FTP password key locationfor delivery Image, Bullets, Output, RawData and Chart files back to DRAROVIO 
        /// </summary>
        public const string FtpPassEncryptionKeyLocation = "FtpPassEncryptionKeyLocation";


        /// <summary>
        /// Indicate the FTP Home Folder of JALVORO 
        /// </summary>
        public const string FtpHomeFolder = "FtpHomeFolder";

        /// <summary>
        /// Indicate the SFTP Identity file for SSO. 
        /// </summary>
        public const string SFTPIdentityFile = "SFTPIdentityFile";

		
        public const string UseSFTP = "UseSFTP";

        /// <summary>
        /// Indicate the idle timeout before closing Office application 
        /// </summary>
        public const string OfficeIdleTimeoutSecs = "OfficeIdleTimeoutSecs";

        /// <summary>
        /// Indicate the number of times to use Office Application before closing it.
        /// </summary>
        public const string OfficeUseCount = "OfficeUseCount";

        public const string UseAltPPTGrids = "UseAltPPTGrids";
        public const string ConvertExcelNumberFormats = "ConvertExcelNumberFormats";
		public const string ForceWordClose = "ForceWordClose";
        public const string UseAltPPTImports = "UseAltPPTImports";

        public const string UseAltPDFConv = "UseAltPDFConv";

        public const string UseJALVOROLegacySettings = "UseJALVOROLegacySettings";

        public const string UseWMFForEPSFiles = "UseWMFForEPSFiles";
        public const string UsePictureResolution = "UsePictureResolution";

        public const string ThumbnailGreenScreenRGB = "ThumbnailGreenScreenRGB";

        /// <summary>
        /// Chart image formats, compared as strings.
        /// </summary>
        public static class ChartSaveType
        {
            public const string PNG = "PNG";
            public const string EMF = "EMF";
        }

        public enum PageOrderType
        {
            First, Odd, Even, Last,
            // The pages of a flowing area, and header and footer shapes of other pages.
            MultipleColumnsPage, Others,
            // The pagination code's names: a single page (Typical) and the first page
            // (EvenNumberedPage) are the first page, Strange and Ceiling the odd and even ones.
            Typical = First, EvenNumberedPage = First, Strange = Odd, Ceiling = Even,
            // A space of no page order; the page order the pagination space search is handed (unused there).
            None = Others + 1, StandardForward = First, f = First
        }

        public enum RegionType
        {
            Body,
            Area,
            Header,
            Footer,
            SideBySide,
            // A flowing area's text box, a part rendered on its own (captions) and a standalone document.
            TextBox, NONE, DEFAULT,
            Main = Body, BODY = Body, AREA = Area, HEADER = Header, FOOTER = Footer, PAGEFOOTER = Footer,
            BodyRegion = Body,
            // An area's region: its background space, and the area path of the pagination.
            BACKGROUND = Area,
            LiabilityCoverages = Area,
            // A section's own components (Excel sheets too); a lone component and an entry of no known part.
            Section = Body, SECTION = Body, ET_COMP = Body, Component = NONE, BackgroundImage = NONE, UNKNOWN = NONE,
            // The Word renderers' names: the section body, an area's flowing spaces, side-by-side groups;
            // a template part, a news region and a subreport have no other region.
            EMPTY = Body, Content = Body, RegionPage = Body, DocumentBody = Body, Element = Area, RegionArea = Area, DirectBody = Area,
            SBYS = SideBySide, Template = DEFAULT + 1, News, Subreport
        }

        public enum SectionBreakType
        {
            ComponentStart,
            ComponentEnd,
            Section,
            // The break kinds of the Word output: continuous keeps the page, nextPage starts one.
            CONTINUOUS, NEXT_PAGE, continuous = CONTINUOUS, nextPage = NEXT_PAGE
        }

        public enum MasterSectionType
        {
            NoMaster, ReportDefault, TitleMaster, SlideMaster,
            // A section that names no master goes on with the report's setting.
            Continuous = ReportDefault,
            None = NoMaster, Report = ReportDefault, Title = TitleMaster, Mixed = SlideMaster
        }

        public enum MasterType
        {
            Blank, AllSlides, AllExceptTitleFirst, AllExceptTitleLast,
            None = Blank, Mixed = AllSlides, FirstLast = AllExceptTitleFirst, Last = AllExceptTitleLast
        }

        /// <summary>
        /// Members are numbered by position, so inserting one shifts the numbers of every member
        /// after it. GetFileFormat returns UNKNOWN for unmatched extensions.
        /// </summary>
        public enum RawFileFormat
        {
            PPT, PPTX, EMF, WMF, GIF, JPG, UNKNOWN,
            DOC, DOCX, XLS, XLSX, PDF, PNG, EPS,
            Emf = EMF, Wmf = WMF, EnhancedMetafile = EMF, WindowsMetafile = WMF,
            // A bitmap of no listed format, and import kinds with no file extension of their own.
            BMP = EPS + 1, Svg, Vml, TextBox, Visio,
            OTHER = UNKNOWN, Unknown = UNKNOWN, UnknownImage = BMP, emf = EMF, Png = PNG, Jpg = JPG, Gif = GIF, Doc = DOC,
            Docx = DOCX, Xls = XLS, Xlsx = XLSX, Ppt = PPT, Pptx = PPTX, Pdf = PDF,
            // The kinds of the slide imports: an image, a Word, Excel or PowerPoint file, and slide pictures.
            Image = PNG, Word = DOCX, Excel = XLSX, Powerpoint = PPTX, Pics = PPT,
            RTF = Visio + 1
        }

        public enum ReportSpaceType
        {
            Section,
            Component,
            // The space a section or area offers, behind the components.
            Background = Section,
            BackgroundSpace = Section,
            ComponentSpace = Component
        }

        /// <summary>
        /// The view a report space is measured for.
        /// </summary>
        public enum ViewType
        {
            WEBVIEW
        }

        public static class MessageType
        {
            /// <summary>
            /// Two-letter message type codes.
            /// </summary>
            public const string Generate = "RG";
            public const string Convert = "CV";
        }

    }
}
