namespace JalriNia.Settings
{
    /// <summary>
    /// The codes a report definition stores: output formats, component types, alert behaviour,
    /// area control and alignments (compared lower-case), and the metafile format of charts.
    /// </summary>
    public static class ConfigCodes
    {
        public const string ReportFormatWORD = "WORD", ReportFormatWORD2010 = "WORD2010", ReportFormatPPT = "PPT", ReportFormatPPT2010 = "PPT2010",
            ReportFormatHTML = "HTML", ReportFormatPDF = "PDF", ReportFormatPS = "PS", ReportFormatTHUMBNAIL = "THUMBNAIL", ReportFormatSECTTHUMBNAIL = "SECTTHUMBNAIL";
        public const string TypeBarChart = "BarChart", TypeColumnChart = "ColumnChart", TypeLineChart = "LineChart", TypePieChart = "PieChart",
            TypeScatterChart = "ScatterChart", TypeStockChart = "StockChart", TypeText = "Text", TypeGrid = "Grid", TypeTOC = "TOC",
            TypeDefTOC = "TableOfContents", TypeRAW = "Raw";
        public const string AlertBehaviourSINGLE = "SINGLE";
        public const string AreaControlArea = "A", AreaControlNone = "N";
        public const string AlignmentRight = "right", AlignmentCentre = "centre";
        public const string MetafileFormatEMF = "EMF";
    }
}
