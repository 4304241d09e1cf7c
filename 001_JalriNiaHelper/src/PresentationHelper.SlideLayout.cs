#region

using System;
using System.IO;
using System.Linq;
using P = DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using log4net;
using JalriNia.Utility;

#endregion

namespace JalriNia.Helper
{
    /// <summary>
    /// WARNING: ALL functions should operate only on a file or file system, to protect data integrity,
    /// you should never return an unmanaged object (ie. PresentationDocument pack) to the calling object
    /// as you never know how they will handle the object and if it is closed. Create getter method if it
    /// is vital the calling object needs the object type.
    /// </summary>
    public static partial class PresentationHelper
    {
        /// <summary>
        /// Set the slide size for the provided Presentation, this function manages Open and Closing of the file.
        /// </summary>
        /// <param name="reportFilePath">Presentation file path</param>
        /// <param name="newHeightPts">New slide height in points</param>
        /// <param name="newWidthPts">New slide width in points</param>
        public static void ResizeSlide(string reportFilePath, double newHeightPts, double newWidthPts)
        {
            // Validate the function has been called correctly
            if (string.IsNullOrEmpty(reportFilePath)) throw new ArgumentNullException("reportFilePath");
            if (!File.Exists(reportFilePath)) throw new FileNotFoundException("reportFilePath references a file that does not exist.", reportFilePath);
            // Zero and negative sizes are rejected here, before the file is opened.
            if (newHeightPts <= 0) throw new ArgumentNullException("newHeightPts");
            if (newWidthPts <= 0) throw new ArgumentNullException("newWidthPts");

            // Convert measurements
            using (PresentationDocument pack = PresentationDocument.Open(reportFilePath, true))
            {
                // The converted value is cast to int because SlideSize Cx and Cy are Int32Value
                // attributes, so any fractional EMU is dropped.
                Int32Value newWidthEMU = (Int32Value)(int)MeasureConverter.PointsToEMU(newWidthPts);
                Int32Value newHeightEMU = (Int32Value)(int)MeasureConverter.PointsToEMU(newHeightPts);

                // Any failure from here on is swallowed and only written to the debug log, so the
                // caller gets no signal that the size was left unchanged.
                try
                {
                    // Get relevant slidepart from file
                    PresentationPart presPart = pack.PresentationPart;
                    if (presPart == null) throw new ArgumentNullException("presPart");
                    P.Presentation pres = presPart.Presentation;
                    if (pres == null) throw new ArgumentNullException("pres");
                    P.SlideSize slideSize = pres.SlideSize;
                    if (slideSize == null) throw new ArgumentNullException("slideSize");
                    // The parameters arrive as height then width, but Cx is the width and Cy is
                    // the height, so keep these pairings when editing.
                    slideSize.Cx = newWidthEMU;
                    slideSize.Cy = newHeightEMU;
                    pres.Save();
                }
                catch (Exception ex)
                {
                    //log
                    if (log.IsDebugEnabled) log.DebugFormat("Can not resize slide to w:{0}, h:{1}", newWidthEMU, newHeightEMU, ex);
                }
                finally
                {
                    // Close presentation file
                    if (pack != null) pack.Close();
                }
            }
        }

        /// <summary>
        /// Relocate a Slide Shapes' horizontal (x) and veritical location (y)
        /// by a relative amount, specified in points.
        /// </summary>
        /// <param name="reportFilePath"></param>
        /// <param name="xRelativeToPosPts"></param>
        /// <param name="yRelativeToPosPts"></param>
        public static void RelocateSlideShapes(string reportFilePath, Double xRelativeToPosPts, Double yRelativeToPosPts)
        {
            // Validate the function has been called correctly
            if (string.IsNullOrEmpty(reportFilePath)) throw new ArgumentNullException("reportFilePath");
            // Open below sits outside the try, so a locked or read-only file reaches the caller as
            // an exception, unlike failures inside the try.
            if (!File.Exists(reportFilePath)) throw new FileNotFoundException("reportFilePath references a file that does not exist.", reportFilePath);

            // Convert measurements
            using (PresentationDocument pack = PresentationDocument.Open(reportFilePath, true))
            {
                Int32Value newXLocEMU = (Int32Value)(int)MeasureConverter.PointsToEMU(xRelativeToPosPts);
                Int32Value newYLocEMU = (Int32Value)(int)MeasureConverter.PointsToEMU(yRelativeToPosPts);

                // As in ResizeSlide, errors here are only logged, so a slide may be left partly
                // shifted if an exception occurs midway through the offsets.
                try
                {
                    // Get relevant slidepart from file
                    SlidePart slidePart = GetSlidePart(pack);
                    if (slidePart == null) throw new ArgumentNullException("slidePart");

                    // This is the Transform inside of the spPr (Shape Properties)
                    if (slidePart.Slide.CommonSlideData.ShapeTree.Descendants<A.Transform2D>().Any())
                    {
                        var aTfrms = slidePart.Slide.CommonSlideData.ShapeTree.Descendants<A.Transform2D>().ToList();
                        foreach (A.Transform2D aTfrm in aTfrms)
                        {
                            // There are two offset entities per node.
                            // The first represents the off element, 
                            // The second represent the ext element.
                            var offs = aTfrm.Descendants<A.Offset>();
                            if (offs != null)
                            {
                                foreach (A.Offset off in offs)
                                {
                                    // The shift is added in EMU to every a:off found, so an offset
                                    // of 914400 with a shift of 127000 becomes 1041400. A missing
                                    // X or Y attribute throws here and ends the whole pass.
                                    off.X.Value = off.X + (Int32)newXLocEMU;
                                    off.Y.Value = off.Y + (Int32)newYLocEMU;
                                }
                            }
                        }
                    }
                    // This is the Transform inside of the CSldSlide (Common Slide) where the tags <a: do not appear.
                    if (slidePart.Slide.CommonSlideData.ShapeTree.Descendants<P.Transform>().Any())
                    {
                        // Graphic frames such as tables and charts keep their position in p:xfrm
                        // instead of a:xfrm, so the first pass does not move them. This second
                        // pass does.
                        var nTfrms = slidePart.Slide.CommonSlideData.ShapeTree.Descendants<P.Transform>().ToList();
                        foreach (P.Transform nTfrm in nTfrms)
                        {
                            // There are two offset entities per node.
                            // The first represents the off element, 
                            // The second represent the ext element.
                            var offs = nTfrm.Descendants<A.Offset>();
                            if (offs != null)
                            {
                                foreach (A.Offset off in offs)
                                {
                                    off.X.Value = off.X + (Int32)newXLocEMU;
                                    off.Y.Value = off.Y + (Int32)newYLocEMU;
                                }
                            }
                        }
                    }
                    // Only the slide part is saved, so shapes inherited from the layout or master
                    // are not moved.
                    slidePart.Slide.Save();
                }
                catch (Exception ex)
                {
                    //log
                    if (log.IsDebugEnabled) log.DebugFormat("Can not resize slide to w:{0}, h:{1}", newXLocEMU, newYLocEMU, ex);
                }
                finally
                {
                    // Close presentation file
                    if (pack != null) pack.Close();
                }
            }
        }

        /// <summary>
        /// Flattens the shape tree hierarchy of the slide
        /// by copying all the shapes from the slide layout and
        /// slide master shape tree to the slide shape tree
        /// </summary>
        /// <param name="presentationFile">The presentation file.</param>
        public static void FlattenSlideLayout(string presentationFile)
        {
            FlattenSlideLayout(presentationFile, 1);
        }

        /// <summary>
        /// Flattens the shape tree hierarchy of the slide
        /// by copying all the shapes from the slide layout and
        /// slide master shape tree to the slide shape tree
        /// </summary>
        /// <param name="presentationFile">The presentation file.</param>
        public static void FlattenSlideLayout(string presentationFile, int slideIdx)
        {
            // Validate the function has been called correctly
            if (string.IsNullOrEmpty(presentationFile)) throw new ArgumentNullException("presentationFile");
            if (!File.Exists(presentationFile)) throw new FileNotFoundException("presentationFile references a file that does not exist.", presentationFile);

            // The overload called below closes presentationDoc in its finally block, so the using
            // block only disposes an already closed package.
            using (PresentationDocument presentationDoc = PresentationDocument.Open(presentationFile, true))
            {
                FlattenSlideLayout(presentationDoc, slideIdx);
            }
        }

        /// <summary>
        /// Flattens the slide layout.
        /// </summary>
        /// <param name="presentationDoc">The presentation doc.</param>
        public static void FlattenSlideLayout(PresentationDocument presentationDoc)
        {
            FlattenSlideLayout(presentationDoc, 1);
        }

        /// <summary>
        /// Flattens the slide layout.
        /// </summary>
        /// <param name="presentationDoc">The presentation doc.</param>
        /// <param name="slideIdx"></param>
        public static void FlattenSlideLayout(PresentationDocument presentationDoc, int slideIdx)
        {
            // This overload always closes presentationDoc, even though the caller opened it, so
            // the document cannot be used after this call returns.
            if (log.IsDebugEnabled) log.DebugFormat("Called FlattenSlideLayout(presentationDoc, slideIdx:={0})", slideIdx);

            // Every failure, including a missing layout or master, is only logged at debug level
            // and leaves the slide unsaved.
            try
            {
                // Get / validate Slide
                SlidePart slidePart = GetSlidePart(presentationDoc, slideIdx);
                if (slidePart == null) throw new ArgumentNullException("slidePart");

                P.ShapeTree slideShapeTree = slidePart.Slide.CommonSlideData.ShapeTree;
                if (slideShapeTree == null) throw new ArgumentNullException("slideShapeTree");

                // Get / validate SlideLayout
                SlideLayoutPart slideLayoutPart = slidePart.SlideLayoutPart;
                if (slideLayoutPart == null) throw new ArgumentNullException("slideLayoutPart");

                P.SlideLayout slideLayout = slidePart.SlideLayoutPart.SlideLayout;
                if (slideLayout == null) throw new ArgumentNullException("slideLayout");

                P.ShapeTree slideLayoutShapeTree = slideLayout.CommonSlideData.ShapeTree;
                if (slideLayoutShapeTree == null) throw new ArgumentNullException("slideLayoutShapeTree");

                // Get / validate SlideMaster
                SlideMasterPart slideMasterPart = slideLayoutPart.SlideMasterPart;
                if (slideMasterPart == null) throw new ArgumentNullException("slideMasterPart");

                P.SlideMaster slideMaster = slidePart.SlideLayoutPart.SlideMasterPart.SlideMaster;
                if (slideMaster == null) throw new ArgumentNullException("slideMaster");

                P.ShapeTree masterSlideShapeTree = slideMaster.CommonSlideData.ShapeTree;
                if (masterSlideShapeTree == null) throw new ArgumentNullException("masterSlideShapeTree");

                // Flatten SlideLayout into Slide, highest precedence loaded last
                FlattenShapeTree(slideLayoutShapeTree, slideShapeTree);

                // Flatten SlideMaster into Slide , highest precedence loaded last
                FlattenShapeTree(masterSlideShapeTree, slideShapeTree);

                // Save Slide
                slidePart.Slide.Save();
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled) log.DebugFormat("Can not flatten the MasterSlide->SlideLayout->Slide due to an unhandled error.", ex);
            }
            finally
            {
                // Closing here happens whether or not flattening succeeded, and it also covers the
                // path where the slide was never saved.
                presentationDoc.Close();
            }
        }
    }
}
