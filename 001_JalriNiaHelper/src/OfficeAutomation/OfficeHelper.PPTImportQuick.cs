/*
 * Turns one slide of a PowerPoint file into an EMF picture plus a trimmed one-slide presentation,
 * and pastes such one-slide files onto slides of a report presentation. GetPPTImportFileQuick
 * works in two phases. First it measures the chosen slide in the raw file, publishes that slide to
 * its own file and closes the raw file. Then it reopens the published file, shifts its shapes to
 * the origin, sets or hides the background, saves it and exports the EMF. PastePPTImports opens
 * each file listed in its entries, offsets that file's shapes by the entry's twip position and
 * pastes them onto the matching report slide. Both methods hand the PowerPoint objects held in
 * their locals to NAR in finally blocks, and run most window activation, closing and saving under
 * ThreadLockHelper's shared global mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Core;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Helper.OfficeAutomation
{
    public static partial class OfficeHelper
    {
        #region PPT

        /// <summary>
        /// Opens rawFilePath, picks the slide named by drarovioRawDefault.SlideNumber and measures the
        /// area its shapes cover, or takes the whole page when ImportBG is set. The slide is
        /// published to its own file beside pptFilePath and trimmed to that area unless
        /// RetainRelPos is set. It is given or stripped of its background and exported as EMF to
        /// emfFilePath. The published file is moved to pptFilePath. With UseAltPPTImports set to
        /// "1", a new file holding only the EMF picture is saved there instead.
        /// </summary>
        public static void GetPPTImportFileQuick(OfficeApps msApps, string rawFilePath, string emfFilePath, string pptFilePath, DRAROVIORawDefault drarovioRawDefault, bool fileChanged)
        {
            // showMaster is written to DisplayMasterShapes on the slide in both phases, so master
            // shapes show on the slide only when ImportMSlide is set.
            MsoTriState showMaster = drarovioRawDefault.ImportMSlide ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;

            // Sets how many passes the measuring and shifting loops make. A value of 2 scans
            // master.Shapes first and slide.Shapes second; a value of 1 scans only slide.Shapes.
            int DisplayMasterShapes = drarovioRawDefault.ImportMSlide ? 2 : 1;

            // The PowerPoint objects live in locals declared up front so the finally block can
            // reach them whether the method finishes or throws. They all start null, so the null
            // checks skip any object that was never fetched.
            CommandBars commandBars = null;
            Microsoft.Office.Interop.PowerPoint.Presentation presentation = null;
            Microsoft.Office.Interop.PowerPoint.PageSetup pageSetup = null;
            Microsoft.Office.Interop.PowerPoint.Slides slides = null;
            Microsoft.Office.Interop.PowerPoint.Slide slide = null;
            Microsoft.Office.Interop.PowerPoint.Shapes shapes = null;
            Microsoft.Office.Interop.PowerPoint.Shape shape = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange shapeRange = null;
            Microsoft.Office.Interop.PowerPoint.LineFormat lineFormat = null;
            Microsoft.Office.Interop.PowerPoint.DocumentWindows documentWindows = null;
            Microsoft.Office.Interop.PowerPoint.DocumentWindow documentWindow = null;
            Microsoft.Office.Interop.PowerPoint.View view = null;
            Microsoft.Office.Interop.PowerPoint.Master master = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange shapeRange1 = null;
            Microsoft.Office.Interop.PowerPoint.FillFormat fillFormat1 = null;

            // Bounds of the covered area, in points. After measuring, minTop and minLeft hold the
            // smallest top and left edges and maxBottom and maxRight the largest bottom and right
            // edges over all measured shapes.
            float minTop = 0.0f;
            float maxBottom = 0.0f;
            float minLeft = 0.0f;
            float maxRight = 0.0f;
            // ew and eh are the final width and height. They size the resized slide, the
            // background rectangle and the page and picture of the alternative output file.
            float ew = 0.0f;
            float eh = 0.0f;

            // Objects for the alternative output presentation, which is built only when
            // UseAltPPTImports is "1".
            Microsoft.Office.Interop.PowerPoint.Presentations pres1 = null;
            Microsoft.Office.Interop.PowerPoint.Presentation pres2 = null;
            Microsoft.Office.Interop.PowerPoint.PageSetup pageSetup2 = null;
            Microsoft.Office.Interop.PowerPoint.Slides slides1 = null;
            Microsoft.Office.Interop.PowerPoint.Slide slide1 = null;
            Microsoft.Office.Interop.PowerPoint.Shapes shapes2 = null;
            Microsoft.Office.Interop.PowerPoint.Shape shape2 = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange shapeRange2 = null;
            Microsoft.Office.Interop.PowerPoint.LineFormat lineFormat2 = null;
            Microsoft.Office.Interop.PowerPoint.DocumentWindows documentWindows2 = null;
            Microsoft.Office.Interop.PowerPoint.DocumentWindow documentWindow2 = null;
            Microsoft.Office.Interop.PowerPoint.FillFormat fillFormat2 = null;

            // Path of the published one-slide file. It stays empty until the PublishSlides step
            // has run, and the finally block moves a file only when this is not empty.
            string srcPPT = string.Empty;

            float left = 0f;
            float top = 0f;
            float right = 0f;
            float bottom = 0f;
            float xcenter = 0f;
            float ycenter = 0f;
            float weight = 0f;

            int dmShapes = 0;
            int idx = 0;
            int h = 0;
            int y = 0;
            int y0 = 0;
            // boundsSet marks that the first shape has already seeded the bounds. After that,
            // later shapes can only widen them, and the starting zeros never count as a shape
            // edge.
            bool boundsSet = false;

            try
            {
                if (presentation != null)
                {
                    NAR(presentation);
                    presentation = null;
                }

                // Opens the raw file. From here on, if anything below throws, presentation is
                // closed in the finally block.
                presentation = PreparePPTDoc(msApps, rawFilePath, true);

                //get the slide wanted
                idx = GetSlideToUse(presentation, drarovioRawDefault.SlideNumber);
                // A non-positive index from GetSlideToUse means no slide matched. The exception
                // leaves srcPPT empty, so the finally block closes the raw file and moves nothing.
                if (idx <= 0)
                {
                    var msg = string.Format("Slide identifier '{0}' not found.", drarovioRawDefault.SlideNumber);
                    log.Warn(msg);
                    throw new MidalinNonFatalException(msg);
                }

                if (slides != null)
                {
                    NAR(slides);
                    slides = null;
                }
                slides = presentation.Slides;

                // Only when fileChanged is set, the raw file's slide count is written to a text
                // file whose name is the raw path plus ".txt". Any existing file of that name is
                // deleted first, so it holds just this one count.
                if(fileChanged)
                {
                    var filename_count = rawFilePath + ".txt";
                    if (File.Exists(filename_count)) UtilityHelper.DeleteFile(filename_count);
                    using (StreamWriter sw = new StreamWriter(filename_count))
                    {
                        sw.WriteLine(slides.Count);
                    }
                }

                if (slide != null)
                {
                    NAR(slide);
                    slide = null;
                }
                if (documentWindow != null)
                {
                    NAR(documentWindow);
                    documentWindow = null;
                }
                if (documentWindows != null)
                {
                    NAR(documentWindows);
                    documentWindows = null;
                }
                // The Slides indexer is 1-based, so idx is used exactly as GetSlideToUse returned
                // it. documentWindows[1] is this presentation's first window.
                slide = slides[idx];
                documentWindows = presentation.Windows;
                documentWindow = documentWindows[1];

                // Activation and GotoSlide run under the shared global mutex. This keeps them from
                // interleaving with other threads that take the same lock around window, save and
                // close calls.
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    if (view != null)
                    {
                        NAR(view);
                        view = null;
                    }
                    documentWindow.Activate();
                    view = documentWindow.View;
                    view.GotoSlide(slide.SlideIndex);
                }

                if (master != null)
                {
                    NAR(master);
                    master = null;
                }
                master = slide.Master;
                // DisplayMasterShapes is set before measuring, so what the slide shows matches
                // whether the master is scanned below.
                slide.DisplayMasterShapes = showMaster;

                // With ImportBG the measured area is the whole page, from (0,0) to the slide width
                // and height, and no shapes are scanned. Because minLeft and minTop stay 0, the
                // later shift loop does not run.
                if (drarovioRawDefault.ImportBG)
                {
                    if (pageSetup != null)
                    {
                        NAR(pageSetup);
                        pageSetup = null;
                    }
                    pageSetup = presentation.PageSetup;

                    minTop = top = 0.0f;
                    maxBottom = bottom = pageSetup.SlideHeight;
                    minLeft = left = 0.0f;
                    maxRight = right = pageSetup.SlideWidth;
                }
                else
                {
                    // y0 counts down. With DisplayMasterShapes at 2, the master is scanned first
                    // and the slide last; with 1, only the slide is scanned.
                    for (y0 = DisplayMasterShapes; y0 > 0; y0--)
                    {
                        if (shapes != null)
                        {
                            NAR(shapes);
                            shapes = null;
                        }
                        shapes = y0 == 2 ? master.Shapes : slide.Shapes;

                        // Shapes are read by 1-based index up to Count. The previous shape object
                        // goes to NAR before the next one is fetched.
                        for (h = 1; h <= shapes.Count; h++)
                        {
                            if (shape != null)
                            {
                                NAR(shape);
                                shape = null;
                            }
                            shape = shapes[h];

                            // Master placeholders are skipped and add nothing to the bounds. Every
                            // other master shape and every slide shape is measured.
                            if (y0 == 2 && shape.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder) continue;

                            // For a quarter turn, the visible box keeps the same centre but swaps
                            // width and height. Example: Left 100, Top 50, Width 200, Height 40
                            // and Rotation 90 give the centre (200, 70), so top -30, bottom 170,
                            // left 180 and right 220. Any other angle uses the unrotated box as it
                            // is.
                            if (shape.Rotation == 90 || shape.Rotation == 270)
                            {
                                //the centre stays in place when the shape is rotated
                                xcenter = shape.Left + shape.Width / 2;
                                ycenter = shape.Top + shape.Height / 2;
                                top = ycenter - shape.Width / 2;
                                bottom = ycenter + shape.Width / 2;
                                left = xcenter - shape.Height / 2;
                                right = xcenter + shape.Height / 2;
                            }
                            else
                            {
                                top = shape.Top;
                                bottom = shape.Top + shape.Height;
                                left = shape.Left;
                                right = shape.Left + shape.Width;
                            }

                            // A visible outline adds half its weight to every side, so a 4-point
                            // line widens the box by 2 points each way. If reading Line throws for
                            // a shape, the empty catch swallows it and the shape keeps its plain
                            // box.
                            try
                            {
                                lineFormat = shape.Line;
                                weight = lineFormat == null ? 0 : lineFormat.Visible != MsoTriState.msoTrue ? 0 : lineFormat.Weight / 2;
                                if (weight > 0)
                                {
                                    top -= weight;
                                    bottom += weight;
                                    left -= weight;
                                    right += weight;
                                }
                            }
                            catch { }

                            // The first shape measured in any pass sets all four bounds. If the
                            // slide has no shapes and the master is not scanned, the bounds stay
                            // at 0, so ew and eh come out 0.
                            if (!boundsSet)
                            {
                                boundsSet = true;
                                minTop = top;
                                maxBottom = bottom;
                                minLeft = left;
                                maxRight = right;
                            }
                            else
                            {
                                if (top < minTop) minTop = top;
                                if (bottom > maxBottom) maxBottom = bottom;
                                if (left < minLeft) minLeft = left;
                                if (right > maxRight) maxRight = right;
                            }
                        }
                    }
                }

                // Negative edges, such as the -30 from the rotated example, are clamped to 0, so
                // the trimmed area never starts off the page. maxBottom and maxRight are not
                // clamped.
                if (minTop < 0.0) minTop = 0.0f;
                if (minLeft < 0.0) minLeft = 0.0f;

                // Example: minLeft 30, maxRight 330, minTop 20 and maxBottom 220 give ew 300 and
                // eh 200. With RetainRelPos set they stay 330 and 220, which keeps the space above
                // and to the left of the shapes.
                eh = maxBottom;
                ew = maxRight;
                if (!drarovioRawDefault.RetainRelPos)
                {
                    eh -= minTop;
                    ew -= minLeft;
                }

                ((Microsoft.Office.Interop.PowerPoint._Slide)slide).PublishSlides(Path.GetDirectoryName(pptFilePath), true, true);
                // srcPPT is the path later opened as the published slide. It is built from
                // pptFilePath's folder, the raw file's name, an underscore, the slide index padded
                // to three digits and ".pptx". For example, deck.pptx and slide 3 give
                // deck_003.pptx.
                srcPPT = IOHelper.PathCombine(Path.GetDirectoryName(pptFilePath), Path.GetFileNameWithoutExtension(rawFilePath) + "_" + slide.SlideIndex.ToString("000") + ".pptx");
                // Before the raw file is closed, the objects held in locals are handed to NAR and
                // nulled. This leaves the later null checks to see only objects fetched from the
                // reopened file.
                if (commandBars != null)
                {
                    NAR(commandBars);
                    commandBars = null;
                }

                if (lineFormat != null)
                {
                    NAR(lineFormat);
                    lineFormat = null;
                }

                if (pageSetup != null)
                {
                    NAR(pageSetup);
                    pageSetup = null;
                }

                if (fillFormat1 != null)
                {
                    NAR(fillFormat1);
                    fillFormat1 = null;
                }

                if (shapeRange1 != null)
                {
                    NAR(shapeRange1);
                    shapeRange1 = null;
                }

                if (shape != null)
                {
                    NAR(shape);
                    shape = null;
                }

                if (shapes != null)
                {
                    NAR(shapes);
                    shapes = null;
                }

                if (shapeRange != null)
                {
                    NAR(shapeRange);
                    shapeRange = null;
                }

                if (master != null)
                {
                    NAR(master);
                    master = null;
                }

                if (view != null)
                {
                    NAR(view);
                    view = null;
                }

                if (documentWindow != null)
                {
                    NAR(documentWindow);
                    documentWindow = null;
                }

                if (documentWindows != null)
                {
                    NAR(documentWindows);
                    documentWindows = null;
                }

                if (slide != null)
                {
                    NAR(slide);
                    slide = null;
                }

                if (slides != null)
                {
                    NAR(slides);
                    slides = null;
                }

                // The raw file is closed under the global mutex before the published file is
                // resized and reopened, so only one of the two is open at a time here.
                if (presentation != null)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        presentation.Close();
                    }

                    NAR(presentation);
                    presentation = null;
                }

                // Only when trimming, PresentationHelper.ResizeSlide resizes the published file on
                // disk to eh by ew. The call is skipped when minLeft and minTop are both 0 and ew
                // or eh is not above 0. That happens, for instance, for a slide with no shapes and
                // no master scan, where every bound stays 0.
                if (!drarovioRawDefault.RetainRelPos)
                {
                    //re-adjust the slide size
                    if (minLeft != 0.0 || minTop != 0.0 || (ew > 0.0 && eh > 0.0))
                        PresentationHelper.ResizeSlide(srcPPT, eh, ew);
                }

                // Reopens the published file. It holds only the published slide, so slides[1]
                // below is the slide that was measured.
                presentation = PreparePPTDoc(msApps, srcPPT, false,true);

                if (slide != null)
                {
                    NAR(slide);
                    slide = null;
                }

                if (slides != null)
                {
                    NAR(slides);
                    slides = null;
                }

                if (documentWindow != null)
                {
                    NAR(documentWindow);
                    documentWindow = null;
                }

                if (documentWindows != null)
                {
                    NAR(documentWindows);
                    documentWindows = null;
                }

                slides = presentation.Slides;
                slide = slides[1];
                documentWindows = presentation.Windows;
                documentWindow = documentWindows[1];
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    documentWindow.Activate();
                    if (view != null)
                    {
                        NAR(view);
                        view = null;
                    }
                    view = documentWindow.View;
                    view.GotoSlide(1);
                }

                if (master != null)
                {
                    NAR(master);
                    master = null;
                }

                master = slide.Master;
                slide.DisplayMasterShapes = showMaster;

                // Only when trimming: if the area does not start at the origin, each measured
                // shape is moved by -minLeft and -minTop. This puts the area's top-left corner at
                // (0,0) on the resized slide; minLeft 30 moves a shape at Left 30 to 0.
                if (!drarovioRawDefault.RetainRelPos)
                {
                    // The single | evaluates both comparisons, and a nonzero offset on either axis
                    // starts the loop.
                    if (minLeft != 0.0 | minTop != 0.0)
                    {
                        dmShapes = DisplayMasterShapes;
                        for (y0 = dmShapes; y0 > 0; y0--)
                        {
                            if (shapes != null)
                            {
                                NAR(shapes);
                                shapes = null;
                            }
                            // This uses the same pass order and placeholder rule as the measuring
                            // loop, so the shapes moved are the same ones that set the bounds.
                            shapes = y0 == 2 ? (Microsoft.Office.Interop.PowerPoint.Shapes)master.Shapes : (Microsoft.Office.Interop.PowerPoint.Shapes)slide.Shapes;

                            for (h = 1; h <= shapes.Count; h++)
                            {
                                if (shape != null)
                                {
                                    NAR(shape);
                                    shape = null;
                                }
                                shape = shapes[h];

                                if (y0 == 2 && shape.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder) continue;

                                if (minLeft != 0.0)
                                    shape.IncrementLeft(-minLeft);
                                if (minTop != 0.0)
                                    shape.IncrementTop(-minTop);
                            }
                        }
                    }
                }

                // The slide stops following the master background, so its own background fill can
                // be changed below without touching the master.
                slide.FollowMasterBackground = Microsoft.Office.Core.MsoTriState.msoFalse;
                if (drarovioRawDefault.ImportBG)
                {
                    if (shapeRange1 != null)
                    {
                        NAR(shapeRange1);
                        shapeRange1 = null;
                    }

                    if (fillFormat1 != null)
                    {
                        NAR(fillFormat1);
                        fillFormat1 = null;
                    }

                    // The fill to copy comes from the master background when ImportMSlide is set,
                    // and from the slide's own background otherwise.
                    shapeRange1 = drarovioRawDefault.ImportMSlide ? master.Background : slide.Background;
                    fillFormat1 = shapeRange1.Fill;

                    // A rectangle is inserted behind the shapes to carry
                    // the background fill settings.
                    if (shape2 != null)
                    {
                        NAR(shape2);
                        shape2 = null;
                    }

                    if (fillFormat2 != null)
                    {
                        NAR(fillFormat2);
                        fillFormat2 = null;
                    }

                    if (lineFormat2 != null)
                    {
                        NAR(lineFormat2);
                        lineFormat2 = null;
                    }

                    // After the shift loop, shapes is still slide.Shapes because the loop's last
                    // pass has y0 equal to 1; otherwise it is fetched here.
                    // ImportBackgroundSettingsPPT then copies from fillFormat1 into the
                    // rectangle's fillFormat2. The rectangle sits at 0,0, is ew by eh, has no
                    // outline and lies behind every shape.
                    if (shapes == null) shapes = slide.Shapes;
                    shape2 = shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 0, 0, ew, eh);
                    fillFormat2 = shape2.Fill;
                    lineFormat2 = shape2.Line;
                    lineFormat2.Visible = MsoTriState.msoFalse;
                    shape2.ZOrder(MsoZOrderCmd.msoSendToBack);

                    ImportBackgroundSettingsPPT(fillFormat1, fillFormat2);

                }
                else
                {
                    if (shapeRange1 != null)
                    {
                        NAR(shapeRange1);
                        shapeRange1 = null;
                    }

                    if (fillFormat1 != null)
                    {
                        NAR(fillFormat1);
                        fillFormat1 = null;
                    }

                    shapeRange1 = slide.Background;
                    fillFormat1 = shapeRange1.Fill;

                    // Without ImportBG, the slide's background fill is made invisible, so the
                    // exported EMF shows only the shapes.
                    fillFormat1.Visible = MsoTriState.msoFalse;
                }

                // Saves the published file with its moved shapes and background changes. In the
                // default mode, this saved file is the one the finally block moves to pptFilePath.
                lock(ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    presentation.Save();
                }

                // The EMF is exported from the slide in its trimmed, shifted and
                // background-adjusted state.
                slide.Export(emfFilePath, "EMF", 1, 1);
                // The setting is read as a string defaulting to "0", and only the exact value "1"
                // takes the branch below.
                string altImporter = ConfigurationHelper.GetGlobalValue("UseAltPPTImports", "0");
                if (altImporter == "1")
                {
                    // A separate presentation is built through msApps.GetNewPPTApp. It has one
                    // blank slide whose page is ew by eh, matching the trimmed area.
                    pres1 = msApps.GetNewPPTApp().Presentations;
                    pres2 = pres1.Add(MsoTriState.msoTrue);
                    slides1 = pres2.Slides;
                    slide1 = slides1.Add(1, Microsoft.Office.Interop.PowerPoint.PpSlideLayout.ppLayoutBlank);

                    pageSetup2 = pres2.PageSetup;
                    pageSetup2.SlideWidth = ew;
                    pageSetup2.SlideHeight = eh;
                    shapes2 = slide1.Shapes;

                    commandBars = msApps.GetNewPPTApp().CommandBars;

                    documentWindows2 = pres2.Windows;
                    documentWindow2 = documentWindows2[1];
                    documentWindow2.Activate();
                    slide1.Select();

                    if (shapes2 != null)
                    {
                        NAR(shapes2);
                        shapes2 = null;
                    }
                    shapes2 = slide1.Shapes;

                    // Deletes shapes found on the new slide before the picture is inserted.
                    for (y = 1; y <= shapes2.Count; y++)
                    {
                        if (shape2 != null)
                        {
                            NAR(shape2);
                            shape2 = null;
                        }
                        shape2 = shapes2[y];
                        shape2.Delete();
                    }

                    if (shape2 != null)
                    {
                        NAR(shape2);
                        shape2 = null;
                    }
                    // The EMF is embedded, not linked, at 0,0 with size ew by eh. With the aspect
                    // ratio unlocked, ScaleHeight and ScaleWidth use factor 1 relative to the
                    // original size, which returns the picture to its native size scaled about its
                    // middle.
                    shape2 = shapes2.AddPicture(emfFilePath, MsoTriState.msoFalse, MsoTriState.msoTrue, 0, 0, ew, eh);
                    shape2.LockAspectRatio = MsoTriState.msoFalse;
                    shape2.ScaleHeight(1.0f, Microsoft.Office.Core.MsoTriState.msoTrue, MsoScaleFrom.msoScaleFromMiddle);
                    shape2.ScaleWidth(1.0f, Microsoft.Office.Core.MsoTriState.msoTrue, MsoScaleFrom.msoScaleFromMiddle);

                    lock(ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        // The new presentation is written straight to pptFilePath in
                        // msApps._savePPTXMLFormat. In this mode the published file is not moved.
                        pres2.SaveAs(pptFilePath, msApps._savePPTXMLFormat, Microsoft.Office.Core.MsoTriState.msoTrue);
                    }
                }
            }

            finally
            {

                // Runs after success and after any exception. A presentation still open is closed
                // under the global mutex before it goes to NAR, and every other non-null local is
                // handed to NAR and nulled.
                if (pres2 != null)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        pres2.Close();
                    }
                    NAR(pres2);
                    pres2 = null;
                }

                if (pres1 != null)
                {
                    NAR(pres1);
                    pres1 = null;
                }

                if (lineFormat2 != null)
                {
                    NAR(lineFormat2);
                    lineFormat2 = null;
                }

                if (slides1 != null)
                {
                    NAR(slides1);
                    slides1 = null;
                }

                if (slide1 != null)
                {
                    NAR(slide1);
                    slide1 = null;
                }

                if (pageSetup2 != null)
                {
                    NAR(pageSetup2);
                    pageSetup2 = null;
                }

                if (shapes2 != null)
                {
                    NAR(shapes2);
                    shapes2 = null;
                }

                if (shape2 != null)
                {
                    NAR(shape2);
                    shape2 = null;
                }

                if (shapeRange2 != null)
                {
                    NAR(shapeRange2);
                    shapeRange2 = null;
                }

                if (fillFormat2 != null)
                {
                    NAR(fillFormat2);
                    fillFormat2 = null;
                }

                if (documentWindow2 != null)
                {
                    NAR(documentWindow2);
                    documentWindow2 = null;
                }

                if (documentWindows2 != null)
                {
                    NAR(documentWindows2);
                    documentWindows2 = null;
                }

                if (commandBars != null)
                {
                    NAR(commandBars);
                    commandBars = null;
                }

                if (lineFormat != null)
                {
                    NAR(lineFormat);
                    lineFormat = null;
                }

                if (pageSetup != null)
                {
                    NAR(pageSetup);
                    pageSetup = null;
                }

                if (fillFormat1 != null)
                {
                    NAR(fillFormat1);
                    fillFormat1 = null;
                }

                if (shapeRange1 != null)
                {
                    NAR(shapeRange1);
                    shapeRange1 = null;
                }

                if (shape != null)
                {
                    NAR(shape);
                    shape = null;
                }

                if (shapes != null)
                {
                    NAR(shapes);
                    shapes = null;
                }

                if (shapeRange != null)
                {
                    NAR(shapeRange);
                    shapeRange = null;
                }

                if (master != null)
                {
                    NAR(master);
                    master = null;
                }

                if (view != null)
                {
                    NAR(view);
                    view = null;
                }

                if (documentWindow != null)
                {
                    NAR(documentWindow);
                    documentWindow = null;
                }

                if (documentWindows != null)
                {
                    NAR(documentWindows);
                    documentWindows = null;
                }

                if (slide != null)
                {
                    NAR(slide);
                    slide = null;
                }

                if (slides != null)
                {
                    NAR(slides);
                    slides = null;
                }

                // On success this is the reopened published file. It is the raw file when an
                // exception came before that file was closed.
                if (presentation != null)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        presentation.Close();
                    }
                    NAR(presentation);
                    presentation = null;
                }

                // The move sits in the finally block, so it runs even after a later step threw, as
                // long as PublishSlides had run. It re-reads UseAltPPTImports and moves only when
                // the value is "0", the default; with "1", pptFilePath was written by SaveAs
                // instead.
                if (!string.IsNullOrEmpty(srcPPT) && ConfigurationHelper.GetGlobalValue("UseAltPPTImports", "0") == "0")
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        FileInfo srcFile = new FileInfo(srcPPT);
                        srcFile.MoveTo(pptFilePath);
                    }
            }
        }

        /// <summary>
        /// Opens the report at reportFilePath, processes the entries in list order and saves the
        /// report once at the end. Each entry's slide 1 shapes are copied onto report slide
        /// rle.SlideNo. An empty list just opens, saves and closes the report.
        /// </summary>
        public static void PastePPTImports(OfficeApps msApps, String reportFilePath, List<RenderLogHelper.RenderLogEntry> pptImports, bool ImportMSlide)
        {
            Microsoft.Office.Interop.PowerPoint.Presentation ppPresentation = null;
            Microsoft.Office.Interop.PowerPoint.Slides slides = null;
            Microsoft.Office.Interop.PowerPoint.Slide slide = null;
            Microsoft.Office.Interop.PowerPoint.Shapes shapes = null;

            Microsoft.Office.Interop.PowerPoint.DocumentWindows documentWindows = null;
            Microsoft.Office.Interop.PowerPoint.DocumentWindow documentWindow = null;
            Microsoft.Office.Interop.PowerPoint.View view = null;
            Microsoft.Office.Interop.PowerPoint.Slide tSlide = null;
            Microsoft.Office.Interop.PowerPoint.Slides tSlides = null;
            Microsoft.Office.Interop.PowerPoint.Presentation tPresentation = null;
            Microsoft.Office.Interop.PowerPoint.Shapes tShapes = null;
            Microsoft.Office.Interop.PowerPoint.Shape shape1 = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange shapeRange = null;
            CommandBars commandBars = null;

            try
            {
                ppPresentation = PreparePPTDoc(msApps, reportFilePath, false,true);

                // CommandBars comes from msApps.GetNewPPTApp and is used only to run the
                // PasteSourceFormatting command.
                commandBars = msApps.GetNewPPTApp().CommandBars;

                slides = ppPresentation.Slides;

                // The report's first window and its view are fetched once and reused to bring each
                // target slide forward before its paste.
                documentWindows = ppPresentation.Windows;
                documentWindow = documentWindows[1];
                view = documentWindow.View;

                foreach (var rle in pptImports)
                {

                    // The previous entry's slide and shapes go to NAR before the next entry's are
                    // fetched.
                    if (slide != null)
                    {
                        NAR(slide);
                        slide = null;
                    }

                    if (shapes != null)
                    {
                        NAR(shapes);
                        shapes = null;
                    }

                    // rle.SlideNo indexes the report's 1-based Slides collection.
                    slide = slides[rle.SlideNo];
                    shapes = slide.Shapes;
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        documentWindow.Activate();
                        view.GotoSlide(slide.SlideIndex);
                    }

                    if (tSlides != null)
                    {
                        NAR(tSlides);
                        tSlides = null;
                    }

                    if (tSlide != null)
                    {
                        NAR(tSlide);
                        tSlide = null;
                    }

                    if (tShapes != null)
                    {
                        NAR(tShapes);
                        tShapes = null;
                    }

                    // Each entry's file is opened and its slide 1 is taken as the source of the
                    // shapes.
                    tPresentation = PreparePPTDoc(msApps, rle.FileName, true, true);

                    tSlides = tPresentation.Slides;
                    tSlide = tSlides[1];
                    tShapes = tSlide.Shapes;

                    // Range with the missing value covers every shape on the source slide. The
                    // whole range is moved by the entry's xTwips and yTwips, converted to points,
                    // before it is copied.
                    shapeRange = tShapes.Range(msApps._missing);
                    shapeRange.IncrementLeft((float)MeasureConverter.TwipsToPoints((double)rle.Position.xTwips));
                    shapeRange.IncrementTop((float)MeasureConverter.TwipsToPoints((double)rle.Position.yTwips));
                    // Copy, slide selection and paste run under the global mutex, because they go
                    // through the clipboard and the active window.
                    lock(ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        try
                        {
                            if (shapeRange != null && shapeRange.Count > 0)
                            {
                                shapeRange.Copy();

                                documentWindow.Activate();
                                slide.Select();
                                try
                                {
                                    // When master shapes are not imported, the target slide's
                                    // Design is assigned to itself and its master shapes are
                                    // hidden. A failure here is only logged as a warning, and the
                                    // paste still goes ahead.
                                    if (!ImportMSlide)
                                    {
                                        slide.Design = slide.Design;
                                        slide.DisplayMasterShapes = Microsoft.Office.Core.MsoTriState.msoFalse;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log.Warn("An error occured while importing Slide's Design popeties. Render may no be as expected", ex);
                                }
                                // Up to three paste attempts run in turn: the
                                // PasteSourceFormatting command, then PasteSpecial as shapes, then
                                // PasteSpecial with the default type. Each failure is logged as a
                                // warning and leads to the next attempt.
                                try
                                {
                                    commandBars.ExecuteMso("PasteSourceFormatting");
                                }
                                catch (Exception ex1)
                                {
                                    try
                                    {
                                        log.Warn(
                                                "An error occured using msoCommandBars('PasteSourceFormatting') while importing the PPT shapes as Shapes, trying PasteSpecial's Shape option.",
                                               ex1);
                                        slide.Shapes.PasteSpecial(Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteShape, Microsoft.Office.Core.MsoTriState.msoFalse, string.Empty, 0, string.Empty,
                                            Microsoft.Office.Core.MsoTriState.msoFalse);
                                    }
                                    catch (Exception ex2)
                                    {
                                        log.Warn(
                                            "An error occured using PasteSpecial's Shape while importing the PPT shapes as Shapes, trying PasteSpecial's Default option.",
                                            ex2);
                                        slide.Shapes.PasteSpecial(Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteDefault, Microsoft.Office.Core.MsoTriState.msoFalse, string.Empty, 0, string.Empty,
                                            Microsoft.Office.Core.MsoTriState.msoFalse);
                                    }
                                }
                            }
                        }

                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            // A COMException anywhere in the copy and paste, including from the
                            // last PasteSpecial, is logged as an error and the loop moves on to
                            // the next entry. Any other exception type leaves the method through
                            // the finally block.
                            log.Error("Error in imported slide:" + ex.Message, ex);
                        }
                    }

                    // Each source file is closed under the global mutex once its shapes are
                    // pasted, so on the normal path only one source file is open at a time.
                    if (tPresentation != null)
                    {
                        lock (ThreadLockHelper.Instance.GetGlobalMutex())
                        {
                            tPresentation.Close();
                        }
                        NAR(tPresentation);
                        tPresentation = null;
                    }

                }

                ppPresentation.Save();

            }
            finally
            {
                // After an exception, the report and any source file still open are closed under
                // the global mutex. The remaining non-null locals are handed to NAR and nulled.
                if (ppPresentation != null)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        ppPresentation.Close();
                    }
                    NAR(ppPresentation);
                    ppPresentation = null;
                }

                if (tPresentation != null)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        tPresentation.Close();
                    }
                    NAR(tPresentation);
                    tPresentation = null;
                }

                if (commandBars != null)
                {
                    NAR(commandBars);
                    commandBars = null;
                }

                if (tShapes != null)
                {
                    NAR(tShapes);
                    tShapes = null;
                }

                if (shape1 != null)
                {
                    NAR(shape1);
                    shape1 = null;
                }

                if (tSlides != null)
                {
                    NAR(tSlides);
                    tSlides = null;
                }

                if (tSlide != null)
                {
                    NAR(tSlide);
                    tSlide = null;
                }

                if (shapeRange != null)
                {
                    NAR(shapeRange);
                    shapeRange = null;
                }

                if (view != null)
                {
                    NAR(view);
                    view = null;
                }

                if (documentWindow != null)
                {
                    NAR(documentWindow);
                    documentWindow = null;
                }

                if (documentWindows != null)
                {
                    NAR(documentWindows);
                    documentWindows = null;
                }

                if (shapes != null)
                {
                    NAR(shapes);
                    shapes = null;
                }

                if (slide != null)
                {
                    NAR(slide);
                    slide = null;
                }

                if (slides != null)
                {
                    NAR(slides);
                    slides = null;
                }
            }
        }
        #endregion
    }
}
