/*
 * Reads Style or Data XML node by node and passes each node to an RDObject. The object returned
 * from StartTag or EndTag becomes the target for the nodes that follow, so the variable moves
 * through a tree of domain objects as elements open and close. The two public entry points each
 * create a root object, run the shared loop and return that root. Parse failures are logged and
 * rethrown.
 */
using System;
using System.IO;
using log4net;
using System.Reflection;
using System.Xml;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Domain.DS;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Helper
{
    public static class WRSXMLParser
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parses Style XML stream into DRAROVIOReport object
        /// </summary>
        /// <param name="xmlStream">Style XML</param>
        /// <returns>DRAROVIOReport object containing document Style info</returns>
        public static DRAROVIOReport ParseStyleXML(Stream xmlStream)
        {
            log.Info("Starting parsing Style XML");

            // report keeps pointing at the root, because ParseXML reassigns only its own copy of
            // the parameter.
            DRAROVIOReport report = new DRAROVIOReport(null);
            ParseXML(xmlStream, report);

            log.Info("Finished parsing Style XML");
            return report;
        }

        /// <summary>
        /// Parses Data XML stream into DRAROVIODataSources object
        /// </summary>
        /// <param name="xmlStream">Data XML</param>
        /// <returns>DRAROVIODataSources object containing Data</returns>
        public static DRAROVIODataSources ParseDataXML(Stream xmlStream)
        {
            log.Info("Starting parsing Data XML");

            DRAROVIODataSources data = new DRAROVIODataSources(null);

            ParseXML(xmlStream, data);

            log.Info("Finished parsing Data XML");

            return data;
        }

        /// <summary>
        /// Generic method for parsing Style or Data XML
        /// </summary>
        /// <param name="xmlStream">XML Stream</param>
        /// <param name="rdo">Report object</param>
        public static void ParseXML(Stream xmlStream, RDObject rdo)
        {
            try
            {
                using (XmlTextReader oTextReader = new XmlTextReader(xmlStream))
                {
                    // With no resolver, DTDs and external entities are not fetched.
                    oTextReader.XmlResolver = null;
                    while (oTextReader.Read())
                    {
                        switch (oTextReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // The object returned here receives all text and end-tag events
                                // until another StartTag or EndTag replaces it.
                                rdo = rdo.StartTag(oTextReader);
                                break;
                            // XmlTextReader.Read does not stop on attribute nodes, so this case is
                            // never reached. Attributes can be read only from the reader passed to
                            // StartTag.
                            case XmlNodeType.Attribute:
                                //No specific handling, just collection in Properties
                                break;
                            // Whitespace nodes match no case and are skipped. Only real text
                            // reaches ValueTagParse.
                            case XmlNodeType.Text:
                                rdo.ValueTagParse(oTextReader.Value);
                                break;
                            // CDATA content is passed through the same call as plain text, so the
                            // two are not told apart.
                            case XmlNodeType.CDATA:
                                rdo.ValueTagParse(oTextReader.Value);
                                break;
                            // An empty element such as <a/> produces only an Element node and no
                            // EndElement, so EndTag is not called for it.
                            case XmlNodeType.EndElement:
                                rdo = rdo.EndTag(oTextReader.Name);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so the caller gets the failure and never a
                // partly filled object.
                log.Error("Error occurred parsing XML:" + ex.Message, ex);
                throw ex;
            }
        }
    }
}
