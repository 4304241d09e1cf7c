/*
 * Uploads a report's files over SFTP with the SharpSsh library, all in one session. It sends the
 * output file, the original input when required, and, for HTML output, the images in the matching
 * "_files" folder. Host and port come from global configuration; user, password, identity file and
 * home folder come from the tenancy's local settings. Transfer errors are logged and return false,
 * while a missing password or key location throws before any session is opened.
 */
using System;
using System.IO;
using log4net;
using Tamir.SharpSsh;
using JalriNia.Crypt;
using JalriNia.Domain;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.FTP
{
    public class SFTPHelper
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        public static bool SendSFTPFiles(ReportDetails reportDetails)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("SFTP has started. Rep Name: " + reportDetails);
            }

            Sftp sftp = null;

            string ftpHost = ConfigurationHelper.GetGlobalValue("FtpHostName");
            int ftpPort = int.Parse(ConfigurationHelper.GetGlobalValue("FtpPortNumber"));
            string ftpUser = ConfigurationHelper.GetLocalValue(reportDetails.TenancyCd, "FtpUserName");
            string ftpPass = ConfigurationHelper.GetLocalValue(reportDetails.TenancyCd, "FtpPassword");
            // A plain password is preferred, and a blank one is replaced by decrypting the
            // encrypted setting with the configured key location. These throws happen outside the
            // try below, so they reach the caller as exceptions, not as false.
            if (ftpPass == null || ftpPass.Trim().Length == 0)
            {
                string encryptedFtpPassword = ConfigurationHelper.GetLocalValue(reportDetails.TenancyCd, "FtpEncryptedPassword");

                if (encryptedFtpPassword == null || encryptedFtpPassword.Trim().Length == 0)
                {
                    string errorMessage = "Couldn't find a FTP password. Please check a local config file.";
                    log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
                string key = ConfigurationHelper.GetLocalValue(reportDetails.TenancyCd, "FtpPassEncryptionKeyLocation");

                if (key == null || key.Trim().Length == 0)
                {
                    string errorMessage = "Unable to find location of an encryption key";
                    log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }

                ftpPass = AESCryptTool.DecryptString(encryptedFtpPassword, key);
            }
            // The identity file is optional. A missing value or the text "null" becomes empty, and
            // then no key is added.
            string ftpIdentityFile = ConfigurationHelper.GetValue(reportDetails.TenancyCd, false, "SFTPIdentityFile");
            if (ftpIdentityFile == null || ftpIdentityFile == "null") ftpIdentityFile = string.Empty;

            // Normalized like the FTP path: "/" when unset or "null", always ending in a slash,
            // plus "thumbnails/" for thumbnail output.
            string remotePath = ConfigurationHelper.GetLocalValue(reportDetails.TenancyCd, "FtpHomeFolder", "/");

            if (remotePath == null || remotePath == "null" || remotePath == string.Empty)
            {
                remotePath = "/";
            }
            if (remotePath.EndsWith(@"/") == false)
            {
                remotePath = remotePath + @"/";
            }
            if (reportDetails.FinalOutputFormat == "THUMBNAIL" || reportDetails.FinalOutputFormat == "SECTTHUMBNAIL") 
            {
                //Exec each tenancy must have a 'thumbnails' remote folder for thumbnails (webservices)
                remotePath = remotePath + @"thumbnails/";
            }
            
            try
            {
                // An empty password selects the constructor without one, and the identity file
                // added next can then supply the key.
                if (ftpPass != string.Empty)
                {
                    sftp = new Sftp(ftpHost, ftpUser, ftpPass);
                }
                else
                {
                    sftp = new Sftp(ftpHost, ftpUser);
                }
                if (ftpIdentityFile != string.Empty) 
                {
                    sftp.AddIdentityFile(ftpIdentityFile);
                }
                // The port is given only at connect time; before this line there is no network
                // session.
                sftp.Connect(ftpPort);

                
                // The destination is the remote folder path, which ends in a slash.
                sftp.Put(reportDetails.OutFilePath, remotePath);

                // send the 'original' document if required
                if (!reportDetails.RDOStyle.IsPreview && reportDetails.RDOStyle.SendOriginal == "1")
                {
                    if (reportDetails.FinalOutputFormat == "PDF" || reportDetails.FinalOutputFormat == "PDFPPT")
                    {
                        sftp.Put(reportDetails.InFilePath, remotePath);
                    }
                }

                // if the final output is an html with images
                if (reportDetails.PreliminaryOutputFormat == "HTML")
                {
                    // also send over any images created by the process (also used by 'Preview')
                    FileInfo outFileInfo = new FileInfo(reportDetails.OutFilePath);
                    // For example, "report.htm" loses its last four characters and gains "_files",
                    // giving "report_files".
                    string imageDirWithoutPath = outFileInfo.Name.Substring(0, outFileInfo.Name.Length - 4) + "_files";
                    string imageDirWithPath = IOHelper.PathCombine(outFileInfo.DirectoryName, imageDirWithoutPath);

                    string[] listOfImageFiles = null;

                    if (Directory.Exists(imageDirWithPath))
                    {
                        listOfImageFiles = Directory.GetFiles(imageDirWithPath);
                    }

                    if (listOfImageFiles != null && listOfImageFiles.Length > 0)
                    {
                        // The image folder is created under its local name, e.g. "report_files",
                        // in the remote path. Each image is put inside it.
                        sftp.Mkdir(remotePath + imageDirWithoutPath);

                        for (int i = 0; i < listOfImageFiles.Length; i++)
                        {
                            FileInfo imageFileInfo = new FileInfo(listOfImageFiles[i]);
                            // Each image keeps its local name inside that folder. For example,
                            // remotePath "out/" and "img1.png" give "out/report_files/img1.png".
                            sftp.Put(listOfImageFiles[i], remotePath + imageDirWithoutPath+ "/" + imageFileInfo.Name);
                        }
                    }
                }
                // On success the session is closed here; the catch below closes it on failure.
                sftp.Close();

                if (log.IsDebugEnabled)
                {
                    log.Debug("SFTP was successful. Rep Name: " + reportDetails);
                }

                return true;

            }
            catch (Exception e)
            {
                log.Error("SFTP has failed. " + e.Message, e);
                // Closing after a failure can itself throw. That error is swallowed, so the logged
                // failure stays the reported one and false is returned.
                if (null != sftp)
                {
                    try
                    {
                        sftp.Close();
                    }
                    catch{}
                }

                return false;
            }
        }
    }
}
