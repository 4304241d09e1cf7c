/*
 * Renders parts of a Word grid: it places footnotes in an Open XML table's cells, and adds header
 * footnotes to a Word interop table while releasing each COM object it holds. It refills
 * carried-over values in the first data row after a page break. It creates and finalises a
 * temporary per-part .docx that carries over numbering, styles and images. It moves output to the
 * next page, column or text box at a break, and resizes a justified table when the next space has
 * a different width.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Settings;

using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using OPENPACK = DocumentFormat.OpenXml.Packaging;
using MSWORD = Microsoft.Office.Interop.Word;
using W = DocumentFormat.OpenXml.Wordprocessing;
using WDS = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using VML = DocumentFormat.OpenXml.Vml;
using System.Xml.Linq;

namespace JalriNia.Helper
{

	public static partial class WordGridRenderer
	{
		/// <summary>
		/// Insert Footnotes in Grid
		/// </summary>
		/// <param name="mlRowIdxStart"></param>
		/// <param name="mlRowIdxEnd"></param>
		/// <param name="tbl"></param>
		/// <param name="drarovioGridComp"></param>
		/// <param name="mlRowColIdxMap"></param>
		/// <param name="mlRowColFnMap"></param>
		/// <param name="docHolder"></param>
		/// <param name="reportDetails"></param>
		/// <param name="renderLog"></param>
		/// <param name="isPagination"></param>
		/// <param name="regType"></param>
		/// <param name="msApps"></param>
		private static void InsertFootnotesInGrid(int mlRowIdxStart, int mlRowIdxEnd, W.Table tbl, DRAROVIOComponent drarovioGridComp, Dictionary<int, List<int>> mlRowColIdxMap, Dictionary<int, List<DRAROVIOFootnote>> mlRowColFnMap, WordprocessingHelper.DocumentHolder docHolder, ReportDetails reportDetails, RenderLogHelper.RenderLog renderLog, bool isPagination, CommonConstants.RegionType regType, OfficeApps msApps)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Starting {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
			// mlRowColIdxMap and mlRowColFnMap are read in parallel: entry k of each list for ML
			// row j gives a 1-based column index and the footnote for that cell.
			for (var i = mlRowIdxStart; i <= mlRowIdxEnd; i++)
			{
				if (mlRowColIdxMap.ContainsKey(i+1))
					for (int j = i + 1, k = 0; k < mlRowColIdxMap[j].Count; k++) //i+1 is because DRAROVIO ML rows are 1 based <=> map is 1 based
					{
						var colIdx = mlRowColIdxMap[j][k];
						var drarovioFootnote = mlRowColFnMap[j][k];

						var tblRowsArr = tbl.Elements<W.TableRow>();
						// Maps the ML row to a table row. For example, with mlRowIdxStart 3 and i
						// 3, j is 4 and rowIdx is 1, so the table's first row (index 0) is used.
						var rowIdx = j-mlRowIdxStart;

						var tblRow = tblRowsArr.ElementAtOrDefault(rowIdx-1); // tblRow is 0 based
						if (tblRow != null)
						{
							// colIdx is 1-based, so it is shifted to the 0-based position in the
							// row's cells.
							var tblCell = tblRow.Elements<W.TableCell>().ElementAtOrDefault(colIdx-1);

							W.Paragraph tblCellPara = null;
							W.Run fndRun = null;
							W.Run prevFndRun = null;
							if (drarovioFootnote.RowColsIdxIsML)
							{
								var runs = tblCell.Descendants<W.Run>();

								// In ML rows the footnote position is marked by a placeholder run
								// whose first text is "{FFNN" followed by the footnote UID and
								// "}".
								fndRun = runs.Where(p => p.GetFirstChild<W.Text>() != null && p.GetFirstChild<W.Text>().Text == "{FFNN" + drarovioFootnote.UID + "}").FirstOrDefault();
								if (fndRun == null)
								{
									log.Error("Error in footnote cell calculation for " + drarovioGridComp.Name + " in " + reportDetails);
									// Only this footnote is skipped; the loop moves on to the
									// row's next entry.
									continue;
								}
								// The anchor is taken before the placeholder is removed. The
								// footnote follows the preceding run, or starts the paragraph if
								// there is no preceding run, in which case only tblCellPara is
								// set.
								prevFndRun = fndRun.PreviousSibling<W.Run>();

								if (prevFndRun == null)
								{
									tblCellPara = (W.Paragraph)fndRun.Parent;
								}
								fndRun.Remove();
							}
							else
							{
								// Without a placeholder, the footnote goes at the end of the
								// cell's last paragraph. A new paragraph is appended when the cell
								// has none, and prevFndRun stays null if the paragraph has no
								// runs.
								tblCellPara = tblCell.Elements<W.Paragraph>().LastOrDefault();
								if (tblCellPara == null)
								{
									tblCellPara = tblCell.AppendChild<W.Paragraph>(new WordprocessingHelper.JALVOROParagraph());
								}
								else
								{
									prevFndRun = tblCellPara.Elements<W.Run>().LastOrDefault();
								}
							}
							if (tblCellPara != null || prevFndRun != null)
							{
								WordprocessingHelper.ProcessFootnote(drarovioFootnote, drarovioGridComp, tblCellPara, prevFndRun, false, docHolder, reportDetails, drarovioGridComp.Section.hasFootnoteArea, renderLog, isPagination, regType, msApps);
							}
						}
						else
						{
							// The computed row lies past the end of the table.
							log.Warn("Unknown footnote ML row " + j + " in component " + drarovioGridComp.Name);
						}
					}
			}
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Finishing {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
		}


		/// <summary>
		/// Adds header footnotes through Word interop, anchored to a cell of fntTable. Row and cell
		/// objects are kept while consecutive footnotes target the same position, and every COM
		/// reference is released with OfficeHelper.NAR.
		/// </summary>
		private static void InsertFootnotesInGrid(List<DRAROVIOFootnote> headerFootnotes, MSWORD.Footnotes wordFootnotes, MSWORD.Table fntTable, OfficeApps msApps)
		{
			MSWORD.Row wordFntRow = null;
			MSWORD.Cell wordFntCell = null;
			MSWORD.Range range = null;
			MSWORD.Font font = null;
			int hfRow = 0, hfCol = 0;
			try
			{
				if (headerFootnotes != null && headerFootnotes.Count() > 0)
				{
					if (wordFntCell != null)
					{
						OfficeHelper.NAR(wordFntCell);
						wordFntCell = null;
					}
					if (wordFntRow != null)
					{
						OfficeHelper.NAR(wordFntRow);
						wordFntRow = null;
					}
					if (font != null)
					{
						OfficeHelper.NAR(font);
						font = null;
					}
					if (range != null)
					{
						OfficeHelper.NAR(range);
						range = null;
					}
					foreach (DRAROVIOFootnote hdrFn in headerFootnotes)
					{
						// CellRow and CellCol are 1-based numeric strings and default to 1 when
						// null. An out-of-range value also falls back to 1, so CellRow "5" in a
						// 3-row table anchors to row 1. Non-numeric text throws, and the catch
						// below stops the remaining footnotes.
						var row = (hdrFn.CellRow == null) ? 1 : Convert.ToInt32(hdrFn.CellRow.Trim());
						var col = (hdrFn.CellCol == null) ? 1 : Convert.ToInt32(hdrFn.CellCol.Trim());
						if (row > fntTable.Rows.Count) { row = 1; }
						if (col > fntTable.Columns.Count) { col = 1; }

						// The cell is released when either the row or the column changes, and the
						// row only when the row changes, so a later footnote in the same cell
						// reuses both.
						if (wordFntCell != null)
						{
							if (!(hfRow == row && hfCol == col))
							{
								OfficeHelper.NAR(wordFntCell);
								wordFntCell = null;
							}
						}
						if (wordFntRow != null)
						{
							if (hfRow != row)
							{
								OfficeHelper.NAR(wordFntRow);
								wordFntRow = null;
							}
						}

						//get the FN anchor cell
						if (wordFntRow == null)
						{
							wordFntRow = fntTable.Rows[row];
							hfRow = row;
						}
						if (wordFntRow != null)
						{
							if (wordFntCell == null)
							{
								wordFntCell = wordFntRow.Cells[col];
								hfCol = col;
							}
						}
						object fntText = hdrFn.FnTxt;
						// The whole cell range is the reference point, and the missing value for
						// Reference lets Word number the mark.
						wordFootnotes.Add(wordFntCell.Range, ref msApps._missing, ref fntText);

						//Format FN Text
						if (range != null)
						{
							OfficeHelper.NAR(range);
							range = null;
						}
						if (font != null)
						{
							OfficeHelper.NAR(font);
							font = null;
						}
						// The footnote at index Count, the last in the collection, is taken as the
						// one to format. range and font from the previous footnote are released
						// before being reassigned.
						range = wordFootnotes[wordFootnotes.Count].Range;
						if (hdrFn.Font() != null)
						{
							font = range.Font;
							font.Name = hdrFn.Font().FontName;
							font.Size = hdrFn.Font().FontSize;
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				if (log.IsWarnEnabled)
				{
					log.WarnFormat("An error occured while trying to add a footnote in row/col [{0}:{1}]", hfRow, hfCol, ex);
				}
			}
			// This cleanup runs after both success and a caught exception.
			if (font != null)
			{
				OfficeHelper.NAR(font);
				font = null;
			}
			if (range != null)
			{
				OfficeHelper.NAR(range);
				range = null;
			}
			if (wordFntCell != null)
			{
				OfficeHelper.NAR(wordFntCell);
				wordFntCell = null;
			}
			if (wordFntRow != null)
			{
				OfficeHelper.NAR(wordFntRow);
				wordFntRow = null;
			}
		}



		//This is Repeat Value Logic
		private static void RepeatValuesOnPaginate(DRAROVIOGridStyle drarovioGridStyle, W.TableRow row, int rowIdx, ref bool doneRpt)
		{
			// rowIdx is the 0-based table row. MLRows, MLRowsMap and the keys in LastRepeatValues
			// use 1-based ML row numbers, hence rowIdx + 1.
			int nRealRowIdx;
			DRAROVIOGridRow drarovioGridRealRow;
			DRAROVIOGridRowML drarovioGridMLRow;
			// doneRpt lets the caller limit the repeat to the first row it reaches after a break
			// that has a real-row mapping and repeat values.
			if (drarovioGridStyle.LastRepeatValues != null && !doneRpt && drarovioGridStyle.MLRowsMap.TryGetValue(rowIdx + 1, out nRealRowIdx))
			{
				drarovioGridRealRow = drarovioGridStyle.RealRows[nRealRowIdx];
				if (drarovioGridRealRow.assumedRowType == "Data")
				{
					drarovioGridMLRow = drarovioGridStyle.MLRows[rowIdx + 1];
					// Set as soon as a data row is found, so later rows in the same page skip the
					// repeat even if no cell gets a value.
					doneRpt = true; // Anything pretty much

					for (var j = 0; j < row.Elements<W.TableCell>().Count(); j++)
					{
						string cellName;
						drarovioGridMLRow.drarovioTCToCellMap.TryGetValue(j + 1, out cellName);
						// A cell repeats only if its first-data-row style enables repeat on page
						// break and LastRepeatValues holds a map for its 0-based column j, keyed
						// by ML row to text.
						if (drarovioGridStyle.FirstDataRowCellStyles.ContainsKey(cellName) && drarovioGridStyle.FirstDataRowCellStyles[cellName].CelRptValsOnPBr && drarovioGridStyle.LastRepeatValues.ContainsKey(j))
						{
							var repValsKV = drarovioGridStyle.LastRepeatValues[j];
							// A row that already has its own value for this column keeps it.
							if (!repValsKV.ContainsKey(rowIdx + 1))
							{
								// Takes the last earlier row key in the map's enumeration order.
								// With keys {2, 5} and rowIdx + 1 = 7, key 5 is chosen if it is
								// enumerated last.
								var z = from r in repValsKV.Keys
										where r < rowIdx + 1
										select r;
								if (z.Any())
								{
									var idxToRpt = z.Last();
									var valToRpt = repValsKV[idxToRpt];
									if (drarovioGridStyle.FirstDataRowCellStyles[cellName].CelRptTxt != null)
									{
										// CelRptTxt is appended after a space, so "Smith" with
										// suffix "(cont.)" becomes "Smith (cont.)".
										valToRpt = valToRpt + " " + drarovioGridStyle.FirstDataRowCellStyles[cellName].CelRptTxt;
									}
									var cell = row.Elements<W.TableCell>().ElementAt(j);
									// Overwrites only the cell's first text element.
									var txt = cell.Descendants<W.Text>().First();
									txt.Text = valToRpt;
								}
							}
						}
					}
				}
			}
		}

		private static WordprocessingHelper.DocumentHolder OpenGridFilePartForInsert(WordprocessingHelper.DocumentHolder fromDocHolder, W.Table fromTable, DRAROVIOComponent drarovioGridComp, int partNo, List<XElement> oldPictList, List<string> resourceCache, ReportDetails reportDetails)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Starting {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
			}

			DRAROVIOGridStyle drarovioGridStyle = (DRAROVIOGridStyle)drarovioGridComp.ComponentStyle;

			// Create a temp word docx with some initial settings
			var wordMLLclFile = drarovioGridStyle.WordMLLocalFile + "." + partNo + ".docx";
			WordprocessingHelper.DocumentHolder docHolderTemp = new WordprocessingHelper.DocumentHolder(wordMLLclFile);
			var doc = WordprocessingHelper.CreateEmptyWordDocument(wordMLLclFile, null, null);
			docHolderTemp.Initialise(doc);
			docHolderTemp.SetRoot(docHolderTemp.Body, docHolderTemp.PartDoc, false, CommonConstants.RegionType.Body);

			// We do this so we can see images in the grid when we open the .docx file
			OpenXMLHelper.CopyPackagePart(fromDocHolder.PartDoc.NumberingDefinitionsPart, docHolderTemp.PartDoc.NumberingDefinitionsPart);
			OpenXMLHelper.CopyPackagePart(fromDocHolder.PartDoc.StyleDefinitionsPart, docHolderTemp.PartDoc.StyleDefinitionsPart);
			var blips = fromTable.Descendants<A.Blip>();
			foreach (var blip in blips)
			{
				OPENPACK.OpenXmlPart idPart = null;
				try
				{
					// An unresolvable relationship id leaves idPart null, and that blip is
					// skipped.
					idPart = fromDocHolder.PartRoot.GetPartById(blip.Embed);
				}
				catch
				{
				}
				if (idPart != null && idPart is OPENPACK.ImagePart)
				{
					// The source file path is recovered as the ImageParts key whose value is this
					// part, and the same file is embedded into the temp document.
					FileInfo mlFile = new FileInfo(UtilityHelper.FindKeyByValue<string, OPENPACK.ImagePart>(fromDocHolder.ImageParts, idPart as OPENPACK.ImagePart));
					OpenXMLHelper.EmbedImage(docHolderTemp.PartDoc, mlFile.Name, mlFile.DirectoryName, docHolderTemp.ImageParts, reportDetails);
					try
					{
						// The new image part takes the original relationship id, so the copied
						// blip's Embed value still points at an image. A failed rename is ignored.
						docHolderTemp.PartDoc.ChangeIdOfPart(docHolderTemp.ImageParts[mlFile.FullName], blip.Embed);
					}
					catch
					{
					}
				}
			}
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Finishing {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
			return docHolderTemp;
		}

		private static void CloseGridFilePartForInsert(WordprocessingHelper.DocumentHolder docHolderTemp, DRAROVIOComponent drarovioGridComp)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Starting {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
			}

			// The page is as wide as the component's actual width and as high as the section's
			// page height.
			var reportSpace = new ReportSpace(drarovioGridComp.ComponentStyle.ComponentActualWidthTwips, drarovioGridComp.Section.PHtTwips);

			// Finalize the document
			docHolderTemp.Body.AppendChild(WordprocessingHelper.GetSmallParagraph());
			// The section properties are appended last, because WordprocessingML expects sectPr as
			// the final child of the body. The small paragraph goes before them so that they
			// follow content.
			docHolderTemp.Body.AppendChild(WordprocessingHelper.CreateSectionProperties(reportSpace, false));
			docHolderTemp.Close();
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Finishinig {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
		}

		private static void InsertBreak(DRAROVIOGridStyle drarovioGridStyle, DRAROVIOSection drarovioSection, DRAROVIOArea drarovioCurrArea, W.Table tbl, WordprocessingHelper.DocumentHolder docHolder, CommonConstants.RegionType regType,
			bool isShadow, bool isPPTOutput, List<ReportSpace> compActualSpaceList, List<ReportSpace> bgSpaceList2, ref int currSpace, ref int pageNo, int noOfCols, bool hidePara)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Starting {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
			}

			// Turn off KeepNext, if applicable
			var pPrp = WordprocessingHelper.GetLastParagraphProperties(docHolder.Root);
			if (pPrp != null)
			{
				pPrp.KeepNext = null;
			}

			if (regType == CommonConstants.RegionType.Body || isPPTOutput)
			{
				// Body and PowerPoint output get a page or column break at the current root,
				// depending on noOfCols.
				docHolder.Root.AppendChild(WordprocessingHelper.CreatePageOrColumnBreak(noOfCols, hidePara));
			}
			else if (regType == CommonConstants.RegionType.TextBox)
			{
				// Get relevant TextBox or Shape Container
				DRAROVIOArea areaToBreak;
				// Space 0 is the area itself and space n is FlowAreas[n-1]. With currSpace 0 the
				// content moves from drarovioCurrArea to FlowAreas[0]; with currSpace 2 it moves from
				// FlowAreas[1] to FlowAreas[2].
				if (currSpace == 0)
				{
					areaToBreak = drarovioCurrArea;
				}
				else
				{
					areaToBreak = drarovioCurrArea.FlowAreas[currSpace - 1];
				}
				var areaToStart = drarovioCurrArea.FlowAreas[currSpace];
				if (isShadow)
				{
					var shadowTxtBox = docHolder.Body.Descendants<WDS.TextBoxInfo2>().Where(s => s.Id == areaToBreak.GUId).First();

					// Get all the linked texboxes for this shadow container
					var linkedTextBoxes = docHolder.Body.Descendants<WDS.LinkedTextBox>().Where(s => s.Id == areaToBreak.GUId).OrderBy(s => s.Sequence.Value).ToList();
					if (linkedTextBoxes.Count > 0)
					{
						// Break link with previous textbox and prepare for new content
						var firstLinkedTxBoxLnk = linkedTextBoxes.ElementAt(0);
						// The first link becomes a new TextBoxInfo2 with the next area's id and
						// empty content, and output continues there. The remaining links are
						// renumbered from 1 under the new id so they chain from the new box.
						var newTextBoxInfo2 = firstLinkedTxBoxLnk.InsertAfterSelf(new WDS.TextBoxInfo2() { Id = (ushort)areaToStart.GUId, TextBoxContent = new W.TextBoxContent() });
						firstLinkedTxBoxLnk.Remove();
						docHolder.Root = newTextBoxInfo2.TextBoxContent;

						for (var j = 1; j < linkedTextBoxes.Count(); j++)
						{
							var eTxbx = linkedTextBoxes.ElementAt(j);
							// Change reference Id (AreaGUD) & Sequence of new textbox
							eTxbx.Id = (UInt16)areaToStart.GUId;
							eTxbx.Sequence = (UInt16)j;
						}
					}
					else
					{
						log.WarnFormat("{0}: There are no LinkedTextBox for this Area [GUID: {1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, areaToBreak.GUId);
					}
				}
				else
				{
					// Clear the END of the OLD text box old so that text wont overflow
					// Must to appear BEFORE new textbox content gets aassigned 
					// else removal of 'variable-height' will cause alignment issues
					var prevTxbxPrp = docHolder.Body.Descendants<VML.Shape>().Where(s => s.Id == areaToBreak.AreaCode).First().GetFirstChild<VML.TextBox>();
					prevTxbxPrp.Style = null;

					// Assign to child of current 'area content' - must be the last child
					var currTxbxPrp = docHolder.Body.Descendants<VML.Shape>().Where(s => s.Id == areaToStart.AreaCode).First().GetFirstChild<VML.TextBox>();
					// For non-shadow boxes, output continues in the next area's VML text box
					// content.
					docHolder.Root = currTxbxPrp.GetFirstChild<W.TextBoxContent>();
				}
			}
			// Incremented for every break, including column and text box moves, and also for a
			// region type that adds no break.
			pageNo++;

			var nextSpace = GetNextSpaceIdx(currSpace, regType, compActualSpaceList, drarovioGridStyle);
			// A justified table is refitted only when the next space has a different width from
			// the current one.
			if (nextSpace != currSpace &&
				compActualSpaceList[currSpace].WidthTwips != compActualSpaceList[nextSpace].WidthTwips &&
				drarovioGridStyle.GrdAlgn == "justified") // Turning off automatic column widths if table width is changed
			{
				var tPrp = tbl.GetFirstChild<W.TableProperties>();
				var tW = tPrp.GetFirstChild<W.TableWidth>();
				// The table width and the justified column widths are recalculated from the next
				// space's remaining width.
				tW.Width = compActualSpaceList[nextSpace].RemainingWidthTwips.ToString();

				CalculateJustifiedColumnWidths(compActualSpaceList[nextSpace].RemainingWidthTwips, drarovioGridStyle);

				if (compActualSpaceList[nextSpace].RemainingWidthTwips > drarovioGridStyle.FixedColsWidthTwips)
				{
					// Cell widths are rewritten only when the remaining width exceeds the total of
					// the fixed-width columns.
					ModifyOpenXMLColumnWidths(tbl, drarovioGridStyle); // Now modify the column widths
				}
				drarovioGridStyle.ComponentFinalActualWidthTwips = compActualSpaceList[nextSpace].RemainingWidthTwips; // and the single table width
			}
			// currSpace is updated last so that the width comparison above uses the space being
			// left.
			currSpace = nextSpace;

			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Finishing {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
		}
	}
}
