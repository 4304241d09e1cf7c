#define USE_MUTEX
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using System.Xml;
using System.Web;
using log4net;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using JalriNia.Domain.RD;
using JalriNia.Utility;
using JalriNia.Domain;
using JalriNia.Settings;

namespace JalriNia.Helper
{
    public static class ExcelTextHTMLHelper
    {
        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private static readonly Regex _RXNums = new Regex(@"\b[0-9]*\.?[0-9]+");

        public static void InsertHTML(string htmlText, DRAROVIOComponent drarovioTextComp, WorkbookPart partWorkbook, WorksheetPart partWorksheet, SheetData shtData, ref bool isFirst, ReportDetails reportDetails, List<string> resourceCache, Dictionary<string, ImagePart> imageParts, OfficeAutomation.OfficeApps msApps)
        {
            htmlText = htmlText.Trim();
            if (!htmlText.StartsWith("<html>", StringComparison.CurrentCultureIgnoreCase))
            {
                htmlText = @"<html>" + htmlText + @"</html>";
            }

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(htmlText);
            doc.OptionOutputAsXml = true;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                // The writer is closed before reading: ParseHTML closes the stream.
                using (XmlWriter writer = XmlWriter.Create(stream))
                    doc.Save(writer);
                stream.Position = 0;
                ParseHTML(stream, drarovioTextComp, partWorkbook, partWorksheet, shtData, ref isFirst, reportDetails, resourceCache, imageParts, msApps);
            }
        }

        /// <summary>
        /// Parse the HTML and update the SpreadsheetDoc accordingly
        /// </summary>
        private static void ParseHTML(Stream xmlStream, DRAROVIOComponent drarovioTextComp, WorkbookPart partWorkbook, WorksheetPart partWorksheet, SheetData shtData, ref bool isFirst, ReportDetails reportDetails, List<string> resourceCache, Dictionary<string, ImagePart> imageParts, OfficeAutomation.OfficeApps msApps)
        {
            DRAROVIOTextStyle drarovioTextStyle = drarovioTextComp.ComponentStyle as DRAROVIOTextStyle;
            DRAROVIOTextDefault drarovioDefault = drarovioTextStyle.Default;

            Stack<Cell> cellStack = new Stack<Cell>();
            Stack<RunProperties> rpStack = new Stack<RunProperties>();
            bool isListItem = false;

            //*************** Main Run Properties  ******************

            int fontId = reportDetails.RDOStyle.AddXLFont(drarovioDefault.Font);
            int fillId = reportDetails.RDOStyle.AddXLFill(drarovioDefault.Font);
            int cellFormatId = reportDetails.RDOStyle.AddXLCellFormat(fontId, fillId, -1, -1, drarovioDefault.Align, "", true);



            //*************** Shared String Item  ******************


            SharedStringItem sharedStringItem;
            if (isFirst)
            {
                sharedStringItem = CreateCell(partWorkbook, partWorksheet, shtData, cellFormatId, ref isFirst, reportDetails);
            }
            else
            {
                var lastRow = shtData.Elements<Row>().LastOrDefault();
                var cell = lastRow.Elements<Cell>().FirstOrDefault();

                int ssIdx = int.Parse(cell.CellValue.Text);

                sharedStringItem = partWorkbook.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().Where((s, index) => index == ssIdx).FirstOrDefault();
            }
            Run currRun = CreateRun(drarovioTextStyle);
            currRun = PushNewRun(rpStack, currRun.RunProperties);

            bool cellUsed = false;
            try
            {
                //Read the html
                using (XmlTextReader reader = new XmlTextReader(new StreamReader(xmlStream, System.Text.Encoding.Unicode)))
                {
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                StartTag(reader, ref sharedStringItem, ref currRun, ref isListItem, ref cellUsed, drarovioTextComp, rpStack, partWorkbook, shtData, cellFormatId, ref isFirst, reportDetails, resourceCache, imageParts, partWorksheet, msApps);
                                break;
                            case XmlNodeType.Text:
                            case XmlNodeType.CDATA:
                                ValueTag(reader.Value, sharedStringItem, currRun, ref isListItem, ref cellUsed, rpStack, drarovioTextStyle, reportDetails);
                                break;
                            case XmlNodeType.EndElement:
                                EndTag(reader.Name, ref currRun, ref isListItem, rpStack, ref sharedStringItem, ref cellUsed, partWorkbook, shtData, cellFormatId, ref isFirst, reportDetails, partWorksheet);
                                break;
                            case XmlNodeType.Attribute:  //Should not get here
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error occurred parsing HTML:" + ex.Message, ex);
                throw ex;
            }
            if (cellUsed)
            {
                CreateCell(partWorkbook, partWorksheet, shtData, cellFormatId, ref isFirst, reportDetails);
            }
        }

        private static void StartTag(XmlTextReader reader, ref SharedStringItem sharedStringItem, ref Run currRun, ref bool runUsed, ref bool cellUsed, DRAROVIOComponent drarovioTextComp, Stack<RunProperties> rpStack, WorkbookPart partWorkbook, SheetData shtData, int cellFormatId, ref bool isFirst, ReportDetails reportDetails, List<string> resourceCache, Dictionary<string, ImagePart> imageParts, WorksheetPart partWorksheet, OfficeAutomation.OfficeApps msApps)
        {
            DRAROVIOTextStyle drarovioTextStyle = drarovioTextComp.ComponentStyle as DRAROVIOTextStyle;
            string tag = reader.Name.ToLower();
            bool isEmptyElement = reader.IsEmptyElement;
            Dictionary<string, string> attributes = null;
            attributes = new Dictionary<string, string>();

            if (reader.HasAttributes)
            {
                for (int index = 0; index < reader.AttributeCount; index++)
                {
                    reader.MoveToAttribute(index);
                    if (!attributes.ContainsKey(reader.Name.ToLower()))
                    {
                        attributes.Add(reader.Name.ToLower(), reader.Value);
                    }
                }
                reader.MoveToElement();
            }

            switch (tag)
            {
                case "html":
                    if (isEmptyElement)
                    {
                        ValueTag(" ", sharedStringItem, currRun, ref runUsed, ref cellUsed, rpStack, drarovioTextStyle, reportDetails);
                        EndTag(tag, ref currRun, ref runUsed, rpStack, ref sharedStringItem, ref cellUsed, partWorkbook, shtData, cellFormatId, ref isFirst, reportDetails, partWorksheet);
                        return;
                    }
                    break;
                case "p":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    if (cellUsed) //This cell has been added to, create a new cell for the next paragraph
                    {
                        sharedStringItem = CreateCell(partWorkbook, partWorksheet, shtData, cellFormatId, ref isFirst, reportDetails);
                        cellUsed = false;
                    }
                    if (isEmptyElement)
                    {
                        ValueTag(" ", sharedStringItem, currRun, ref runUsed, ref cellUsed, rpStack, drarovioTextStyle, reportDetails);
                        EndTag(tag, ref currRun, ref runUsed, rpStack, ref sharedStringItem, ref cellUsed, partWorkbook, shtData, cellFormatId, ref isFirst, reportDetails, partWorksheet);
                        return;
                    }
                    break;
                case "img":
                    {
                        if (attributes.ContainsKey("src"))
                        {
                            string fullName = attributes["src"].Trim();
                            int pos = fullName.LastIndexOfAny(new char[] { '\\', '/' });
                            string fileName = (-1 == pos) ? fullName : fullName.Substring(pos + 1);
                            switch (fileName.ToLower())
                            {
                                case "keepwithnext.gif":
                                case "keeptogether.gif":
                                case "insert_fn.gif":
                                    //Do nothing as these are referenced in source rather than output
                                    break;
                                case "vrsfootnote.gif":
                                    string strFootNoteXML = System.Web.HttpUtility.UrlDecode(attributes["alt"], System.Text.Encoding.UTF8);
                                    strFootNoteXML = "<Footnote>" + strFootNoteXML.Replace("&#13;", "").Replace("&#10;", "") + "</Footnote>";
                                    DRAROVIOFootnote drarovioFootNote = new DRAROVIOFootnote(null);
                                    MemoryStream msFootNote = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(strFootNoteXML));
                                    WRSXMLParser.ParseXML(msFootNote, drarovioFootNote);
                                    drarovioFootNote.UID = reportDetails.GetUId();
                                    break;
                                case "insert_pagebreak.gif":  //Differs from page1.gif as this inserts an actual <BR> tag
                                    ValueTag("\n", sharedStringItem, currRun, ref runUsed, ref cellUsed, rpStack, drarovioTextStyle, reportDetails);
                                    break;
                                default:
                                    //otherwise it's assumed to be an "external(User) Image Replacement" and processed as such.
                                    bool isTemp;
                                    string stName = UtilityHelper.DownloadImageFile(reportDetails, fileName, resourceCache, msApps, out isTemp);
                                    if (stName.EndsWith("red.png"))
                                    {
                                        if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                                        {
                                            drarovioTextComp.AddNewError("File not found " + System.DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                                        }
                                        else
                                        {
                                            drarovioTextComp.AddNewError("Could not find image file " + fileName);
                                        }
                                    }
                                    FileInfo finInfo = new FileInfo(stName);
                                    fileName = finInfo.Name;

                                    //Image sizes
                                    long sizeX = 0;
                                    long sizeY = 0;
                                    bool usedCSSForSize = true;
                                    if (attributes.ContainsKey("width") && attributes.ContainsKey("height"))
                                    {
                                        //Retrieve the width
                                        Match m = _RXNums.Match(attributes["width"]);
                                        if (m.Success)
                                        {
                                            sizeX = (long)MeasureConverter.PixelsToEMU(double.Parse(m.Value));
                                        }
                                        else
                                        {
                                            usedCSSForSize = false;
                                        }

                                        //Retrieve height
                                        m = _RXNums.Match(attributes["height"]);
                                        if (m.Success)
                                        {
                                            sizeY = (long)MeasureConverter.PixelsToEMU(double.Parse(m.Value));
                                        }
                                        else
                                        {
                                            usedCSSForSize = false;
                                        }
                                        if ((sizeX <= 0) || (sizeY <= 0))
                                        {
                                            usedCSSForSize = false;
                                        }
                                    }
                                    else
                                    {
                                        usedCSSForSize = false;
                                    }

                                    if (!usedCSSForSize)
                                    {

#if USE_MUTEX
                                        lock (ThreadLockHelper.Instance.GetGlobalMutex()) //there is a possibility that another thread is holding a reference to this file
                                        {
#endif
                                            using (System.Drawing.Image i = new System.Drawing.Bitmap(stName))
                                            {
                                                sizeX = MeasureConverter.PixelsToEMU((int)i.Width, i.HorizontalResolution);
                                                sizeY = MeasureConverter.PixelsToEMU((int)i.Height, i.VerticalResolution);
                                            }

#if USE_MUTEX
                                        }
#endif
                                    }

                                    FileInfo fi = new FileInfo(stName);
                                    //The image will write over the currently started InlineStr, so we need to start a new cell
                                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                                    currRun = PopNewRun(rpStack);  //Cleanup the RunProperties

                                    runUsed = false;
                                    if (cellUsed) //This cell has been added to, create a new cell for the next paragraph
                                    {
                                        sharedStringItem = CreateCell(partWorkbook, partWorksheet, shtData, cellFormatId, ref isFirst, reportDetails);
                                        ValueTag("", sharedStringItem, currRun, ref runUsed, ref cellUsed, rpStack, drarovioTextStyle, reportDetails);
                                        currRun = PushNewRun(rpStack, currRun.RunProperties); //That run stays in this cell; the text after the image starts a new one
                                        currRun = PopNewRun(rpStack);
                                        runUsed = false;
                                        cellUsed = false;
                                    }
                                    SpreadsheetHelper.InsertImage(reportDetails.CurrrentXLRow, 1, sizeX, sizeY, fi.DirectoryName, fi.Name, partWorksheet, shtData, imageParts, reportDetails, true);
                                    sharedStringItem = CreateCell(partWorkbook, partWorksheet, shtData, cellFormatId, ref isFirst, reportDetails);
                                    cellUsed = false;
                                    break;
                            }
                        }
                    }
                    break;
                case "br":
                    ValueTag("\n", sharedStringItem, currRun, ref runUsed, ref cellUsed, rpStack, drarovioTextStyle, reportDetails);
                    break;
                case "li":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    if (cellUsed) //This cell has been added to, create a new cell for the next list item
                    {
                        sharedStringItem = CreateCell(partWorkbook, partWorksheet, shtData, cellFormatId, ref isFirst, reportDetails);
                        cellUsed = false;
                    }
                    ValueTag("- ", sharedStringItem, currRun, ref runUsed, ref cellUsed, rpStack, drarovioTextStyle, reportDetails);

                    break;
                case "hr":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    if (cellUsed) //This cell has been added to, create a new cell for the next list item
                    {
                        sharedStringItem = CreateCell(partWorkbook, partWorksheet, shtData, cellFormatId, ref isFirst, reportDetails);
                        cellUsed = false;
                    }
                    ValueTag("----------\n", sharedStringItem, currRun, ref runUsed, ref cellUsed, rpStack, drarovioTextStyle, reportDetails);
                    if (isEmptyElement)
                    {
                        EndTag(tag, ref currRun, ref runUsed, rpStack, ref sharedStringItem, ref cellUsed, partWorkbook, shtData, cellFormatId, ref isFirst, reportDetails, partWorksheet);
                        return;
                    }
                    break;
                case "strong":
                case "b":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    currRun.RunProperties.AppendChild(new Bold());
                    break;
                case "em":
                case "i":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    currRun.RunProperties.AppendChild(new Italic());
                    break;
                case "u":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    currRun.RunProperties.AppendChild(new Underline() { Val = UnderlineValues.Single });
                    break;
                case "strike":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    currRun.RunProperties.AppendChild(new Strike());
                    break;
                case "sup":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    currRun.RunProperties.AppendChild(new VerticalTextAlignment() { Val = VerticalAlignmentRunValues.Superscript });
                    break;
                case "sub":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    currRun.RunProperties.AppendChild(new VerticalTextAlignment() { Val = VerticalAlignmentRunValues.Subscript });
                    break;
                case "font":
                    currRun = PushNewRun(rpStack, currRun.RunProperties); //This is a new style on that will be started if need be
                    runUsed = false;
                    if (attributes.ContainsKey("size"))
                    {
                        currRun.RunProperties.AppendChild(new FontSize() { Val = double.Parse(ConfigurationHelper.GetFontSizeValue(reportDetails.TenancyCd, attributes["size"])) });
                    }
                    if (attributes.ContainsKey("face"))
                    {
                        string strFace = reportDetails.RDOStyle.SwapFont(attributes["face"]);
                        currRun.RunProperties.AppendChild(new RunFont() { Val = strFace });
                    }
                    if (attributes.ContainsKey("color"))
                    {
                        string colour = attributes["color"].ToUpper();
                        if (colour.StartsWith("#"))
                        {
                            colour = colour.Substring(1);
                        }
                        currRun.RunProperties.AppendChild(new Color() { Rgb = "FF" + colour });
                    }
                    break;
            }
        }

        private static void ValueTag(string value, SharedStringItem sharedStringItem, Run currRun, ref bool runUsed, ref bool cellUsed, Stack<RunProperties> rpStack, DRAROVIOTextStyle drarovioTextStyle, ReportDetails reportDetails)
        {

            cellUsed = true;

            if (!runUsed)
            {
                sharedStringItem.AppendChild(currRun);
                runUsed = true;
            }

            var spreadsheetText = sharedStringItem.Elements<Run>().Last().Text;
            if (spreadsheetText == null)
            {
                spreadsheetText = new Text() { Space = SpaceProcessingModeValues.Preserve };
                sharedStringItem.Elements<Run>().Last().Text = spreadsheetText;
            }
            spreadsheetText.Text += HtmlAgilityPack.HtmlEntity.DeEntitize(value);
        }

        private static void EndTag(string tag, ref Run currRun, ref bool runUsed, Stack<RunProperties> rpStack, ref SharedStringItem sharedStringItem, ref bool cellUsed, WorkbookPart partWorkbook, SheetData shtData, int cellFormatId, ref bool isFirst, ReportDetails reportDetails, WorksheetPart partWorksheet)
        {
            switch (tag)
            {
                case "strong":
                case "b":
                case "em":
                case "i":
                case "u":
                case "strike":
                case "sup":
                case "sub":
                case "font":
                    currRun = PopNewRun(rpStack);
                    runUsed = false;
                    break;
                case "p":
                case "hr":
                case "li":  //Handle the end of an list item
                    if (cellUsed)
                    {
                        sharedStringItem = CreateCell(partWorkbook, partWorksheet, shtData, cellFormatId, ref isFirst, reportDetails);
                        cellUsed = false;
                    }

                    currRun = PopNewRun(rpStack);
                    runUsed = false;
                    break;
            }
        }

        private static Run PushNewRun(Stack<RunProperties> rpStack, RunProperties runProps)
        {
            rpStack.Push(runProps.CloneNode(true) as RunProperties);

            return new Run { RunProperties = runProps.CloneNode(true) as RunProperties };
        }

        private static Run PopNewRun(Stack<RunProperties> rpStack)
        {
            return new Run { RunProperties = rpStack.Pop() };
        }

        public static SharedStringItem CreateCell(WorkbookPart partWorkbook, WorksheetPart partWorksheet, SheetData shtData, int cellFormatId, ref bool isFirst, ReportDetails reportDetails)
        {
            if (!isFirst)  //The first cell may be skipped
            {
                reportDetails.CurrrentXLRow++;
            }
            isFirst = false;

            Row r1 = shtData.AppendChild(new Row()
            {
                RowIndex = (uint)reportDetails.CurrrentXLRow,
                CustomHeight = false,
            });


            //Create the cell
            Cell cell = SpreadsheetHelper.InsertSingleCell(partWorksheet, "", r1, 1, 1, cellFormatId, "text");
            cell.StyleIndex = (UInt32)cellFormatId;
            cell.DataType = CellValues.SharedString;
            cell.CellValue = new CellValue();

            //Create an index and add it to the SS Table
            SharedStringItem ssii = new SharedStringItem();
            partWorkbook.SharedStringTablePart.SharedStringTable.AppendChild(ssii);

            cell.CellValue.Text = (partWorkbook.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().Count() - 1).ToString();  //Text value has to refer to an entry in the SS Table
            return ssii;
        }

        public static Run CreateRun(DRAROVIOTextStyle drarovioTextStyle)
        {
            DRAROVIOTextDefault drarovioDefault = drarovioTextStyle.Default;
            Run rXL = new Run();

            RunProperties firstRunProps = rXL.RunProperties = new RunProperties();

            if (drarovioDefault.Font.FontBold)
            {
                firstRunProps.AppendChild(new Bold());
            }

            if (drarovioDefault.Font.FontItalic)
            {
                firstRunProps.AppendChild(new Italic());
            }

            if (drarovioDefault.Font.FontUnderline)
            {
                firstRunProps.AppendChild(new Underline() { Val = UnderlineValues.Single });
            }

            if (drarovioDefault.Font.FontStrike)
            {
                firstRunProps.AppendChild(new Strike());
            }

            if (drarovioDefault.Font.FontSuperscript)
            {
                firstRunProps.AppendChild(new VerticalTextAlignment() { Val = VerticalAlignmentRunValues.Superscript });
            }
            else if (drarovioDefault.Font.FontSubscript)
            {
                firstRunProps.AppendChild(new VerticalTextAlignment() { Val = VerticalAlignmentRunValues.Subscript });
            }


            firstRunProps.AppendChild(new FontSize() { Val = Convert.ToDouble(drarovioDefault.Font.FontSize) });
            if (!drarovioDefault.Font.FontFore.A)
            {
                firstRunProps.AppendChild(new Color() { Rgb = "FF" + drarovioDefault.Font.FontFore.GetRGB() });
            }
            firstRunProps.AppendChild(new RunFont() { Val = drarovioDefault.Font.FontName });

            return rXL;
        }
    }
}
