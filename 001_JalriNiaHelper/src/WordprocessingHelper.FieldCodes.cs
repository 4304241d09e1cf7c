using System;
using System.IO;
using System.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing.Pictures;
using log4net;
using log4net.Config;

using JalriNia.Domain;
using JalriNia.Domain.Layout;

using JalriNia.Settings;

using JalriNia.Utility;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {

        /// <summary>
        /// Insert Table of Contents code.
        /// </summary>
        public static void InsertTCCode(Paragraph para, TOCEntry tocEntry, DocumentHolder docHolder)
        {
            // Entries from header, footer or other non-body regions are only queued on the holder
            // and nothing is written to the paragraph. A null holder is treated as body.
            if (docHolder != null && docHolder.RegionType != CommonConstants.RegionType.BODY)
            {
                docHolder.tocsNotFromBody.Add(tocEntry);
                return;
            }

            int tocEntryId = tocEntry.Level.Id;

            RunProperties rPr = null;
            // Field runs copy the last run's formatting without its run style. Each run gets its
            // own clone because an Open XML element can have only one parent.
            Run refRun = para.Elements<Run>().LastOrDefault();
            if (refRun != null && refRun.RunProperties != null)
            {
                rPr = refRun.RunProperties.CloneNode(true) as RunProperties;
                rPr.RunStyle = null;
            }
            // Insert TC Field
            para.AppendChild<Run>(new Run(new FieldChar() { FieldCharType = FieldCharValues.Begin })).RunProperties
                = rPr != null ? rPr.CloneNode(true) as RunProperties : null;

            // The TC code opens a quoted entry text here and stays open across the bookmarks and
            // text runs below. The run that follows the bookmark ends closes the quote and adds
            // the switches, giving e.g. ` TC  "Intro" \l 2  \n` for level 2 with a hidden page
            // number.
            para.AppendChild<Run>(new Run(new FieldCode() { Text = " TC  \"", Space = SpaceProcessingModeValues.Preserve })).RunProperties 
                = rPr != null ? rPr.CloneNode(true) as RunProperties : null;

            // Include Bookmark around entire TOC code
            para.AppendChild<BookmarkStart>(new BookmarkStart() {
                    Name = tocEntry.BookmarkText, 
                    Id = tocEntry.Id.ToString()
            });

            // The optional id bookmark is nested inside the outer bookmark. Its Id is the bookmark
            // text itself, and its end is written before the outer end so the two stay nested.
            if (tocEntry.TOCIdBookmark != null && tocEntry.TOCIdBookmark != "")
            {
                para.AppendChild<BookmarkStart>(new BookmarkStart() {
                    Name = tocEntry.TOCIdBookmark,
                    Id = tocEntry.TOCIdBookmark
                });
            }

            // Descriptive Topic Text
            para.AppendChild<Run>(new Run(new FieldCode()
            {
                Text = tocEntry.TOCTextOutput,
                Space = SpaceProcessingModeValues.Preserve

            })).RunProperties
                = rPr != null ? rPr.CloneNode(true) as RunProperties : null;

            if (tocEntry.TOCIdBookmark != null && tocEntry.TOCIdBookmark != "")
            {
                para.AppendChild<BookmarkEnd>(new BookmarkEnd() { Id = tocEntry.TOCIdBookmark });
            }

            // This Id must equal the one given to the BookmarkStart above, or the bookmark range
            // is left unclosed.
            para.AppendChild<BookmarkEnd>(new BookmarkEnd() { Id = tocEntry.Id.ToString() });

            // Insert TC Field
            para.AppendChild<Run>(new Run(
                                             new FieldCode() { Text = "\" " + "\\l " + tocEntryId + " " + ((tocEntry.HidePageNum==true)?" \\n":""), 
                                                 Space = SpaceProcessingModeValues.Preserve
                                             }
                                      ))
                                       .RunProperties = rPr != null ? rPr.CloneNode(true) as RunProperties : null;

            para.AppendChild<Run>(new Run(
                                              new FieldChar() { FieldCharType = FieldCharValues.End }
                                         ))
                                          .RunProperties = rPr != null ? rPr.CloneNode(true) as RunProperties : null;
        }

        

        /// <summary>
        /// Insert the PAGE code supported by WordprocessingML for the to the text content.
        /// This method will attempt to look up the parent footer if the methods are passed
        /// in a null value for the footer argument.
        /// </summary>
        /// <param name="currEle">a Run serving as the reference element.</param>
        /// <param name="pageCode">transient string representing the xref name & property.</param>
        /// <param name="defaultTxt">Defauft PAGE value.</param>
        /// <param name="reportDetails">Report run configuration.</param>
        /// <returns>an OpenXMLElement object as the reference point for subsequent element.</returns>
        public static Run InsertPAGECode(Run currEle, string pageCode, string defaultTxt, ReportDetails reportDetails)
        {

            // Every field inserter sets UpdateRefs. A null reportDetails skips only the flag, and
            // the field is still written.
            if (reportDetails != null)
            {
                reportDetails.UpdateRefs = true;
            }

            // defaultTxt is the visible result until Word recalculates the field. The last run of
            // the chain is returned so callers can keep appending after it.
            return currEle
                .AppendFieldChar(FieldCharValues.Begin)
                .AppendFieldCode(" " + pageCode + " \\* MERGEFORMAT ", SpaceProcessingModeValues.Preserve)
                .AppendFieldChar(FieldCharValues.Separate)
                .AppendFieldCode(defaultTxt, SpaceProcessingModeValues.Preserve)
                .AppendFieldChar(FieldCharValues.End);
        }


        /// <summary>
        /// Insert the PAGE code supported by WordprocessingML for the to the text content.
        /// This method will attempt to look up the parent footer if the methods are passed
        /// in a null value for the footer argument.
        /// </summary>
        /// <param name="currEle">a Run serving as the reference element.</param>
        /// <param name="secBookmark">bookmark marking the start of the section.</param>
        /// <param name="reportDetails">Report run configuration.</param>
        /// <returns>an OpenXMLElement object as the reference point for subsequent element.</returns>
        public static Run InsertSECTIONPAGECode(Run currEle, string secBookmark, ReportDetails reportDetails)
        {

            if (reportDetails != null)
            {
                reportDetails.UpdateRefs = true;
            }

            // Builds a nested formula field "= PAGE - PAGEREF"bm" + 1", so that page 12 in a
            // section whose bookmark sits on page 10 shows 12-10+1 = 3. There are three Begin and
            // three End markers, and they must stay balanced. The inner PAGE field has no
            // Separate, and the PAGEREF shows "0" until it is recalculated.
            return currEle                
                .AppendFieldChar(FieldCharValues.Begin)
                .AppendFieldCode("=", SpaceProcessingModeValues.Default)
                .AppendFieldChar(FieldCharValues.Begin)
                .AppendFieldCode(" PAGE  \\* MERGEFORMAT ", SpaceProcessingModeValues.Preserve)
                .AppendFieldChar(FieldCharValues.End)
                .AppendFieldCode("-", SpaceProcessingModeValues.Preserve)
                .AppendFieldChar(FieldCharValues.Begin)
                .AppendFieldCode("PAGEREF\"" + secBookmark + 
                    "\"\\h \\* MERGEFORMAT ", SpaceProcessingModeValues.Preserve)
                .AppendFieldChar(FieldCharValues.Separate)
                .AppendFieldCode("0", SpaceProcessingModeValues.Preserve)
                .AppendFieldChar(FieldCharValues.End)                
                .AppendFieldCode(" + 1 ", SpaceProcessingModeValues.Preserve)
                .AppendFieldChar(FieldCharValues.End);
        }



        /// <summary>
        /// Insert the NOTEREF code supported by WordprocessingML for the to the text content.
        /// </summary>
        /// <param name="para">the Paragraph the field is appended to.</param>
        /// <param name="refCd">Note reference code.</param>
        /// <param name="symbol">The symbol to use as the note link.</param>
        /// <param name="reportDetails">Report run configuration.</param>
        public static void InsertNOTEREFCode(Paragraph para, 
                                             string refCd, string symbol, ReportDetails reportDetails)
        {
            
            if (reportDetails != null)
            {
                reportDetails.UpdateRefs = true;
            }

            RunProperties rPr  = null;
            Run refRun = para.Elements<Run>().LastOrDefault();
            if (refRun != null && refRun.RunProperties != null)
            {
                rPr = refRun.RunProperties.CloneNode(true) as RunProperties;
                rPr.RunStyle = null;
            }
            // Insert PAGEREF Field
            para.AppendChild<Run>(new Run(new FieldChar() {FieldCharType = FieldCharValues.Begin}))
                .RunProperties = rPr != null ? rPr.CloneNode(true) as RunProperties : null;

            // With \h the reference is a hyperlink, and its shown result is the given symbol
            // rather than a note number.
            para.AppendChild<Run>(new Run(
                                             new FieldCode()
                                             {
                                                 Text = " NOTEREF " + refCd+ " \\h",
                                                 Space = SpaceProcessingModeValues.Preserve
                                             }))
                .RunProperties = rPr != null ? rPr.CloneNode(true) as RunProperties : null;

            para.AppendChild<Run>(new Run(new FieldChar() {FieldCharType = FieldCharValues.Separate}))
                .RunProperties = rPr != null ? rPr.CloneNode(true) as RunProperties : null;

            Run symbolRun = para.AppendChild<Run>(new Run());
            InsertText(symbolRun, symbol);
            symbolRun.RunProperties = rPr != null ? rPr.CloneNode(true) as RunProperties : null;

            para.AppendChild<Run>(new Run(new FieldChar() {FieldCharType = FieldCharValues.End}))
                .RunProperties = rPr != null ? rPr.CloneNode(true) as RunProperties : null;
        }




        /// <summary>
        /// Insert the PAGEREF code supported by WordprocessingML for the to the text content.
        /// This method will attempt to look up the parent footer if the methods are passed
        /// in a null value for the footer argument.
        /// </summary>
        /// <param name="currEle">a Run serving as the reference element.</param>
        /// <param name="bmCode">transient string representing the xref name & property.</param>
        /// <param name="reportDetails">Report run configuration.</param>
        /// <returns>an OpenXMLElement object as the reference point for subsequent element.</returns>
        public static Run InsertPAGEREFCode(Run currEle, string bmCode, ReportDetails reportDetails)
        {
            if (reportDetails != null)
            {
                reportDetails.UpdateRefs = true;
            }


            // Unlike the section form, the bookmark name is not quoted here, so bmCode must not
            // contain spaces.
            return currEle
                 .AppendFieldChar(FieldCharValues.Begin)
                 .AppendFieldCode(" PAGEREF " + bmCode + " \\h ", SpaceProcessingModeValues.Preserve)
                 .AppendFieldChar(FieldCharValues.Separate)
                 .AppendFieldCode("0", SpaceProcessingModeValues.Preserve)
                 .AppendFieldChar(FieldCharValues.End);
        }

        /// <summary>
        /// Insert the variable substitution supported by WordprocessingML for the to the text content.
        /// This method will attempt to look up the parent footer if the methods are passed
        /// in a null value for the footer argument.
        /// </summary>
        /// <param name="currEle">a Run serving as the reference element.</param>
        /// <param name="text">the substituted text.</param>
        /// <returns>an OpenXMLElement object as the reference point for subsequent element.</returns>
        public static Run InsertSubstitutedVariable(Run currEle, string text)
        {
            // The new run goes directly after currEle with a copy of its formatting. The clone is
            // needed because rPr is still attached to currEle.
            RunProperties rPr = null;
            if (currEle.RunProperties != null)
            {
                rPr = currEle.RunProperties;
            }

            currEle = currEle.InsertAfterSelf<Run>(new Run(
                                             new DocumentFormat.OpenXml.Wordprocessing.Text
                                                 {Text = text, Space=SpaceProcessingModeValues.Preserve}));
            if (rPr != null)
            {
                currEle.RunProperties = rPr.CloneNode(true) as RunProperties;
            }
            return currEle;
        }

        /// <summary>
        /// With wordCode, a Word format switch is appended to the field text and any other format
        /// leaves it unchanged. Without it, the number itself is converted.
        /// </summary>
        public static string GetFormattedPageNum(string pageNum, string format, 
                                                bool wordCode) 
        {
            string formattedPageNm = pageNum;
            if (wordCode)
            {
                switch(format) 
                {
                    case "0" :
                        formattedPageNm = pageNum + " \\* Arabic";
                        break;
                    case "i" :
                        formattedPageNm = pageNum + " \\* roman";
                        break;
                    case "I" :
                        formattedPageNm = pageNum + " \\* ROMAN";
                        break;
                    case "a" :
                        formattedPageNm = pageNum + " \\* alphabetic";
                        break;
                    case "A" :
                        formattedPageNm = pageNum + " \\* ALPHABETIC";
                        break;
                }
            } 
            else 
            {
                int pageNumInt;
                // A pageNum that is not an integer is returned unchanged, and no format check
                // happens.
                bool validNumInt = int.TryParse(pageNum, out pageNumInt);
                if (validNumInt)
                {
                    switch(format) 
                    {
                        case "0" :
                            // Arabic numbers are accepted only from 0 to 32766.
                            if (pageNumInt < 0 || pageNumInt > 32766)
                            {
                                throw new Exception("Arabic sequence number out of range: " + pageNum);
                            }
                            formattedPageNm = pageNumInt.ToString();
                            break;            
                        case "i" :
                        case "I" :
                            // Roman numerals are accepted only from 1 to 3999. The "I" format
                            // forces upper case, and "i" keeps the converter's output as is.
                            if (pageNumInt < 1 || pageNumInt > 3999)
                            {
                                throw new Exception("Roman numeral sequence number out of range: " + pageNum);
                            }
                            formattedPageNm = NumericConverter.ConvertToRomanNumerals(pageNumInt);
                            if (format.Equals("I"))
                            {
                                formattedPageNm = formattedPageNm.ToUpper();
                            }
                            break;
                        case "a" :
                        case "A" :
                            if (pageNumInt < 1 || pageNumInt > 26)
                            {
                                throw new Exception("Letter sequence number out of range: " + pageNum);
                            }
                            // 97 is 'a', so 1 gives "a", 3 gives "c" and 26 gives "z". Anything
                            // beyond 26 is rejected above instead of wrapping to "aa".
                            char pgNumChar = (char) (97 + (pageNumInt-1)) ;
                            formattedPageNm = pgNumChar.ToString();
                            if (format.Equals("A"))
                            {
                                formattedPageNm = formattedPageNm.ToUpper();
                            }
                            break;
                        // An empty format keeps pageNum exactly as given, e.g. "007" stays "007",
                        // while "0" gives "7". A null format falls to default and throws.
                        case "" :
                            break;
                        default:
                            throw new Exception("Invalid sequence format");
                    }
                }
            }
            return formattedPageNm;
        }


        /// <summary> 
        /// Insert Chunk from XML object stream.
        /// </summary>
        public static AltChunk InsertChunk(string filePath, OpenXmlPart partRoot,
                                         AlternativeFormatImportPartType partType,
                                         ReportDetails reportDetails)
        {
            // reportDetails is dereferenced here, so unlike the other inserters it must not be
            // null. The returned AltChunk's Id must equal the relationship id given to the import
            // part, so both use this one value.
            string chunkId = "AltChunkId" + reportDetails.GetUId();
            AlternativeFormatImportPart chunk = null;
            // Only main document, header and footer parts can hold the import part. Any other part
            // is logged and aborts the report.
            if (partRoot is MainDocumentPart)
            {
                chunk = ((MainDocumentPart)partRoot).AddAlternativeFormatImportPart(partType, chunkId);
            }
            else if (partRoot is HeaderPart)
            {
                chunk = ((HeaderPart)partRoot).AddAlternativeFormatImportPart(partType, chunkId);
            }
            else if (partRoot is FooterPart)
            {
                chunk = ((FooterPart)partRoot).AddAlternativeFormatImportPart(partType, chunkId);
            }
            else
            {
                log.Error("Unknown partRoot when inserting AltChunk for " + reportDetails);
                throw new MidalinFatalException("Unknown mainPart when inserting AltChunk for " + reportDetails);
            }

            //Moved into th ethread sync block as the file access will lock the file for other 
            //threads.
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                using (FileStream chunkStream = File.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    chunk.FeedData(chunkStream);
                }
            }

            // The AltChunk is returned, not inserted. The caller must place it inside the same
            // part the import part was added to, since its Id resolves against that part's
            // relationships.
            AltChunk altChunk = new AltChunk() { Id = chunkId };
            AltChunkProperties props = new AltChunkProperties();
            // Imported content keeps its own source formatting instead of taking the target
            // document's styles.
            MatchSource match = new MatchSource() { Val = new OnOffValue(true) };
            props.MatchSource = match;
            altChunk.AltChunkProperties = props;
            return altChunk;
        }
    }
}
