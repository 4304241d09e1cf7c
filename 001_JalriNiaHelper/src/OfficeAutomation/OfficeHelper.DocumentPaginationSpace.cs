/*
 * Measures the pagination space for a report region in a shadow document and hands back the index
 * of the first component space that still has room. One of three space calculators is picked by
 * region type and flow settings, and that call runs inside a retry wrapper. The calculated spaces
 * are checked for non-positive sizes. When they pass, they are copied into the caller's component
 * and background lists, which act as in-out parameters. Later retry attempts run with document
 * zooming turned off.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalriNia.Domain.RD;
using JalriNia.Domain.Layout;
using JalriNia.Domain;
using JalriNia.Settings;
using JalriNia.Utility;
using System.Xml.XPath;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using InDesign;
using static JalriNia.Helper.WordprocessingHelper;
using InDesignApp = InDesign.Application;
using JalriNia.Helper.OfficeAutomation;
using Microsoft.Office.Interop.PowerPoint;
using IDApp = InDesign.Application;

namespace JalriNia.Helper.OfficeAutomation
{
    /// <summary>
    /// This class constains safe wrapper to each Office's Application instance. All calls will be retried and DCOM messages
    /// will be intercepted.
    /// </summary>
    public static partial class OfficeHelper
    {
        /// <summary>
        /// Determine number of lines available in the shadow area
        /// </summary>
        /// <param name="msApps"></param>
        /// <param name="docHolderShadow"></param>
        /// <param name="regType"></param>
        /// <param name="drarovioArea"></param>
        /// <param name="drarovioCompStyle"></param>
        /// <param name="compSpaceList"></param>
        /// <param name="bgSpaceList"></param>
        /// <param name="pageOrder"></param>
        /// <returns></returns>
        /// <remarks>
        /// CompSpace is the space of the component after style for first page ommited is calculated and bgSpace is the space of the background.
        /// </remarks>
        public static int GetDocumentPaginationSpace(OfficeApps msApps, DocumentHolder docHolderShadow,
            CommonConstants.RegionType regType, DRAROVIOArea drarovioArea, DRAROVIOComponentStyle drarovioCompStyle,
            List<ReportSpace> compSpaceList, List<ReportSpace> bgSpaceList,
            CommonConstants.PageOrderType pageOrder)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            }
            // The required arguments are checked before any work starts. Of them, only
            // drarovioArea may be null.
            if (msApps == null)
            {
                throw new ArgumentNullException("The Word's Application is not initialized. Make sure no other process has reseted the object's reference.");
            }
            if (docHolderShadow == null)
            {
                throw new ArgumentNullException("The Word's Shadow document is not initialized. Make sure no other process has reseted the object's reference.");
            }
            if (drarovioCompStyle == null)
            {
                throw new ArgumentNullException("The WordComponent' Style is not initialized. Make sure no other process has reseted the object's reference.");
            }
            if (compSpaceList == null)
            {
                throw new ArgumentNullException("The Component's actual space collection is not initialized. Make sure no other process has reseted the object's reference.");
            }

            if (bgSpaceList == null)
            {
                throw new ArgumentNullException("The Background' space collection is not initialized. Make sure no other process has reseted the object's reference.");
            }

            // A null drarovioArea counts as non-flowing and is still passed to the helpers.
            var isFlowingArea = drarovioArea != null && (drarovioArea.FlowArea || (drarovioArea.FlowAreas!= null && drarovioArea.FlowAreas.Count > 0));

            // This is captured by the retried lambda. OnException sets it to false, so every
            // attempt after a failure passes false to the space calculators.
            bool zoomDoc = true;
            // The result is keyed by space type (Background or Component), then page order, then
            // an integer key. Each leaf is a ReportSpace.
            Dictionary < CommonConstants.ReportSpaceType,
                Dictionary<CommonConstants.PageOrderType,
                Dictionary<int, ReportSpace>>> spaces = null;
            // Selection, validation and copying all run inside this lambda, so every retry repeats
            // the whole process. The retry settings are three attempts, 5000 between attempts, and
            // MidalinNonFatalException passed to IgnoreOn.
            var linesAvailable = Retryable.Execute(() => {


                // LiabilityCoverages takes the area calculator even when the area also flows.
                // Flowing areas take the flowing calculator, and everything else takes the body
                // calculator.
                if (regType == CommonConstants.RegionType.LiabilityCoverages)
                {
                    spaces = getAreaPaginationSpace(msApps, docHolderShadow, drarovioArea, drarovioCompStyle, compSpaceList, bgSpaceList, zoomDoc);
                }
                else if (isFlowingArea)
                {
                    spaces = getFlowingAreaPaginationSpace(msApps, docHolderShadow, drarovioArea, drarovioCompStyle, compSpaceList,bgSpaceList, zoomDoc);
                }
                else
                {
                    spaces = getBodyPaginationSpace(msApps, docHolderShadow, drarovioArea, drarovioCompStyle, compSpaceList,bgSpaceList, zoomDoc);
                }

                //Screen out bogus spaces that failed computation
                if (spaces != null)
                {
                    //No space height or width should be zero
                    var zeroSpaceCount = spaces.SelectMany(typeSpace=>typeSpace.Value).SelectMany(pageSpaces=>pageSpaces.Value).Select(colSpaces => colSpaces.Value).Where(space => space.HeightTwips<=0 || space.WidthTwips<=0).Count();
                    // A single bad leaf rejects the whole result. For example, one space with
                    // HeightTwips 0 among many valid ones makes the count 1, so the attempt
                    // throws.
                    if (zeroSpaceCount >= 1)
                    {
                        spaces = null;
                        throw new MidalinNonFatalException("ReportSpace calculation failed. default space values will be used eventually resulting in inproper pagination.");
                    }
                    /*Return space caulcated */
                    compSpaceList.Clear();
                    // Both lists are cleared only after validation passes. If a calculation fails,
                    // the caller's lists keep the values they came in with.
                    bgSpaceList.Clear();
                    bgSpaceList.AddRange(spaces.Where(typeSpace => typeSpace.Key == CommonConstants.ReportSpaceType.Background).SelectMany(typeSpace => typeSpace.Value).SelectMany(pageSpaces => pageSpaces.Value).Select(colSpaces => colSpaces.Value).ToList());
                    compSpaceList.AddRange(spaces.Where(typeSpace => typeSpace.Key == CommonConstants.ReportSpaceType.Component).SelectMany(typeSpace => typeSpace.Value).SelectMany(pageSpaces => pageSpaces.Value).Select(colSpaces => colSpaces.Value).ToList());
                }
                else
                {
                    throw new MidalinNonFatalException("ReportSpace calculation failed.");
                }
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
                }

                // The result is an index into the refilled component list, not a line count. For
                // example, remaining heights of 0, 0 and 1440 twips give 2. If no space has
                // remaining height, or the list is empty, First throws InvalidOperationException.
                return compSpaceList.IndexOf(compSpaceList.First(space => space.RemainingHeightTwips > 0));
            }, RetryableFactory.Factory().Attempt(3)
                .Every(5000)
                .IgnoreOn(
                    typeof(MidalinNonFatalException)
                )
                .OnException(() =>
                {
                    log.WarnFormat("Could not detect available space. Closing shadow document and retrying.");
                    zoomDoc = false;
                })
                .OnFailure(() =>
                {
                    log.ErrorFormat("Error detecting available space. Will use report style default value which may result in inproper pagination.");
                })
            );
            
            // This is the value produced by the retry wrapper. What it holds after every attempt
            // fails depends on Retryable, since the lambda itself never sets a fallback.
            return linesAvailable;

        }

    }
}
