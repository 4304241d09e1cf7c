using System;
using log4net;
using JalriNia.Domain;
using JalriNia.FTP;
using System.IO;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.FTP
{
    public static class FileTransfer
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Wrapper for either an FTP or direct save to a target directory
        /// </summary>
        /// <param name="reportDetails"></param>
        /// <returns></returns>
        public static bool SendCompletedFiles(ReportDetails reportDetails)
        {
            // DirectSavePath takes precedence. When it is set, nothing is uploaded and the files
            // are copied locally instead.
            bool isSuccess = false;
            string directSavePath = ConfigurationHelper.GetLocalValue(reportDetails.TenancyCd, "DirectSavePath");

            // Both the original (send original) and generated doc are sent

            // if there is no direct local save path then upload
            if (directSavePath == null || directSavePath == string.Empty)
            {
                // Exec will receive all output files in the remote directory /ftpHomeFolder from section 'tenancyStyling'

                // SFTP is used when enabled in the global settings
                if (ConfigurationHelper.GetGlobalValue("UseSFTP") == "1")
                {
                    // Only the exact value "1" selects SFTP. Anything else, including a missing
                    // setting, uses plain FTP.
                    isSuccess = SFTPHelper.SendSFTPFiles(reportDetails);
                }
                else
                {
                    FTPHelper ftp = new FTPHelper();
                    isSuccess = ftp.SendFTPFiles(reportDetails);
                }
            }
            else
            {
                // Exec will receive all output files in the 'directSavePath' in 'tenancyStyling'
                if (reportDetails.FinalOutputFormat == "THUMBNAIL" || reportDetails.FinalOutputFormat == "SECTTHUMBNAIL")
                {
                    //Exec each tenancy must have a 'thumbnails' remote folder for thumbnails (webservices)
                    directSavePath = IOHelper.PathCombine(directSavePath, @"thumbnails");
                }
                // The thumbnails subfolder must already exist. It is not created, and a missing
                // folder makes the copy return false.
                isSuccess = CopyFilesDirect(reportDetails, directSavePath);
            }

            return isSuccess;
        }


        /// <summary>
        /// Copies the output file (and the original when required) of reportDetails to the target directory
        /// </summary>
        /// <param name="reportDetails"></param>
        /// <param name="directSavePath"></param>
        /// <returns></returns>
        public static bool CopyFilesDirect(ReportDetails reportDetails, string directSavePath)
        {
            // Copies only the output file and, when required, the original; HTML image folders are
            // not copied. Existing files with the same name are overwritten.
            if (log.IsDebugEnabled)
            {
                log.Debug("CopyFilesDirect has started: " + reportDetails.ToString());
            }

            // trap here if path doesn't exist as this isn't picked up by an exception
            if (!Directory.Exists(directSavePath))
            {
                log.Error(directSavePath + " does not exist or is not accessible to JALVORO: " + reportDetails.ToString());
                return false;
            }

            try
            {
                FileInfo fileInfo = new FileInfo(reportDetails.OutFilePath);
                File.Copy(reportDetails.OutFilePath, IOHelper.PathCombine(directSavePath, fileInfo.Name), true);

                // send the original document if required
                if (!reportDetails.RDOStyle.IsPreview && reportDetails.RDOStyle.SendOriginal == "1")
                {
                    if (reportDetails.FinalOutputFormat == "PDF" || reportDetails.FinalOutputFormat == "PDFPPT")
                    {
                        fileInfo = new FileInfo(reportDetails.InFilePath);
                        File.Copy(reportDetails.InFilePath, IOHelper.PathCombine(directSavePath, fileInfo.Name), true);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("CopyFilesDirect has failed with error: " + e.Message + ". Report: " + reportDetails.ToString(), e);
                return false;
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("CopyFilesDirect has finished: " + reportDetails.ToString());
            }

            return true;
        }
    }
}
