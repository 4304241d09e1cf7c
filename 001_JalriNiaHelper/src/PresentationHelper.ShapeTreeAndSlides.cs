/*
 * Fills each top-level element of a slide's shape tree with the content of the matching element in
 * its layout's shape tree, and reads slide parts and slide counts from presentation packages. For
 * every slide element, FlattenShapeTree finds the layout counterpart by placeholder idx, by
 * placeholder type, or by element name. It diffs the two with XmlDiff into a diffgram file, strips
 * that diffgram so it can only add layout content and never delete slide content, and patches the
 * result back into the slide element. The GetSlidePart overloads turn a 1-based slide number into
 * an entry of the presentation's slide id list and resolve its relationship id. The CountSlides
 * overloads all end up counting the slide parts of the presentation part. StandardCommonSlideData
 * builds slide data with an empty shape tree, and the private predicates test a layout's type and
 * name or a shape's placeholder type.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

using log4net;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;
using ROpenXml = DocumentFormat.OpenXml.Drawing.Wordprocessing;

using JalriNia.Settings;
using JalriNia.Utility;

using Microsoft.XmlDiffPatch;

namespace JalriNia.Helper
{
    public static partial class PresentationHelper
    {
        /// <summary>
        /// One logger for the whole partial class, named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Changes slideTree in place and only reads layoutTree, which is loaded into a separate
        /// XmlDocument. After the two argument checks, any exception is caught and logged as a
        /// warning rather than rethrown. Elements patched before the failure keep their changes,
        /// and later elements are not processed.
        /// </summary>
        public static void FlattenShapeTree(
            DocumentFormat.OpenXml.Presentation.ShapeTree layoutTree,
            DocumentFormat.OpenXml.Presentation.ShapeTree slideTree
        )
        {
            if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Called"); }

            if (layoutTree == null) { throw new ArgumentNullException("layoutTree"); }
            if (slideTree == null) { throw new ArgumentNullException("slideTree"); }

            // Declared outside the try block so the finally block can delete the diffgram named in
            // the last loop pass.
            string fileName = String.Empty;

            try
            {
                // The 'p' prefix must be registered here because the placeholder XPath queries
                // built below use it, and SelectSingleNode resolves prefixes through this manager.
                XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                ns.AddNamespace("xd", "http://schemas.microsoft.com/xmltools/2002/xmldiff");
                ns.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
                ns.AddNamespace("p", "http://schemas.openxmlformats.org/presentationml/2006/main");
                ns.AddNamespace("a14", "http://schemas.microsoft.com/office/drawing/2010/main");

                if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Loading layoutTree.OuterXml"); }
                XmlDocument layoutTreeXmlDoc = new XmlDocument();
                // The layout is parsed once and queried for every slide element; this copy is
                // never written back to layoutTree.
                layoutTreeXmlDoc.LoadXml(layoutTree.OuterXml);

                // Iterate thru layoutXmlNodes to :
                //  1/ find the matching node in layoutTreeXmlDoc
                //  2/ build a diffgram b/w both
                //  3/ clean the diffgram
                //  4/ patch node
                if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Getting slideTree.FirstChild"); }
                // An empty slide tree makes slideNode null, so the first member access in the loop
                // throws and the catch block logs it.
                OpenXmlElement slideNode = slideTree.FirstChild;
                do
                {
                    if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Loading slideNode.OuterXml"); }
                    XmlDocument slideNodeXmlDoc = new XmlDocument();
                    slideNodeXmlDoc.LoadXml(slideNode.OuterXml);
                    // The default query matches any element with the same local name in any
                    // namespace, so for a slide <p:sp> it picks the first sp in the layout's
                    // document order.
                    string matchNodeXpath = String.Format(@"//*[local-name() = '{0}']", slideNode.XmlQualifiedName.Name);
                    if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Building xPath '{0}'", matchNodeXpath); }

                    if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Testing node for <ph> child"); }
                    // Only placeholder shapes get a narrower query, and only the first <ph>
                    // descendant is used to build it.
                    if (slideNode
                            .Descendants()
                            .Where(d => d.XmlQualifiedName.Name.Equals("ph"))
                            .Any())
                    {
                        var matchNode = slideNode
                                                .Descendants()
                                                .Where(d => d.XmlQualifiedName.Name.Equals("ph"))
                                                .FirstOrNull();
                        
                        if (matchNode != null)
                        {
                            if (matchNode.HasAttributes)
                            {
                                if (matchNode.GetAttributes().Where(a => a.XmlQualifiedName.Name.Equals("idx")).Any())
                                {
                                    // idx wins over type. For example, a slide shape holding <p:ph
                                    // idx="1"/> gives //p:sp[descendant::p:ph[@idx='1']], which
                                    // selects the layout shape whose placeholder has the same idx.
                                    matchNodeXpath = String.Format(@"//p:{0}[descendant::p:ph[@idx='{1}']]", slideNode.XmlQualifiedName.Name, matchNode.GetAttribute("idx", "").Value);
                                    if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Updating xPath '{0}'", matchNodeXpath); }
                                }
                                else if (matchNode.GetAttributes().Where(a => a.XmlQualifiedName.Name.Equals("type")).Any())
                                {
                                    // Reached only when the placeholder has no idx. For example,
                                    // <p:ph type="title"/> gives
                                    // //p:sp[descendant::p:ph[@type='title']].
                                    matchNodeXpath = String.Format(@"//p:{0}[descendant::p:ph[@type='{1}']]", slideNode.XmlQualifiedName.Name, matchNode.GetAttribute("type", "").Value);
                                    if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Updating xPath {0}", matchNodeXpath); }
                                }
                            }
                            else
                            {
                                // Without attributes, the generic local-name query from above
                                // stays in use.
                                if (log.IsWarnEnabled) { log.WarnFormat("FlattenShapeTree::No attributes on <ph> node. There must be at least one of those two : @idx or @type"); }
                            }
                        }
                        else
                        {
                            if (log.IsWarnEnabled) { log.WarnFormat("FlattenShapeTree::Can't get <ph> node"); }
                        }
                    }

                    // Builds the name from the configured MASTER root, the element's local name
                    // and the current time including fractions of a second. With FFFF, trailing
                    // zeros are dropped: an sp at 14:03:07.1200 gives diffgram_sp_14_03_07_12.xml.
                    fileName = String.Format(
                                        IOHelper.PathCombine(IOHelper.PathCombine(ConfigurationHelper.GetLocalRootPath("MASTER"), @"/Images/Imports/"), @"diffgram_{0}_{1}.xml"),
                                        slideNode.XmlQualifiedName.Name,
                                        System.DateTime.Now.ToString("HH_mm_ss_FFFF"));
                    if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Generating DiffGram file name '{0}'", fileName); }

                    if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Running xPath query '{0}' on layout's XML", matchNodeXpath); }
                    // Returns the first match in document order. When nothing matches, the slide
                    // element is left unchanged and a warning is logged below.
                    XmlNode layoutNode = layoutTreeXmlDoc.DocumentElement.SelectSingleNode(matchNodeXpath, ns);
                    if (layoutNode != null)
                    {
                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Found node matching xPath query '{0}' in layout's XML", matchNodeXpath); }

                        // Both inner contents are wrapped in a <root> element so a run of sibling
                        // elements forms one document for XmlDiff. The outer element's own tag and
                        // attributes are therefore not compared.
                        using (XmlTextReader slideNodeReader = new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(@"<root>" + slideNode.InnerXml + @"</root>"))))
                        {
                            if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Opening reader for slideNode.InnerXml"); }
                            using (XmlTextReader layoutNodeReader = new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(@"<root>" + layoutNode.InnerXml + @"</root>"))))
                            {
                                if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Opening reader for layoutNode.InnerXml"); }
                                using (XmlTextWriter diffgramWriter = new XmlTextWriter(fileName, Encoding.UTF8))
                                {
                                    if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Opening DiffGram writer"); }
                                    // IgnoreChildOrder keeps reordered siblings from showing up as
                                    // differences, and the other flags skip the XML declaration,
                                    // whitespace, processing instructions and comments.
                                    XmlDiff xmlDiff = new XmlDiff()
                                    {
                                        Options = XmlDiffOptions.IgnoreXmlDecl | XmlDiffOptions.IgnoreWhitespace | XmlDiffOptions.IgnorePI | XmlDiffOptions.IgnoreComments | XmlDiffOptions.IgnoreChildOrder,
                                        Algorithm = XmlDiffAlgorithm.Precise
                                    };

                                    if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Generating DiffGram"); }
                                    // The slide is the source and the layout the target, so the
                                    // diffgram describes how to turn the slide content into the
                                    // layout content. The call returns true when the two are
                                    // equal.
                                    bool compareResult = xmlDiff.Compare(slideNodeReader, layoutNodeReader, diffgramWriter);

                                    #region Dealing with Diffgram

                                    // The writer must be closed here so the diffgram is fully
                                    // written before XDocument.Load reads the same file.
                                    diffgramWriter.Close();
                                    if (!compareResult)
                                    {
                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Loading DiffGram file for cleanup"); }
                                        //Loading the diffgram in an XDocument
                                        XDocument diffgramXDoc = XDocument.Load(fileName);

                                        // When IsDebug is "1", the raw diffgram is kept next to
                                        // the cleaned one as a .bak file, written under the global
                                        // mutex.
                                        if (ConfigurationHelper.GetGlobalValue("IsDebug").Equals("1"))
                                        {
                                            if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Backing up DiffGram before cleanup"); }
                                            lock (ThreadLockHelper.Instance.GetGlobalMutex())
                                            {
                                                diffgramXDoc.Save(fileName + ".bak");
                                            }
                                        }

                                        //Define some namespace
                                        XNamespace xdiffNamespace = @"http://schemas.microsoft.com/xmltools/2002/xmldiff";
                                        XNamespace pNamespace = @"http://schemas.openxmlformats.org/presentationml/2006/main";
                                        XNamespace aNamespace = @"http://schemas.openxmlformats.org/drawingml/2006/main";

                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Removing <change>"); }
                                        //Looking for all <change/> nodes and remove them if they have some children (no empty <change/> nodes)
                                        diffgramXDoc.Root.DescendantsAndSelf(xdiffNamespace + "change")
                                                    .Where(n => n.DescendantNodes().Count() != 0)
                                                    .Remove();

                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Removing <remove>"); }
                                        //Standard remove node like <xd:remove><p:style/></xd:remove>
                                        diffgramXDoc.Root.DescendantsAndSelf(xdiffNamespace + "remove")
                                                    .Remove();

                                        #region Adding section

                                        //Starting with the most specific to the most generic
                                        //Taking care where there is descendants removing
                                        //The ".Any()" is here only to reduce peak cpu usage
                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Removing <add:sp>"); }
                                        // Drops add operations that have any attribute whose value
                                        // is exactly "sp", whatever that attribute is named.
                                        diffgramXDoc.Root.DescendantsAndSelf(xdiffNamespace + "add")
                                                    .Where(n => n.HasAttributes &&
                                                                n.Attributes().Where(attr => attr.Value.Equals("sp")).Any())
                                                    .Remove();

                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Removing <add:txtbody>"); }
                                        // The same filter as above, applied to attribute values
                                        // equal to "txBody".
                                        diffgramXDoc.Root.DescendantsAndSelf(xdiffNamespace + "add")
                                                    .Where(n => n.HasAttributes && 
                                                                n.Attributes().Where(attr => attr.Value.Equals("txBody")).Any())
                                                    .Remove();

                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Removing <add><pic>"); }
                                        // Drops add operations that are, or contain, a p:pic
                                        // element, so layout pictures are not copied into the
                                        // slide.
                                        diffgramXDoc.Root.DescendantsAndSelf(xdiffNamespace + "add")
                                                    .Where(n => n.DescendantsAndSelf(pNamespace + "pic").Any())
                                                    .Remove();

                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Removing <add><sp>"); }
                                        // Drops add operations that carry whole p:sp shapes.
                                        diffgramXDoc.Root.DescendantsAndSelf(xdiffNamespace + "add")
                                                    .Where(n => n.DescendantsAndSelf(pNamespace + "sp").Any())
                                                    .Remove();

                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Removing <add><a:p>"); }
                                        // Drops add operations containing a:p paragraphs, so the
                                        // slide's text is not extended with the layout's
                                        // paragraphs.
                                        diffgramXDoc.Root.DescendantsAndSelf(xdiffNamespace + "add")
                                                    .Where(n => n.DescendantsAndSelf(aNamespace + "p").Any())
                                                    .Remove();

                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Removing <add><a:pPr lvl>"); }
                                        // Unlike the filters above, this one keeps the add
                                        // operation and removes only the a:pPr elements inside it
                                        // that have a lvl attribute.
                                        diffgramXDoc.Root.DescendantsAndSelf(xdiffNamespace + "add")
                                                    .Where(n => n.DescendantsAndSelf(aNamespace + "pPr").Any())
                                                    .DescendantsAndSelf(aNamespace + "pPr")
                                                    .Where(n => n.HasAttributes && n.Attributes().Where(attr => attr.Name.LocalName.Equals("lvl")).Any())
                                                    .Remove();
                                        #endregion

                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Removing empty node"); }
                                        //Remove last chance : If after the treatment, some nodes are left empty, we clean it
                                        //Must loop until the resulting file is empty
                                        do
                                        {
                                            // Removes operation elements left hollow by the
                                            // removals above: exactly one attribute, named match,
                                            // with no child elements and no text. It loops because
                                            // removing an inner element can hollow out its parent.
                                            // For <xd:node match="2"><xd:node
                                            // match="1"/></xd:node>, the first pass removes the
                                            // inner node and the second pass removes the outer
                                            // one.
                                            diffgramXDoc.Root.DescendantsAndSelf()
                                                //If node is like <a:ext match="rIns" rIns="91440"/> : No children, with attributes and not empty of value
                                                .Where(e => e.HasAttributes && e.Attributes().Count() == 1 && e.FirstAttribute.Name.LocalName.Equals("match") && !e.HasElements && (e.IsEmpty || String.IsNullOrEmpty(e.Value)))
                                                .Remove();
                                        } while (diffgramXDoc.Root.DescendantsAndSelf().Where(e => e.HasAttributes && e.Attributes().Count() == 1 && e.FirstAttribute.Name.LocalName.Equals("match") && !e.HasElements && (e.IsEmpty || String.IsNullOrEmpty(e.Value))).Any());

                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DiffGram cleanup::Save changes"); }
                                        // Saved back to the same file, because XmlPatch reads the
                                        // diffgram from disk below.
                                        diffgramXDoc.Save(fileName);

                                        //Patch slideNode (equivalent to addto on layoutNode)
                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Loading slideNode.InnerXml for patching"); }
                                        XmlDocument rootSlideNodeXmlDoc = new XmlDocument();
                                        // Wrapped in <root> again, exactly as for the diff, so the
                                        // diffgram's match paths line up with this document.
                                        string rootSlideNode = @"<root>" + slideNode.InnerXml + @"</root>";
                                        rootSlideNodeXmlDoc.LoadXml(rootSlideNode);

                                        //Load the diffgram and create an XmlPatch object using it
                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Loading DiffGram"); }
                                        XmlTextReader diffgramReader = new XmlTextReader(fileName);
                                        XmlPatch xmlPatch = new XmlPatch();

                                        //Patch the loaded XmlDocument 
                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Running patch"); }
                                        // Applies the remaining add and childless change
                                        // operations to this copy only; slideNode is not touched
                                        // until the length check below.
                                        xmlPatch.Patch(rootSlideNodeXmlDoc, diffgramReader);
                                        diffgramReader.Close();

                                        // The patch is committed only if it made the content
                                        // longer. For example, 500 characters before and 620 after
                                        // replaces slideNode's inner XML. Equal lengths leave the
                                        // slide unchanged silently, and a shorter result is only
                                        // logged.
                                        if (rootSlideNodeXmlDoc.FirstChild.InnerXml.Length > slideNode.InnerXml.Length)
                                        {
                                            if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::Commit patch"); }
                                            slideNode.InnerXml = rootSlideNodeXmlDoc.FirstChild.InnerXml;
                                        }
                                        else if (rootSlideNodeXmlDoc.FirstChild.InnerXml.Length < slideNode.InnerXml.Length)
                                        {
                                            if (log.IsWarnEnabled) { log.WarnFormat(@"The patched xml node should now be bigger or at least remained the same size.", slideNode.InnerXml, rootSlideNodeXmlDoc.FirstChild.InnerXml); }
                                        }
                                    }
                                    else
                                    {
                                        // With no differences, the diffgram file serves no purpose
                                        // and is deleted right away.
                                        if (log.IsDebugEnabled) { log.DebugFormat("FlattenShapeTree::DigfGram shows no differences...removing diffgram file."); }
                                        // File checks and deletes on diffgram paths all go through
                                        // the same global mutex as the backup write.
                                        lock (ThreadLockHelper.Instance.GetGlobalMutex())
                                        {
                                            if (File.Exists(fileName))
                                            {
                                                File.Delete(fileName);
                                            }
                                        }
                                    }
                                    #endregion
                                }
                            }
                        }
                    }
                    else
                    {
                        if (log.IsWarnEnabled) { log.WarnFormat("FlattenShapeTree::No node matching xPath query '{0}' found in layout's XML", matchNodeXpath); }
                    }

                    // Only top-level siblings are visited. Children of a group shape are handled
                    // as part of their parent's diff.
                    slideNode = slideNode.NextSibling();
                }
                while (slideNode != null);
            }
            catch (Exception ex)
            {
                if (log.IsWarnEnabled) { log.WarnFormat("An unhandled eror occured while generating the DiffGram of the Slide's layout|master", ex); }
            }
            finally
            {
                // Only an IsDebug value of "0" deletes the diffgram from the last pass; any other
                // value keeps it on disk.
                if (ConfigurationHelper.GetGlobalValue("IsDebug").Equals("0"))
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                }
            }
        }

        #region slidePart
        /// <summary>
        /// Gets the slidePart of slide 1
        /// </summary>
        /// <param name="presentationFile">The path to the .pptx file</param>
        /// <returns>The first slide's part</returns>
        public static SlidePart GetSlidePart(string presentationFile)
        {
            // Slide numbers are 1-based, so this asks for the first slide in presentation order.
            return GetSlidePart(presentationFile, 1);
        }

        /// <summary>
        /// Gets the slidePart of <c>slideIdx</c> number slide
        /// </summary>
        /// <param name="presentationFile">The path to the .pptx file</param>
        /// <param name="slideIdx">The slide number to fetch, starting at 1 for the first slide</param>
        public static SlidePart GetSlidePart(string presentationFile, int slideIdx)
        {
            // Both a null and an empty path raise ArgumentNullException; a path with no file
            // raises FileNotFoundException before the package is opened.
            if (string.IsNullOrEmpty(presentationFile)) { throw new ArgumentNullException("presentationFile"); }
            if (!File.Exists(presentationFile)) { throw new FileNotFoundException(@"presentationFile references a file that does not exist.", presentationFile); }

            // The package is opened read-only from an in-memory copy of the file and stays open, so the returned part can still be read.
            PresentationDocument presentationDoc = PresentationDocument.Open(new MemoryStream(File.ReadAllBytes(presentationFile)), false);
            return GetSlidePart(presentationDoc, slideIdx);
        }

        public static SlidePart GetSlidePart(PresentationDocument presentationDoc)
        {
            return GetSlidePart(presentationDoc, 1);
        }

        /// <summary>
        /// Resolves by position in SlideIdList, which is the order of the slide show, not the order
        /// in which slide parts are stored. For example, slideIdx 3 becomes index 2, whose sldId
        /// entry supplies the relationship id of the part that is returned.
        /// </summary>
        public static SlidePart GetSlidePart(PresentationDocument presentationDoc, int slideIdx)
        {
            if (log.IsDebugEnabled) { log.DebugFormat("Called GetSlidePart(presentationDoc, slideIdx:={0})", slideIdx); }

            // Converted to a 0-based index before the checks, so slideIdx 0 or below ends up at -1
            // or lower and fails the range test.
            int slideToGetIndex = slideIdx - 1;

            if (presentationDoc == null) { throw new ArgumentNullException("presentationDoc"); }
            if (slideToGetIndex < 0) { throw new ArgumentOutOfRangeException("slideIdx", @"slideIdx must be greater than zero."); }

            PresentationPart presentationPart = presentationDoc.PresentationPart;
            // The missing package pieces are reported as ArgumentNullException, named after the
            // piece that was absent.
            if (presentationPart == null) { throw new ArgumentNullException("presentationPart"); }

            DocumentFormat.OpenXml.Presentation.Presentation pres = presentationPart.Presentation;
            if (pres == null) { throw new ArgumentNullException("presentation"); }

            SlideIdList slideIds = pres.SlideIdList;
            if (slideIds == null) { throw new ArgumentNullException("slideIdList"); }

            int numberOfSlides = CountSlides(presentationPart);
            // The upper bound comes from the count of slide parts. With 5 slides, slideIdx 6 gives
            // index 5, which is not below 5, so the call throws.
            if (slideToGetIndex >= numberOfSlides) { throw new ArgumentOutOfRangeException("slideIdx", string.Format(@"slideIdx must be lower than {0}", numberOfSlides)); }

            // An entry at this position that is not a SlideId makes the cast yield null, which is
            // reported as a missing slideId.
            SlideId slideId = slideIds.ChildElements[slideToGetIndex] as SlideId;
            if (slideId == null) { throw new ArgumentNullException("slideId"); }

            string relId = slideId.RelationshipId;

            // Get the slide part from the relationship ID.
            return (SlidePart)presentationPart.GetPartById(relId);
        }
        #endregion

        #region Count Slides
        /// <summary>
        /// Counts the number of slide in a presentation
        /// </summary>
        /// <param name="presentationFile"></param>
        /// <returns></returns>
        public static int CountSlides(string presentationFile)
        {
            // The argument checks match those of GetSlidePart(string, int).
            if (string.IsNullOrEmpty(presentationFile)) { throw new ArgumentNullException("presentationFile"); }
            if (!File.Exists(presentationFile)) { throw new FileNotFoundException("presentationFile references a file that does not exist.", presentationFile); }

            // Unlike GetSlidePart, this opens the file directly, read-only, and disposes the
            // package once the count is returned.
            using (PresentationDocument presentationDocument = PresentationDocument.Open(presentationFile, false))
            {
                return CountSlides(presentationDocument);
            }
        }

        public static int CountSlides(PresentationDocument presentationDocument)
        {
            if (presentationDocument == null) { throw new ArgumentNullException("presentationDocument"); }

            // A package without a presentation part passes null on, which the overload below
            // rejects.
            PresentationPart presentationPart = presentationDocument.PresentationPart;

            return CountSlides(presentationPart);
        }

        /// <summary>
        /// Counts the slide parts related to the presentation part, not the entries of SlideIdList.
        /// </summary>
        public static int CountSlides(PresentationPart presentationPart)
        {
            if (log.IsDebugEnabled) { log.DebugFormat("Called CountSlides(presentationPart)"); }
            if (presentationPart == null) { throw new ArgumentNullException("presentationPart"); }

            int slideCount = 0;
            if (presentationPart != null)
            {
                slideCount = presentationPart.SlideParts.Count();
            }

            return slideCount;
        }
        #endregion

        #region Slide Layout related

        /// <summary>
        /// Slide data named "Title Slide" whose shape tree holds only the group-level properties
        /// and no shapes, which gives a starting point to which shapes can be added. Every offset
        /// and extent of the group transform is set to zero.
        /// </summary>
        public class StandardCommonSlideData : DocumentFormat.OpenXml.Presentation.CommonSlideData
        {
            public StandardCommonSlideData()
            {
                Name = @"Title Slide";

                ShapeTree shapeTree = new ShapeTree();

                shapeTree.NonVisualGroupShapeProperties = new NonVisualGroupShapeProperties() 
                { 
                    NonVisualDrawingProperties = new NonVisualDrawingProperties() 
                    {
                        Id = 1U,
                        Name = @"" 
                    }, 
                    NonVisualGroupShapeDrawingProperties = new NonVisualGroupShapeDrawingProperties(), 
                    ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties() 
                };
                shapeTree.GroupShapeProperties = new GroupShapeProperties()
                {
                    TransformGroup = new DocumentFormat.OpenXml.Drawing.TransformGroup()
                    {
                        Offset = new DocumentFormat.OpenXml.Drawing.Offset()
                        {
                            X = 0,
                            Y = 0
                        },
                        Extents = new DocumentFormat.OpenXml.Drawing.Extents()
                        {
                            Cx = 0,
                            Cy = 0
                        },
                        ChildOffset = new DocumentFormat.OpenXml.Drawing.ChildOffset()
                        {
                            X = 0,
                            Y = 0
                        },
                        ChildExtents = new DocumentFormat.OpenXml.Drawing.ChildExtents()
                        {
                            Cx = 0,
                            Cy = 0
                        }
                    }
                };

                // Assigns through base, replacing whatever shape tree the inherited data held.
                base.ShapeTree = shapeTree;
            }
        }

        #endregion

        #region "slideLayout helpers"

        /// <summary>
        /// True only when the layout type is set and equals Title; an absent type gives false.
        /// </summary>
        private static bool IsNullTypeSlide(SlideLayoutPart slp)
        {
            //http://docs.microsoft.com/en-us/dotnet/api/documentformat.openxml.presentation.slidelayout
            //SlideLayout: Represents the layout that can be applied to a slide in a PresentationML document. 
            // This element uses the cSld element to define the current slide layout shown on screen. 
            // The slideLayout element also includes clip art, shapes, and placeholders with optional inheritance. 
            return slp.SlideLayout.Type != null && slp.SlideLayout.Type == SlideLayoutValues.Title;
        }

        /// <summary>
        /// The exact complement of IsNullTypeSlide: true when the type is absent or is anything
        /// other than Title.
        /// </summary>
        private static bool IsTitleTypeSlide(SlideLayoutPart slp)
        {
            return slp.SlideLayout.Type == null || slp.SlideLayout.Type != SlideLayoutValues.Title;
        }

        /// <summary>
        /// Case-insensitive substring test on the layout name: "Title and Content" and "Subtitle"
        /// both give true, and a missing name gives false.
        /// </summary>
        private static bool ContainsTitle(SlideLayoutPart slp)
        {
            var hasName = slp.SlideLayout.CommonSlideData.Name != null;
            var nameContainsTitle = hasName && slp.SlideLayout.CommonSlideData.Name.Value.ToLower().Contains("title");
            return hasName && nameContainsTitle;
        }

        /// <summary>
        /// True only when the shape's placeholder type is SlideNumber, for example &lt;p:ph
        /// type="sldNum"/&gt;. Any missing link in the chain, or any other type such as title,
        /// gives false.
        /// </summary>
        private static bool ShapeIsTitle(Shape s)
        {
            var hasNonVisualProperties = s.NonVisualShapeProperties != null;
            var hasAppProperties = hasNonVisualProperties && s.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties != null;
            var hasPlaceholder = hasAppProperties && s.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties.PlaceholderShape != null;
            var hasPlaceholderType = hasPlaceholder && s.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties.PlaceholderShape.Type != null;
            var isSlideNumber = hasPlaceholderType && s.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties.PlaceholderShape.Type == PlaceholderValues.SlideNumber;

            return (hasNonVisualProperties && hasAppProperties && hasPlaceholder && hasPlaceholderType && isSlideNumber);
        }

        #endregion
    }
}
