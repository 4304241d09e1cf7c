/*
 * Writes a report's data sources straight to one XML or CSV file, so the final conversion step
 * only copies the input path to the output path. Both writers walk RDOData.DataSourceList in
 * order, match each source to a style component by Id, skip sources with no match or whose
 * component is a table of contents, and write each row's values by column position. While writing,
 * both also raise the report-level HasWarnings and HasCautions flags from each source's warnings
 * and its component's cautions, so those flags are complete only after CreateReportDocument
 * returns.
 */
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Domain.DS;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Utility;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace JalriNia.Helper
{
    public class CSVXMLReportRenderer : AbstractReportRenderer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public CSVXMLReportRenderer(ReportDetails reportDetails)
            : base(reportDetails)
        {

        }

        /// <summary>
        /// Only an exact, case-sensitive FinalOutputFormat of "XML" produces XML; any other value,
        /// including null, produces CSV. The sectionNo, replaceVars, dao and msApps arguments are
        /// not used, and the method returns null rather than a render log.
        /// </summary>
        public override RenderLogHelper.RenderLog CreateReportDocument(string reportFilePath, int sectionNo, bool replaceVars, GeneralDAO dao, OfficeApps msApps)
        {
            if (_reportDetails.FinalOutputFormat == "XML")
            {
                GenerateXML(reportFilePath);
            }
            else
            {
                GenerateCSV(reportFilePath);
            }

            return null;
        }

        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, GeneralDAO dao)
        {
            // No conversion happens for these formats: the file already written is the finished
            // output, so OutFilePath is simply set to InFilePath.
            _reportDetails.OutFilePath = _reportDetails.InFilePath;
        }

        /// <summary>
        /// Layout: a DRAROVIODataXML root, one Data element per component with compid, one Record per
        /// row with id, one element per column.
        /// </summary>
        private void GenerateXML(string reportFilePath)
        {
            // Example: a source with CompId 7 and one row with id 1 and columns Name and Qty
            // yields <DRAROVIODataXML><Data compid="7"><Record
            // id="1"><Name>…</Name><Qty>…</Qty></Record></Data></DRAROVIODataXML>.
            XElement rootEl = new XElement("DRAROVIODataXML");
            XDocument xDoc = new XDocument(rootEl);


            foreach (DRAROVIODataSource drarovioDataSrc in _reportDetails.RDOData.DataSourceList)
            {
                // First component whose Id equals the source's CompId; a source without one writes
                // nothing and raises no flags.
                var currComp = _reportDetails.RDOStyle.Components.Where(c => c.Id == drarovioDataSrc.CompId).FirstOrDefault();

                if (currComp != null)
                {
                    if (currComp.Type != "TableOfContents" && currComp.Type != "TOC")
                    {
                        XElement compDataEl = new XElement("Data",
                                                          new XAttribute("compid", drarovioDataSrc.CompId)
                                              );
                        rootEl.Add(compDataEl);

                        foreach (DRAROVIODataRow drarovioDataRow in drarovioDataSrc.RowList)
                        {
                            XElement dataRowEl = new XElement("Record",
                                                    new XAttribute("id", drarovioDataRow.id)

                                                );
                            compDataEl.Add(dataRowEl);

                            // Values are read by position, so the n-th entry of ColumnList must
                            // line up with the n-th value of each row; a null value becomes an
                            // empty element.
                            int colCounter = 0;

                            foreach (DRAROVIODataColumn drarovioDataCol in drarovioDataSrc.ColumnList)
                            {
                                string colVal = drarovioDataRow.OrigValue(colCounter) ?? "";
                                string elName = drarovioDataCol.Name.Trim();
                                // XElement throws for a name that is not a valid XML name, so
                                // column names are trimmed and passed through ToXmlName first.
                                elName = elName.ToXmlName();

                                XElement fieldDataEl;

                                // Non-empty string and html values go into CDATA so their markup
                                // stays literal text; empty values and other data types become
                                // ordinary escaped element text.
                                if (colVal != "" && (drarovioDataCol.DataType == "string" || drarovioDataCol.DataType == "html"))
                                {
                                    fieldDataEl = new XElement(elName, new XCData(colVal));
                                }
                                else
                                {
                                    fieldDataEl = new XElement(elName, colVal);
                                }

                                dataRowEl.Add(fieldDataEl);

                                colCounter++;
                            }
                        }

                        // HasWarnings is raised unless every warning is a "Data doesn't exist."
                        // message hidden by the grid's own no-data text. The loop skips hidden
                        // messages and stops at the first other warning, so warnings ["Data
                        // doesn't exist.", "Timeout"] on such a grid still raise the flag through
                        // the second entry.
                        if (drarovioDataSrc.HasWarnings && drarovioDataSrc.Warnings != null && (drarovioDataSrc.Warnings.Count > 0))
                        {
                            bool hideDataMsg = false;

                            if (currComp.Type == "Grid")
                            {
                                // Assumes every Grid component carries a DRAROVIOGridStyle; any other
                                // style throws InvalidCastException.
                                DRAROVIOGridStyle drarovioCompSty = (DRAROVIOGridStyle)currComp.ComponentStyle;
                                if (drarovioCompSty.NoData != null && drarovioCompSty.NoData.ShwNoDt && drarovioCompSty.NoData.NoDtTxt != "")
                                {
                                    hideDataMsg = true;
                                }
                            }

                            foreach (var warning in drarovioDataSrc.Warnings)
                            {
                                if (warning.Contains("Data doesn't exist."))
                                {
                                    if (hideDataMsg)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        _reportDetails.HasWarnings = true;
                                    }
                                }
                                else
                                {
                                    _reportDetails.HasWarnings = true;
                                }

                                break;
                            }
                        }

                        // HasCautions is only ever set, never cleared, so one component with
                        // cautions marks the whole report; ComponentData must not be null here.
                        if (_reportDetails.HasCautions == false && currComp.ComponentData.HasCautions
                                && currComp.ComponentData.Cautions != null && currComp.ComponentData.Cautions.Count > 0)
                        {
                            _reportDetails.HasCautions = true;
                        }
                    }
                }
            }

            xDoc.Save(reportFilePath, SaveOptions.DisableFormatting);
        }

        // A field delimiter inside a value is doubled so the wrapped value stays one field.
        private string EscapeCSVValue(string value)
        {
            // When the configured delimiter converts to null or an empty string the value passes
            // through unchanged. Example: with a field delimiter of " the value 12"x becomes
            // 12""x, which GenerateCSV then writes as "12""x".
            string fieldDelim = Convert.ToString(_reportDetails.RDOStyle.CSVFieldDelimeter);
            if (string.IsNullOrEmpty(fieldDelim))
            {
                return value;
            }
            return value.Replace(fieldDelim, fieldDelim + fieldDelim);
        }

        private void GenerateCSV(string reportFilePath)
        {

            // The writer replaces any existing file at reportFilePath and is flushed and closed
            // when the using block ends.
            using (StreamWriter sw = new StreamWriter(reportFilePath))
            {

                foreach (DRAROVIODataSource drarovioDataSrc in _reportDetails.RDOData.DataSourceList)
                {
                    var currComp = _reportDetails.RDOStyle.Components.Where(c => c.Id == drarovioDataSrc.CompId).FirstOrDefault();

                    if (currComp != null)
                    {
                        if (currComp.Type != "TableOfContents" && currComp.Type != "TOC")
                        {
                            // Each component block then starts with a line such as "Header : 3"
                            // for a source with three rows.
                            if (_reportDetails.RDOStyle.CSVIncludeRowHeader)
                            {
                                sw.WriteLine("Header : " + drarovioDataSrc.RowList.Count);
                            }

                            try
                            {
                                // lastCol is compared by reference so the data delimiter goes
                                // between columns but not after the last one. It stays null for a
                                // source without columns, in which case the header line is blank
                                // and each data row holds only the row terminator.
                                DRAROVIODataColumn lastCol = null;
                                if (drarovioDataSrc.ColumnList.Count > 0)
                                {
                                    lastCol = drarovioDataSrc.ColumnList.Last();
                                }

                                if (_reportDetails.RDOStyle.CSVIncludeFieldHeaders)
                                {
                                    StringBuilder sbRow = new StringBuilder();

                                    foreach (DRAROVIODataColumn drarovioDataCol in drarovioDataSrc.ColumnList)
                                    {
                                        sbRow.Append(drarovioDataCol.Name);

                                        if (drarovioDataCol != lastCol)
                                        {
                                            sbRow.Append(_reportDetails.RDOStyle.CSVDataDelimeter);
                                        } else {
                                                    sbRow.Append(_reportDetails.RDOStyle.CSVRowTerminator);
                                        }
                                    }

                                    sw.WriteLine(sbRow.ToString());
                                }

                                // When the component asks for a no-data message, its rows are
                                // skipped and only the NoData text is written; a missing NoData
                                // setting throws inside the try and is logged by the catch below.
                                if (!currComp.showNoDataMsg)
                                {
                                    foreach (DRAROVIODataRow drarovioDataRow in drarovioDataSrc.RowList)
                                    {
                                        int colCounter = 0;
                                        StringBuilder sbRow = new StringBuilder();

                                        foreach (DRAROVIODataColumn drarovioDataCol in drarovioDataSrc.ColumnList)
                                        {
                                            // Each escaped value is wrapped on both sides in the
                                            // field delimiter. Example: field delimiter ", data
                                            // delimiter , and values a and b give "a","b" followed
                                            // by the row terminator, and WriteLine then adds a
                                            // newline.
                                            sbRow.Append(_reportDetails.RDOStyle.CSVFieldDelimeter);
                                            sbRow.Append(EscapeCSVValue(drarovioDataRow.OrigValue(colCounter) ?? ""));
                                            sbRow.Append(_reportDetails.RDOStyle.CSVFieldDelimeter);

                                            if (drarovioDataCol != lastCol)
                                            {
                                                sbRow.Append(_reportDetails.RDOStyle.CSVDataDelimeter);
                                            }

                                            colCounter++;
                                        }

                                        sbRow.Append(_reportDetails.RDOStyle.CSVRowTerminator);
                                        sw.WriteLine(sbRow.ToString());
                                    }
                                }
                                else
                                {
                                    //Display no data message
                                    StringBuilder sbRow = new StringBuilder();
                                    sbRow.Append(currComp.ComponentStyle.NoData.NoDtTxt);
                                    sw.WriteLine(sbRow.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while writing headers or rows abandons the rest of
                                // this source's output; lines already written stay in the file,
                                // and the warning and caution checks below still run.
                                log.Warn(string.Format("Error accessing data in [{0}] data source ", drarovioDataSrc.DSTName), ex);
                            }

                            if (drarovioDataSrc.HasWarnings && drarovioDataSrc.Warnings != null && (drarovioDataSrc.Warnings.Count > 0))
                            {
                                bool hideDataMsg = false;

                                if (currComp.Type == "Grid")
                                {
                                    // As in GenerateXML, a Grid component must carry a
                                    // DRAROVIOGridStyle; this cast sits outside the try above, so
                                    // a failure leaves GenerateCSV.
                                    DRAROVIOGridStyle drarovioCompSty = (DRAROVIOGridStyle)currComp.ComponentStyle;
                                    if (drarovioCompSty.NoData != null && drarovioCompSty.NoData.ShwNoDt && drarovioCompSty.NoData.NoDtTxt != "")
                                    {
                                        hideDataMsg = true;
                                    }
                                }

                                foreach (var warning in drarovioDataSrc.Warnings)
                                {
                                    if (warning.Contains("Data doesn't exist."))
                                    {
                                        if (hideDataMsg)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            _reportDetails.HasWarnings = true;
                                        }
                                    }
                                    else
                                    {
                                        _reportDetails.HasWarnings = true;
                                    }

                                    break;
                                }
                            }

                            if (_reportDetails.HasCautions == false && currComp.ComponentData.HasCautions
                                && currComp.ComponentData.Cautions != null && currComp.ComponentData.Cautions.Count > 0)
                            {
                                _reportDetails.HasCautions = true;
                            }

                        }
                    }
                }
            }
        }
    }
}
