/*
 * Base for report renderers: a concrete renderer supplies three steps (render the base report,
 * convert it to its final format, file it). It also offers a shared helper that turns a
 * PDF-metadata component's data into document keywords. The helper reads _reportDetails, so
 * derived constructors must assign it first.
 */
using System.Collections.Generic;
using System.Reflection;
using System;
using log4net;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Domain.DS;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.PDFConverter;
using JalriNia.Settings;


namespace JalriNia.Helper {
    public abstract class AbstractRenderer {
        protected List<string> _resourceCache = new List<string>();

        protected AbstractRenderer() {
        }

        public abstract void RenderBasicReport(GeneralDAO dao, OfficeApps msApps);
        public abstract void ConvertDocumentToFinalFormat(OfficeApps msApps, GeneralDAO dao);
        public abstract void FileReport(GeneralDAO dao);

        /// <summary>
        /// Returns true only when the component's data-set name starts with _PDFMETADATA (in any
        /// casing) and the final output format is PDF. A false result tells callers to treat the
        /// component as ordinary content.
        /// </summary>
        protected bool ProcessComponentPdfMetadataKeywords(DRAROVIOComponent drarovioComp) {
            if (drarovioComp != null 
                    && drarovioComp.ComponentData != null 
                    && drarovioComp.ComponentData.DSTName != null 
                    && (drarovioComp.ComponentData.DSTName.ToUpper().StartsWith("_PDFMETADATA", true, System.Globalization.CultureInfo.CurrentCulture))
                    && _reportDetails.FinalOutputFormat.ToUpper().Equals("PDF".ToUpper())
                ) {
                log.Info(string.Format("Processing PDF Metadata Component [{0}] of unknown type [{1}] in report [{2}]", drarovioComp.Name, drarovioComp.Type, _reportDetails));
                try {
                    var columns = drarovioComp.ComponentData.ColumnList;
                    var rows = drarovioComp.ComponentData.RowList;
                    columns.ForEach(delegate(DRAROVIODataColumn c) {
                        // Each column name becomes a keyword valued from the first row at that
                        // column's position. For example, columns [Title, Author] with first row
                        // ["Q3", "Ops"] add Title→Q3 and Author→Ops; later rows are ignored.
                        _reportDetails.Keywords.Add(c.Name, rows[0].Values[columns.IndexOf(c)]);
                    }
                    );
                    return true;
                }
                catch (System.Exception e) {
                    log.Error(string.Format("Error while processing PDF Metadata Component [{0}] of unknown type [{1}] in report [{2}]", drarovioComp.Name, drarovioComp.Type, _reportDetails), e);
                    return false;
                }
            }
            return false;
        }

        protected ReportDetails _reportDetails;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
