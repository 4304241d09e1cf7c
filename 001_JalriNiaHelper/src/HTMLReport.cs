using System.Collections;
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Utility;
using System.Text.RegularExpressions;
using JalriNia.Domain.RD;

namespace JalriNia.Helper
{
	/// <summary>Represents HTML report.</summary>
	public class HTMLReport
	{
		/// <summary>The HTML pages.A page(HTMLPage) contains zero or more report sections.</summary>
		private ArrayList pages = new ArrayList();
		/// <summary>The current page.</summary>
		private HTMLPage currentPage;
		/// <summary>The current page number.</summary>
		private int currentPageNo;
		/// <summary>Dictionary with key as TocEntryId and value as its page file name(string).</summary>
		private Dictionary<uint, string> tocEntryIdAndPageFileName = new Dictionary<uint, string>();
		/// <summary>Dictionary with key as TOCIdentifier and value as its Unique Id(uint).</summary>
		private Dictionary<string, uint> tocIdentifierAndUniqueID = new Dictionary<string, uint>();
		/// <summary>Dictionary with key as TOCIdentifier and value as its page file name(string)</summary>
		private Dictionary<string, string> tocIdentifierAndPageFileName = new Dictionary<string, string>();
		/// <summary>Dictionary with key as TOCIdentifier and value as its page no(int).</summary>
		private Dictionary<string, int> tocIdentifierAndPageNo = new Dictionary<string, int>();
		/// <summary>Paging Mode enum parameter.</summary>
		private PagingModeEnum pagingModeE;

		/// <summary>Gets the log. </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Initializes a new instance of the HTMLReport class. </summary>
		public HTMLReport (ReportDetails reportDetails)
		{
			pagingModeE = PagingModeEnum.PagePerReport;
			// A null HTMLContent keeps PagePerReport. The match ignores case, and any unknown
			// value also falls back to PagePerReport.
			if (reportDetails.RDOStyle.HTMLContent != null)
			{
				switch (reportDetails.RDOStyle.HTMLContent.ToLower())
				{
					case "com"	:	pagingModeE = PagingModeEnum.PagePerComponent;
									break;
					case "sec"	:	pagingModeE = PagingModeEnum.PagePerSection;
									break;
					case "all"	:	pagingModeE = PagingModeEnum.PagePerReport;
									break;
					default		:	pagingModeE = PagingModeEnum.PagePerReport;
									break;
				}
			}

			// Pre Process the Report Details.
			this.PreProcess(reportDetails);
		}

		/// <summary>Gets the paging mode.</summary>
		/// <returns>The PagingModeEnum value.</returns>
		public PagingModeEnum PagingMode()
		{
			return this.pagingModeE;
		}

		/// <summary>Gets the current html page. </summary>
		/// <returns>The HTMLPage.</returns>
		public HTMLPage CurrentHTMLPage()
		{
			// Re-reads the page at currentPageNo rather than relying on currentPage.
			this.currentPage = (HTMLPage)this.pages[this.currentPageNo];
			return this.currentPage;
		}

		/// <summary>Gets the next html page. </summary>
		/// <returns>The HTMLPage.</returns>
		public HTMLPage ProcessNextHTMLPage()
		{
			// At the last page this does not advance and returns the same page again. Compare
			// CurrentPageNo before and after the call to detect the end.
			if ((this.currentPageNo + 1) < this.pages.Count)
			{
				this.currentPageNo++;
				this.currentPage = (HTMLPage)this.pages[this.currentPageNo];
			}
			return this.currentPage;
		}

		/// <summary>Gets the file name of the next page. </summary>
		/// <returns>null for no next page.</returns>
		public string NextPageFileName()
		{
			string nextPageFileName = null;
			if (this.pages.Count > (this.currentPageNo + 1))
			{
				HTMLPage page = (HTMLPage)this.pages[this.currentPageNo + 1];
				nextPageFileName = page.FileName();
			}
			return nextPageFileName;
		}

		/// <summary>Gets the file name of the previous page. </summary>
		/// <returns>null for no previous page.</returns>
		public string PreviousPageFileName()
		{
			string previousPageFileName = null;
			if ((this.currentPageNo - 1) >= 0)
			{
				HTMLPage page = (HTMLPage)this.pages[this.currentPageNo - 1];
				previousPageFileName = page.FileName();
			}
			return previousPageFileName;
		}

		/// <summary>Gets the file name of the page corresponding to the page no. </summary>
		/// <returns>null for no page.</returns>
		public string PageFileName(int pageNo)
		{
			string fileName = null;
			if (pageNo >= 0 && pageNo < this.pages.Count)
			{
				HTMLPage page = (HTMLPage)this.pages[pageNo];
				fileName = page.FileName();
			}
			return fileName;
		}

		/// <summary>Gets the next page no.</summary>
		/// <returns>The next page no.</returns>
		public int NextPageNo()
		{
			// Not range checked and may equal PagesNum(). PageFileName returns null for such a
			// value.
			return this.currentPageNo + 1;
		}

		/// <summary>Gets the previous page no.</summary>
		/// <returns>The previous page no.</returns>
		public int PreviousPageNo()
		{
			// May be -1 on the first page.
			return this.currentPageNo - 1;
		}

		/// <summary>Gets the current page no.</summary>
		/// <returns>The current page no.</returns>
		public int CurrentPageNo()
		{
			return this.currentPageNo;
		}

		/// <summary>Gets the number of pages.</summary>
		/// <returns>The number of pages(HTMLPage).</returns>
		public int PagesNum()
		{
			return this.pages.Count;
		}

		/// <summary>Gets the page name corresponding to the tocId.</summary>
		/// <param name="tocID">The TOCEntryId.</param>
		/// <returns>The page file name.</returns>
		public string GetPageForTocEntryId(uint tocID)
		{
			// In PagePerReport everything sits in one file, so the empty string means the current
			// page. Otherwise an unregistered id, including one with an empty TOCTextOutput,
			// throws KeyNotFoundException.
			if (this.pagingModeE == PagingModeEnum.PagePerReport)
				return string.Empty;
			return this.tocEntryIdAndPageFileName[tocID];
		}

        /// <summary>Gets the pages list.</summary>
		public ArrayList GetPages()
		{
			// Returns the live list, not a copy. Changes to it alter navigation and SaveFiles.
			return this.pages;
		}
		/// <summary>Gets the page name corresponding to the tocIdentifier.</summary>
		/// <param name="tocIdentifier">The TOCIdentifier.</param>
		/// <returns>The page file name.</returns>
		public string GetPageForTocIdentifier(string tocIdentifier)
		{
			string pageFileName = null;
			if (this.tocIdentifierAndPageFileName.ContainsKey(tocIdentifier))
			{
				// Returns null for an unknown identifier but an empty string for a known one in
				// PagePerReport, so callers can tell the two cases apart.
				pageFileName = this.pagingModeE == PagingModeEnum.PagePerReport
								? string.Empty
								: tocIdentifierAndPageFileName[tocIdentifier];
			}
			return pageFileName;
		}

		/// <summary>Gets the page no corresponding to the tocIdentifier.</summary>
		/// <param name="tocIdentifier">The TOCIdentifier..</param>
		/// <returns>The page no(int).</returns>
		public int GetPageNoForTocIdentifier(string tocIdentifier)
		{
			int pageNo = 0;
			if (this.tocIdentifierAndPageNo.ContainsKey(tocIdentifier))
			{
				// 0 means the identifier is unknown. Known identifiers get one-based numbers, and
				// always 1 when the whole report is one page.
				pageNo = this.pagingModeE == PagingModeEnum.PagePerReport
							? 1
							: tocIdentifierAndPageNo[tocIdentifier];
			}
			return pageNo;
		}

		/// <summary>Gets the unique id corresponding to the tocIdentifier.</summary>
		/// <param name="tocIdentifier">The TOCIdentifier.</param>
		/// <returns>The unique id(uint).</returns>
		public uint GetIDForTocIdentifier(string tocIdentifier)
		{
			// 0 is returned for an unknown identifier.
			uint id = 0;
			if (this.tocIdentifierAndUniqueID.ContainsKey(tocIdentifier))
			{
				id = this.tocIdentifierAndUniqueID[tocIdentifier];
			}
			return id;
		}

		/// <summary>Saves html pages to the given location.</summary>
		/// <param name="outputFolder">The output folder..</param>
		public void SaveFiles(string outputFolder)
		{	// Save html pages to the given location
			foreach (HTMLPage page in this.pages)
			{
				page.Save(outputFolder);
			}
		}

		/// <summary>Preprocess report details to create html pages.</summary>
		/// <param name="reportDetails">The report details.</param>
		private void PreProcess(ReportDetails reportDetails)
		{
			// First, get fileName , remove the extension(if given) from the reportName
			string fileName = reportDetails.ReportName;
			// Keeps only the text before the first dot: "sales.q1.xml" becomes "sales".
			if (fileName.Contains("."))
				fileName = fileName.Split(".".ToCharArray())[0].ToString();
			string tempFileName = fileName;

			// ReportDefName is preferred for the title. The file name is used only when it is
			// null.
			string pageTitle = reportDetails.ReportDefName != null ? reportDetails.ReportDefName : fileName;

			// Zero-based index into pages and the value given to the facing pages rules. The TOC
			// dictionaries store pageNo + 1, so page numbers handed to callers are one-based.
			int pageNo = 0;	// Page no is zero based.
			if (reportDetails.RDOStyle.SecList == null)
			{	// There is no section to process.Error.
				NoSectionFoundError(reportDetails);
				return; //done
			}

			// Every branch must add at least one page, because the method ends by reading
			// pages[0]. A SecList with no sections, or PagePerComponent with no components at all,
			// throws ArgumentOutOfRangeException there.
			switch (this.pagingModeE)
			{
				#region PagePerReport

				case PagingModeEnum.PagePerReport:
					{	//only one page per report.
						this.currentPage = new HTMLPage(pageTitle + HTMLHelper.whiteSpace + reportDetails.RDOData.EntityValues, tempFileName + HTMLHelper.extension, pageNo);
						pages.Add(this.currentPage);
						foreach (DRAROVIOSection section in reportDetails.RDOStyle.SecList)
						{	// get all components into a list
							// In this mode pageNo stays 0 for every section. The facing pages
							// rules therefore see page 0 throughout, and every TOC entry maps to
							// page 1 with an empty file name, which means a link within the same
							// file.
							List<DRAROVIOComponent> comList = this.GetAllComponentsInSection(reportDetails, section, pageNo);
							if (comList != null)
							{
								foreach (DRAROVIOComponent component in comList)
								{
									// Setup TOCEntryIdAndPageFileName dictionary.
									this.PreProcessTOCEntry(component.ComponentStyle.TOCEntry, string.Empty);
									// Setup TOCIdentifierAndPageFileName dictionary.Setup TOC Identifer : PageNo in the dictionary.
									this.PreProcessTOCIdentifier(component.ComponentStyle.TOCEntry, string.Empty, (pageNo + 1));
								}
							}
						}
						pageNo++;
					}	//done
					break;

				#endregion PagePerReport

				#region PagePerSection

				case PagingModeEnum.PagePerSection:
					{	//one page per section
						int sectionNo = 1;
						foreach (DRAROVIOSection section in reportDetails.RDOStyle.SecList)
						{
							// The first section keeps the bare name and later ones get a suffix.
							// Report "sales" gives sales, sales_s2, sales_s3, each plus
							// HTMLHelper.extension.
							string pageFileName = fileName;
							//sectionNo is 1 based for file name suffix, used to maintain pages as zipped file sequentially 
							if (sectionNo != 1)
								pageFileName = pageFileName + "_s" + sectionNo;
							pageFileName = pageFileName + HTMLHelper.extension;
							this.currentPage = new HTMLPage(pageTitle + HTMLHelper.whiteSpace + reportDetails.RDOData.EntityValues + HTMLHelper.whiteSpace + section.Name, pageFileName, pageNo);
							pages.Add(this.currentPage);

							// get all components into a list
							List<DRAROVIOComponent> comList = this.GetAllComponentsInSection(reportDetails, section, pageNo);
							if (comList != null)
							{
								foreach (DRAROVIOComponent component in comList)
								{
									// Setup TOCEntryIdAndPageFileName dictionary.
									this.PreProcessTOCEntry(component.ComponentStyle.TOCEntry, pageFileName);
									// Setup TOCIdentifierAndPageFileName dictionary.Setup TOC Identifer : PageNo in the dictionary.
									this.PreProcessTOCIdentifier(component.ComponentStyle.TOCEntry, pageFileName, (pageNo + 1));
								}
							}
							sectionNo++;
							pageNo++;
						}
					}	//done
					break;

				#endregion PagePerSection

				#region PagePerComponent

				case PagingModeEnum.PagePerComponent:
					{	//one page per component
						// componentNo and pageNo run across all sections and are never reset, so
						// file suffixes stay unique. Three components over two sections give name,
						// name_c2, name_c3. A section with no components adds no page.
						int componentNo = 1;
						foreach (DRAROVIOSection section in reportDetails.RDOStyle.SecList)
						{	// get all components into a list
							// Receives the index that the section's first component will get, so
							// the facing pages rules for its header and footer use that page.
							List<DRAROVIOComponent> comList = this.GetAllComponentsInSection(reportDetails, section, pageNo);
							if (comList != null)
							{
								foreach (DRAROVIOComponent component in comList)
								{
									string pageFileName = fileName;
									//componentNo is 1 based for file name suffix, used to maintain pages as zipped file sequentially 
									if (componentNo != 1)
										pageFileName = pageFileName + "_c" + componentNo;
									pageFileName = pageFileName + HTMLHelper.extension;
									this.currentPage = new HTMLPage(pageTitle + HTMLHelper.whiteSpace + reportDetails.RDOData.EntityValues + HTMLHelper.whiteSpace + component.Name, pageFileName, pageNo);
									pages.Add(this.currentPage);

									// Setup TOCEntryIdAndPageFileName dictionary.
									this.PreProcessTOCEntry(component.ComponentStyle.TOCEntry, pageFileName);
									// Setup TOCIdentifierAndPageFileName dictionary.Setup TOC Identifer : PageNo in the dictionary.
									this.PreProcessTOCIdentifier(component.ComponentStyle.TOCEntry, pageFileName, (pageNo + 1));

									componentNo++;
									pageNo++;
								}
							}
						}
					}	//done
					break;

				#endregion PagePerComponent

				default:
					break;
			}	// end of switch (this.pagingMode)

			// set the current page to the first page
			this.currentPage = (HTMLPage)this.pages[0];
		}

		/// <summary>Gets all Components in Section.</summary>
		/// <param name="reportDetails">The report details.</param>
		/// <param name="drarovioSection">The report DRAROVIO Section.</param>
		/// <param name="pageNo">The page no.</param>
		/// <returns>All Components.</returns>
		private List<DRAROVIOComponent> GetAllComponentsInSection(ReportDetails reportDetails, DRAROVIOSection drarovioSection, int pageNo)
		{
			// TOC entries are registered in the order built here: header, section, area, then
			// footer components. Only header and footer components pass through the facing pages
			// rules, and only when their include flag is set.
			List<DRAROVIOComponent> comList = new List<DRAROVIOComponent>();
			#region Header Components.
			if (reportDetails.RDOStyle.IncludeSectionHeaders)
        {
          if (drarovioSection.Header != null)
          {
            foreach (DRAROVIOComponent component in drarovioSection.Header.ComList)
            {
              if (HTMLHelper.ApplyFacingPagesRules(component, pageNo))
              {
                comList.Add(component);
              }
            }
          }
        }
			#endregion
			#region Section Components.
        if (drarovioSection.ComList != null)
        {
          foreach (DRAROVIOComponent component in drarovioSection.ComList)
          {
            comList.Add(component);
          }
        }
			#endregion
			#region Area Components.
        if (drarovioSection.AreaList != null)
        {
          foreach (DRAROVIOArea area in drarovioSection.AreaList)
          {
            foreach (DRAROVIOComponent component in area.ComList)
            {
              comList.Add(component);
            }
          }
        }
			#endregion
			#region Footer Components.

        if (reportDetails.RDOStyle.IncludeSectionFooters)
        {
          if (drarovioSection.Footer != null)
          {
            foreach (DRAROVIOComponent component in drarovioSection.Footer.ComList)
            {
              if (HTMLHelper.ApplyFacingPagesRules(component, pageNo))
              {
                comList.Add(component);
              }
            }
          }
        }
			#endregion
			return comList;
		}

		/// <summary>Logs the error for no sections found in the report file.</summary>
		/// <param name="reportDetails">The report details.</param>
		private void NoSectionFoundError(ReportDetails reportDetails)
		{
			// Logs, then throws MidalinFatalException. The message uses the ToString() of
			// reportDetails.
			log.Error("No report sections found for report:" + reportDetails);
			throw new MidalinFatalException("No report sections found for report:" + reportDetails);
		}

		/// <summary>
		/// Sets up TOCEntryIdAndPageFileName dictionary.
		/// </summary>
		/// <param name="tocEntry">TOCEntry object.</param>
		/// <param name="fileName">The file name.</param>
		private void PreProcessTOCEntry(TOCEntry tocEntry, string fileName)
		{
			if (tocEntry == null)
				return;
			if (tocEntry.TOCTextOutput != string.Empty)
			{
				// Dictionary.Add throws ArgumentException if the same TOC entry Id is registered
				// twice. Entries with an empty TOCTextOutput are never registered.
				this.tocEntryIdAndPageFileName.Add(tocEntry.Id, fileName);
			}
		}

		/// <summary>
		/// Sets up TOCIdentifierAndPageFileName dictionary.Sets the TOC Identifier: PageNo in the dictionary.
		/// </summary>
		/// <param name="tocEntry">The tocEntry object.</param>
		/// <param name="fileName">The file name.</param>
		/// <param name="pageNo">The page no.</param>
		private void PreProcessTOCIdentifier(TOCEntry tocEntry, string fileName, int pageNo)
		{
			if (tocEntry == null)
				return;

			// Captures the text between "$TOCIdentifier(" and ")$", ignoring case;
			// "$TOCIdentifier(intro)$" yields "intro". Only the first match counts, and the
			// identifier cannot contain ')'.
			Match tocIdentifierMatch = Regex.Match(tocEntry.TOCTextOriginal, "\\$TOCIdentifier\\(([^)]*)\\)\\$", RegexOptions.IgnoreCase);
			if (tocIdentifierMatch.Success == true)
			{
				string tocIdentifier = tocIdentifierMatch.Groups[1].Value;
				// The three dictionaries always share one key set. A duplicate identifier throws
				// ArgumentException on this first Add, before the other two are touched.
				this.tocIdentifierAndUniqueID.Add(tocIdentifier, tocEntry.Id);
				this.tocIdentifierAndPageFileName.Add(tocIdentifier, fileName);
				this.tocIdentifierAndPageNo.Add(tocIdentifier, pageNo);
			}
		}
		/// <summary>Enum Defining the Paging modes.</summary>
		/// <remarks>PagePerComponent- for each compponent a page.
		/// <list type="PagePerSection">for each section a page.</list>
		/// <list type="PagePerReport">for each report a page.</list>
		/// </remarks>
		public enum PagingModeEnum
		{
			/// <summary>Component type- PagePerComponent.</summary>
			PagePerComponent,
			/// <summary>Component type- PagePerSection.</summary>
			PagePerSection,
			/// <summary>Component type- PagePerReport.</summary>
			PagePerReport,
			SinglePage = PagePerComponent, BySection = PagePerSection, BySectionAndFacingPages = PagePerReport
		}

    }
}
