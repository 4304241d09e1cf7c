/*
 * Carries the data for one page mapping: a token and search text, source and temporary file names,
 * source and target page ranges, left and top indents in twips, a scale, and source and target
 * page heights. The class only stores values and has no methods.
 */
namespace JalriNia.Domain
{
	namespace Layout
	{
        public class PDFPageMapEntry
        {
            #region -- properties --
            public string Token { get; set; }
            public string SearchText { get; set; }
            
            public string SourceFile { get; set; }
            public string TempFile { get; set; }

            public int SourceFilePageFrom { get; set; }
            public int SourceFilePageTo { get; set; }

            public int TargetFilePageFrom { get; set; }
            public int TargetFilePageTo { get; set; }

            public double LIndTwips { get; set; }
            public double TIndTwips { get; set; }
            public double Scale { get; set; }

            public double SourcePageHeight { get; set; }
            public double TargetPageHeight { get; set; }


            #endregion
            #region -- constructors --
            /// <summary>
            /// SourceFilePageTo and both target pages start at -1 while SourceFilePageFrom stays 0;
            /// indents start at 0 and Scale at 1.
            /// </summary>
            public PDFPageMapEntry()
            {
                SourceFilePageTo = -1;
                TargetFilePageFrom = -1;
                TargetFilePageTo = -1;

                LIndTwips = 0;
                TIndTwips = 0;
                Scale = 1;
            }
            /// <summary>
            /// Chaining to the parameterless constructor means SourceFilePageTo, both target pages
            /// and TempFile keep those defaults.
            /// </summary>
            public PDFPageMapEntry(string token, string searchText, string sourceFile, int sourceFilePageFrom, double lIndTwips, double tIndTwips, double scale, double sourcePageHeight, double targetPageHeight) : this()
            {
                Token = token;
                SearchText = searchText;
                SourceFile = sourceFile;
                SourceFilePageFrom = sourceFilePageFrom;
                LIndTwips = lIndTwips;
                TIndTwips = tIndTwips;
                Scale = scale;
                SourcePageHeight = sourcePageHeight;
                TargetPageHeight = targetPageHeight;
            }            
            #endregion
        }
    }
}
