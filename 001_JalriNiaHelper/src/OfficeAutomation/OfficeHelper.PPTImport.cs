/*
 * Builds a cropped copy of one slide from a PowerPoint file and writes it out twice: as an EMF
 * image and as a new one-slide presentation. GetPPTImportFile first walks the chosen slide's
 * shapes to find their combined bounding box. When the master slide is included, the master's
 * non-placeholder shapes are walked first. Each shape is then exported to a temporary EMF and
 * placed as a picture on a scratch slide of that size, and the scratch slide is exported to
 * emfFilePath. The same shapes are copied and pasted onto a second new slide, which is saved to
 * pptFilePath. Every COM reference taken along the way is passed to NAR, with Close and window
 * work serialized through the global mutex from ThreadLockHelper.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Helper.OfficeAutomation
{
    /// <summary>
    /// Provide multi file formats handling (For the moment Word 2007).
    /// </summary>
    public static partial class OfficeHelper
    {
        /// <summary>
        /// Reads the slide named by drarovioRawDefault.SlideNumber from rawFilePath. Writes its
        /// rendering to emfFilePath and an editable copy to pptFilePath. ImportMSlide adds the
        /// master's non-placeholder shapes, ImportBG adds a background rectangle, and RetainRelPos
        /// keeps the original coordinates instead of moving content to the top-left corner. When
        /// fileChanged is true it also writes the deck's slide count to a text file next to
        /// rawFilePath. Throws MidalinNonFatalException when the slide cannot be found.
        /// </summary>
        public static void GetPPTImportFile(OfficeApps msApps, string rawFilePath, string emfFilePath, string pptFilePath, DRAROVIORawDefault drarovioRawDefault, bool fileChanged)
        {
            // Each PowerPoint COM object is held in its own local so the cleanup code can pass it
            // to NAR. This covers normal completion and any exception.
            Microsoft.Office.Interop.PowerPoint.Presentation pptPresentation = null;
            Microsoft.Office.Interop.PowerPoint.PageSetup pptPageSetup = null;
            Microsoft.Office.Interop.PowerPoint.Slides pptSlides = null;
            Microsoft.Office.Interop.PowerPoint.Slide pptSlide = null;
            Microsoft.Office.Interop.PowerPoint.Shapes pptShapes = null;
            Microsoft.Office.Interop.PowerPoint.Shape pptShape = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange pptShapesRange = null;
            Microsoft.Office.Interop.PowerPoint.LineFormat pptShapesLineFormat = null;
            Microsoft.Office.Interop.PowerPoint.DocumentWindows pptDocWindows = null;
            Microsoft.Office.Interop.PowerPoint.DocumentWindow pptDocWindow = null;
            Microsoft.Office.Interop.PowerPoint.View pptView = null;
            Microsoft.Office.Interop.PowerPoint.Master pptMasterSlide = null;
            Microsoft.Office.Interop.PowerPoint.ShapeRange pptMasterShapesRange = null;
            Microsoft.Office.Interop.PowerPoint.FillFormat pptMasterFillFormat = null;
            // Collects every shape that takes part in the bounding box, in visiting order. The
            // export loop reuses the list, and finally passes each entry to NAR.
            List<Microsoft.Office.Interop.PowerPoint.Shape> pptShapes1 = null;
            Microsoft.Office.Core.CommandBars pptCmdBars = null;

            int slideToUse;
            string message;
            string textFilePath;

            // Bounding box of the imported content in slide points. upMost is the top edge,
            // bottomMost the bottom edge, leftMost the left edge and rightMost the right edge.
            // firstTime stays true until the first shape or the background seeds these values.
            float leftMost = 0;
            float upMost = 0;
            float bottomMost = 0;
            float rightMost = 0;
            bool firstTime = true;
            
            try
            {
                pptPresentation = PreparePPTDoc(msApps, rawFilePath, true);
                // GetSlideToUse maps the requested identifier to a 1-based slide index. A result
                // of zero or less is treated as "not found".
                slideToUse = GetSlideToUse(pptPresentation, drarovioRawDefault.SlideNumber);
                if (slideToUse <= 0)
                {
                    message = "Slide identifier '" + drarovioRawDefault.SlideNumber + "' not found.";
                    log.Warn(message);
                    // The warning is logged before the throw, so the caller receives a non-fatal
                    // exception whose message names the missing identifier.
                    throw new MidalinNonFatalException(message);
                }
                pptSlides = pptPresentation.Slides;
                // Only when the source changed is the slide count refreshed, in a file named after
                // the raw file plus ".txt". For example, a deck of 12 slides at deck.pptx produces
                // deck.pptx.txt holding the single line "12".
                if (fileChanged)
                {
                    textFilePath = rawFilePath + ".txt";
                    if (File.Exists(textFilePath))
                    {
                        UtilityHelper.DeleteFile(textFilePath);
                    }

                    using (StreamWriter sw = new StreamWriter(textFilePath))
                    {
                        sw.WriteLine(pptSlides.Count);
                    }
                }
                // PowerPoint collections are 1-based, so slideToUse indexes pptSlides directly, as
                // does window 1 below.
                pptSlide = pptSlides[slideToUse];
                pptDocWindows = pptPresentation.Windows;
                pptDocWindow = pptDocWindows[1];

                // Activating the window, switching its view and moving to the slide all go through
                // the global mutex. Other threads using the same lock cannot interleave their own
                // window changes with these steps.
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    pptDocWindow.Activate();
                    pptDocWindow.ViewType = Microsoft.Office.Interop.PowerPoint.PpViewType.ppViewSlide;
                    pptView = pptDocWindow.View;
                    pptView.GotoSlide(pptSlide.SlideIndex);
                }                
                pptMasterSlide = pptSlide.Master;
                // Shows or hides the master's shapes on the source slide to match ImportMSlide.
                // The source file is closed without saving in finally.
                pptSlide.DisplayMasterShapes = (drarovioRawDefault.ImportMSlide) ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;

                // The bounds are reset right before measuring, so only the shapes visited below
                // and the optional background decide the final size.
                leftMost = 0;
                upMost = 0;
                bottomMost = 0;
                rightMost = 0;
                firstTime = true;
                pptShapes1 = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                // With ImportBG, the box is seeded with the full slide, from (0,0) to SlideWidth
                // by SlideHeight, and firstTime is cleared. Shapes can then only widen the box,
                // never shrink it below the page. For example, on a 720 by 540 slide, a shape
                // whose right edge reaches 800 gives rightMost 800 while bottomMost stays 540.
                if (drarovioRawDefault.ImportBG)
                {
                    firstTime = false;
                    pptPageSetup = pptPresentation.PageSetup;
                    leftMost = 0;
                    upMost = 0;
                    bottomMost = (float)pptPageSetup.SlideHeight;
                    rightMost = (float)pptPageSetup.SlideWidth;
                }
                // Two passes when the master is imported, otherwise one. The loop counts down, so
                // the master pass (dumRun 2) runs before the slide pass (dumRun 1). Master shapes
                // therefore enter pptShapes1 first and end up underneath the slide's own shapes.
                int dumRunCount = ((drarovioRawDefault.ImportMSlide) ? 2 : 1);
                for (int dumRun = dumRunCount; dumRun > 0; dumRun--)
                {
                    // pptShapes from the previous pass is passed to NAR before the variable is
                    // pointed at the next collection.
                    if (pptShapes != null)
                    {
                        NAR(pptShapes);
                        pptShapes = null;
                    }
                    pptShapes = (dumRun == 2) ? pptMasterSlide.Shapes : pptSlide.Shapes;
                    for (int i = 1; i <= pptShapes.Count; i++)
                    {
                        pptShape = pptShapes[i];
                        // Placeholders on the master are skipped; only its fixed artwork, such as
                        // logos or lines, takes part.
                        if (dumRun == 2 && pptShape.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder)
                        {
                            continue;
                        }
                        pptShapes1.Add(pptShape);
                        float itemHeight;
                        float itemWidth;
                        float itemLeft;
                        float itemRight;
                        // At 90 or 270 degrees the visual box is the unrotated box turned about
                        // its centre, so width and height swap. Example: Left 100, Top 50, Width
                        // 200, Height 40 gives a centre of (200,70). That yields top 70-100=-30,
                        // bottom 170, left 200-20=180 and right 220. Other angles use the
                        // unrotated box unchanged.
                        if ((pptShape.Rotation == 90) || (pptShape.Rotation == 270))
                        {
                            float centerX = pptShape.Left + (pptShape.Width / 2f);
                            float centerY = pptShape.Top + (pptShape.Height / 2f);
                            itemHeight = centerY - (pptShape.Width / 2f);
                            itemWidth = centerY + (pptShape.Width / 2f);
                            itemLeft = centerX - (pptShape.Height / 2f);
                            itemRight = centerX + (pptShape.Height / 2f);
                        }
                        else
                        {
                            // Unrotated case: itemHeight holds the top edge, itemWidth the bottom
                            // edge, itemLeft the left edge and itemRight the right edge.
                            itemHeight = pptShape.Top;
                            itemWidth = pptShape.Top + pptShape.Height;
                            itemLeft = pptShape.Left;
                            itemRight = pptShape.Left + pptShape.Width;
                        }
                        // Reading Line can throw for some shape types. The empty catch then keeps
                        // the box without a stroke allowance and moves on to the next shape.
                        try
                        {
                            pptShapesLineFormat = pptShape.Line;
                            // Half the outline weight is added on every side, because a stroke is
                            // drawn centred on the shape edge. A 4 pt line on a box from top 50 to
                            // bottom 90 widens it to 48 through 92, and likewise horizontally.
                            float itemLineWeightHalved = (pptShapesLineFormat == null) ? 0 : pptShapesLineFormat.Weight / 2f;
                            if (itemLineWeightHalved > 0)
                            {
                                itemHeight = itemHeight - itemLineWeightHalved;
                                itemWidth = itemWidth + itemLineWeightHalved;
                                itemLeft = itemLeft - itemLineWeightHalved;
                                itemRight = itemRight + itemLineWeightHalved;
                            }
                        }
                        catch { }
                        // The first measured shape replaces the zero defaults outright. Later
                        // shapes only push each edge outward. This keeps a box that starts away
                        // from (0,0) from being stretched to the origin.
                        if (firstTime)
                        {
                            firstTime = false;
                            upMost = itemHeight;
                            bottomMost = itemWidth;
                            leftMost = itemLeft;
                            rightMost = itemRight;
                        }
                        else
                        {
                            if (itemHeight < upMost)
                            {
                                upMost = itemHeight;
                            }
                            if (itemWidth > bottomMost)
                            {
                                bottomMost = itemWidth;
                            }
                            if (itemLeft < leftMost)
                            {
                                leftMost = itemLeft;
                            }
                            if (itemRight > rightMost)
                            {
                                rightMost = itemRight;
                            }
                        }
                    }
                }
                // Content above or left of the page is clamped to the page edge. Shapes that start
                // off-slide are cut at 0 and are not shifted into view.
                if (upMost < 0) { upMost = 0; }
                if (leftMost < 0) { leftMost = 0; }

                // With RetainRelPos the new page runs from 0 to the far edges, so the original
                // offsets survive. Otherwise the margin above and to the left is cropped away.
                // Example: upMost 30, bottomMost 330 gives a height of 300 instead of 330.
                float newHeight = bottomMost;
                float newWidth = rightMost;
                if (!drarovioRawDefault.RetainRelPos)
                {
                    newHeight = newHeight - upMost;
                    newWidth = newWidth - leftMost;
                }

                // Locals for the new presentation that receives the pasted shapes and is saved to
                // pptFilePath.
                Microsoft.Office.Interop.PowerPoint.Slide pptNewSlide = null;
                Microsoft.Office.Interop.PowerPoint.Slides pptNewSlides = null;
                Microsoft.Office.Interop.PowerPoint.Presentation pptNewPresentation = null;
                Microsoft.Office.Interop.PowerPoint.Presentations pptNewPresentations = null;
                Microsoft.Office.Interop.PowerPoint.PageSetup pptNewPageSetup = null;
                Microsoft.Office.Interop.PowerPoint.ShapeRange pptNewShapesRange1 = null;
                Microsoft.Office.Interop.PowerPoint.Shapes pptNewShapes = null;
                Microsoft.Office.Interop.PowerPoint.Shape pptNewShape = null;
                Microsoft.Office.Interop.PowerPoint.DocumentWindows pptNewDocWindows = null;
                Microsoft.Office.Interop.PowerPoint.DocumentWindow pptNewDocWindow = null;
                Microsoft.Office.Interop.PowerPoint.FillFormat pptNewFontFormat = null;
                Microsoft.Office.Interop.PowerPoint.LineFormat pptNewLineFormat = null;
                Microsoft.Office.Interop.PowerPoint.ShapeRange pptNewShapesRange = null;

                // The new presentation holds one blank slide, sized below to the computed box, so
                // pasted shapes land on an otherwise empty page.
                pptNewPresentations = msApps.GetNewPPTApp().Presentations;
                pptNewPresentation = pptNewPresentations.Add();
                pptNewSlides = pptNewPresentation.Slides;
                pptNewSlide = pptNewSlides.Add(1, Microsoft.Office.Interop.PowerPoint.PpSlideLayout.ppLayoutBlank);

                pptNewPageSetup = pptNewPresentation.PageSetup;
                pptNewPageSetup.SlideWidth = newWidth;
                pptNewPageSetup.SlideHeight = newHeight;
                pptNewShapes = pptNewSlide.Shapes;
                // CommandBars is fetched here because the paste fallbacks call
                // ExecuteMso("PasteSourceFormatting") on it.
                pptCmdBars = msApps.GetNewPPTApp().CommandBars;
                pptNewDocWindows = pptNewPresentation.Windows;
                pptNewDocWindow = pptNewDocWindows[1];

                // Locals for a second, scratch presentation. It only collects EMF pictures of the
                // shapes so the whole slide can be exported as one EMF.
                Microsoft.Office.Interop.PowerPoint.Slide pptTempSlide = null;
                Microsoft.Office.Interop.PowerPoint.Slides pptTempSlides = null;
                Microsoft.Office.Interop.PowerPoint.Presentation pptTempPresentation = null;
                Microsoft.Office.Interop.PowerPoint.Presentations pptTempPresentations = null;
                Microsoft.Office.Interop.PowerPoint.PageSetup pptTempPageSetup = null;
                Microsoft.Office.Interop.PowerPoint.Shapes pptTempShapes = null;
                Microsoft.Office.Interop.PowerPoint.Shape pptTempShape = null;
                Microsoft.Office.Interop.PowerPoint.FillFormat pptTempFontFormat = null;
                Microsoft.Office.Interop.PowerPoint.LineFormat pptTempLineFormat = null;
                Microsoft.Office.Interop.PowerPoint.ShapeRange pptTempShapesRange = null;

                // The scratch slide gets the same blank layout and size as the new slide, so both
                // outputs share one coordinate space.
                pptTempPresentations = msApps.GetNewPPTApp().Presentations;
                pptTempPresentation = pptTempPresentations.Add();
                pptTempSlides = pptTempPresentation.Slides;
                pptTempSlide = pptTempSlides.Add(1, Microsoft.Office.Interop.PowerPoint.PpSlideLayout.ppLayoutBlank);

                pptTempPageSetup = pptTempPresentation.PageSetup;
                pptTempPageSetup.SlideWidth = newWidth;
                pptTempPageSetup.SlideHeight = newHeight;
                pptTempShapes = pptTempSlide.Shapes;

                // The raw file's full path is the base for the per-shape temporary files. Shape 3
                // of deck.pptx is exported as deck.pptx.3.emf beside the source.
                FileInfo fileInfo = new FileInfo(rawFilePath);

                // Shapes are visited in the order they were measured. Each AddPicture stacks on
                // top of the previous one, so master artwork stays behind slide content on the
                // scratch slide.
                for (int i = 0; i < pptShapes1.Count; i++)
                {
                    pptShape = pptShapes1[i];
                    // The shape is exported unrotated and the angle is applied afterwards to the
                    // picture. The picture then sits on the same box as the original, which is
                    // restored after the export.
                    float itemRotation = pptShape.Rotation;
                    if (itemRotation != 0)
                    {
                        pptShape.Rotation = 0;
                    }
                    string outputFile = fileInfo.FullName + "." + i + ".emf";
                    try
                    {
                        // The picture from the previous iteration is passed to NAR before the
                        // variable is reused. After the loop the variable still holds the last
                        // picture.
                        if (pptTempShape != null)
                        {
                            NAR(pptTempShape);
                            pptTempShape = null;
                        }
                        //PowerPoint doesn't ignore ending or starting padding space at given coordinates
                        float neededLeftPosition;
                        // With RetainRelPos the picture keeps its source coordinates. Otherwise it
                        // is moved by the cropped margin. Example: leftMost 40 and a shape at Left
                        // 100 gives Left 60 on the scratch slide.
                        float neededTopPosition;
                        if (drarovioRawDefault.RetainRelPos)
                        {
                            neededLeftPosition = pptShape.Left;
                            neededTopPosition = pptShape.Top;
                        }
                        else
                        {
                            neededLeftPosition = pptShape.Left - leftMost;
                            neededTopPosition = pptShape.Top - upMost;
                        }

                        // Exports just this shape as an EMF at 100 by 100 with ppScaleXY, into the
                        // temporary file named above.
                        pptShape.Export(outputFile, Microsoft.Office.Interop.PowerPoint.PpShapeFormat.ppShapeFormatEMF, 100, 100, Microsoft.Office.Interop.PowerPoint.PpExportMode.ppScaleXY);
                        // Embeds the EMF rather than linking it, so the picture survives the
                        // deletion of the temporary file in finally.
                        pptTempShape = pptTempShapes.AddPicture(outputFile,
                              Microsoft.Office.Core.MsoTriState.msoFalse,      //LinkToFile
                              Microsoft.Office.Core.MsoTriState.msoTrue,       //SaveWithDocument
                              neededLeftPosition,
                              neededTopPosition,
                              pptShape.Width,
                              pptShape.Height);

                        //Maintain properties from original pptShape to tempshape
                        pptTempShape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                        // Scaling by 1.0 relative to the original size, from the middle and with
                        // the aspect lock off, resets the picture to the EMF's own dimensions. The
                        // EMF may include stroke or padding that the shape's Width and Height do
                        // not.
                        pptTempShape.ScaleHeight(1.0f, Microsoft.Office.Core.MsoTriState.msoTrue, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
                        pptTempShape.ScaleWidth(1.0f, Microsoft.Office.Core.MsoTriState.msoTrue, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
                        // Applies the angle removed before the export, so rotated shapes render as
                        // in the source.
                        pptTempShape.Rotation = itemRotation;
                        //Fix PPT converting line into rectangular shape
                        //Fix Line issue when exporting to emf
                        if (pptShape.Name.IndexOf("Line") != -1)
                        {
                            // A horizontal line (height 0) exports as a picture with some
                            // thickness. Lifting the picture by half its height centres it on the
                            // original Y. For example, a line at Top 100 with a 4 pt tall picture
                            // moves to 98. Vertical lines get the same correction on the X axis.
                            if ((pptShape.Height == 0) && (pptShape.Width > 0))
                            {
                                pptTempShape.Top = pptTempShape.Top - (pptTempShape.Height / 2);
                            }
                            else if ((pptShape.Height > 0) && (pptShape.Width == 0))
                            {
                                pptTempShape.Left = pptTempShape.Left - (pptTempShape.Width / 2);
                            }
                        }
                    }
                    finally
                    {
                        // The temporary EMF is removed whether or not the import of the picture
                        // succeeded.
                        UtilityHelper.DeleteFile(outputFile);
                    }
                    try
                    {
                        // Puts back the original rotation. An error here is swallowed, so a shape
                        // that refuses the write does not abort the import.
                        pptShape.Rotation = itemRotation;
                    }
                    catch { }
                }
                // The scratch slide stops following its master's background, so the settings
                // applied below are the only ones used.
                pptTempSlide.FollowMasterBackground = Microsoft.Office.Core.MsoTriState.msoFalse;
                // With ImportBG, the source background fill comes from the master when master
                // shapes are imported, and from the slide itself otherwise. That fill is then
                // reproduced on a page-sized rectangle.
                if (drarovioRawDefault.ImportBG)
                {
                    if (drarovioRawDefault.ImportMSlide)
                    {
                        pptMasterShapesRange = pptMasterSlide.Background;
                    }
                    else
                    {
                        pptMasterShapesRange = pptSlide.Background;
                    }
                    pptMasterFillFormat = pptMasterShapesRange.Fill;
                    if (pptTempShape != null)
                    {
                        NAR(pptTempShape);
                        pptTempShape = null;
                    }
                    // The rectangle covers the whole page (0,0 to newWidth by newHeight), has no
                    // outline, and is sent behind everything already placed.
                    pptTempShape = pptTempShapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, 0, 0, newWidth, newHeight);
                    pptTempFontFormat = pptTempShape.Fill;
                    pptTempLineFormat = pptTempShape.Line;
                    pptTempLineFormat.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    pptTempShape.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoSendToBack);
                    // ImportBackgroundSettingsPPT carries the source fill settings over to the
                    // rectangle's fill.
                    ImportBackgroundSettingsPPT(pptMasterFillFormat, pptTempFontFormat);
                }
                else
                {
                    // Without ImportBG the slide's background fill is made invisible.
                    pptTempShapesRange = pptTempSlide.Background;
                    pptTempFontFormat = pptTempShapesRange.Fill;
                    pptTempFontFormat.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                }

                // Renders the complete scratch slide, pictures plus optional background, to the
                // requested EMF path.
                pptTempSlide.Export(emfFilePath, "EMF", 1, 1);

                // The global setting UseAltPPTImports equal to "1" selects range copying: each
                // pass copies its shapes as one range. Any other value, including the default "0",
                // pastes shape by shape in the else branch.
                if (ConfigurationHelper.GetGlobalValue("UseAltPPTImports", "0") == "1")
                {
                    // Same two-pass order as the measuring loop: master first when included, then
                    // the slide.
                    for (int dumRun = dumRunCount; dumRun > 0; dumRun--)
                    {
                        if (pptShapes != null)
                        {
                            NAR(pptShapes);
                            pptShapes = null;
                        }
                        if (pptShapesRange != null)
                        {
                            NAR(pptShapesRange);
                            pptShapesRange = null;
                        }
                        //Copy Shapes
                        pptShapes = (dumRun == 2) ? pptMasterSlide.Shapes : pptSlide.Shapes;
                        // Collects the 1-based indexes of the shapes to copy, again skipping
                        // master placeholders. An empty list leaves pptShapesRange null and the
                        // pass pastes nothing.
                        List<int> _shapeIndexes = new List<int>();
                        for (int i = 1; i <= pptShapes.Count; i++)
                        {
                            pptShape = pptShapes[i];
                            if (dumRun == 2 && pptShape.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder)
                            {
                                continue;
                            }
                            _shapeIndexes.Add(i);
                        }
                        pptShapesRange = (_shapeIndexes.Count > 0) ? pptShapes.Range(_shapeIndexes.ToArray()) : null;
                        if ((pptShapesRange != null) && (pptShapesRange.Count > 0))
                        {
                            //Paste Shapes into temporal PPT
                            int retriesCount = 5;
                            // Up to five attempts. Success sets retriesCount to -1 to leave the
                            // loop. A COMException uses up one attempt, and the fifth failure is
                            // logged and rethrown. Other exception types leave at once.
                            while (retriesCount > 0)
                            {
                                // Copy, window activation and paste happen under the global mutex,
                                // so no other thread using the same lock can change the clipboard
                                // or active window between the copy and the paste.
                                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                                {
                                    try
                                    {
                                        pptShapesRange.Copy();
                                        pptNewDocWindow.Activate();
                                        pptNewSlide.Select();
                                        try
                                        {
                                            // When master shapes are not imported, the new slide
                                            // takes the source slide's design but hides that
                                            // design's master shapes. A failure here is only
                                            // logged as a warning.
                                            if (!drarovioRawDefault.ImportMSlide)
                                            {
                                                //Apply Layout of Target Slide to New Slide
                                                pptNewSlide.Design = pptSlide.Design;
                                                pptNewSlide.DisplayMasterShapes = Microsoft.Office.Core.MsoTriState.msoFalse;
                                            }
                                        }
                                        catch (Exception dexc)
                                        {
                                            log.Warn("An error occured while importing Slide's Design popeties. Render may no be as expected", dexc);
                                        }
                                        try
                                        {
                                            // Paste order in this branch: PasteSourceFormatting
                                            // first, then PasteSpecial as shapes, then
                                            // PasteSpecial default. An exception from the last
                                            // attempt escapes to the retry handler.
                                            pptCmdBars.ExecuteMso("PasteSourceFormatting");
                                        }
                                        catch (Exception)
                                        {
                                            try
                                            {
                                                log.Info("An error occured using msoCommandBars('PasteSourceFormatting') while importing the PPT shapes as Shapes, trying PasteSpecial's Shape option.");
                                                //Try PasteSpecial option. Somehow avoids a PowerPoint Warning about F7 key and screen readers when PasteSourceFormatting
                                                pptNewSlide.Shapes.PasteSpecial(Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteShape,
                                                                                                 Microsoft.Office.Core.MsoTriState.msoFalse,
                                                                                                 string.Empty,
                                                                                                 0,
                                                                                                 string.Empty,
                                                                                                 Microsoft.Office.Core.MsoTriState.msoFalse);
                                            }
                                            catch (Exception)
                                            {
                                                //Try PasteSpecial option. Somehow avoids a PowerPoint Warning about F7 key and screen readers when PasteSourceFormatting
                                                log.Info("An error occured using PasteSpecial's Shape while importing the PPT shapes as Shapes, trying PasteSpecial's Default option.");
                                                pptNewSlide.Shapes.PasteSpecial(Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteDefault,
                                                                            Microsoft.Office.Core.MsoTriState.msoFalse,
                                                                            string.Empty,
                                                                            0,
                                                                            string.Empty,
                                                                            Microsoft.Office.Core.MsoTriState.msoFalse);
                                            }
                                        }
                                        // Reaching here means the paste succeeded, and -1 ends the
                                        // retry loop without consuming an attempt.
                                        retriesCount = -1;
                                    }
                                    catch (COMException comex)
                                    {
                                        // When the count reaches zero after the decrement, this
                                        // was the fifth failed attempt.
                                        retriesCount = retriesCount - 1;
                                        if (retriesCount == 0)
                                        {
                                            log.Error("Error moving in imported slide:" + comex.Message, comex);
                                            throw comex;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //Fix Slide's shape position, but use only when Retain Position is false
                    if (!drarovioRawDefault.RetainRelPos && ((leftMost != 0) || (upMost != 0)))
                    {
                        // Range with the missing argument takes every shape on the new slide. All
                        // pasted shapes are then shifted once by the cropped margin, after both
                        // passes are done.
                        pptNewShapesRange1 = pptNewShapes.Range(msApps._missing);
                        if (leftMost != 0)
                        {
                            pptNewShapesRange1.IncrementLeft(-leftMost);
                        }
                        if (upMost != 0)
                        {
                            pptNewShapesRange1.IncrementTop(-upMost);
                        }
                    }
                }
                else
                {
                    // Shape-by-shape branch. The design is applied once up front, with the same
                    // rule and warning as in the range branch.
                    try
                    {
                        if (!drarovioRawDefault.ImportMSlide)
                        {
                            pptNewDocWindow.Activate();
                            pptNewSlide.Select();

                            //Apply Layout of Target Slide to New Slide
                            pptNewSlide.Design = pptSlide.Design;
                            pptNewSlide.DisplayMasterShapes = Microsoft.Office.Core.MsoTriState.msoFalse;
                        }
                    }
                    catch (Exception dexc)
                    {
                        log.Warn("An error occured while importing Slide's Design popeties. Render may no be as expected", dexc);
                    }
                    // Same pass order and placeholder filter. Each shape is copied and pasted on
                    // its own.
                    for (int dumRun = dumRunCount; dumRun > 0; dumRun--)
                    {
                        if (pptShapes != null)
                        {
                            NAR(pptShapes);
                            pptShapes = null;
                        }
                        pptShapes = (dumRun == 2) ? pptMasterSlide.Shapes : pptSlide.Shapes;
                        for (int i = 1; i <= pptShapes.Count; i++)
                        {
                            // The source window is activated and the slide selected before each
                            // copy, since each paste below activates the new presentation's
                            // window.
                            pptDocWindow.Activate();

                            pptSlide.Select();
                            // The previous shape's reference is passed to NAR before the next one
                            // is fetched.
                            if (pptShape != null)
                            {
                                NAR(pptShape);
                                pptShape = null;
                            }
                            pptShape = pptShapes[i];
                            if ((dumRun == 2) && (pptShape.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder))
                            {
                                continue;
                            }
                            if (pptShape != null)
                            {
                                // Same five-attempt retry as the range branch. Only a COMException
                                // raised inside the try counts as an attempt.
                                int retriesCount = 5;
                                while (retriesCount > 0)
                                {
                                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                                    {
                                        pptShape.Copy();
                                        try
                                        {
                                            pptNewDocWindow.Activate();
                                            pptNewSlide.Select();
                                            try
                                            {
                                                // Paste order in this branch is the reverse of the
                                                // range branch: PasteSpecial as shapes, then
                                                // PasteSpecial default, then PasteSourceFormatting.
                                                pptNewSlide.Shapes.PasteSpecial(Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteShape,
                                                                                         Microsoft.Office.Core.MsoTriState.msoFalse,
                                                                                         string.Empty,
                                                                                         0,
                                                                                         string.Empty,
                                                                                         Microsoft.Office.Core.MsoTriState.msoFalse);
                                            }
                                            catch (Exception)
                                            {
                                                try
                                                {
                                                    //Try PasteSpecial option. Somehow avoids a PowerPoint Warning about F7 key and screen readers when PasteSourceFormatting
                                                    log.Info("An error occured using [PasteSpecial's Shape] option while importing the PPT shapes as Shapes, trying [PasteSpecial's Default] option.");
                                                    pptNewSlide.Shapes.PasteSpecial(Microsoft.Office.Interop.PowerPoint.PpPasteDataType.ppPasteDefault,
                                                                                                 Microsoft.Office.Core.MsoTriState.msoFalse,
                                                                                                 string.Empty,
                                                                                                 0,
                                                                                                 string.Empty,
                                                                                                 Microsoft.Office.Core.MsoTriState.msoFalse);
                                                }
                                                catch (Exception)
                                                {
                                                    log.Info("An error occured using [PasteSpecial's Default] option while importing the PPT shapes as Shapes, trying [msoCommandBars('PasteSourceFormatting')] option.");
                                                    pptCmdBars.ExecuteMso("PasteSourceFormatting");
                                                }
                                            }

                                            //Fix Slide's shape position, but use only when Retain Position is false
                                            if (!drarovioRawDefault.RetainRelPos)
                                            {

                                                // Only the shape just pasted, which is the last one
                                                // in the new slide's collection, is shifted.
                                                // Example: leftMost 40 and upMost 0 moves it 40 pt
                                                // left and leaves it vertically unchanged.
                                                if ((leftMost != 0) || (upMost != 0))
                                                {
                                                    if (leftMost != 0)
                                                    {
                                                        pptNewSlide.Shapes[pptNewSlide.Shapes.Count].IncrementLeft(-leftMost);
                                                    }
                                                    if (upMost != 0)
                                                    {
                                                        pptNewSlide.Shapes[pptNewSlide.Shapes.Count].IncrementTop(-upMost);
                                                    }
                                                }
                                            }
                                            // Successful paste and shift; -1 stops retrying this
                                            // shape.
                                            retriesCount = -1;
                                        }
                                        catch (COMException comex)
                                        {
                                            retriesCount = retriesCount - 1;
                                            if (retriesCount == 0)
                                            {
                                                log.Error("Error moving in imported slide:" + comex.Message, comex);
                                                throw comex;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                //Fill in down new slide's background
                pptNewSlide.FollowMasterBackground = Microsoft.Office.Core.MsoTriState.msoFalse;
                // Builds the same background on the new slide as on the scratch slide. The fill
                // references from the earlier step are passed to NAR and fetched again from the
                // same source.
                if (drarovioRawDefault.ImportBG)
                {
                    if (pptMasterShapesRange != null)
                    {
                        NAR(pptMasterShapesRange);
                        pptMasterShapesRange = null;
                    }
                    if (pptMasterFillFormat != null)
                    {
                        NAR(pptMasterFillFormat);
                        pptMasterFillFormat = null;
                    }
                    if (drarovioRawDefault.ImportMSlide)
                    {
                        pptMasterShapesRange = pptMasterSlide.Background;
                    }
                    else
                    {
                        pptMasterShapesRange = pptSlide.Background;
                    }
                    pptMasterFillFormat = pptMasterShapesRange.Fill;
                    if (pptNewShape != null)
                    {
                        NAR(pptNewShape);
                        pptNewShape = null;
                    }
                    // The background rectangle is added after the pasted shapes and then sent to
                    // back, so it sits behind them.
                    pptNewShape = pptNewShapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, 0, 0, newWidth, newHeight);
                    pptNewFontFormat = pptNewShape.Fill;
                    pptNewLineFormat = pptNewShape.Line;
                    pptNewLineFormat.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    pptNewShape.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoSendToBack);
                    ImportBackgroundSettingsPPT(pptMasterFillFormat, pptNewFontFormat);
                }
                else
                {
                    // Without ImportBG, the new slide's own background fill is hidden, matching
                    // the scratch slide.
                    pptNewShapesRange = pptNewSlide.Background;
                    pptNewFontFormat = pptNewShapesRange.Fill;
                    pptNewFontFormat.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                }
                // Saves the new presentation in the format held by msApps._savePPTXMLFormat, with
                // TrueType fonts embedded.
                pptNewPresentation.SaveAs(pptFilePath, msApps._savePPTXMLFormat, Microsoft.Office.Core.MsoTriState.msoTrue);

                //Release temporal presentation
                if (pptTempPresentation != null)
                {
                    // The scratch presentation is closed under the global mutex, then it and every
                    // object taken from it are passed to NAR. This block runs only when the steps
                    // above completed without an exception.
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        pptTempPresentation.Close();
                    }
                    NAR(pptTempPresentation);
                    pptTempPresentation = null;
                }
                if (pptTempLineFormat != null)
                {
                    NAR(pptTempLineFormat);
                    pptTempLineFormat = null;
                }
                if (pptTempShapes != null)
                {
                    NAR(pptTempShapes);
                    pptTempShapes = null;
                }
                if (pptTempShape != null)
                {
                    NAR(pptTempShape);
                    pptTempShape = null;
                }
                if (pptTempSlides != null)
                {
                    NAR(pptTempSlides);
                    pptTempSlides = null;
                }
                if (pptTempSlide != null)
                {
                    NAR(pptTempSlide);
                    pptTempSlide = null;
                }
                if (pptTempPresentations != null)
                {
                    NAR(pptTempPresentations);
                    pptTempPresentations = null;
                }
                if (pptTempPageSetup != null)
                {
                    NAR(pptTempPageSetup);
                    pptTempPageSetup = null;
                }
                if (pptTempFontFormat != null)
                {
                    NAR(pptTempFontFormat);
                    pptTempFontFormat = null;
                }
                if (pptTempShapesRange != null)
                {
                    NAR(pptTempShapesRange);
                    pptTempShapesRange = null;
                }

                //Release new presentation
                if (pptNewPresentation != null)
                {
                    // The saved presentation is closed the same way and its objects are passed to
                    // NAR.
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        pptNewPresentation.Close();
                    }
                    NAR(pptNewPresentation);
                    pptNewPresentation = null;
                }
                if (pptNewLineFormat != null)
                {
                    NAR(pptNewLineFormat);
                    pptNewLineFormat = null;
                }
                if (pptNewSlides != null)
                {
                    NAR(pptNewSlides);
                    pptNewSlides = null;
                }
                if (pptNewSlide != null)
                {
                    NAR(pptNewSlide);
                    pptNewSlide = null;
                }
                if (pptNewPresentations != null)
                {
                    NAR(pptNewPresentations);
                    pptNewPresentations = null;
                }
                if (pptNewPageSetup != null)
                {
                    NAR(pptNewPageSetup);
                    pptNewPageSetup = null;
                }
                if (pptNewShapes != null)
                {
                    NAR(pptNewShapes);
                    pptNewShapes = null;
                }
                if (pptNewShape != null)
                {
                    NAR(pptNewShape);
                    pptNewShape = null;
                }
                if (pptNewShapesRange1 != null)
                {
                    NAR(pptNewShapesRange1);
                    pptNewShapesRange1 = null;
                }
                if (pptNewFontFormat != null)
                {
                    NAR(pptNewFontFormat);
                    pptNewFontFormat = null;
                }
                if (pptNewShapesRange != null)
                {
                    NAR(pptNewShapesRange);
                    pptNewShapesRange = null;
                }
                if (pptNewDocWindow != null)
                {
                    NAR(pptNewDocWindow);
                    pptNewDocWindow = null;
                }
                if (pptNewDocWindows != null)
                {
                    NAR(pptNewDocWindows);
                    pptNewDocWindows = null;
                }
            }
            finally
            {
                // Runs on every exit path. The source presentation is closed under the global
                // mutex, then the list of measured shapes and the remaining source-side references
                // are passed to NAR and cleared.
                if (pptPresentation != null)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        pptPresentation.Close();
                    }
                    NAR(pptPresentation);
                    pptPresentation = null;
                }
                // Each measured shape is passed to NAR and its slot is set to null, and the list
                // itself is kept.
                if (pptShapes1 != null)
                {
                    for (int i = 0; i < pptShapes1.Count; i++)
                    {
                        NAR(pptShapes1[i]);
                        pptShapes1[i] = null;
                    }
                }
                if (pptCmdBars != null)
                {
                    NAR(pptCmdBars);
                    pptCmdBars = null;
                }
                if (pptShapesLineFormat != null)
                {
                    NAR(pptShapesLineFormat);
                    pptShapesLineFormat = null;
                }
                if (pptPageSetup != null)
                {
                    NAR(pptPageSetup);
                    pptPageSetup = null;
                }
                if (pptMasterFillFormat != null)
                {
                    NAR(pptMasterFillFormat);
                    pptMasterFillFormat = null;
                }
                if (pptMasterShapesRange != null)
                {
                    NAR(pptMasterShapesRange);
                    pptMasterShapesRange = null;
                }
                if (pptMasterSlide != null)
                {
                    NAR(pptMasterSlide);
                    pptMasterSlide = null;
                }
                if (pptShape != null)
                {
                    NAR(pptShape);
                    pptShape = null;
                }
                if (pptShapes != null)
                {
                    NAR(pptShapes);
                    pptShapes = null;
                }
                if (pptShapesRange != null)
                {
                    NAR(pptShapesRange);
                    pptShapesRange = null;
                }
                if (pptView != null)
                {
                    NAR(pptView);
                    pptView = null;
                }
                if (pptDocWindow != null)
                {
                    NAR(pptDocWindow);
                    pptDocWindow = null;
                }
                if (pptDocWindows != null)
                {
                    NAR(pptDocWindows);
                    pptDocWindows = null;
                }
                if (pptSlide != null)
                {
                    NAR(pptSlide);
                    pptSlide = null;
                }
                if (pptSlides != null)
                {
                    NAR(pptSlides);
                    pptSlides = null;
                }
            }
        }
    }
}
