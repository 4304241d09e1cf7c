/*
 * Holds one report component, filled by a tag-driven reader. StartTag, ValueTag and EndTag are
 * called as tags open, carry text and close. StartTag and EndTag each return the object that
 * should receive the following tags. Values inside ComDt fill the plain fields. A Style tag hands
 * off to a style object chosen by Type and registers the component with the report. A DataMap tag
 * hands off to a data map object that writes its results back into the DM fields. AddFootnote
 * numbers footnotes and caches them on the component or its section.
 */
using System;
using System.Collections.Generic;

namespace JalriNia.Domain.RD
{
	[Serializable]
	public class DRAROVIOComponent : RDObject
	{
		private const string TOP_TAG  = "Item";

		/// <summary>
		/// Starts at 0. GetNextFootnoteSeq pre-increments it, so the first component-end footnote
		/// gets 1.
		/// </summary>
		private int    _footnoteSeqNo = 0;
		/// <summary>
		/// Set when ComDt opens and cleared when Style or DataMap opens. While it is false,
		/// ValueTag ignores every value.
		/// </summary>
		private bool   _isComDt;
		/// <summary>
		/// While an OriginalStyle block is open, all values are skipped until its end tag.
		/// </summary>
		private bool   _isOriginalStyle;
		public string  Id;
		public string  Name;
		public string  DataSrc;
		public string  Type;
		public string  FacPg = "ALL"; //Needs to default to ALL as LT3 settings dont have it!
		public string  Language;
		public int     SbyS;
		public double  SbySWd;
		public double  PositionX;
		public double  PositionY;
		public double  Wd;
		public double  Ht;
		public string  Tag;
		public bool    RefDatFrmSrc;
		public bool    PrsvFrm;
		public DRAROVIOComponentStyle ComponentStyle;
		public string        DMSrVal;
		public string        DMSrPref;
		/// <summary>
		/// Pa and Sa roles can repeat, so the data map appends to these lists. The other DM roles
		/// keep only the last value.
		/// </summary>
		public List<string>  DMPaVal = new List<string>();
		public List<string>  DMPaPref = new List<string>();
		public List<string>  DMSaVal = new List<string>();
		public List<string>  DMSaPref = new List<string>();
		public string        DMGpVal;
		public string        DMGpPref;
		public string        DMHVal;
		public string        DMHPref;
		public string        DMLVal;
		public string        DMLPref;
		public string        DMCVal;
		public string        DMCPref;

		//More template stuff also to be minimised.
		public List<DRAROVIOTemplateColumn> TemplateColumnList;
		public JalriNia.Domain.DS.DRAROVIODataSource ComponentData;
		public string filePath; // for BGIMAGE Component
		public bool hasVBA; // for Raw Component
		public bool showNoDataMsg; // for Component showing "NO DATA" text..
		public DRAROVIOSection Section;

		//XL stuff
		public string XLSheetName;

		public int XLLastColumn;
		public int XLErrorRow;
		public int XLErrorRow2;
		public int XLPHRow;
		public int XLLastCompRow;

		public int XLCapRow;
		public int XLCompRow1;
		public int XLCompCol1;
		public int XLCompRow2;
		public int XLCompCol2;

		public bool Counted; //Used in calculating # of Reports

		//XL FOOTNOTE stuff
		public List<DRAROVIOFootnote> compFootnoteCache = new List<DRAROVIOFootnote>();

		public List<string> NewErrorList = new List<string>();   //errors we haven't told alerts/ppk about yet
        public int SlideNumber = -1;

		/// <summary>
		/// The top tag "Item" is what makes EndTag hand control back to the parent.
		/// </summary>
		public DRAROVIOComponent(RDObject parent, DRAROVIOSection section) : base(parent, TOP_TAG)
		{
			Section = section;
		}

		public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
		{
			//return reference:
			RDObject rc = this;

			switch (tag)
			{
				case "OriginalStyle":
					_isOriginalStyle = true;
					break;
				case "ComDt":
					_isComDt = true;
					break;
				// Type must already have been read inside ComDt, because it chooses the style
				// class here. An unknown Type throws. An empty Style tag creates no style and does
				// not register the component. TemplateData creates no style but is still
				// registered.
				case "Style":
					_isComDt = false;
					
					if (!isEmptyTag)
					{
						switch (Type)
						{
							case "BarChart":
							case "ColumnChart":
							case "LineChart":
							case "PieChart":
							case "ScatterChart":
							case "StockChart":
								ComponentStyle = new DRAROVIOChartStyle(this);
								rc = ComponentStyle;
								break;
							case "Text":
								ComponentStyle = new DRAROVIOTextStyle(this);
								rc = ComponentStyle;
								break;
							case "TableOfContents":
							case "TOC":
								ComponentStyle = new VRSTOCStyle(this);
								rc = ComponentStyle;
								break;
							case "Raw":
								ComponentStyle = new DRAROVIORawStyle(this);
								rc = ComponentStyle;
								break;
							case "Grid":
								ComponentStyle = new DRAROVIOGridStyle(this);
								rc = ComponentStyle;
								break;
                            case "TemplateData":
                                break;
							default:
								throw new Exception("Unknown Component type:" + Type);
						}
						//Adding Component only after successful parsing of ComDt
						((DRAROVIOReport)_topObject).Components.Add(this);
                    }
					break;
                // TemplateData components get a fresh TemplateColumnList and a template map. Every
                // other type gets the ordinary data map.
                case "DataMap":
					_isComDt = false;
                    if (!isEmptyTag)
                    {
                        if (Type == "TemplateData")
                        {
                            TemplateColumnList = new List<DRAROVIOTemplateColumn>();
                            rc = new DRAROVIOTemplateDataMap(this);
                        }
                        else
                        {
						    rc = new DRAROVIOComponentDataMap(this);
                        }
					}
					break;
				default:
					break;
			}

			// Recorded even when a child object takes over, so ValueTag here knows which field a
			// later value belongs to.
			_currentTag = tag;
			return rc;
		}

		public override void ValueTag(string value)
		{
			// Values count only inside ComDt, outside OriginalStyle, and when they are non-empty.
			if (!_isComDt || _isOriginalStyle || value == null || value.Length <= 0)
			{
				return;
			}

			switch (_currentTag)
			{
				case "Id":
					Id = value;
					break;
				case "Name":
					Name = value;
					break;
				case "DataSrc":
					DataSrc = value;
					break;
				case "Type":
					// Trimmed so that the Style switch and the TemplateData check match exact
					// names. A TemplateData type also marks the whole report as a template report.
					Type = value.Trim();
                    if (Type == "TemplateData")
                    {
                        DRAROVIOReport report = ((DRAROVIOReport)_topObject);
                        report.isTemplateReport = true;
                    }
					break;
				case "Language":
					Language = value.Trim();
					break;
				case "SbyS":
					// These parse with the current culture and throw on text that is not a number.
					SbyS = Int32.Parse(value);
					break;
				case "SbySWd":
					SbySWd = Double.Parse(value);
					break;
				case "PositionX":
					PositionX = Double.Parse(value);
					break;
				case "PositionY":
					PositionY = Double.Parse(value);
					break;
				case "Wd":
					Wd = Double.Parse(value);
					break;
				case "Ht":
					Ht = Double.Parse(value);
					break;
				// With no section, only FacPg is stored. "1PG" or "EX1" flags the section as
				// having first-section components. "EVN" or "ODD" flags the section's parent
				// report as having odd/even components.
				case "FacPg":
					FacPg = value;

					if (Section == null)
						break;
					
					//Needed for LT3 Report generation switch to Facing Page mode
					if (FacPg == "1PG" || FacPg == "EX1")
					{
						Section.hasFirstSectionComponents = true;
					}

					if (!(FacPg == "EVN" || FacPg == "ODD"))
						break;

					var parentReport = Section._parent as DRAROVIOReport;
					parentReport.HasOddEvenComponents = true;
					break;
				case "Tag":
					Tag = value;
					break;
				case "RefDatFrmSrc":
					// Only "1" gives true. Any other text, "Y" included, gives false.
					RefDatFrmSrc = value.Equals("1") ? true : false;
					break;
				case "PrsvFrm":
					PrsvFrm = value.Equals("1") ? true : false;
					break;
			}
		}

		/// <summary>
		/// Closing OriginalStyle resumes value capture. Closing the component's own tag returns the
		/// parent, or this object when there is no parent. Any other end tag keeps this object as
		/// the receiver.
		/// </summary>
		public override RDObject EndTag(string tag)
		{
			if (tag.Equals("OriginalStyle"))
			{
				_isOriginalStyle = false;
				return this;
			}

			if (tag.Equals(_topTag))
			{
				if (_parent != null)
				{
					return _parent;
				}

				return this;
			}

			return this;
		}

		/// <summary>
		/// A footnote that has no symbol yet gets one here. A Sequence footnote at "CompEnd" takes
		/// this component's counter, and one at any other position takes the section's counter.
		/// Non-sequence footnotes pass -1, and SetFootnoteSymbol then uses their Symbol text. For
		/// example, two CompEnd footnotes with Symbol "1" get "1" and "2". CompEnd footnotes are
		/// cached here with the given indent; all others go to the section cache.
		/// </summary>
		public void AddFootnote(DRAROVIOFootnote drarovioFootnote, double compLeftIndentTwips)
		{
			if (drarovioFootnote.GetFootnoteSymbol() == null)
			{
				if (drarovioFootnote.SymType == "Sequence")
				{
					if (drarovioFootnote.Pos == "CompEnd")
						drarovioFootnote.SetFootnoteSymbol(GetNextFootnoteSeq());
					else
						drarovioFootnote.SetFootnoteSymbol(Section.GetNextFootnoteSeq());
				}
				else
				{
					drarovioFootnote.SetFootnoteSymbol(-1);
				}
			}

			if (drarovioFootnote.Pos == "CompEnd")
			{
				drarovioFootnote.CompLeftIndentTwips = compLeftIndentTwips;

				// Contains uses DRAROVIOFootnote.Equals, so template footnotes with the same content
				// are stored once.
				if (!compFootnoteCache.Contains(drarovioFootnote))
					compFootnoteCache.Add(drarovioFootnote);
			}
			else
			{
				if (!Section.secFootnoteCache.Contains(drarovioFootnote))
					Section.secFootnoteCache.Add(drarovioFootnote);
			}
		}

		/// <summary>
		/// Pre-increment gives 1, 2, 3, and so on, per component.
		/// </summary>
		public int GetNextFootnoteSeq()
		{
			return ++_footnoteSeqNo;
		}

		/// <summary>
		/// A duplicate message is dropped, so each text is queued once however often it is raised.
		/// </summary>
		public void AddNewError(string error)
		{
			if (!NewErrorList.Contains(error)) //We don't need to report this error twice.
			{
				NewErrorList.Add(error);
			}
		}
	}
}
