/*
 * Rewrites and analyses the single table at the root of a WordprocessingML main document, together
 * with an optional styles document. TidyUpWordML reorders properties, renames hyphenated
 * attributes and truncates measurements when the namespace is the 2003 one, then strips the
 * drarovio-named marker attributes from the table. ParseWordML reads those same markers into
 * per-row records on the grid style object, so it must run before TidyUpWordML to see them.
 * FindRealGridRows groups those records into real rows and assigns group positions and
 * break-before codes, which the hide and show helpers use to add or remove hidden and vanish
 * markup. The other helpers extract footnote images, drop marker images, swap fonts and estimate
 * heights in twips.
 */
#region DLL Import
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using JalriNia.Utility;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using static JalriNia.Domain.WordML;
using JalriNia.Settings;
using System.Linq;
using System.Web;
#endregion

namespace JalriNia.Helper
{
  /// <summary>
  /// Holds no state besides the logger. The methods read and change the XDocuments, XElements and
  /// grid-style objects handed to them, and several depend on lists and maps that earlier calls on
  /// the same grid style have filled.
  /// </summary>
  public static class WordMLHelper
  {
    // initialise logger
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// TidyUpWordML compares nsW.nsw with this string to decide whether its conversion block runs,
    /// and ChangeWordNameSpace searches raw markup for it.
    /// </summary>
    public const string sns2003 = "http://schemas.microsoft.com/office/word/2003/wordml";
    /// <summary>
    /// Replacement URI that ChangeWordNameSpace writes in place of sns2003.
    /// </summary>
    public const string sns2006 = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Works on the raw string before parsing, so markup declared with the 2003 URI can afterwards
    /// be read with the 2006 names. Only the first occurrence is swapped and any later ones stay as
    /// they are; a string without the URI comes back unchanged.
    /// </summary>
    public static string ChangeWordNameSpace(string wordML)
    {
      int i = wordML.IndexOf(sns2003);
      if (i > 0)
      {
        // Remove then Insert at the same index splices in the other URI and shifts the rest of the
        // text. The two URIs differ in length, so the characters could not simply be overwritten
        // one for one.
        StringBuilder sb = new StringBuilder(wordML);
        sb.Remove(i, sns2003.Length);
        sb.Insert(i, sns2006);
        wordML = sb.ToString();
      }
      return wordML;
    }

    /// <summary>
    /// Expects the main document root to hold a tbl element; a null xStylesDoc skips every styles
    /// step. When nsW.nsw is the 2003 URI it deletes nswx elements, puts table, cell, margin and
    /// border children into a set order, renames hyphenated attributes and truncates measurements
    /// to whole numbers. For either namespace it ends by removing nswx-namespace and drarovio
    /// attributes from the tbl's descendants, which leaves any on tbl itself. Numbers go through
    /// double.Parse, which follows the current culture and throws on non-numeric text.
    /// </summary>
    public static void TidyUpWordML(XDocument xMainDoc, XDocument xStylesDoc, nsW nsW)
    {
      if (log.IsDebugEnabled) log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);

      // get table
      XElement eleTable = xMainDoc.Root.Element(nsW.tbl);

      // Input in the 2006 namespace skips this whole block and goes straight to the
      // marker-attribute removal after it.
      if (nsW.nsw == sns2003)
      {
        // conversion needed for the 2003 wordml format
        // remove all nswx elements
        xMainDoc.Descendants().Where(e => e.Name.Namespace.Equals(nsW.nswx)).Remove();
        // The same nswx removal runs over the styles document when one was passed.
        if (xStylesDoc != null)
          xStylesDoc.Descendants().Where(e => e.Name.Namespace.Equals(nsW.nswx)).Remove();

        // move table properties after table style properties for well-formed wordml
        List<XName> tpListNames = new List<XName>() { nsW.tblCellMar, nsW.tblBorders, nsW.jc, nsW.tblInd, nsW.tblW };
        // The tbl must carry a tblPr, since the Element calls below and the later tblGrid
        // insertion use eleTblPr without a null check.
        XElement eleTblPr = eleTable.Element(nsW.tblPr);
        // All five children are looked up before any is moved. Each one found is then moved to the
        // front in list order, so the last moved ends first: tblW, tblInd, jc, tblBorders,
        // tblCellMar, followed by whatever else tblPr held. Names that are missing are skipped.
        List<XElement> eleTblPrChilds = new List<XElement>() { eleTblPr.Element(tpListNames[0]), eleTblPr.Element(tpListNames[1]), eleTblPr.Element(tpListNames[2]), eleTblPr.Element(tpListNames[3]), eleTblPr.Element(tpListNames[4]) };
        for (int i = 0; i < tpListNames.Count; i++)
        {
          XElement eleChild = eleTblPrChilds[i];
          if (eleChild != null)
          {
            eleChild.Remove();
            eleTblPr.AddFirst(eleChild);
          }
          // Runs once, right after tblCellMar has moved. A tblLayout created here goes to the
          // front, so the later passes push it behind tblW, tblInd, jc and tblBorders and it ends
          // just before tblCellMar; an existing tblLayout keeps its place. Either way its type
          // becomes fixed.
          if (i == 0)
          {
            XElement eleLayout = eleTblPr.Element(nsW.tblLayout);
            if (eleLayout == null)
            {
              eleLayout = new XElement(nsW.tblLayout);
              eleTblPr.AddFirst(eleLayout);
            }
            XAttribute attrType = eleLayout.Attribute(nsW.type);
            if (attrType == null)
            {
              attrType = new XAttribute(nsW.type, "fixed");
              eleLayout.Add(attrType);
            }
            else
            {
              attrType.Value = "fixed";
            }
          }
        }

        // tblCellMar - reorder child elements
        XElement eleCellMar = eleTblPr.Element(nsW.tblCellMar);
        if (eleCellMar != null)
        {
          // Fetching right, bottom, left and top and moving each to the front yields top, left,
          // bottom, right, with any other margin children after them.
          eleTblPrChilds = new List<XElement>() { eleCellMar.Element(nsW.right), eleCellMar.Element(nsW.bottom), eleCellMar.Element(nsW.left), eleCellMar.Element(nsW.top) };
          foreach (XElement eleChild in eleTblPrChilds)
          {
            if (eleChild != null)
            {
              eleChild.Remove();
              eleCellMar.AddFirst(eleChild);
            }
          }
        }

        // move table cell properties after table cell style properties for well-formed wordml
        foreach (XElement eleTcPr in eleTable.Elements(nsW.tr).Elements(nsW.tc).Elements(nsW.tcPr))
        {
          // Moving these cell children to the front in list order leaves tcW, vMerge, hmerge,
          // tcBorders, shd, noWrap, tcMar, vAlign, textFlow ahead of anything else. The tcMar
          // creation further down relies on this order when it picks the element to insert after.
          eleTblPrChilds = new List<XElement>() { eleTcPr.Element(nsW.textFlow), eleTcPr.Element(nsW.vAlign), eleTcPr.Element(nsW.tcMar), eleTcPr.Element(nsW.noWrap), eleTcPr.Element(nsW.shd), eleTcPr.Element(nsW.tcBorders), eleTcPr.Element(nsW.hmerge), eleTcPr.Element(nsW.vmerge), eleTcPr.Element(nsW.tcW) };
          foreach (XElement eleChild in eleTblPrChilds)
          {
            if (eleChild != null)
            {
              eleChild.Remove();
              // The lowercase vmerge is not moved but replaced by a new vMerge at the front. Only
              // its val is carried over, so an absent val gives a vMerge with no attributes and
              // other attributes are dropped.
              if (eleChild.Name == nsW.vmerge)
              {
                XElement eleVMerge = new XElement(nsW.vMerge);
                if (eleChild.Attribute(nsW.val) != null)
                {
                  eleVMerge.Add(new XAttribute(nsW.val, eleChild.Attribute(nsW.val).Value));
                }
                eleTcPr.AddFirst(eleVMerge);
              }
              else
              {
                eleTcPr.AddFirst(eleChild);
              }
            }
          }

          // tcMar - reorder child elements
          XElement eleTcMar = eleTcPr.Element(nsW.tcMar);
          if (eleTcMar != null)
          {
            // tcMar children end as top, left, bottom, right by the same front insertion used for
            // tblCellMar.
            eleTblPrChilds = new List<XElement>() { eleTcMar.Element(nsW.right), eleTcMar.Element(nsW.bottom), eleTcMar.Element(nsW.left), eleTcMar.Element(nsW.top) };
            foreach (XElement eleChild in eleTblPrChilds)
            {
              if (eleChild != null)
              {
                eleChild.Remove();
                eleTcMar.AddFirst(eleChild);
              }
            }
          }

          // make border well-formed by adding missing borders
          bool leftIs1 = false;
          // FirstOrDefault over Elements copes with a missing tcBorders. A side counts as bordered
          // only when its val exists and is neither nil nor none, so a border element with no val
          // counts as absent.
          XElement eleTcBrdLeft = eleTcPr.Elements(nsW.tcBorders).Elements(nsW.left).FirstOrDefault();
          if (eleTcBrdLeft != null)
          {
            XAttribute attrVal = eleTcBrdLeft.Attribute(nsW.val);
            if (attrVal != null && attrVal.Value != "nil" && attrVal.Value != "none")
            {
              leftIs1 = true;
            }
          }
          bool rightIs1 = false;
          XElement eleTcBrdRight = eleTcPr.Elements(nsW.tcBorders).Elements(nsW.right).FirstOrDefault();
          if (eleTcBrdRight != null)
          {
            XAttribute attrVal = eleTcBrdRight.Attribute(nsW.val);
            if (attrVal != null && attrVal.Value != "nil" && attrVal.Value != "none")
            {
              rightIs1 = true;
            }
          }
          // If either side lacks a visible border, that side's cell margin is raised to at least 1
          // dxa, one twentieth of a point. A width above 0 is kept, a 0 becomes 1, and a missing
          // width becomes 1 with type dxa.
          if (!leftIs1 || !rightIs1)
          {
            // missing table cell paddings - create
            if (eleTcMar == null)
            {
              // A new tcMar goes after the nearest present element that precedes it in the order
              // set above, trying noWrap, shd, tcBorders and tcW in turn, or at the front when
              // none of them is present.
              eleTcMar = new XElement(nsW.tcMar);
              if (eleTcPr.Element(nsW.noWrap) != null)
              {
                eleTcPr.Element(nsW.noWrap).AddAfterSelf(eleTcMar);
              }
              else if (eleTcPr.Element(nsW.shd) != null)
              {
                eleTcPr.Element(nsW.shd).AddAfterSelf(eleTcMar);
              }
              else if (eleTcPr.Element(nsW.tcBorders) != null)
              {
                eleTcPr.Element(nsW.tcBorders).AddAfterSelf(eleTcMar);
              }
              else if (eleTcPr.Element(nsW.tcW) != null)
              {
                eleTcPr.Element(nsW.tcW).AddAfterSelf(eleTcMar);
              }
              else
              {
                eleTcPr.AddFirst(eleTcMar);
              }
            }
            XElement eleTop = eleTcMar.Element(nsW.top);
            XElement eleLeft = eleTcMar.Element(nsW.left);
            XElement eleRight = eleTcMar.Element(nsW.right);
            if (!leftIs1)
            {
              if (eleLeft == null)
              {
                eleLeft = new XElement(nsW.left);
                // A new left margin goes right after top, or first when there is no top, which
                // keeps the top, left, bottom, right order.
                if (eleTop != null)
                {
                  eleTop.AddAfterSelf(eleLeft);
                }
                else
                {
                  eleTcMar.AddFirst(eleLeft);
                }
              }
              XAttribute attrW = eleLeft.Attribute(nsW.w);
              if (attrW == null)
              {
                attrW = new XAttribute(nsW.w, "1");
                eleLeft.Add(attrW);
                eleLeft.Add(new XAttribute(nsW.type, "dxa"));
              }
              else if (attrW.Value == "0")
              {
                attrW.Value = "1";
              }
            }
            if (!rightIs1)
            {
              if (eleRight == null)
              {
                eleRight = new XElement(nsW.right);
                // A new right margin is appended, placing it after any top, left or bottom.
                eleTcMar.Add(eleRight);
              }
              XAttribute attrW = eleRight.Attribute(nsW.w);
              if (attrW == null)
              {
                attrW = new XAttribute(nsW.w, "1");
                eleRight.Add(attrW);
                eleRight.Add(new XAttribute(nsW.type, "dxa"));
              }
              else if (attrW.Value == "0")
              {
                attrW.Value = "1";
              }
            }
          }

          // tcBorders - reorder child elements
          XElement eleTcBorders = eleTcPr.Element(nsW.tcBorders);
          if (eleTcBorders != null)
          {
            // tcBorders children end as top, left, bottom, right by the same front insertion.
            eleTblPrChilds = new List<XElement>() { eleTcBorders.Element(nsW.right), eleTcBorders.Element(nsW.bottom), eleTcBorders.Element(nsW.left), eleTcBorders.Element(nsW.top) };
            foreach (XElement eleChild in eleTblPrChilds)
            {
              if (eleChild != null)
              {
                eleChild.Remove();
                eleTcBorders.AddFirst(eleChild);
              }
            }
          }

          // textDirection - shift after onwards
          XElement eleTextFlow = eleTcPr.Element(nsW.textFlow);
          if (eleTextFlow != null)
          {
            // A textFlow without val is treated as bt-lr. ConvertTextDirection maps bt-lr to btLr
            // and tb-rl to tbRl, and any other value becomes an empty val.
            string dirVal = "bt-lr";
            XAttribute attrVal = eleTextFlow.Attribute(nsW.val);
            if (attrVal != null)
            {
              dirVal = attrVal.Value;
            }
            // Adding the replacement directly after textFlow keeps the new textDirection in
            // textFlow's slot, which is after every other reordered cell child.
            eleTextFlow.AddAfterSelf(new XElement(nsW.textDirection, new XAttribute(nsW.val, ConvertTextDirection(dirVal)))); // remove the old element after we have finished adding new ones!
            eleTextFlow.Remove(); // remove the old element
          }
        }

        // add tblGrid after tblPr is not exist
        if (eleTable.Element(nsW.tblGrid) == null)
        {
          // A missing tblGrid is created empty straight after tblPr, so the gridCol loop below
          // then finds nothing to convert.
          eleTblPr.AddAfterSelf(new XElement(nsW.tblGrid));
        }
        // change table columns width to integer
        foreach (XAttribute attr in eleTable.Elements(nsW.tblGrid).Elements(nsW.gridCol).Attributes(nsW.w))
        {
          // The cast truncates toward zero, so a width of 1440.75 is written as 1440.
          attr.Value = ((uint)double.Parse(attr.Value)).ToString();
        }
        // change table cell width to integer
        foreach (XAttribute attr in eleTable.Elements(nsW.tr).Elements(nsW.tc).Elements(nsW.tcPr).Elements(nsW.tcW).Attributes(nsW.w))
        {
          // Cell widths use an int cast instead of uint; 2160.9 becomes 2160.
          attr.Value = ((int)double.Parse(attr.Value)).ToString();
        }

        // in texts holding CDATA sections, remove all nodes that are not CDATA
        var pTextContainingCdata = eleTable.Elements(nsW.tr).Elements(nsW.tc).Elements(nsW.p).Elements(nsW.r).Elements(nsW.t).Where(tNd => tNd.DescendantNodes().OfType<XCData>().Any()).SelectMany(tNd => tNd.DescendantNodes(), (tNd, txNd) => new { tNd, txNd }).Where(a => !(a.txNd is XCData)).Select(a => a.txNd);
        pTextContainingCdata.Remove();

        // change paragraph font size to integer
        foreach (XAttribute attr in eleTable.Elements(nsW.tr).Elements(nsW.tc).Elements(nsW.p).Elements(nsW.r).Elements(nsW.rPr).Elements(nsW.sz).Attributes(nsW.val))
        {
          // Run sizes are truncated the same way: 21.5 becomes 21.
          attr.Value = ((uint)double.Parse(attr.Value)).ToString();
        }
        // change paragraph font size (CS) to integer
        foreach (XAttribute attr in eleTable.Elements(nsW.tr).Elements(nsW.tc).Elements(nsW.p).Elements(nsW.r).Elements(nsW.rPr).Elements(nsW.szCs).Attributes(nsW.val))
        {
          // szCs gets the same truncation as sz.
          attr.Value = ((uint)double.Parse(attr.Value)).ToString();
        }
        if (xStylesDoc != null)
        {
          // change style paragraph font size to integer
          foreach (XAttribute attr in xStylesDoc.Root.Elements(nsW.style).Elements(nsW.rPr).Elements(nsW.sz).Attributes(nsW.val))
          {
            // Only sz in style rPr is converted here; szCs inside styles keeps its value.
            attr.Value = ((uint)double.Parse(attr.Value)).ToString();
          }
        }

        // set autoSpaceDE and autoSpaceDN
        foreach (XElement ePPr in eleTable.Elements(nsW.tr).Elements(nsW.tc).Elements(nsW.p).Elements(nsW.pPr))
        {
          // autoSpaceDE
          XElement eleAutoSpaceDE = ePPr.Element(nsW.autoSpaceDE);
          if (eleAutoSpaceDE == null)
          {
            // AddChildElement inserts at the position the pPrList enum gives the name, so the new
            // element lands in order among the existing pPr children. Both switches are added only
            // when absent, with val false, and an existing setting is kept.
            AddChildElement(ePPr, new XElement(nsW.autoSpaceDE, new XAttribute(nsW.val, "false")));
          }
          // autoSpaceDN
          XElement eleAutoSpaceDN = ePPr.Element(nsW.autoSpaceDN);
          if (eleAutoSpaceDN == null)
          {
            AddChildElement(ePPr, new XElement(nsW.autoSpaceDN, new XAttribute(nsW.val, "false")));
          }

          // spacing
          XElement eleSpacing = ePPr.Element(nsW.spacing);
          if (eleSpacing != null)
          {
            // after, before and line are truncated to whole numbers. An element cannot hold two
            // attributes of one name, so each of these loops runs zero or one time.
            foreach (XAttribute attr in eleSpacing.Attributes(nsW.after))
            {
              attr.Value = ((uint)double.Parse(attr.Value)).ToString();
            }
            foreach (XAttribute attr in eleSpacing.Attributes(nsW.before))
            {
              attr.Value = ((uint)double.Parse(attr.Value)).ToString();
            }
            foreach (XAttribute attr in eleSpacing.Attributes(nsW.line))
            {
              attr.Value = ((uint)double.Parse(attr.Value)).ToString();
            }
            // The hyphenated line-rule attribute is copied to lineRule and then removed; the
            // height estimate in ParseWordML looks for lineRule with the value exact.
            foreach (XAttribute attr in eleSpacing.Attributes(nsW.line_rule))
            {
              eleSpacing.SetAttributeValue(nsW.lineRule, attr.Value);
              attr.Remove();
            }
          }
        }
        // The same autoSpace and spacing handling runs over the pPr of each style in the styles
        // document, so style-level spacing gets the same names and whole numbers.
        if (xStylesDoc != null)
        {
          // set autoSpaceDE and autoSpaceDN
          foreach (XElement ePPr in xStylesDoc.Root.Elements(nsW.style).Elements(nsW.pPr))
          {
            // autoSpaceDE
            XElement eleAutoSpaceDE = ePPr.Element(nsW.autoSpaceDE);
            if (eleAutoSpaceDE == null)
            {
              AddChildElement(ePPr, new XElement(nsW.autoSpaceDE, new XAttribute(nsW.val, "false")));
            }
            // autoSpaceDN
            XElement eleAutoSpaceDN = ePPr.Element(nsW.autoSpaceDN);
            if (eleAutoSpaceDN == null)
            {
              AddChildElement(ePPr, new XElement(nsW.autoSpaceDN, new XAttribute(nsW.val, "false")));
            }

            // spacing
            XElement eleSpacing = ePPr.Element(nsW.spacing);
            if (eleSpacing != null)
            {
              foreach (XAttribute attr in eleSpacing.Attributes(nsW.after))
              {
                attr.Value = ((uint)double.Parse(attr.Value)).ToString();
              }
              foreach (XAttribute attr in eleSpacing.Attributes(nsW.before))
              {
                attr.Value = ((uint)double.Parse(attr.Value)).ToString();
              }
              foreach (XAttribute attr in eleSpacing.Attributes(nsW.line))
              {
                attr.Value = ((uint)double.Parse(attr.Value)).ToString();
              }
              foreach (XAttribute attr in eleSpacing.Attributes(nsW.line_rule))
              {
                eleSpacing.SetAttributeValue(nsW.lineRule, attr.Value);
                attr.Remove();
              }
            }
          }
        }

        // change table paragraph indent to integer
        foreach (XAttribute attrib in eleTable.Elements(nsW.tr).Elements(nsW.tc).Elements(nsW.p).Elements(nsW.pPr).Elements(nsW.ind).Attributes().Where(a => a.Name == nsW.left || a.Name == nsW.right))
        {
          // Only the left and right indent attributes are truncated; any other attribute on ind
          // keeps its value.
          attrib.Value = ((uint)double.Parse(attrib.Value)).ToString();
        }
        if (xStylesDoc != null)
        {
          // change table paragraph indent to integer
          foreach (XAttribute attrib in xStylesDoc.Root.Elements(nsW.style).Elements(nsW.pPr).Elements(nsW.ind).Attributes().Where(a => a.Name == nsW.left || a.Name == nsW.right))
          {
            attrib.Value = ((uint)double.Parse(attrib.Value)).ToString();
          }
        }

        // change table row height rule attribute name
        foreach (XAttribute attrHRule in eleTable.Elements(nsW.tr).Elements(nsW.trPr).Elements(nsW.trHeight).Attributes(nsW.h_rule))
        {
          // The hyphenated height rule is copied to hRule on the same trHeight and removed;
          // ParseWordML accepts either name.
          attrHRule.Parent.SetAttributeValue(nsW.hRule, attrHRule.Value);
          attrHRule.Remove();
        }

        // replace all "h-ansi" with "hAnsi" attributes in tables and styles
        {
          XAttribute attr;
          // Each table descendant holding h_ansi gets its value under hAnsi, overwriting any hAnsi
          // already present, and then loses h_ansi. This covers every descendant, not only rFonts.
          foreach (XElement ele in eleTable.Descendants().Where(e => e.Attribute(nsW.h_ansi) != null))
          {
            attr = ele.Attribute(nsW.h_ansi);
            ele.SetAttributeValue(nsW.hAnsi, attr.Value);
            ele.Attribute(nsW.h_ansi).Remove();
          }
        }
        if (xStylesDoc != null)
        {
          XAttribute attr;
          // Same rename over every descendant of the styles root.
          foreach (XElement ele in xStylesDoc.Root.Descendants().Where(e => e.Attribute(nsW.h_ansi) != null))
          {
            attr = ele.Attribute(nsW.h_ansi);
            ele.SetAttributeValue(nsW.hAnsi, attr.Value);
            ele.Attribute(nsW.h_ansi).Remove();
          }
        }

        // change table cell starting hmerge position in row
        foreach (XElement eleTableCell in eleTable.Elements(nsW.tr).Elements(nsW.tc).Where(e => e.Element(nsW.tcPr) != null && e.Element(nsW.tcPr).Element(nsW.hmerge) != null && e.Element(nsW.tcPr).Element(nsW.hmerge).Attribute(nsW.val) != null && e.Element(nsW.tcPr).Element(nsW.hmerge).Attribute(nsW.val).Value == "restart"))
        {
          // Handles a horizontal merge: a cell whose hmerge val is restart absorbs the run of
          // directly following cells that carry hmerge without val. Those continuation cells are
          // deleted and the restart cell gets a gridSpan covering them all.
          IEnumerable<XElement> tableCellAfterSelfs = eleTableCell.ElementsAfterSelf(nsW.tc);
          // TakeWhile stops at the first following cell that is not a continuation. The query is
          // lazy and is re-run by each Count, Where and Last below until Remove detaches the
          // cells; every cell it tests must have a tcPr.
          IEnumerable<XElement> hmergeContinueTableCells = tableCellAfterSelfs.TakeWhile(e => e.Element(nsW.tcPr).Element(nsW.hmerge) != null && e.Element(nsW.tcPr).Element(nsW.hmerge).Attribute(nsW.val) == null);
          if (hmergeContinueTableCells.Count() == 0)
          {
            // no ' hmerge continue ' elements, just remove the ' hmerge restart ' element
            eleTableCell.Element(nsW.tcPr).Element(nsW.hmerge).Remove();
          }
          else
          {
            float tableCellsWidth = -1;
            // Widths are summed only when every continuation cell has a tcW with a non-zero w;
            // otherwise tableCellsWidth stays at the -1 marker and the restart cell loses its tcW
            // further down. Continuation widths 1000 and 1500 sum to 2500.
            if (hmergeContinueTableCells.Where(e1 => e1.Element(nsW.tcPr).Element(nsW.tcW) != null && e1.Element(nsW.tcPr).Element(nsW.tcW).Attribute(nsW.w) != null && e1.Element(nsW.tcPr).Element(nsW.tcW).Attribute(nsW.w).Value != "0").Count() == hmergeContinueTableCells.Count())
            {
              // all tableCells have width
              tableCellsWidth = hmergeContinueTableCells.Where(e1 => e1.Element(nsW.tcPr).Element(nsW.tcW) != null).Sum(e2 => float.Parse(e2.Element(nsW.tcPr).Element(nsW.tcW).Attribute(nsW.w).Value));
            }

            XElement lastCell = hmergeContinueTableCells.Last();
            XElement leftBorder = null;
            XElement rightBorder = null;
            // leftBorder is the restart cell's own right border and rightBorder is the right
            // border of the last continuation cell. The restart cell ends with a copy of the last
            // cell's right border in place of its own, or with no right border if the last cell
            // had none.
            if (eleTableCell.Element(nsW.tcPr).Element(nsW.tcBorders) != null && eleTableCell.Element(nsW.tcPr).Element(nsW.tcBorders).Element(nsW.right) != null)
            {
              leftBorder = eleTableCell.Element(nsW.tcPr).Element(nsW.tcBorders).Element(nsW.right);
            }
            if (lastCell.Element(nsW.tcPr).Element(nsW.tcBorders) != null && lastCell.Element(nsW.tcPr).Element(nsW.tcBorders).Element(nsW.right) != null)
            {
              rightBorder = lastCell.Element(nsW.tcPr).Element(nsW.tcBorders).Element(nsW.right);
            }
            if (leftBorder == null)
            {
              if (rightBorder != null)
              {
                XElement borders = eleTableCell.Element(nsW.tcPr).Element(nsW.tcBorders);
                if (borders == null)
                {
                  borders = new XElement(nsW.tcBorders);
                  // A new tcBorders goes right after hmerge, so it takes that slot once hmerge is
                  // removed below.
                  eleTableCell.Element(nsW.tcPr).Element(nsW.hmerge).AddAfterSelf(borders);
                }
                // new XElement(rightBorder) makes a copy, because the original is deleted with its
                // cell a few lines later.
                borders.Add(new XElement(rightBorder));
              }
            }
            else
            {
              if (rightBorder != null)
              {
                leftBorder.AddAfterSelf(new XElement(rightBorder));
                leftBorder.Remove();
              }
              else
              {
                leftBorder.Remove();
              }
            }
            // calculate the num of hmerge columns from the hmerge restart cell
            int colNum = 1 + hmergeContinueTableCells.Count();
            // remove all hmerge continue cells
            hmergeContinueTableCells.Remove();
            // remove the hmerge restart element
            eleTableCell.Element(nsW.tcPr).Element(nsW.hmerge).Remove();

            // add  grid span element
            XElement eleGridSpan = new XElement(nsW.gridSpan, new XAttribute(nsW.val, colNum));
            // colNum was counted before the continuation cells were removed, as the restart cell
            // plus each continuation: two continuations give a gridSpan of 3.
            XElement eleTcW = eleTableCell.Element(nsW.tcPr).Element(nsW.tcW);
            if (eleTcW != null)
            {
              // The width is dropped when the continuations were not all sized, or when the
              // restart cell has no w or a w of 0. Otherwise the sum is added, so 1000 plus 2500
              // gives 3500, written by float.ToString in the current culture.
              if (tableCellsWidth == -1 || eleTcW.Attribute(nsW.w) == null || eleTcW.Attribute(nsW.w).Value == "0")
              {
                eleTcW.Remove();
                eleTcW = null;
              }
              else
              {
                eleTcW.Attribute(nsW.w).Value = (float.Parse(eleTcW.Attribute(nsW.w).Value) + tableCellsWidth).ToString();
              }
            }
            // gridSpan goes right after tcW, or first when tcW was removed or never present,
            // following the tcW-first order set earlier.
            if (eleTcW == null)
              eleTableCell.Element(nsW.tcPr).AddFirst(eleGridSpan);
            else
              eleTcW.AddAfterSelf(eleGridSpan);
          }
        }

        // replace non-breaking unicode characters
        foreach (XElement tNd in eleTable.Elements(nsW.tr).Elements(nsW.tc).Elements(nsW.p).Elements(nsW.r).Elements(nsW.t).Where(t => t.Value != null))
        {
          // The U+2010 hyphen character is swapped for a plain ASCII hyphen in place.
          if (tNd.Value.Contains('‐'))
          {
            tNd.Value = tNd.Value.Replace('‐', '-');
          }
          // A text containing U+2011 non-breaking hyphens is split into separate w:t pieces with a
          // noBreakHyphen element between neighbours, inserted after the original in sequence, and
          // the original is then removed. A text of A, U+2011, B becomes t A, noBreakHyphen, t B.
          // Empty pieces from leading, trailing or doubled hyphens produce no w:t but keep their
          // noBreakHyphen.
          if (tNd.Value.Contains('‑'))
          {
            string[] valParts = tNd.Value.Split('‑');
            XElement lastAdded = tNd;
            for (int vi = 0; vi < valParts.Length; vi++)
            {
              if (valParts[vi] != "")
              {
                // Each new piece sets xml:space to preserve, so blanks next to a hyphen are kept.
                XElement eleNew = new XElement(nsW.t, new XAttribute(nsW.xmlSpace, "preserve"));
                eleNew.Value = valParts[vi];
                lastAdded.AddAfterSelf(eleNew);
                lastAdded = eleNew;
              }
              if (vi < (valParts.Length - 1))
              {
                XElement eleNew = new XElement(nsW.noBreakHyphen);
                lastAdded.AddAfterSelf(eleNew);
                lastAdded = eleNew;
              }
            }
            tNd.Remove();
          }
        }

        // add basedOn elements in the styles doc for character styles and paragraph styles
        if (xStylesDoc != null)
        {
          // Each paragraph style gets a basedOn Normal and each character style a basedOn
          // DefaultParagraphFont, inserted right after its name; other style types are skipped.
          // Every style needs a type attribute and those two kinds need a name element, or these
          // lines throw.
          foreach (XElement eleStyle in xStylesDoc.Root.Elements(nsW.style))
          {
            XElement eleName = eleStyle.Element(nsW.name);
            switch (eleStyle.Attribute(nsW.type).Value)
            {
              case "paragraph":
                eleName.AddAfterSelf(new XElement(nsW.basedOn, new XAttribute(nsW.val, "Normal")));
                break;
              case "character":
                eleName.AddAfterSelf(new XElement(nsW.basedOn, new XAttribute(nsW.val, "DefaultParagraphFont")));
                break;
            }
          }
        }
      }

      // remove all the drarovio attributes
      eleTable.Descendants().Attributes().Where(a => a.Name.Namespace.Equals(nsW.nswx) || a.Name == nsW.drarovioRow || a.Name == nsW.drarovioCol || a.Name == nsW.drarovioData || a.Name == nsW.drarovioRecNum || a.Name == nsW.drarovioRecField || a.Name == nsW.drarovioBreakable || a.Name == nsW.drarovioRecData || a.Name == nsW.drarovioGrpChLvl).Remove();

      if (log.IsDebugEnabled) log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
    }

    /// <summary>
    /// Resolves the properties to use for a pPr or rPr. When styleEle names a style through
    /// styleTag with a val, it returns the child of that style that has the same name as styleEle,
    /// for example the style's own pPr, and the direct formatting in styleEle is then not used.
    /// Without such a reference styleEle itself is returned; a null styleEle or an unknown style id
    /// gives null.
    /// </summary>
    public static XElement GetStyleElement(XElement styleEle, XDocument mainDoc, XDocument styleDoc, XName styleTag, Dictionary<string, XElement> styleCache, nsW nsW)
    {
      XElement retStyleEle = null;
      if (styleEle != null)
      {
        XElement ele = styleEle.Element(styleTag);
        if (ele != null && ele.Attribute(nsW.val) != null)
        {
          XName eleName = styleEle.Name;
          string styleId = ele.Attribute(nsW.val).Value;
          // A style found in either document is cached under its id even when it has no child of
          // the requested name; in that case null is cached and returned on later hits.
          if (styleCache != null && styleCache.ContainsKey(styleId))
          {
            retStyleEle = styleCache[styleId];
          }
          else
          {
            // The main document root must be named nsW.WordML with a styles child, and each style
            // must carry a styleId; the first match wins.
            XElement styleXml = mainDoc.Element(nsW.WordML).Element(nsW.styles).Elements(nsW.style).Where(p => p.Attribute(nsW.styleId).Value == styleId).FirstOrDefault();
            if (styleXml != null)
            {
              retStyleEle = styleXml.Element(eleName);
              if (styleCache != null)
                styleCache.Add(styleId, retStyleEle);
            }
            else if (styleDoc != null)
            {
              // styleDoc is searched only when the main document has no matching style, and its
              // root must be the styles element itself.
              styleXml = styleDoc.Element(nsW.styles).Elements(nsW.style).Where(p => p.Attribute(nsW.styleId).Value == styleId).FirstOrDefault();
              if (styleXml != null)
              {
                retStyleEle = styleXml.Element(eleName);
                if (styleCache != null)
                  styleCache.Add(styleId, retStyleEle);
              }
            }
          }
        }
        else
        {
          retStyleEle = styleEle;
        }
      }
      return retStyleEle;
    }

    /// <summary>
    /// ML rows are numbered from 1 in document order. drarovioRowToMLRowsMap keeps the first ML row that
    /// carries data cells for each drarovioRow.
    /// </summary>
    public static void ParseWordML(XDocument xMainDoc, DRAROVIOGridStyle drarovioGridStyle, bool calcHeight, nsW nsW)
    {
      // get table
      XElement eleAllRows = xMainDoc.Root.Element(nsW.tbl);
      
      // init grid row counter to set up various row mappings
      int currentGridRow = 0;
      // MLRows and drarovioRowToMLRowsMap are rebuilt on each call. StyleRows must already be
      // filled, and FirstDataRowCellStyles is read too when set, because the duplicate-value check
      // uses them. LastRepeatValues is created only when it is null and is otherwise extended.
      drarovioGridStyle.MLRows = new Dictionary<int, DRAROVIOGridRowML>();
      drarovioGridStyle.drarovioRowToMLRowsMap = new Dictionary<string, int>();
      // Holds, per 0-based cell position, the last value shown in a hide-duplicates data cell;
      // null means no earlier value in the current group.
      Dictionary<int, string> lastDataRowValues = null;

      // init style element cache to improve performance
      Dictionary<string, XElement> styleCache = null;
      // The cache lives only for this call, and only when heights are measured, since
      // GetStyleElement is called only in the height pass.
      if (calcHeight)
        styleCache = new Dictionary<string, XElement>();

      // extract template row styles
      //-----------------------------
      // go through each row in xml data
      foreach (XElement tr in eleAllRows.Elements(nsW.tr))
      {
        // init a DRAROVIOGridRow object and save both
        currentGridRow++;
        // ML rows are keyed 1, 2, 3 in document order and keep their tr element, which the hide
        // and show helpers edit later.
        DRAROVIOGridRowML currRowML = new DRAROVIOGridRowML();
        drarovioGridStyle.MLRows.Add(currentGridRow, currRowML);
        currRowML.mlRow = currentGridRow;
        currRowML.eleTableRow = tr;

        // check if current row has a distinct drarovioRow no
        XAttribute drarovioRow = tr.Attribute(nsW.drarovioRow);
        if (drarovioRow != null)
        {
          currRowML.drarovioRow = drarovioRow.Value;
        }
        XAttribute drarovioGrpChLvl = tr.Attribute(nsW.drarovioGrpChLvl);
        if (drarovioGrpChLvl != null)
        {
          currRowML.drarovioGrpChLvl = drarovioGrpChLvl.Value;
        }
        XAttribute drarovioBreakable = tr.Attribute(nsW.drarovioBreakable);
        if (drarovioBreakable != null)
        {
          currRowML.drarovioBreakable = drarovioBreakable.Value;
        }

        // The record number and data flag are read from the first cell only; drarovioData becomes
        // true only for the exact value Y.
        XElement eleTableCell0 = tr.Element(nsW.tc);
        if (eleTableCell0 != null)
        {
          XAttribute drarovioRecNum = eleTableCell0.Attribute(nsW.drarovioRecNum);
          if (drarovioRecNum != null)
          {
            currRowML.drarovioRecNum = drarovioRecNum.Value;
          }
          XAttribute drarovioData = eleTableCell0.Attribute(nsW.drarovioData);
          if (drarovioData != null)
          {
            currRowML.drarovioData = drarovioData.Value == "Y";
          }
        }

        // reset the last row values at the start of a group
        if (currRowML.drarovioGrpChLvl == "1")
        {
          // A row whose group child level is 1 starts a group, so values from the previous group
          // cannot blank cells in this one.
          lastDataRowValues = null;
        }
        if (drarovioRow != null)
        {
          // add to the mapping between current xml row and current grid row
          List<XElement> tableCells = tr.Elements(nsW.tc).ToList();
          // Only cells flagged Y that also carry drarovioCol count as data cells; others stay out
          // of both maps and out of duplicate hiding.
          for (int ci = 0; ci < tableCells.Count; ci++)
          {
            if (tableCells[ci].Attribute(nsW.drarovioData) != null && tableCells[ci].Attribute(nsW.drarovioData).Value == "Y" && tableCells[ci].Attribute(nsW.drarovioCol) != null)
            {
              // Later ML rows with the same drarovioRow do not overwrite the first one stored.
              if (!drarovioGridStyle.drarovioRowToMLRowsMap.ContainsKey(drarovioRow.Value))
              {
                drarovioGridStyle.drarovioRowToMLRowsMap.Add(drarovioRow.Value, currentGridRow);
              }

              string colNo = tableCells[ci].Attribute(nsW.drarovioCol).Value;
              // Both maps use the 1-based cell position. Within one row a drarovioCol must not repeat,
              // because Add throws on a duplicate key.
              currRowML.drarovioCellToTCMap.Add(colNo, ci + 1);
              currRowML.drarovioTCToCellMap.Add(ci + 1, colNo);

              // for data cells hiding duplicate values, blank the value repeated from the previous row
              if (drarovioGridStyle.StyleRows.ContainsKey(currRowML.drarovioRow) && drarovioGridStyle.StyleRows[currRowML.drarovioRow].rowType == "Data" && drarovioGridStyle.FirstDataRowCellStyles != null && drarovioGridStyle.FirstDataRowCellStyles.ContainsKey(colNo) && drarovioGridStyle.FirstDataRowCellStyles[colNo].CelHideDupVals)
              {
                // GetTableCellContant gives the first w:t of the cell. When its text equals the
                // last shown value at the same 0-based position, the text is cleared and the run
                // formatting is copied to the paragraph mark. The stored value is not updated on a
                // blank, so North, North, North shows North once and blanks the next two.
                XElement eleContent = GetTableCellContant(tableCells[ci], nsW);
                if (eleContent != null && lastDataRowValues != null && lastDataRowValues.ContainsKey(ci) && lastDataRowValues[ci].Equals(eleContent.Value))
                {
                  eleContent.SetValue("");
                  MoveRunPropsToParaProps(tableCells[ci], nsW);
                }
                else
                {
                  // A shown value replaces the stored one and is also logged in LastRepeatValues
                  // under the cell position and ML row. A cell without w:t is stored as an empty
                  // string, so a following cell whose w:t is empty is blanked.
                  if (drarovioGridStyle.LastRepeatValues == null)
                    drarovioGridStyle.LastRepeatValues = new Dictionary<int, Dictionary<int, string>>();
                  if (lastDataRowValues == null)
                    lastDataRowValues = new Dictionary<int, string>();
                  if (!drarovioGridStyle.LastRepeatValues.ContainsKey(ci))
                    drarovioGridStyle.LastRepeatValues.Add(ci, new Dictionary<int, string>());
                  if (lastDataRowValues.ContainsKey(ci))
                    lastDataRowValues.Remove(ci);
                  if (eleContent != null)
                  {
                    drarovioGridStyle.LastRepeatValues[ci].Add(currentGridRow, eleContent.Value);
                    lastDataRowValues.Add(ci, eleContent.Value);
                  }
                  else
                  {
                    drarovioGridStyle.LastRepeatValues[ci].Add(currentGridRow, "");
                    lastDataRowValues.Add(ci, "");
                  }
                }
              }
            }
          }
        }

        if (calcHeight)
        {
          // get the top and bottom border heights
          double rowBRTopHeight = 0;
          // Border heights: the thickest top border and the thickest bottom border across the
          // row's cells are added, each sz halved before the unit conversions. Every such border
          // element must have an sz attribute.
          double rowBRBottomHeight = 0;
          IEnumerable<XElement> tableCells = tr.Elements(nsW.tc);
          IEnumerable<XElement> tableCellsBRs = tableCells.Elements(nsW.tcPr).Elements(nsW.tcBorders);
          if (tableCellsBRs.Any())
          {
            IEnumerable<XElement> tableCellsBRTop = tableCellsBRs.Elements(nsW.top);
            IEnumerable<XElement> tableCellsBRBottom = tableCellsBRs.Elements(nsW.bottom);
            if (tableCellsBRTop.Any())
            {
              rowBRTopHeight = tableCellsBRTop.Max(t => MeasureConverter.PointsToTwips(MeasureConverter.EighthPointsToPoints((double.Parse(t.Attribute(nsW.sz).Value) / 2))));
            }
            if (tableCellsBRBottom.Any())
            {
              rowBRBottomHeight = tableCellsBRBottom.Max(t => MeasureConverter.PointsToTwips(MeasureConverter.EighthPointsToPoints((double.Parse(t.Attribute(nsW.sz).Value) / 2))));
            }
          }

          // add the total border height
          currRowML.heightTwips = rowBRTopHeight + rowBRBottomHeight;

          // init tableCell height
          XElement eleTrHeight = tr.Elements(nsW.trPr).Elements(nsW.trHeight).FirstOrDefault();
          // This reads hRule, or h_rule when TidyUpWordML has not renamed it for 2003 input.
          // With a trHeight present, only an "exact" rule adds its value and the content is
          // not measured; any other rule leaves just the border heights.
          if (eleTrHeight != null)
          {
            // check if row has preset height
            XAttribute attrTrHRule = eleTrHeight.Attribute(nsW.hRule) ?? eleTrHeight.Attribute(nsW.h_rule);
            if (attrTrHRule != null && attrTrHRule.Value == "exact" && eleTrHeight.Attribute(nsW.val) != null)
            {
              currRowML.heightTwips += double.Parse(eleTrHeight.Attribute(nsW.val).Value);
            }
          }
          else
          {
            // check the top and bottom cell margins for each of the row children tables
            double rowTcMarLeftWidth = 0;
            // rowTcMarLeftWidth ends as the largest top margin and rowTcMarRightWidth as the
            // largest bottom margin among the cells' tcMar, and each such margin needs a w
            // attribute. The row then adds both to the border heights together with its tallest
            // cell.
            double rowTcMarRightWidth = 0;
            IEnumerable<XElement> tableCellsMars = tableCells.Elements(nsW.tcPr).Elements(nsW.tcMar);
            if (tableCellsMars.Any())
            {
              IEnumerable<XElement> tableCellsMarLefts = tableCellsMars.Elements(nsW.top);
              IEnumerable<XElement> tableCellsMarRights = tableCellsMars.Elements(nsW.bottom);
              if (tableCellsMarLefts.Any())
              {
                rowTcMarLeftWidth = tableCellsMarLefts.Max(t => double.Parse(t.Attribute(nsW.w).Value));
              }
              if (tableCellsMarRights.Any())
              {
                rowTcMarRightWidth = tableCellsMarRights.Max(t => double.Parse(t.Attribute(nsW.w).Value));
              }
            }

            // check each table columns
            double maxTableCellHeight = 0;
            foreach (XElement tc in tableCells)
            {
              // get the check the column contain hmerge
              bool isTableCellContinue = false;
              // Cells carrying hmerge without val continue a merge and are not measured; the
              // restart cell stands for the merged area.
              XElement tcPr = tc.Element(nsW.tcPr);
              if (tcPr != null)
              {
                XElement eleHMerge = tcPr.Element(nsW.hmerge);
                if (eleHMerge != null && eleHMerge.Attribute(nsW.val) == null)
                {
                  isTableCellContinue = true;
                }
              }

              // go through each table cell
              if (!isTableCellContinue)
              {
                // A cell's height is the sum of its paragraphs, and the row takes the tallest
                // measured cell. One paragraph with before 120, after 60 and a largest font height
                // of 240 gives 420; a second paragraph just like it makes the cell 840.
                double paraHeightTwips = 0;
                foreach (XElement tcPara in tc.Elements(nsW.p))
                {
                  // init column paragraph heights
                  double paraSpacingTwips = 0;
                  double paraFontHeightTwips = 0;
                  double paraBeforeSpaceTwips = 0;
                  double paraAfterSpaceTwips = 0;
                  // get the style for the paragraph in current table cell
                  XElement tcParaStyleProps = GetStyleElement(tcPara.Element(nsW.pPr), xMainDoc, null, nsW.pStyle, styleCache, nsW);
                  // get paragraph spacing for current table cell in twips
                  if (tcParaStyleProps != null)
                  {
                    // Only the main document's styles are consulted, as styleDoc is passed as
                    // null. When the paragraph names a pStyle the style's spacing is used and the
                    // paragraph's own spacing is not; without pStyle the paragraph's own pPr is
                    // read.
                    IEnumerable<XElement> tcParaSpaceProps = tcParaStyleProps.Elements(nsW.spacing);
                    if (tcParaSpaceProps.Any())
                    {
                      // calculate column paragraph heights
                      IEnumerable<XElement> tcParaExactSpaceProps = tcParaSpaceProps.Where(s => s.Attribute(nsW.lineRule) != null && s.Attribute(nsW.lineRule).Value == "exact");
                      IEnumerable<XElement> tcParaBeforeSpaceProps = tcParaSpaceProps.Where(s => s.Attribute(nsW.before) != null);
                      IEnumerable<XElement> tcParaAfterSpaceProps = tcParaSpaceProps.Where(s => s.Attribute(nsW.after) != null);
                      if (tcParaExactSpaceProps.Any())
                      {
                        // Only spacing whose lineRule is exact gives a set line height; spacing
                        // with any other rule adds just its before and after amounts.
                        paraSpacingTwips = tcParaExactSpaceProps.Max(s => double.Parse(s.Attribute(nsW.line).Value));
                      }
                      if (tcParaBeforeSpaceProps.Any())
                      {
                        paraBeforeSpaceTwips = tcParaBeforeSpaceProps.Max(s => double.Parse(s.Attribute(nsW.before).Value));
                      }
                      if (tcParaAfterSpaceProps.Any())
                      {
                        paraAfterSpaceTwips = tcParaAfterSpaceProps.Max(s => double.Parse(s.Attribute(nsW.after).Value));
                      }
                    }
                  }

                  // add the space before and after the paragraph
                  paraHeightTwips += paraBeforeSpaceTwips + paraAfterSpaceTwips;

                  // get the run sizes in twips as well as the height for the paragraph
                  if (paraSpacingTwips != 0)
                  {
                    // with exact line spacing set use the line in twips
                    paraHeightTwips += paraSpacingTwips;
                  }
                  else
                  {
                    // first get the paragraph mark run size
                    if (tcParaStyleProps != null)
                    {
                      // The tallest of three sources wins: the paragraph style, the paragraph-mark
                      // run properties and each run's properties. Each goes through
                      // GetStyleElement to its named style, and GetFontHeight returns 0 when the
                      // size or ascii font is missing.
                      paraFontHeightTwips = GetFontHeight(tcParaStyleProps, nsW);
                    }
                    // then add check whether the paragraph has any run properties
                    if (tcPara.Element(nsW.pPr) != null)
                    {
                      XElement tcParaMarkRunStyleProps = GetStyleElement(tcPara.Element(nsW.pPr).Element(nsW.rPr), xMainDoc, null, nsW.rStyle, styleCache, nsW);
                      if (tcParaMarkRunStyleProps != null)
                      {
                        double markRunSize = GetFontHeight(tcParaMarkRunStyleProps, nsW);
                        if (markRunSize > paraFontHeightTwips)
                        {
                          paraFontHeightTwips = markRunSize;
                        }
                      }
                    }
                    // then add the run fonts size 
                    foreach (XElement run in tcPara.Elements(nsW.r))
                    {
                      XElement runStyleProps = GetStyleElement(run.Element(nsW.rPr), xMainDoc, null, nsW.rStyle, styleCache, nsW);
                      if (runStyleProps != null)
                      {
                        double runSize = GetFontHeight(runStyleProps, nsW);
                        if (runSize > paraFontHeightTwips)
                        {
                          paraFontHeightTwips = runSize;
                        }
                      }
                    }

                    // use the default if no size was found
                    if (paraFontHeightTwips == 0)
                    {
                      // use defaults
                      paraFontHeightTwips = 229;
                    }
                    // Without exact line spacing only this font height counts toward the line,
                    // with 229 twips used when each source gave 0.
                    paraHeightTwips += paraFontHeightTwips;
                  }
                }
                if (paraHeightTwips > maxTableCellHeight)
                {
                  maxTableCellHeight = paraHeightTwips;
                }
              }
            }
            // add the max table cell height to the row height
            currRowML.heightTwips += rowTcMarLeftWidth + rowTcMarRightWidth + maxTableCellHeight;
          }
        }
      }

      return;
    }

    /// <summary>
    /// Returns twips for a run or paragraph properties element: the sz half-point value converted
    /// to points, multiplied by the FM_FACTOR metric for the ascii font, then converted to twips.
    /// It returns 0 when sz, its val, rFonts or the ascii attribute is missing, and callers read 0
    /// as no size found.
    /// </summary>
    private static double GetFontHeight(XElement elePr, nsW nsW)
    {
      double size = 0;
      XElement szEle = elePr.Element(nsW.sz);
      if (szEle != null)
      {
        XAttribute szAttr = szEle.Attribute(nsW.val);
        if (szAttr != null)
        {
          double tbCPtFS = MeasureConverter.HalfPointsToPoints(double.Parse(szAttr.Value));
          XElement fontEle = elePr.Element(nsW.rFonts);
          if (fontEle != null)
          {
            XAttribute fontAttr = fontEle.Attribute(nsW.ascii);
            if (fontAttr != null)
            {
              string tbCFontName = fontAttr.Value;
              size = MeasureConverter.PointsToTwips(tbCPtFS * GlobalVariables.Instance.FontMetric(tbCFontName, "FM_FACTOR"));
            }
          }
        }
      }

      return size;
    }

    /// <summary>
    /// Returns the first w:t of the first run of the first paragraph, or null when any of those is
    /// missing; later paragraphs and runs are not looked at.
    /// </summary>
    public static XElement GetTableCellContant(XElement eleTC, nsW nsW)
    {
      XElement ret = null;

      XElement eleTP = eleTC.Element(nsW.p);
      if (eleTP != null)
      {
        XElement eleTPR = eleTP.Element(nsW.r);
        if (eleTPR != null)
        {
          ret = eleTPR.Element(nsW.t);
        }
      }

      return ret;
    }

    /// <summary>
    /// Copies the first run's rPr into the first paragraph's pPr, so the paragraph mark keeps the
    /// run formatting after the text is blanked. A pPr is created at the front if needed. An
    /// existing paragraph-mark rPr is left untouched and nothing is merged into it, and new
    /// XElement makes a copy so the run keeps its own rPr.
    /// </summary>
    public static void MoveRunPropsToParaProps(XElement eleTC, nsW nsW)
    {
      // get table cell paragraphs, then get run properties
      XElement eleTP = eleTC.Element(nsW.p);
      if (eleTP != null)
      {
        XElement eleTPR = eleTP.Element(nsW.r);
        if (eleTPR != null)
        {
          XElement eleRunProps = eleTPR.Element(nsW.rPr);
          if (eleRunProps != null)
          {
            XElement elePrgrProps = eleTP.Element(nsW.pPr);
            if (elePrgrProps == null)
            {
              elePrgrProps = new XElement(nsW.pPr);
              eleTP.AddFirst(elePrgrProps);
            }
            XElement eleRunPprps = elePrgrProps.Element(nsW.rPr);
            if (eleRunPprps == null)
            {
              elePrgrProps.Add(new XElement(eleRunProps));
            }
          }
        }
      }
    }

    /// <summary>
    /// Estimates a heading's height in twips: top and bottom border weights in points are converted
    /// and added, then either the fixed height or the top and bottom indents plus line spacing. A
    /// non-fixed heading with IndTpTwips 60, IndBmTwips 40 and a non-single spacing of 300 gives
    /// 400 plus its borders.
    /// </summary>
    public static double CalcPrecedingHeadingHeight(DRAROVIOHeading drarovioHeading)
    {
      double height = 0;

      if (drarovioHeading.BRTop() != null)
      {
        height += MeasureConverter.PointsToTwips(drarovioHeading.BRTop().Wt);
      }

      if (drarovioHeading.BRBottom() != null)
      {
        height += MeasureConverter.PointsToTwips(drarovioHeading.BRBottom().Wt);
      }

      if (drarovioHeading.HtType == "Fixed")
      {
        height += drarovioHeading.HtTwips;
      }
      else
      {
        height += drarovioHeading.IndTpTwips + drarovioHeading.IndBmTwips;
        // Single spacing uses the font size times the FM_FACTOR metric for the font name; any
        // other type adds LnSpValTwips unchanged.
        if (drarovioHeading.LnSpType != "Single")
        {
          height += drarovioHeading.LnSpValTwips;
        }
        else
        {
          height += MeasureConverter.PointsToTwips(drarovioHeading.Font().FontSize * GlobalVariables.Instance.FontMetric(drarovioHeading.Font().FontName, "FM_FACTOR"));
        }
      }

      return height;
    }

    /// <summary>
    /// Groups the ML rows from ParseWordML into real rows and derives paging data in four passes:
    /// per style row, the last group header at each level; per ML row, the real row it joins; per
    /// real row, the assumed type, position in group and preceding header indexes; and last the
    /// canBreakBefore and willBreakBefore values. MLRows, StyleRows and GrpPBrBfr must be filled,
    /// and RealHeadersIdx must exist because it is appended to, not cleared.
    /// </summary>
    public static void FindRealGridRows(DRAROVIOGridStyle drarovioGridStyle, nsW nsW)
    {
      DRAROVIOGridRow currRealRow = null;
      string currentRowNum = null;
      string currRowKey = null;
      DRAROVIOGridRowStyle currentStyle = null;
      int realRowIdx = -1;
      string grpHTLevelFirstRow = null;

      // work out move before rows for each level
      int grpHTLvlSize = drarovioGridStyle.GrpPBrBfr.Count;
      // Group levels run from 1 to grpHTLvlSize, the number of GrpPBrBfr entries, and arrays
      // indexed by level use the level minus 1.
      if (grpHTLvlSize > 0)
      {
        string[] lastGroupHeaderRows = new string[grpHTLvlSize];
        // Walks style rows in the dictionary's enumeration order, keeping the last GroupHeader row
        // seen per level, and gives each style row a copy of that state. With three levels,
        // headers at level 1 on row 2 and level 2 on row 3 give later rows [2, 3, null] until a
        // new level 1 header clears the deeper entries.
        foreach (string styleRowNo in drarovioGridStyle.StyleRows.Keys)
        {
          DRAROVIOGridRowStyle rowStyle = drarovioGridStyle.StyleRows[styleRowNo];
          // work out the last used row for the current level
          if (rowStyle.rowType == "GroupHeader" || rowStyle.rowType == "GroupTotal")
          {
            // Group header and total rows record the latest style row whose groupHTLevelRow is 1;
            // before any such row this stays null.
            if (rowStyle.groupHTLevelRow == "1")
            {
              grpHTLevelFirstRow = styleRowNo;
            }
            rowStyle.groupHTLevelFirstRow = grpHTLevelFirstRow;
          }
          if (rowStyle.rowType == "GroupHeader")
          {
            // groupHTLevel must parse as an integer from 1 to grpHTLvlSize, or the parse or the
            // array access throws.
            int grpHTLvl = int.Parse(rowStyle.groupHTLevel);
            lastGroupHeaderRows[grpHTLvl - 1] = styleRowNo;
            for (int i = grpHTLvl + 1; i <= grpHTLvlSize; i++)
            {
              lastGroupHeaderRows[i - 1] = null;
            }
          }
          rowStyle.lastGroupHeaderRows = new string[grpHTLvlSize];
          for (int i = 1; i <= grpHTLvlSize; i++)
          {
            rowStyle.lastGroupHeaderRows[i - 1] = lastGroupHeaderRows[i - 1];
          }
        }
      }

      // work out break before, etc
      {
        // go through MLRows and find the real rows
        bool hideTopRowBrk = true;
        // tblSome[level-1] starts true and turns false once a real GroupHeader or GroupTotal row
        // of that level appears; level 1 is never cleared. hideTopRowBrk stays true only while no
        // Data real row has been seen anywhere in the table.
        bool[] tblSome = new bool[grpHTLvlSize];
        for (int gi = 0; gi < grpHTLvlSize; gi++)
        {
          tblSome[gi] = true;
        }
        // These three collections are rebuilt on each call.
        drarovioGridStyle.RealRows = new List<DRAROVIOGridRow>();
        drarovioGridStyle.MLRowsToHide = new List<int>();
        drarovioGridStyle.MLRowsMap = new Dictionary<int, int>();
        foreach (int mlRowNo in drarovioGridStyle.MLRows.Keys)
        {
          DRAROVIOGridRowML currRowML = drarovioGridStyle.MLRows[mlRowNo];
          // Every ML row must carry a drarovioRow that is a key in StyleRows, or this lookup throws.
          currentStyle = drarovioGridStyle.StyleRows[currRowML.drarovioRow];

          // check if we're got a different real row
          if (currRowML.drarovioRow != currentRowNum)
          {
            // A new real row starts only when the style's RowKey changes. Consecutive ML rows with
            // the same drarovioRow always join the current real row, and style rows that share a RowKey
            // merge into one real row. The first ML row always opens real row 0, because
            // realRowIdx starts at -1.
            if (currentStyle.RowKey() != currRowKey)
            {
              // new real row
              currRealRow = new DRAROVIOGridRow();
              // The new real row takes its type and group level from the style that opens it.
              drarovioGridStyle.RealRows.Add(currRealRow);
              currRealRow.rowType = currentStyle.rowType;
              currRealRow.grpHTLvl = currentStyle.groupHTLevel;
              currRowKey = currentStyle.RowKey();
              realRowIdx++;

              // add to list for header rows
              if (currentStyle.rowType == "Header")
              {
                // RealHeadersIdx lists the real-row indexes of Header rows, which HideHeaderRows
                // walks.
                drarovioGridStyle.RealHeadersIdx.Add(realRowIdx);
              }

              // Update First Data Row In Group Variable
              if (currentStyle.rowType == "Data")
              {
                // for first time initialisation for data rows (for se or chunking in grid loops)
                if (currentStyle.groupDataLevel != null)
                {
                  // the row has a distinct sub-group data which we can itself be a in-between first data row in group
                  currRealRow.firstDataRowInGroup = currentStyle.groupDataLevel;
                }
                else
                {
                  // if the data level is empty (or at the highest level), find  the first one before it
                  for (int si = int.Parse(currRowML.drarovioRow) - 1; si > 0 && currentStyle.recNo == drarovioGridStyle.StyleRows[si.ToString()].recNo; si--)
                  {
                    // With no groupDataLevel, the loop walks back through earlier style rows,
                    // whose keys must be decimal numbers, while recNo matches, overwriting the
                    // value at each step. It ends with the earliest matching row's value: for row
                    // 5 whose recNo matches rows 4 and 3 but not 2, the value comes from row 3.
                    currRealRow.firstDataRowInGroup = drarovioGridStyle.StyleRows[si.ToString()].groupDataLevel;
                  }
                }
              }

              // work out if all rows in the table (i.e. no headings)
              switch (currRealRow.rowType)
              {
                // A level that does not parse gives 0 and changes nothing; only levels above 1
                // mark tblSome false.
                case "GroupHeader":
                case "GroupTotal":
                  int grpHTLvl;
                  int.TryParse(currRealRow.grpHTLvl, out grpHTLvl);
                  if (grpHTLvl > 1)
                  {
                    tblSome[grpHTLvl - 1] = false;
                  }
                  break;
                case "Data":
                  hideTopRowBrk = false;
                  break;
              }
            }

            currentRowNum = currRowML.drarovioRow;
          }

          // add the current mlRow to the realRow group
          currRealRow.MLRows.Add(currRowML);
          // Each ML row keeps its own height entry, so a real row spanning two ML rows holds two
          // heights.
          currRealRow.heightTwips.Add(currRowML.heightTwips);
          currRealRow.AddStyleRow(currentStyle);

          // add rows mapping
          drarovioGridStyle.MLRowsMap.Add(mlRowNo, realRowIdx);

          // set current query row record number
          if (currentStyle.realRowIdx == -1)
          {
            // A style row's realRowIdx is set by its first ML row only.
            currentStyle.realRowIdx = realRowIdx;
          }

          // set group child level if set
          if (currRowML.drarovioGrpChLvl != null)
          {
            // The last ML row carrying a group child level decides the real row's GrpChLvl.
            currRealRow.GrpChLvl = currRowML.drarovioGrpChLvl;
          }
        }

        // loop the real rows and find various properties
        int recNoRows = 0;
        List<DRAROVIOGridRow> recs = new List<DRAROVIOGridRow>();
        foreach (DRAROVIOGridRow realRow in drarovioGridStyle.RealRows)
        {
          // Second pass: assumedRowType starts as the real type and may be changed to Data below.
          realRow.assumedRowType = realRow.rowType;

          // for those reports with no header rows, the group header and total rows
          // are treated as data rows
          if (hideTopRowBrk && (realRow.rowType == "GroupHeader" || realRow.rowType == "GroupTotal"))
          {
            // Only while the table has no Data row: a group row is treated as Data when no deeper
            // level has produced group rows. With two levels and only level 1 group rows,
            // tblSome[1] stays true and they all become Data; if level 2 rows exist, those become
            // Data and the level 1 rows keep their type.
            int grpHTLvl;
            int.TryParse(realRow.grpHTLvl, out grpHTLvl);
            bool allRowAreGrpHdr = true;
            for (int gi = grpHTLvlSize; gi > grpHTLvl; gi--)
            {
              if (!tblSome[gi - 1])
              {
                allRowAreGrpHdr = false;
                break;
              }
            }
            if (allRowAreGrpHdr)
            {
              realRow.assumedRowType = "Data";
            }
          }

          // save data rows
          if (realRow.assumedRowType == "Data")
          {
            // reset record no if this is the first record row (recNo = 1)
            if (realRow.GrpChLvl == "1")
            {
              // rowInGroup counts consecutive Data rows, restarting at 1 on a row whose GrpChLvl
              // is 1, and any non-Data row ends the run. For three Data rows before a total,
              // rowInGroup is 1, 2, 3 and rowInGroupRev becomes 3, 2, 1.
              recNoRows = 1;
            }
            else
            {
              recNoRows++;
            }

            // work out the row in the group
            realRow.rowInGroup = recNoRows;
            // save data rows in rec to work out reverse row in group later
            recs.Add(realRow);
          }
          else
          {
            // work out the reverse row in the group
            if (recNoRows > 0)
            {
              // rowInGroupRev is filled when the run ends, as recNoRows minus rowInGroup plus 1.
              foreach (DRAROVIOGridRow rec in recs)
              {
                rec.rowInGroupRev = recNoRows - rec.rowInGroup + 1;
              }
            }
            // reset variables
            recNoRows = 0;
            recs = new List<DRAROVIOGridRow>();
          }

          // work out preceeding to include headers with no data row
          realRow.realGroupHeadersIdx = new int[grpHTLvlSize];
          // Each level's entry is the real-row index of the last group header at that level, as
          // recorded on the real row's first style row, or -1 when there is none.
          for (int li = 1; li <= grpHTLvlSize; li++)
          {
            string lastRealGroupHeaderRow = realRow.StyleRows[0].lastGroupHeaderRows[li - 1];
            if (lastRealGroupHeaderRow != null)
            {
              DRAROVIOGridRowStyle grpHdrStyle = drarovioGridStyle.StyleRows[lastRealGroupHeaderRow];
              realRow.realGroupHeadersIdx[li - 1] = grpHdrStyle.realRowIdx;

              // if showing top row we need to assume preceeding row is a data row if
              // all preceeding group headers are also showing as data rows
              if (hideTopRowBrk)
              {
                // While the table has no Data row, an entry is also set to -1 unless some deeper
                // level has produced group rows, in line with the rows that were reassigned to
                // Data above.
                bool someGrpHdrsShowing = false;
                for (int gi = grpHTLvlSize; gi > li; gi--)
                {
                  if (!tblSome[gi - 1])
                  {
                    someGrpHdrsShowing = true;
                    break;
                  }
                }
                if (!someGrpHdrsShowing)
                {
                  realRow.realGroupHeadersIdx[li - 1] = -1;
                }
              }
            }
            else
            {
              realRow.realGroupHeadersIdx[li - 1] = -1;
            }
          }
        }
        // Closes the last run of Data rows at the end of the table.
        if (recNoRows > 0)
        {
          foreach (DRAROVIOGridRow rec in recs)
          {
            rec.rowInGroupRev = recNoRows - rec.rowInGroup + 1;
          }
        }


        // loop the rows to calc break before rules
        string lastAssumedType = "";
        // Final pass. Header and Total rows get -4 and GroupHeader and GroupTotal rows -3, a first
        // data row after a heading gets -2 and later data rows -1, and the cases handled below get
        // 0.
        string lastHeadingLvl = null;
        int realRowsCount = drarovioGridStyle.RealRows.Count;
        for (int i = 0; i < realRowsCount; i++) {
          DRAROVIOGridRow realRow = drarovioGridStyle.RealRows[i];
          switch (realRow.assumedRowType) {
            case "Header":
              realRow.canBreakBefore = -4;
              break;

            case "GroupHeader":
              realRow.canBreakBefore = -3;
              // allow grp header to break after certain row types
              if (lastAssumedType == "Data" || lastAssumedType == "GroupTotal") {
                // A group header directly after a Data or GroupTotal row, or after a group header
                // of the same level, gets 0 instead of -3.
                realRow.canBreakBefore = 0;
              }
              else if (lastAssumedType == "GroupHeader" && realRow.grpHTLvl == lastHeadingLvl) {
                realRow.canBreakBefore = 0;
              }
              // force row break before if set in excel
              if (drarovioGridStyle.GrpPBrBfr[realRow.grpHTLvl]) {
                // GrpPBrBfr must contain the level. When it is set, the walk back passes over
                // Header and Total rows and stops at the first Data or GroupTotal row; each
                // GroupHeader passed gets willBreakBefore and the current row's flag is cleared.
                // For Data, GH1, GH2 and then a flagged GH3, GH2 and GH1 end true and GH3 false.
                realRow.willBreakBefore = true;

                // find the previous used bookmarked row (not a new group header row)
                for (int pi = i - 1; pi >= 0; pi--) {
                  DRAROVIOGridRow preceedingRow = drarovioGridStyle.RealRows[pi];
                  switch (preceedingRow.assumedRowType) {
                    case "GroupHeader":
                      realRow.willBreakBefore = false;
                      preceedingRow.willBreakBefore = true;
                      break;
                    case "Data":
                    case "GroupTotal":
                      pi = -1;
                      break;
                  }
                }
              }
              // lastHeadingLvl follows the latest group header and is cleared by a GroupTotal.
              lastHeadingLvl = realRow.grpHTLvl;
              break;

            case "Data":
              // always break before if row in group is the first one
              if (realRow.rowInGroup == 1) {
                // don't break before if a data row follows a heading
                if (lastAssumedType == "GroupHeader" || lastAssumedType == "Header") {
                  // A first data row gets -2 after a heading and 0 elsewhere; later rows in the
                  // group get -1.
                  realRow.canBreakBefore = -2;
                }
                else {
                  realRow.canBreakBefore = 0;
                }
              }
              else {
                // otherwise allow a break before it
                realRow.canBreakBefore = -1;
              }

              // respect dataMinWindow setting
              if (!drarovioGridStyle.KpGrpsTgthr && realRow.rowInGroup > drarovioGridStyle.MinDtWdws && realRow.rowInGroupRev >= drarovioGridStyle.MinDtOrphs) {
                // Unless groups are kept together, a row far enough from both ends of its group
                // gets 0. With MinDtWdws 2 and MinDtOrphs 2 in a group of five, rows 3 and 4 get
                // 0, while rows 1, 2 and 5 keep their earlier codes.
                realRow.canBreakBefore = 0;
              }

              // the group sub-headings are kept with the next group:
              // make sure that data rows set the firstDataRowInGroup to first Heading in order to break correctly
              if (realRow.firstDataRowInGroup != null && realRow.firstDataRowInGroup != lastHeadingLvl && drarovioGridStyle.GrpPBrBfr[realRow.firstDataRowInGroup]) {
                // firstDataRowInGroup is used as a GrpPBrBfr key here. If it differs from the
                // latest heading level and that key is set, the row gets willBreakBefore and the
                // value is cleared so it is not applied again.
                realRow.willBreakBefore = true;
                realRow.firstDataRowInGroup = null;
              }
              break;
            case "GroupTotal":
              realRow.canBreakBefore = -3;
              // atleast allow break after data rows if no minimum needed
              if (!drarovioGridStyle.KpGrpsTgthr && lastAssumedType == "Data" && drarovioGridStyle.MinDtOrphs == 0) {
                // A GroupTotal gets 0 only when groups are not kept together, the row before is
                // Data and MinDtOrphs is 0.
                realRow.canBreakBefore = 0;
              }
              lastHeadingLvl = null;
              break;
            case "Total":
              realRow.canBreakBefore = -4;
              // atleast allow break after data rows if no minimum needed
              if (!drarovioGridStyle.KpGrpsTgthr && lastAssumedType == "Data" && drarovioGridStyle.MinDtOrphs == 0) {
                // Total rows follow the same rule as GroupTotal, starting from -4.
                realRow.canBreakBefore = 0;
              }
              break;
          }

          // save the last used row type
          lastAssumedType = realRow.assumedRowType;
        }
      }
    }

    /// <summary>
    /// For each real Header row, hides the ML rows of its style rows flagged HideIfGridPt1, and
    /// when not at page top also those flagged HideIfNotPgTop. FindRealGridRows must have filled
    /// RealHeadersIdx and RealRows, and hidden ML row numbers go to mlRowsHidden so ShowMLGridRow
    /// can reverse them.
    /// </summary>
    public static void HideHeaderRows(DRAROVIOGridStyle drarovioGridStyle, nsW nsW, bool isAtPageTop, List<int> mlRowsHidden)
    {
      DRAROVIOGridRow currRealRow;
      foreach (int realRowIdx in drarovioGridStyle.RealHeadersIdx)
      {
        currRealRow = drarovioGridStyle.RealRows[realRowIdx];
        foreach (DRAROVIOGridRowStyle rowStyle in currRealRow.StyleRows)
        {
          if (rowStyle.HideIfGridPt1 || (!isAtPageTop && rowStyle.HideIfNotPgTop))
          {
            HideGridRow(drarovioGridStyle, currRealRow, rowStyle.rowNo, mlRowsHidden, nsW);
          }
        }
      }
    }

    /// <summary>
    /// Walks real rows in order: Header rows are passed over, group header rows are hidden by their
    /// style flags, and the first row of any other type sets isAtPageTop false for the rest of the
    /// walk. So HideIfPgTop only applies to group headers before the first data, total or group
    /// total row, and the caller's own value is not changed.
    /// </summary>
    public static void HideInitialGroupHeaderRows(DRAROVIOGridStyle drarovioGridStyle, nsW nsW, bool isAtPageTop, List<int> mlRowsHidden)
    {
      foreach (DRAROVIOGridRow realRow in drarovioGridStyle.RealRows)
      {
        switch (realRow.rowType)
        {
          case "Header":
            break;
          case "GroupHeader":
            foreach (DRAROVIOGridRowStyle rowStyle in realRow.StyleRows)
            {
              if ((isAtPageTop && rowStyle.HideIfPgTop) || (!isAtPageTop && rowStyle.HideIfNotPgTop))
              {
                HideGridRow(drarovioGridStyle, realRow, rowStyle.rowNo, mlRowsHidden, nsW);
              }
            }
            break;
          default:
            isAtPageTop = false;
            break;
        }
      }
    }

    /// <summary>
    /// Hides each ML row of the real row whose drarovioRow equals styleRowNo and records it both in
    /// mlRowsHidden and in MLRowsToHide; ML rows of the real row's other style rows stay visible.
    /// </summary>
    public static void HideGridRow(DRAROVIOGridStyle drarovioGridStyle, DRAROVIOGridRow currRealRow, string styleRowNo, List<int> mlRowsHidden, nsW nsW)
    {
      foreach (DRAROVIOGridRowML currRowML in currRealRow.MLRows)
      {
        if (currRowML.drarovioRow == styleRowNo)
        {
          mlRowsHidden.Add(currRowML.mlRow);
          HideMLGridRow(currRowML, nsW);
          drarovioGridStyle.MLRowsToHide.Add(currRowML.mlRow);
        }
      }
    }

    /// <summary>
    /// Hides an ML row three ways: hidden in trPr, vanish on the paragraph mark and on each direct
    /// run of the cell paragraphs, and the six tblPrEx borders set to none. Missing containers are
    /// created, and each call adds another hidden and vanish element even when one is present.
    /// </summary>
    public static void HideMLGridRow(DRAROVIOGridRowML currRowML, nsW nsW)
    {

      // hide row properties
      XElement eleTableRowProps = currRowML.eleTableRow.Element(nsW.trPr);
      if (eleTableRowProps == null)
      {
        eleTableRowProps = new XElement(nsW.trPr);
        currRowML.eleTableRow.AddFirst(eleTableRowProps);
      }
      eleTableRowProps.Add(new XElement(nsW.hidden));

      // get table cell paragraphs & runs & hide them too
      foreach (XElement tcPara in currRowML.eleTableRow.Elements(nsW.tc).Elements(nsW.p))
      {
        XElement tcPProps = tcPara.Element(nsW.pPr);
        if (tcPProps == null)
        {
          tcPProps = new XElement(nsW.pPr);
          tcPara.AddFirst(tcPProps);
        }
        XElement tcPRProps = tcPProps.Element(nsW.rPr);
        if (tcPRProps == null)
        {
          tcPRProps = new XElement(nsW.rPr);
          tcPProps.Add(tcPRProps);
        }
        tcPRProps.Add(new XElement(nsW.vanish));
        foreach (XElement tcPRun in tcPara.Elements(nsW.r))
        {
          XElement tcRProps = tcPRun.Element(nsW.rPr);
          if (tcRProps == null)
          {
            tcRProps = new XElement(nsW.rPr);
            // A new run rPr goes first in the run, ahead of its content.
            tcPRun.AddFirst(tcRProps);
          }
          tcRProps.Add(new XElement(nsW.vanish));
        }
      }

      // hide table border properties
      XElement tableProps = currRowML.eleTableRow.Element(nsW.tblPrEx);
      if (tableProps == null)
      {
        tableProps = new XElement(nsW.tblPrEx);
        // trPr was created earlier also at the front, so a row lacking both ends with tblPrEx
        // before trPr, the order WordprocessingML uses for row children.
        currRowML.eleTableRow.AddFirst(tableProps);
      }
      XElement tablePBs = tableProps.Element(nsW.tblBorders);
      if (tablePBs == null)
      {
        tablePBs = new XElement(nsW.tblBorders);
        tableProps.Add(tablePBs);
      }
      XElement tablePB = tablePBs.Element(nsW.top);
      if (tablePB == null)
      {
        tablePB = new XElement(nsW.top);
        tablePBs.Add(tablePB);
      }
      // Each border is created if missing and its val set to none; any other attributes it has are
      // left as they are.
      if (tablePB.Attribute(nsW.val) == null)
      {
        tablePB.Add(new XAttribute(nsW.val, "none"));
      }
      else
      {
        tablePB.Attribute(nsW.val).Value = "none";
      }
      tablePB = tablePBs.Element(nsW.start);
      if (tablePB == null)
      {
        tablePB = new XElement(nsW.start);
        tablePBs.Add(tablePB);
      }
      if (tablePB.Attribute(nsW.val) == null)
      {
        tablePB.Add(new XAttribute(nsW.val, "none"));
      }
      else
      {
        tablePB.Attribute(nsW.val).Value = "none";
      }
      tablePB = tablePBs.Element(nsW.bottom);
      if (tablePB == null)
      {
        tablePB = new XElement(nsW.bottom);
        tablePBs.Add(tablePB);
      }
      if (tablePB.Attribute(nsW.val) == null)
      {
        tablePB.Add(new XAttribute(nsW.val, "none"));
      }
      else
      {
        tablePB.Attribute(nsW.val).Value = "none";
      }
      tablePB = tablePBs.Element(nsW.end);
      if (tablePB == null)
      {
        tablePB = new XElement(nsW.end);
        tablePBs.Add(tablePB);
      }
      if (tablePB.Attribute(nsW.val) == null)
      {
        tablePB.Add(new XAttribute(nsW.val, "none"));
      }
      else
      {
        tablePB.Attribute(nsW.val).Value = "none";
      }
      tablePB = tablePBs.Element(nsW.insideH);
      if (tablePB == null)
      {
        tablePB = new XElement(nsW.insideH);
        tablePBs.Add(tablePB);
      }
      if (tablePB.Attribute(nsW.val) == null)
      {
        tablePB.Add(new XAttribute(nsW.val, "none"));
      }
      else
      {
        tablePB.Attribute(nsW.val).Value = "none";
      }
      tablePB = tablePBs.Element(nsW.insideV);
      if (tablePB == null)
      {
        tablePB = new XElement(nsW.insideV);
        tablePBs.Add(tablePB);
      }
      if (tablePB.Attribute(nsW.val) == null)
      {
        tablePB.Add(new XAttribute(nsW.val, "none"));
      }
      else
      {
        tablePB.Attribute(nsW.val).Value = "none";
      }
    }

    /// <summary>
    /// Reverses HideMLGridRow's hidden and vanish markers for the listed ML rows, removing hidden
    /// from trPr and vanish from paragraph-mark and run properties. Each number must be a key in
    /// MLRows, and MLRowsToHide is not changed here.
    /// </summary>
    public static void ShowMLGridRow(DRAROVIOGridStyle drarovioGridStyle, List<int> mlRowsHidden, nsW nsW)
    {
      foreach (int mlHiddRow in mlRowsHidden)
      {
        // remove hidden from row properties
        drarovioGridStyle.MLRows[mlHiddRow].eleTableRow.Elements(nsW.trPr).Elements(nsW.hidden).Remove();
        // remove vanish from paragraph properties
        drarovioGridStyle.MLRows[mlHiddRow].eleTableRow.Elements(nsW.tc).Elements(nsW.p).Elements(nsW.pPr).Elements(nsW.rPr).Elements(nsW.vanish).Remove();
        // remove vanish from run properties
        drarovioGridStyle.MLRows[mlHiddRow].eleTableRow.Elements(nsW.tc).Elements(nsW.p).Elements(nsW.r).Elements(nsW.rPr).Elements(nsW.vanish).Remove();
      }
    }

    /// <summary>
    /// Removes each run in the table holding a pict, shape and imagedata whose src, compared in
    /// lower case, contains one of the three marker image names, then logs one warning naming the
    /// grid component. Runs without such images are untouched.
    /// </summary>
    public static void RemoveHTMLSpecialImages(XDocument xMainDoc, DRAROVIOComponent drarovioGridComp, nsW nsW)
    {
      // get table
      XElement eleAllRows = xMainDoc.Root.Element(nsW.tbl);

      // find runs holding the special page break and keep images
      List<XElement> runsDontRender = (from run in eleAllRows.Descendants(nsW.r)
                                       where run.Descendants(nsW.pict).Any()
                                       from pict in run.Descendants(nsW.pict)
                                       where pict.Descendants(nsW.shape).Any()
                                       from shape in pict.Descendants(nsW.shape)
                                       where shape.Descendants(nsW.imagedata).Any()
                                       from imagedata in shape.Descendants(nsW.imagedata)
                                       where imagedata.Attributes(nsW.src).Any() &&
                                       (imagedata.Attribute(nsW.src).Value.ToLower().Contains("insert_pagebreak.gif") ||
                                        imagedata.Attribute(nsW.src).Value.ToLower().Contains("keepwithnext.gif") ||
                                        imagedata.Attribute(nsW.src).Value.ToLower().Contains("keeptogether.gif"))
                                       select run)
                                     .ToList();

      // get and remove all these images
      if (runsDontRender != null && runsDontRender.Count > 0)
      {
        // ToList above has already gathered the matches, so removing runs does not interrupt the
        // query.
        runsDontRender.ForEach(imgEle => imgEle.Remove());
        if (log.IsWarnEnabled) log.WarnFormat("The grid component [{0}] have one of the special non-renderable images (insert_pagebreak.gif, keepwithnext.gif, keeptogether.gif) in one of its HTML commentary.", drarovioGridComp.Name);
      }
    }

    /// <summary>
    /// Turns each footnote marker image in the table into a footnote object and a placeholder run.
    /// For each pict whose first shape's imagedata src contains the marker name, the shape's alt
    /// text is URL-decoded as UTF-8, parsed into a DRAROVIOFootnote positioned by row and cell,
    /// given a new UID and added to Footnotes. A run holding the placeholder text goes after the
    /// pict's parent, and the parents are removed after the loop.
    /// </summary>
    public static void ExtractHTMLFootnotes(XDocument xMainDoc, DRAROVIOGridStyle drarovioGridStyle, ReportDetails reportDetails, nsW nsW)
    {
      // get table
      XElement eleAllRows = xMainDoc.Root.Element(nsW.tbl);

      // find the footnote images
      List<XElement> ftntPictures = (from pict in eleAllRows.Descendants(nsW.pict)
                                     where pict.Elements(nsW.shape).Elements(nsW.imagedata).Attributes(nsW.src).Any() &&
                                           pict.Element(nsW.shape).Element(nsW.imagedata).Attribute(nsW.src).Value.Contains("vrsfootnote.gif")
                                     select pict)
                                    .ToList();

      // extract footnote text
      List<XElement> eleFoimgPs = new List<XElement>();
      foreach (XElement foimg in ftntPictures)
      {
        // get row & col markers
        XElement eleTableRow = foimg.Ancestors(nsW.tr).First();
        // First on Ancestors gives the nearest enclosing row and cell, so the pict must sit inside
        // both. Positions are 1-based among siblings: the second cell of the third row gives row
        // 3, column 2.
        XElement eleTableCell = foimg.Ancestors(nsW.tc).First();
        int rwNo = eleTableRow.ElementsBeforeSelf(nsW.tr).Count() + 1;
        int cmNo = eleTableCell.ElementsBeforeSelf(nsW.tc).Count() + 1;

        // get footnote xml from alt
        string foAlt = HttpUtility.UrlDecode(foimg.Element(nsW.shape).Attribute(nsW.alt).Value , Encoding.UTF8);
        // The shape must carry an alt attribute.
        DRAROVIOFootnote drarovioFootnote = new DRAROVIOFootnote((RDObject)null, rwNo.ToString(), cmNo.ToString(), true);
        MemoryStream footnoteStream = new MemoryStream(Encoding.UTF8.GetBytes(foAlt));
        WRSXMLParser.ParseXML(footnoteStream, drarovioFootnote);

        // assign new uid to the footer
        drarovioFootnote.UID = reportDetails.GetUId();
        drarovioGridStyle.Footnotes.Add(drarovioFootnote);

        // replace images with place holders
        XElement paragraph = foimg.Parent;
        // Each parent stays in the tree until after the loop, then is removed, leaving only the
        // placeholder run in its place.
        eleFoimgPs.Add(paragraph);
        // change image with place holder (w,f,x,r,t)
        paragraph.AddAfterSelf(new XElement(nsW.r, new XElement(nsW.t, "{FFNN" + drarovioFootnote.UID + "}")));
      }
      // remove all images
      eleFoimgPs.Remove();
    }

    /// <summary>
    /// Maps the two supported 2003 text-flow values to their 2006 names; any other input, including
    /// null, returns an empty string.
    /// </summary>
    public static string ConvertTextDirection(string inDir)
    {
      string wmlDir = "";

      switch (inDir)
      {
        case "bt-lr":
          wmlDir = "btLr";
          break;
        case "tb-rl":
          wmlDir = "tbRl";
          break;
      }

      return wmlDir;
    }

    /// <summary>
    /// Inserts eleNewChild by the pPrList enum value of its local name: before the first existing
    /// child whose value is equal or greater, replacing that child when equal, or at the end when
    /// none is. Every existing child and the new one must be pPrList names, or Enum.Parse throws.
    /// With children at values 2 and 7, a new child at 4 lands between them.
    /// </summary>
    public static void AddChildElement(XElement eleParent, XElement eleNewChild)
    {
      if (eleParent.HasElements)
      {
        int newValue = (int)Enum.Parse(typeof(pPrList), eleNewChild.Name.LocalName);
        bool isElementAdded = false;
        foreach (XElement e in eleParent.Elements())
        {
          int value = (int)Enum.Parse(typeof(pPrList), e.Name.LocalName);
          if (value >= newValue)
          {
            e.AddBeforeSelf(eleNewChild);
            if (value == newValue)
            {
              e.Remove();
            }
            isElementAdded = true;
            break;
          }
        }

        if (!isElementAdded)
        {
          eleParent.Add(eleNewChild);
        }
      }
      else
      {
        eleParent.Add(eleNewChild);
      }
    }

    /// <summary>
    /// Replaces the ascii font of each rFonts in the main document with the name RDOStyle.SwapFont
    /// gives, and copies that name to h_ansi, cs and eastAsia, adding any that are missing. For
    /// WORD2010 or PDF output it then applies per-tenancy typography settings looked up by the
    /// ascii name from before the swap. Each rFonts must carry an ascii attribute.
    /// </summary>
    public static void UpdateFontSettings(XDocument xMainDoc, ReportDetails reportDetails, nsW nsW)
    {
      // get font settings from the global file for Dual Style
      //-----------------------------------------

      // Find elements for the font values
      List<XElement> fontEles = xMainDoc.Root.Descendants(nsW.rFonts).ToList();
      // ToList captures the set of rFonts before any attribute is changed.
      foreach (XElement fontEle in fontEles)
      {
        XAttribute asciiFontNameAttr = fontEle.Attribute(nsW.ascii);
        XAttribute hAnsiFontNameAttr = fontEle.Attribute(nsW.h_ansi);
        XAttribute csFontNameAttr = fontEle.Attribute(nsW.cs);
        XAttribute eastAsiaFontNameAttr = fontEle.Attribute(nsW.eastAsia);

        string ascii = asciiFontNameAttr.Value;
        string font = reportDetails.RDOStyle.SwapFont(ascii);

        // If [ space is found on the name remove that section
        if (font.Contains('['))
        {
          // Everything from the first [ onward is dropped and the rest trimmed, so a swapped name
          // of Name [Tag] becomes Name.
          font = font.Remove(font.IndexOf('[')).Trim();
        }

        asciiFontNameAttr.Value = font;
        if (hAnsiFontNameAttr != null)
        {
          // The copy is written under the hyphenated h_ansi name, not hAnsi.
          hAnsiFontNameAttr.Value = asciiFontNameAttr.Value;
        }
        else
        {
          fontEle.Add(new XAttribute(nsW.h_ansi, asciiFontNameAttr.Value));
        }
        if (csFontNameAttr != null)
        {
          csFontNameAttr.Value = asciiFontNameAttr.Value;
        }
        else
        {
          fontEle.Add(new XAttribute(nsW.cs, asciiFontNameAttr.Value));
        }
        if (eastAsiaFontNameAttr != null)
        {
          eastAsiaFontNameAttr.Value = asciiFontNameAttr.Value;
        }
        else
        {
          fontEle.Add(new XAttribute(nsW.eastAsia, asciiFontNameAttr.Value));
        }

        // Settings apply when the output, preliminary or final format is WORD2010, or the final
        // format is PDF.
        if (reportDetails.OutputFormat == "WORD2010" || reportDetails.PreliminaryOutputFormat == "WORD2010"
          || reportDetails.FinalOutputFormat == "WORD2010" || reportDetails.FinalOutputFormat == "PDF")
        {
          // Looked up with the ascii name from before the swap, so the settings follow the
          // document's own font choice.
          var wordML2010Settings = ConfigurationHelper.GetFontSetting(reportDetails.TenancyCd, ascii);
          if (wordML2010Settings != null && wordML2010Settings.Count > 0)
          {
            if (wordML2010Settings.ContainsKey("Ligatures"))
            {
              // The setting text is matched case-insensitively against the Open XML SDK Office
              // 2010 enum, which throws on an unknown name, and the enum name is written in lower
              // case. The element is looked up among all descendants of the rFonts parent and
              // appended to that parent when missing.
              var ligaturesValue = ((DocumentFormat.OpenXml.Office2010.Word.LigaturesValues)Enum.Parse(typeof(DocumentFormat.OpenXml.Office2010.Word.LigaturesValues), wordML2010Settings["Ligatures"], true)).ToString().ToLower();
              var ligatures = fontEle.Parent.Descendants(nsW.ligatures).FirstOrNull();
              if (ligatures == null)
              {
                ligatures = new XElement(nsW.ligatures);
                fontEle.Parent.Add(ligatures);
              }
              var val14 = ligatures.Attribute(nsW.val14);
              if (val14 == null)
              {
                ligatures.Add(new XAttribute(nsW.val14, ligaturesValue));
              }
              else
              {
                val14.Value = ligaturesValue;
              }
            }

            if (wordML2010Settings.ContainsKey("NumberForms"))
            {
              // Number forms follow the same parse, lower-case and find-or-append pattern.
              var numFormValue = ((DocumentFormat.OpenXml.Office2010.Word.NumberFormValues)Enum.Parse(typeof(DocumentFormat.OpenXml.Office2010.Word.NumberFormValues), wordML2010Settings["NumberForms"], true)).ToString().ToLower();
              var numForm = fontEle.Parent.Descendants(nsW.numForm).FirstOrNull();
              if (numForm == null)
              {
                numForm = new XElement(nsW.numForm);
                fontEle.Parent.Add(numForm);
              }
              var val14 = numForm.Attribute(nsW.val14);
              if (val14 == null)
              {
                numForm.Add(new XAttribute(nsW.val14, numFormValue));
              }
              else
              {
                val14.Value = numFormValue;
              }
            }

            if (wordML2010Settings.ContainsKey("NumberSpacing"))
            {
              // Number spacing follows the same pattern.
              var numSpacingValue = ((DocumentFormat.OpenXml.Office2010.Word.NumberSpacingValues)Enum.Parse(typeof(DocumentFormat.OpenXml.Office2010.Word.NumberSpacingValues), wordML2010Settings["NumberSpacing"], true)).ToString().ToLower();
              var numSpacing = fontEle.Parent.Descendants(nsW.numSpacing).FirstOrNull();
              if (numSpacing == null)
              {
                numSpacing = new XElement(nsW.numSpacing);
                fontEle.Parent.Add(numSpacing);
              }
              var val14 = numSpacing.Attribute(nsW.val14);
              if (val14 == null)
              {
                numSpacing.Add(new XAttribute(nsW.val14, numSpacingValue));
              }
              else
              {
                val14.Value = numSpacingValue;
              }
            }

            // StylisticSets is skipped when its value is Default. Otherwise the lower-cased value
            // is set as id14 on the first styleSet, which is created and appended to stylisticSets
            // when it was missing.
            if (wordML2010Settings.ContainsKey("StylisticSets") && !wordML2010Settings["StylisticSets"].Equals("Default"))
            {
              var styleSetValue = wordML2010Settings["StylisticSets"].ToLower();
              var styleSets = fontEle.Parent.Descendants(nsW.stylisticSets).FirstOrNull();
              if (styleSets == null)
              {
                styleSets = new XElement(nsW.stylisticSets);
                fontEle.Parent.Add(styleSets);
              }
              var styleSet = styleSets.Descendants(nsW.styleSet).FirstOrNull();
              if (styleSet == null)
              {
                styleSet = new XElement(nsW.styleSet);
              }
              var id14 = styleSet.Attribute(nsW.id14);
              if (id14 == null)
              {
                styleSet.Add(new XAttribute(nsW.id14, styleSetValue));
                styleSets.Add(styleSet);
              }
              else
              {
                id14.Value = styleSetValue;
              }
            }
          }
        }
      }
    }
  }
}
