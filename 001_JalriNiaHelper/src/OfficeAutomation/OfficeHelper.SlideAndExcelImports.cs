/*
 * Copies PowerPoint fill settings from one fill to another, finds a slide by number or by marker
 * text, and strips all slides from a master deck. It also ungroups marked pictures, splits a deck
 * into one-slide decks with PNG previews, and renders an Excel range or chart to an image file.
 * Every method keeps its Office COM wrappers in locals declared before a try, so a finally block
 * can hand each non-null one to NAR even when a step throws. Most Office edits, saves and closes
 * run inside a lock on ThreadLockHelper's global mutex. GetXLSImportEMFFile locates the sheet item
 * and passes it to SaveXLToPicture, which pastes it into a temporary workbook and has
 * OpenXMLHelper extract the image.
 */
using System;
using System.IO;
using System.Text;
using log4net;
using System.Runtime.InteropServices;

using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;

using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Helper.OfficeAutomation
{
	public static partial class OfficeHelper
	{
		/// <summary>
		/// Copies fore and back colour RGB and transparency, then the details for the source's fill
		/// type. Gradient fills replay the matching gradient call and copy each stop. Patterned and
		/// textured fills copy their preset. Solid, background, picture and mixed fills get nothing
		/// beyond the colours. Every intermediate ColorFormat and GradientStops wrapper sits in a
		/// local so the outer finally can release it even after a failure partway through.
		/// </summary>
		private static void ImportBackgroundSettingsPPT(Microsoft.Office.Interop.PowerPoint.FillFormat pptFillSource, Microsoft.Office.Interop.PowerPoint.FillFormat pptFillTarget)
		{
			// Declared outside the try so the finally can reach them; null means the wrapper was
			// never acquired and is skipped there.
			Microsoft.Office.Interop.PowerPoint.ColorFormat slideFillFore = null;
			Microsoft.Office.Interop.PowerPoint.ColorFormat slideFillBack = null;
			Microsoft.Office.Interop.PowerPoint.ColorFormat destFillFore = null;
			Microsoft.Office.Interop.PowerPoint.ColorFormat destFillBack = null;
			GradientStops sourceGradientStops = null;
			GradientStops destGradientStops = null;

			try
			{
				// import foreground and background colors
				slideFillFore = pptFillSource.ForeColor;
				slideFillBack = pptFillSource.BackColor;
				destFillFore = pptFillTarget.ForeColor;
				destFillBack = pptFillTarget.BackColor;
				// Colours are copied before the type switch, which is why the solid and background
				// cases need no work of their own.
				destFillFore.RGB = slideFillFore.RGB;
				destFillBack.RGB = slideFillBack.RGB;

				// import transparency and set visible
				pptFillTarget.Transparency = pptFillSource.Transparency;
				// The target is made visible whatever the source's Visible setting is.
				pptFillTarget.Visible = MsoTriState.msoTrue;

				// import specifics on the fill
				switch (pptFillSource.Type)
				{
					case MsoFillType.msoFillGradient:

						switch (pptFillSource.GradientColorType)
						{
							// Only the one-colour call takes the gradient degree; the two-colour
							// call gets style and variant only.
							case MsoGradientColorType.msoGradientOneColor:
								pptFillTarget.OneColorGradient(pptFillSource.GradientStyle,
															   pptFillSource.GradientVariant,
															   pptFillSource.GradientDegree);
								break;
							case MsoGradientColorType.msoGradientTwoColors:
								pptFillTarget.TwoColorGradient(pptFillSource.GradientStyle,
															   pptFillSource.GradientVariant);
								break;
							case MsoGradientColorType.msoGradientPresetColors:
								// When the source style is msoGradientFromTitle, the target
								// receives msoGradientFromCenter instead; every other style passes
								// through unchanged.
								pptFillTarget.PresetGradient((pptFillSource.GradientStyle == MsoGradientStyle.msoGradientFromTitle ? // special case
																MsoGradientStyle.msoGradientFromCenter : pptFillSource.GradientStyle),
															 pptFillSource.GradientVariant,
															 pptFillSource.PresetGradientType);
								break;
						}
						// A failure to set the angle is ignored so that the stop copy below still
						// runs.
						try { pptFillTarget.GradientAngle = pptFillSource.GradientAngle; }
						catch { } // swallow

						// import the gradient stops
						try
						{
							sourceGradientStops = pptFillSource.GradientStops;
							destGradientStops = pptFillTarget.GradientStops;
							// Stops are 1-based and matched by index. For example, with 3 source
							// stops and 2 target stops, stops 1 and 2 are overwritten in place and
							// stop 3 is added through Insert2. Target stops beyond the source
							// count are left as they are.
							for (Int32 i = 1; i <= sourceGradientStops.Count; i++)
							{
								GradientStop curStop = null;
								GradientStop destStop = null;
								Microsoft.Office.Core.ColorFormat curCol = null;
								Microsoft.Office.Core.ColorFormat destCol = null;

								// The inner finally releases the four per-stop wrappers on every
								// pass. An exception still leaves the for loop and reaches the
								// silent catch below, so the remaining stops are not copied.
								try
								{
									curStop = sourceGradientStops[i];
									curCol = curStop.Color;
									if (i <= destGradientStops.Count)
									{
										destStop = destGradientStops[i];
										destCol = destStop.Color;

										destCol.RGB = curCol.RGB;
										destCol.Brightness = curCol.Brightness;
										destStop.Position = curStop.Position;
										destStop.Transparency = curStop.Transparency;
									}
									else
									{
										// Insert2 receives the source colour, position,
										// transparency and brightness, with index i, so the new
										// stop lands at the same position in the list as in the
										// source.
										destGradientStops.Insert2(curCol.RGB,
																 curStop.Position,
																 curStop.Transparency,
																 i,
																 curCol.Brightness);
									}
								}
								finally
								{
									if (destCol != null)
									{
										NAR(destCol);
										destCol = null;
									}
									if (curCol != null)
									{
										NAR(curCol);
										curCol = null;
									}
									if (destStop != null)
									{
										NAR(destStop);
										destStop = null;
									}
									if (curStop != null)
									{
										NAR(curStop);
										curStop = null;
									}
								}
							} // for gradient stop
						}
						catch { } // swallow
						break;
					case MsoFillType.msoFillSolid: // should be taken care of above
						break;
					case MsoFillType.msoFillPatterned:
						// The pattern is applied only when the source does not report -2; the
						// textured case below uses the same guard.
						if ((int)pptFillSource.Pattern != -2) // Mixed Value
							pptFillTarget.Patterned(pptFillSource.Pattern);
						break;
					case MsoFillType.msoFillTextured:
						if ((int)pptFillSource.PresetTexture != -2) // Mixed Value
						{
							// The preset texture is set first; the alignment, scale, offset,
							// tiling and rotation values are then copied onto it.
							pptFillTarget.PresetTextured(pptFillSource.PresetTexture);
							pptFillTarget.TextureAlignment = pptFillSource.TextureAlignment;
							pptFillTarget.TextureHorizontalScale = pptFillSource.TextureHorizontalScale;
							pptFillTarget.TextureVerticalScale = pptFillSource.TextureVerticalScale;
							pptFillTarget.TextureOffsetX = pptFillSource.TextureOffsetX;
							pptFillTarget.TextureOffsetY = pptFillSource.TextureOffsetY;
							pptFillTarget.TextureTile = pptFillSource.TextureTile;
							pptFillTarget.RotateWithObject = pptFillSource.RotateWithObject;
						}
						break;
					case MsoFillType.msoFillBackground:
						break; // backColor / foreColor should take care of all this
					case MsoFillType.msoFillPicture:
						break; // we don't support this
					case MsoFillType.msoFillMixed:
					default:
						break;
				}
			}
			finally
			{
				// The stop collections are still null for non-gradient fills, so only the colour
				// wrappers are released in that case.
				if (destGradientStops != null)
				{
					NAR(destGradientStops);
					destGradientStops = null;
				}
				if (sourceGradientStops != null)
				{
					NAR(sourceGradientStops);
					sourceGradientStops = null;
				}
				if (slideFillFore != null)
				{
					NAR(slideFillFore);
					slideFillFore = null;
				}
				if (slideFillBack != null)
				{
					NAR(slideFillBack);
					slideFillBack = null;
				}
				if (destFillFore != null)
				{
					NAR(destFillFore);
					destFillFore = null;
				}
				if (destFillBack != null)
				{
					NAR(destFillBack);
					destFillBack = null;
				}
			}
		}

		/// <summary>
		/// Returns a 1-based slide index or -1. A parsed positive number is returned when it is
		/// within the slide count and becomes -1 above it; other parsed numbers except -1 are
		/// returned unchanged. A non-numeric identifier starts a search for the first non-group
		/// shape whose text frame holds exactly that text, ignoring case and surrounding spaces.
		/// That shape is deleted and its slide's index is returned. Examples with 5 slides: "3"
		/// returns 3, "9" returns -1, and "Intro" in a text box on slide 4 deletes the box and
		/// returns 4.
		/// </summary>
		private static Int32 GetSlideToUse(Microsoft.Office.Interop.PowerPoint.Presentation pptPres, String slideIdentifier)
		{
			Int32 slideI = -1;
			Boolean sldFound = false;
			Boolean hasShpColl = false;

			Microsoft.Office.Interop.PowerPoint.Slides xlSlides = null;
			Microsoft.Office.Interop.PowerPoint.Slide xlSlide = null;
			Microsoft.Office.Interop.PowerPoint.Shapes xlShapes = null;
			Microsoft.Office.Interop.PowerPoint.Shape xlShape = null;
			Microsoft.Office.Interop.PowerPoint.GroupShapes xlGroupShape = null;
			Microsoft.Office.Interop.PowerPoint.TextFrame xlTextFrame = null;
			Microsoft.Office.Interop.PowerPoint.TextRange xlTextRange = null;

			try
			{
				// set to work with
				xlSlides = pptPres.Slides;

				// A failed parse leaves -1, which routes the identifier into the text search
				// below.
				if (!Int32.TryParse(slideIdentifier, out slideI))
				{
					slideI = -1;
				}
				// The range check comes first, so only an identifier still at -1 reaches the
				// search; a number that was out of range is not searched for as text.
				if (slideI > 0 && slideI > xlSlides.Count)
					slideI = -1;
				else if (slideI == -1)
				{
					// search
					for (Int32 sldIdx = 1; !sldFound && sldIdx <= xlSlides.Count; sldIdx++)
					{
						// unwire
						if (xlSlide != null)
						{
							NAR(xlSlide);
							xlSlide = null;
						}
						if (xlShapes != null)
						{
							NAR(xlShapes);
							xlShapes = null;
						}

						// wire
						xlSlide = xlSlides[sldIdx];
						// The wrappers from the previous slide were released just above, before
						// they are replaced for this slide.
						xlShapes = xlSlide.Shapes;

						// The break on a match ends this loop, and sldFound fails the outer loop's
						// condition, so only the first matching shape on the first matching slide
						// is deleted.
						for (Int32 shpIdx = 1; shpIdx <= xlShapes.Count; shpIdx++)
						{
							// unwire
							if (xlSlide != null)
							{
								NAR(xlSlide);
								xlSlide = null;
							}

							// wire
							xlShape = xlShapes[shpIdx];
							// hasShpColl starts true and is cleared only when reading GroupItems
							// or its Count throws. Shapes whose group items can be read are
							// treated as groups and never compared.
							hasShpColl = true;
							try
							{
								if (xlGroupShape != null)
								{
									NAR(xlGroupShape);
									xlGroupShape = null;
								}
								xlGroupShape = xlShape.GroupItems;
								if (xlGroupShape != null)
								{
									Int32 tmpI = xlGroupShape.Count; // get the count to see if it exists
								}
							}
							catch
							{
								hasShpColl = false;
							}

							// Only shapes classed as non-group that also report a text frame are
							// compared against the identifier.
							if (!hasShpColl && xlShape.HasTextFrame == MsoTriState.msoTrue)
							{
								if (xlTextRange != null)
								{
									NAR(xlTextRange);
									xlTextRange = null;
								}

								if (xlTextFrame != null)
								{
									NAR(xlTextFrame);
									xlTextFrame = null;
								}

								// The previous shape's frame and range wrappers were released
								// above before these replace them.
								xlTextFrame = xlShape.TextFrame;
								xlTextRange = xlTextFrame.TextRange;
								// Both sides are trimmed and lower-cased, so " Intro " matches
								// "intro". The whole text must match, so a box holding more words
								// than the identifier does not match.
								if (xlTextRange != null &&
									xlTextRange.Text.Trim().ToLower() == slideIdentifier.Trim().ToLower())
								{
									// The marker shape is removed, so its text no longer appears
									// on the slide whose index is returned.
									xlShape.Delete();
									sldFound = true;
									slideI = sldIdx;
									break;
								}
							} // has multiple shapes?
						} // for xlShapes
					} // for each slide
				} // char find
			}
			finally
			{
				// Releases whatever the search left acquired, including the wrappers from a match
				// that ended the loops early.
				if (xlTextRange != null)
				{
					NAR(xlTextRange);
					xlTextRange = null;
				}
				if (xlTextFrame != null)
				{
					NAR(xlTextFrame);
					xlTextFrame = null;
				}
				if (xlGroupShape != null)
				{
					NAR(xlGroupShape);
					xlGroupShape = null;
				}
				if (xlShape != null)
				{
					NAR(xlShape);
					xlShape = null;
				}
				if (xlShapes != null)
				{
					NAR(xlShapes);
					xlShapes = null;
				}
				if (xlSlide != null)
				{
					NAR(xlSlide);
					xlSlide = null;
				}
				if (xlSlides != null)
				{
					NAR(xlSlides);
					xlSlides = null;
				}
			}

			return slideI;
		}

		/// <summary>
		/// Opens masterFilePath, deletes every slide and leaves the masters, then saves the result
		/// to newMasterFilePath in the format held by msApps._savePPTXMLFormat. The open, edit and
		/// save sequence runs under one lock on the global mutex. Any failure is logged and passed
		/// to RestartHelper.CheckForOfficeError. It is then thrown again as a
		/// MidalinNonFatalException that carries only the message text.
		/// </summary>
		public static void InitializeSlideMaster(OfficeApps msApps, String masterFilePath, String newMasterFilePath)
		{
			Microsoft.Office.Interop.PowerPoint.Presentation pptPres = null;
			Microsoft.Office.Interop.PowerPoint.Slides xlSlides = null;
			Microsoft.Office.Interop.PowerPoint.Slide xlSlide = null;
			Microsoft.Office.Interop.PowerPoint.DocumentWindows xlDocWindows = null;
			Microsoft.Office.Interop.PowerPoint.DocumentWindow xlDocWindow = null;

			try
			{
				// initialize for our master file
				lock (ThreadLockHelper.Instance.GetGlobalMutex())
				{
					pptPres = PreparePPTDoc(msApps, masterFilePath, true);
					xlDocWindows = pptPres.Windows;
					// The first document window is switched to slide view before the slides are
					// deleted.
					xlDocWindow = xlDocWindows[1];
					xlDocWindow.ViewType = PpViewType.ppViewSlide;
					xlSlides = pptPres.Slides;

					// the below approach does not alter the master, only the slides
					while (xlSlides.Count > 0)
					{
						if (xlSlide != null)
						{
							NAR(xlSlide);
							xlSlide = null;
						}

						// The wrapper for the previously deleted slide is released above before
						// this one replaces it.
						xlSlide = xlSlides[1];
						xlSlide.Delete();
					}

					// save the new one after changes
					pptPres.SaveAs(newMasterFilePath, msApps._savePPTXMLFormat, MsoTriState.msoTrue);
				}
			}
			catch (Exception ex)
			{
				log.Error("Error combining slide master in PPT presentation : " + ex.Message, ex);
				RestartHelper.CheckForOfficeError(ex);
				// The original exception object appears only in the log; callers receive its
				// message inside the new exception.
				throw new MidalinNonFatalException("Error combining slide master in PPT presentation : " + ex.Message);
			}
			finally
			{
				if (xlDocWindow != null)
				{
					NAR(xlDocWindow);
					xlDocWindow = null;
				}
				if (xlDocWindows != null)
				{
					NAR(xlDocWindows);
					xlDocWindows = null;
				}
				if (xlSlide != null)
				{
					NAR(xlSlide);
					xlSlide = null;
				}
				if (xlSlides != null)
				{
					NAR(xlSlides);
					xlSlides = null;
				}
				if (pptPres != null)
				{
					// The close takes the global mutex again, because the finally runs after the
					// lock around the editing has been released.
					lock (ThreadLockHelper.Instance.GetGlobalMutex())
					{
						pptPres.Close();
					}
					NAR(pptPres);
					pptPres = null;
				}
			}
		}

		/// <summary>
		/// Opens the deck and, slide by slide, ungroups every picture shape named "ungroup",
		/// renaming it "x" first. The file is saved only when at least one such shape was handled,
		/// and it is closed in every case.
		/// </summary>
		public static void UngroupPPTImports(OfficeApps msApps, String pptFilePath)
		{
			Microsoft.Office.Interop.PowerPoint.Presentation pptPres = null;
			Microsoft.Office.Interop.PowerPoint.Slides xlSlides = null;
			Microsoft.Office.Interop.PowerPoint.Slide xlSlide = null;
			Microsoft.Office.Interop.PowerPoint.Shapes xlShapes = null;
			Microsoft.Office.Interop.PowerPoint.Shape xlShape = null;
			Boolean fileChanged = false;

			try
			{
				pptPres = PreparePPTDoc(msApps, pptFilePath, false, true);
				xlSlides = pptPres.Slides;

				for (Int32 i = 1; i <= xlSlides.Count; i++)
				{
					xlSlide = xlSlides[i];

					// unwire
					if (xlShapes != null)
					{
						NAR(xlShapes);
						xlShapes = null;
					}

					// wire
					xlShapes = xlSlide.Shapes;

					// select this slide
					xlSlide.Select();

					// do loop
					Boolean breakLoop;
					// Ungrouping changes the shape collection, so after each hit the for loop
					// stops and restarts from shape 1. The do-while ends after a full pass that
					// finds no marked picture. Because the rename happens before Ungroup, a shape
					// whose Ungroup throws is no longer named "ungroup", which keeps the loop from
					// finding it again.
					do
					{
						breakLoop = false;

						// for each shape
						for (Int32 j = 1; j <= xlShapes.Count; j++)
						{
							// unwire
							if (xlShape != null)
							{
								NAR(xlShape);
								xlShape = null;
							}

							// wire
							xlShape = xlShapes[j];

							// details for image and ungroup it
							if (xlShape.Type == MsoShapeType.msoPicture &&
								xlShape.Name == "ungroup")
							{
								lock (ThreadLockHelper.Instance.GetGlobalMutex())
								{
									try
									{
										xlShape.Name = "x";
										xlShape.Ungroup();
									}
									catch { } // swallow.  File will enter an odd state, as it has a placeholder of Ungroup on it, but that is all
									// fileChanged is set even when Ungroup threw, since the rename
									// alone has changed the file.
									fileChanged = true;
								}
								breakLoop = true;
								break;
							}
						} // for xlShapes
					} while (breakLoop);
				} // for xlSlides

				// save if anything found/changed
				if (fileChanged)
				{
					lock (ThreadLockHelper.Instance.GetGlobalMutex())
					{
						// Save writes back to the file the presentation was opened from, and it
						// runs only when something changed.
						pptPres.Save();
					}
				}
			}
			finally
			{
				// The presentation is closed under the mutex before its child wrappers are
				// released.
				if (pptPres != null)
				{
					lock (ThreadLockHelper.Instance.GetGlobalMutex())
					{
						pptPres.Close();
					}
					NAR(pptPres);
					pptPres = null;
				}
				if (xlShape != null)
				{
					NAR(xlShape);
					xlShape = null;
				}
				if (xlShapes != null)
				{
					NAR(xlShapes);
					xlShapes = null;
				}
				if (xlSlide != null)
				{
					NAR(xlSlide);
					xlSlide = null;
				}
				if (xlSlides != null)
				{
					NAR(xlSlides);
					xlSlides = null;
				}
			}
		}

		/// <summary>
		/// Writes one single-slide deck per slide into the source file's directory, named "." plus
		/// the base name, "_P_", the slide number and ".pptx", each with a PNG preview of the same
		/// stem. For example, "Deck.ppt" with 3 slides yields ".Deck_P_1.pptx" and ".Deck_P_1.png"
		/// through ".Deck_P_3.png". An existing .pptx that has its PNG is skipped. An existing
		/// .pptx without a PNG only gets its preview exported. A missing .pptx regenerates both
		/// files.
		/// </summary>
		public static void SplitPPTFileToSlides(OfficeApps msApps, String rawFilePath, Boolean fileChanged)
		{
			Microsoft.Office.Interop.PowerPoint.Presentations pacs = null;
			Microsoft.Office.Interop.PowerPoint.Presentation pptPres = null;
			Microsoft.Office.Interop.PowerPoint.Slides xlSlides = null;
			Microsoft.Office.Interop.PowerPoint.Slide xlSlide = null;
			Microsoft.Office.Interop.PowerPoint.SlideShowTransition sst = null;

			FileInfo rawDfn = new FileInfo(rawFilePath);
			StringBuilder baseName = new StringBuilder(".");
			// The extension is removed by length, so "Deck.v2.pptx" gives the base name "Deck.v2".
			baseName.Append(rawDfn.Name.Substring(0, rawDfn.Name.Length - rawDfn.Extension.Length));
			baseName.Append("_P_");
			Boolean deleteRawDfn = false;

			try
			{
				// init for processing
				pptPres = PreparePPTDoc(msApps, rawFilePath, true);
				xlSlides = pptPres.Slides;
				Int32 origCount = xlSlides.Count;
				pacs = msApps.GetNewPPTApp().Presentations;

				// convert if needed
				deleteRawDfn = rawDfn.Extension.ToLower().Equals(".ppt");
				// Only an extension that lower-cases to exactly ".ppt" triggers the conversion;
				// ".pptx" and ".pptm" files are used as they are.
				if (deleteRawDfn) // we will delete it as part of break up in and out middle file
				{
					// Appending "x" turns "Deck.ppt" into "Deck.pptx". rawDfn is rebuilt so the
					// copies below come from the converted file, and the finally deletes this
					// converted copy, not the .ppt.
					rawFilePath += "x";

					// save in the xml format before we continue
					pptPres.SaveAs(rawFilePath, msApps._savePPTXMLFormat, MsoTriState.msoFalse);
					rawDfn = new FileInfo(rawFilePath);
				}

				// write the count in a file if changed
				if (fileChanged)
				{
					// The name is built from the path after any conversion, for example
					// "Deck.pptx.txt". An existing file is removed and rewritten with one line
					// holding the original slide count.
					String countFileName = rawFilePath + ".txt";
					if (File.Exists(countFileName))
					{
						UtilityHelper.DeleteFile(countFileName);
					}

					using (TextWriter tw = new StreamWriter(countFileName))
					{
						tw.WriteLine(origCount);
					}
				}

				// for each slide, create a document, write it out as an XML document, create a preview, and close it
				for (Int32 i = 1; i <= origCount; i++)
				{
					// Closes whichever presentation is open, the source deck on the first pass and
					// the previous slide's deck afterwards, so each pass starts with nothing open.
					if (pptPres != null)
					{
						lock (ThreadLockHelper.Instance.GetGlobalMutex())
						{
							pptPres.Close();
						}
						NAR(pptPres);
						pptPres = null;
					}
					if (pacs != null)
					{
						NAR(pacs);
						pacs = null;
					}
					if (xlSlides != null)
					{
						NAR(xlSlides);
						xlSlides = null;
					}
					// check for existence
					String tgtMidDir = IOHelper.PathCombine(rawDfn.DirectoryName, baseName.ToString() + i.ToString() + ".pptx");
					// The PNG shares the .pptx stem, and both paths are checked before any work so
					// that existing outputs can be reused.
					String tgtOutDir = IOHelper.PathCombine(rawDfn.DirectoryName, baseName.ToString() + i.ToString() + ".png");
					Boolean tgtMidDirExists = System.IO.File.Exists(tgtMidDir);
					Boolean tgtOutDirExists = System.IO.File.Exists(tgtOutDir);

					// always copy if we did not find it
					if (!tgtMidDirExists)
					{
						// The whole deck is copied under the target name; the loop below then
						// removes every slide except slide i from that copy.
						UtilityHelper.CopyFile(rawDfn.DirectoryName, rawDfn.DirectoryName, rawDfn.Name, baseName.ToString() + i.ToString() + ".pptx");

						// if the mid file does not exist, regenerate the latter
						if (tgtOutDirExists)
						{
							UtilityHelper.DeleteFile(tgtOutDir);
							tgtOutDirExists = false;
						}
					}

					// now get the files (if needed)
					if (!tgtMidDirExists || !tgtOutDirExists)
					{
						// open
						pptPres = PreparePPTDoc(msApps, tgtMidDir, false, true);
						xlSlides = pptPres.Slides;
						pacs = msApps.GetNewPPTApp().Presentations;

						// delete
						if (!tgtMidDirExists)
						{
							// Deletes from the last index down, so the indexes of slides not yet
							// visited stay valid. For example, with origCount 3 and i 2: slide 3
							// is deleted, slide 2 is unhidden and exported, and slide 1 is
							// deleted, leaving one slide.
							for (Int32 midIdx = origCount; midIdx > 0; midIdx--)
							{
								if (xlSlide != null)
								{
									NAR(xlSlide);
									xlSlide = null;
								}
								xlSlide = xlSlides[midIdx];
								if (midIdx != i)
								{
									xlSlide.Delete();
								}
								else
								{
									if (sst != null)
									{
										NAR(sst);
										sst = null;
									}
									sst = xlSlide.SlideShowTransition;
									// Clearing Hidden means that a slide hidden in the source deck
									// is visible in its own deck.
									sst.Hidden = MsoTriState.msoFalse;
									// export as icon
									xlSlide.Export(tgtOutDir, "PNG", -1, -1);
								}
							} // for slides

							// save
							pptPres.SaveAs(tgtMidDir, msApps._savePPTXMLFormat, MsoTriState.msoFalse);
						}
						// export as icon
						else
						{
							// A reused .pptx must hold exactly one slide; any other count stops
							// the split with a MidalinNonFatalException that names the file.
							if (xlSlides.Count != 1)
							{
								throw new MidalinNonFatalException("Number of Slides in file should be 1.  Contact Support:" + tgtMidDir);
							}
							
							if (xlSlide != null)
							{
								NAR(xlSlide);
								xlSlide = null;
							}
							if (sst != null)
							{
								NAR(sst);
								sst = null;
							}
							xlSlide = xlSlides[1];
							sst = xlSlide.SlideShowTransition;
							sst.Hidden = MsoTriState.msoFalse;
							// export as icon
							xlSlide.Export(tgtOutDir, "PNG", -1, -1);
						}
					}
				} // for each slide
			}
			finally
			{
				// A converted .pptx is deleted even when a pass failed; the original .ppt is left
				// in place.
				if (deleteRawDfn)
				{
					UtilityHelper.DeleteFile(rawFilePath);
				}
				if (pptPres != null)
				{
					lock (ThreadLockHelper.Instance.GetGlobalMutex())
					{
						pptPres.Close();
					}
					NAR(pptPres);
					pptPres = null;
				}
				if (pacs != null)
				{
					NAR(pacs);
					pacs = null;
				}
				if (xlSlide != null)
				{
					NAR(xlSlide);
					xlSlide = null;
				}
				if (sst != null)
				{
					NAR(sst);
					sst = null;
				}
				if (xlSlides != null)
				{
					NAR(xlSlides);
					xlSlides = null;
				}
			}
		}

		/// <summary>
		/// Finds the item named by drarovioRawDefault.SlideNumber in the workbook at rawFilePath
		/// and renders it to an image through SaveXLToPicture. It returns rawFileSubPath with each
		/// '?' replaced by 'R' for a range or 'C' for a chart; that string is also the image file
		/// name. "Sales!B2:D10" selects sheet Sales (matched case-insensitively) and range B2:D10.
		/// "Chart 1" on its own uses the first worksheet and takes the chart object of that name if
		/// one exists, or else treats the text as a range.
		/// </summary>
		public static String GetXLSImportEMFFile(OfficeApps msApps, String rawFilePath, String rawFileSubPath, DRAROVIORawDefault drarovioRawDefault)
		{
			Microsoft.Office.Interop.Excel.Workbook excelDoc = null;
			Microsoft.Office.Interop.Excel.Sheets xlSheets = null;
			Microsoft.Office.Interop.Excel.Worksheet xlWorkSheet = null;
			Microsoft.Office.Interop.Excel.Worksheet xlPrimarySheet = null;
			Microsoft.Office.Interop.Excel.ChartObjects xlChartObjects = null;
			Microsoft.Office.Interop.Excel.ChartObject xlChartObject = null;
			Microsoft.Office.Interop.Excel.ChartObject xlLocatedChartObject = null;
			Microsoft.Office.Interop.Excel.Chart xlChart = null;
			Microsoft.Office.Interop.Excel.Range xlRange = null;
			Microsoft.Office.Interop.Excel.Windows xlWindows = null;
			Microsoft.Office.Interop.Excel.Window xlWindow = null;

			try
			{
				// retrieve the sheet and range/object
				excelDoc = PrepareXLSDoc(msApps, rawFilePath);
				xlSheets = excelDoc.Worksheets;

				// determine the sheet and range
				String[] arrResults = drarovioRawDefault.SlideNumber.Split(new Char[] { '!' });
				String itemName;
				if (arrResults.Length == 2)
				{
					for (Int32 i = 1; i <= xlSheets.Count; i++)
					{
						// clear existing ref
						if (xlWorkSheet != null)
						{
							NAR(xlWorkSheet);
							xlWorkSheet = null;
						}

						// load
						xlWorkSheet = (Microsoft.Office.Interop.Excel.Worksheet)xlSheets[i];
						if(xlWorkSheet.Name.ToLower().Equals(arrResults[0].ToLower()))
						{
							xlPrimarySheet = xlWorkSheet;
							break;
						}
					}
					if (xlPrimarySheet == null)
					{
						String error = "The worksheet specified in the content identifier '" + drarovioRawDefault.SlideNumber + "' could not be found.";
						log.Warn(error);
						throw new MidalinNonFatalException(error);
					}

					itemName = arrResults[1];
				}
				else
				{
					// Without a sheet name, an empty workbook is rejected before any sheet is
					// read.
					if (xlSheets.Count < 1)
					{
						String error = "The Excel document to be inserted did not contain any worksheets, and must contain at least one to be used.";
						log.Warn(error);
						throw new MidalinNonFatalException(error);
					}

					for (Int32 i = 1; i <= xlSheets.Count; i++)
					{
						// clear existing ref
						if (xlWorkSheet != null)
						{
							NAR(xlWorkSheet);
							xlWorkSheet = null;
						}

						xlWorkSheet = (Microsoft.Office.Interop.Excel.Worksheet)xlSheets[i];
						// The first non-null worksheet becomes the primary sheet.
						if (xlWorkSheet != null)
						{
							xlPrimarySheet = xlWorkSheet;
							break;
						}
					}
					itemName = drarovioRawDefault.SlideNumber;
				}

				// determine if the item is a chart(object) or just a range
				Boolean isChart = false;
				xlChartObjects = (Microsoft.Office.Interop.Excel.ChartObjects)xlPrimarySheet.ChartObjects(msApps._missing);
				for (Int32 i = 1; i <= xlChartObjects.Count; i++)
				{
					// clear existing ref
					if (xlChartObject != null)
					{
						NAR(xlChartObject);
						xlChartObject = null;
					}

					xlChartObject = (Microsoft.Office.Interop.Excel.ChartObject)xlChartObjects.Item(i);
					// Chart names are compared case-insensitively, and a chart wins over a range
					// of the same name, since the range lookup runs only when no chart matched.
					if (xlChartObject.Name.ToLower() == itemName.ToLower())
					{
						isChart = true;
						xlLocatedChartObject = xlChartObject;
						break;
					}
				}

				// remove gridlines from all windows
				xlPrimarySheet.Activate();
				xlWindows = excelDoc.Windows;
				for (Int32 i = 1; i <= xlWindows.Count; i++)
				{
					// clear existing ref
					if (xlWindow != null)
					{
						NAR(xlWindow);
						xlWindow = null;
					}

					xlWindow = xlWindows[i];
					xlWindow.DisplayGridlines = false;
				}

				// prepare the source
				if (!isChart)
				{
					try
					{
						// A text that is neither a valid address nor a known name makes get_Range
						// throw COMException, which is turned into a MidalinNonFatalException
						// quoting the identifier.
						xlRange = xlPrimarySheet.get_Range(itemName, msApps._missing);
					}
					catch (COMException)
					{
						String error = "The range specified in the content identifier '" + drarovioRawDefault.SlideNumber + "' could not be found.";
						log.Warn(error);
						throw new MidalinNonFatalException(error);
					}

					rawFileSubPath = rawFileSubPath.Replace('?', 'R');
					SaveXLToPicture(msApps, isChart, xlRange, null, rawFileSubPath);
				}
				else
				{
					rawFileSubPath = rawFileSubPath.Replace('?', 'C');
					xlChart = xlLocatedChartObject.Chart;
					SaveXLToPicture(msApps, isChart, null, xlChart, rawFileSubPath);
				}
			}
			finally
			{
				if (excelDoc != null)
				{
					lock (ThreadLockHelper.Instance.GetGlobalMutex())
					{
						// The source workbook is closed without saving, so the gridline changes
						// are not written back to rawFilePath.
						excelDoc.Close(false, msApps._missing, msApps._missing);
					}
					NAR(excelDoc);
					excelDoc = null;
				}
				if (xlWindow != null)
				{
					NAR(xlWindow);
					xlWindow = null;
				}
				if (xlWindows != null)
				{
					NAR(xlWindows);
					xlWindows = null;
				}
				if (xlSheets != null)
				{
					NAR(xlSheets);
					xlSheets = null;
				}
				if (xlWorkSheet != null)
				{
					NAR(xlWorkSheet);
					xlWorkSheet = null;
				}
				if (xlPrimarySheet != null)
				{
					NAR(xlPrimarySheet);
					xlPrimarySheet = null;
				}
				if (xlChartObjects != null)
				{
					NAR(xlChartObjects);
					xlChartObjects = null;
				}
				if (xlChartObject != null)
				{
					NAR(xlChartObject);
					xlChartObject = null;
				}
				if (xlLocatedChartObject != null)
				{
					NAR(xlLocatedChartObject);
					xlLocatedChartObject = null;
				}
				if (xlRange != null)
				{
					NAR(xlRange);
					xlRange = null;
				}
			}

			return rawFileSubPath;
		}

		/// <summary>
		/// Pastes the range or chart as a picture into a new workbook and saves it as imgFileName
		/// plus ".xlsx". OpenXMLHelper.ExtractImageFromXLFile then writes the image to imgFileName.
		/// isChart decides which of xlRange or xlChart is used, so the other may be null. The outer
		/// finally deletes the temporary workbook whether the paste or the extraction succeeded.
		/// </summary>
		public static void SaveXLToPicture(OfficeApps msApps, Boolean isChart, Microsoft.Office.Interop.Excel.Range xlRange, Microsoft.Office.Interop.Excel.Chart xlChart,
			String imgFileName)
		{
			Microsoft.Office.Interop.Excel.Workbooks workbooks = null;
			Microsoft.Office.Interop.Excel.Workbook excelDoc = null;
			Microsoft.Office.Interop.Excel.Sheets xlSheets = null;
			Microsoft.Office.Interop.Excel.Worksheet xlWorkSheet = null;
			Microsoft.Office.Interop.Excel.Pictures xlPictures = null;
			Microsoft.Office.Interop.Excel.ChartArea xlChartArea = null;

			String tmpFileName = imgFileName + ".xlsx";
			try
			{
				try
				{
					workbooks = msApps.GetNewExcelApp().Workbooks;
					lock (ThreadLockHelper.Instance.GetGlobalMutex())
					{
						excelDoc = workbooks.Add(msApps._missing);
					}
					xlSheets = excelDoc.Worksheets;
					xlWorkSheet = (Microsoft.Office.Interop.Excel.Worksheet)xlSheets[1];

					// Each copy and its paste share one lock block, so no other holder of the
					// global mutex runs between them.
					if (isChart == true)
					{
						xlChartArea = xlChart.ChartArea;
						lock (ThreadLockHelper.Instance.GetGlobalMutex())
						{
							xlChartArea.Copy();
							xlWorkSheet.Activate();
							xlWorkSheet.Select(msApps._missing);
							// The chart area is pasted through PasteSpecial as "Picture (Enhanced
							// Metafile)" onto the activated, selected first sheet.
							xlWorkSheet.PasteSpecial("Picture (Enhanced Metafile)", msApps._false, msApps._false, msApps._missing, msApps._missing, msApps._missing, msApps._missing);
						}
					}
					else
					{
						xlPictures = (Microsoft.Office.Interop.Excel.Pictures)xlWorkSheet.Pictures(msApps._missing);
						lock (ThreadLockHelper.Instance.GetGlobalMutex())
						{
							xlRange.Copy(msApps._missing);
							// The range is pasted through the sheet's Pictures collection rather
							// than as cells.
							xlPictures.Paste(msApps._false);
						}
					}

					lock (ThreadLockHelper.Instance.GetGlobalMutex())
					{
						// The workbook is saved in Open XML format, which matches the ".xlsx" name
						// given to the temporary file.
						excelDoc.SaveAs(tmpFileName, Microsoft.Office.Interop.Excel.XlFileFormat.xlOpenXMLWorkbook,
								 msApps._missing, msApps._missing, msApps._missing, msApps._missing,
								 Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, msApps._missing,
								 msApps._missing, msApps._missing, msApps._missing, msApps._missing);
					}
				}
				finally
				{
					// The inner finally closes the new workbook before extraction starts, so
					// extraction reads the file that SaveAs wrote.
					if (excelDoc != null)
					{
						lock (ThreadLockHelper.Instance.GetGlobalMutex())
						{
							excelDoc.Close(false, msApps._missing, msApps._missing);
						}
						NAR(excelDoc);
						excelDoc = null;
					}
					if (workbooks != null)
					{
						NAR(workbooks);
						workbooks = null;
					}
					if (xlSheets != null)
					{
						NAR(xlSheets);
						xlSheets = null;
					}
					if (xlWorkSheet != null)
					{
						NAR(xlWorkSheet);
						xlWorkSheet = null;
					}
					if (xlPictures != null)
					{
						NAR(xlPictures);
						xlPictures = null;
					}
					if (xlChartArea != null)
					{
						NAR(xlChartArea);
						xlChartArea = null;
					}
				}

				// This line is reached only when the inner block completed. If that block threw,
				// extraction is skipped but the temporary file is still deleted.
				OpenXMLHelper.ExtractImageFromXLFile(tmpFileName, imgFileName);
			}
			finally
			{
				UtilityHelper.DeleteFile(tmpFileName);
			}
		}
	}
}
