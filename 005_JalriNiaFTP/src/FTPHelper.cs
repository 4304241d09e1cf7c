/*
 * Uploads report files to an FTP server by speaking the FTP protocol directly over TCP sockets. It
 * also offers download, listing, size, delete, directory and transfer-mode commands. SendFTPFiles
 * decides which local files belong to a report and hands each one to SendFTPFile, which loads the
 * host, credentials and remote folder from configuration, logs in through OpenConnection, stores
 * the file with WriteFile and quits. Each command goes through SendCommand and ReadReply, which
 * leave the last reply line and its three-digit code in shared fields that the caller tests
 * straight away. Transfers use passive mode: CreateDataSocket must run before the command that
 * moves data, and the completion reply is read from the control connection after the data socket
 * closes. One instance holds one control socket and one buffer, so calls on an instance must not
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using log4net;
using JalriNia.Domain;
using JalriNia.Settings;
using JalriNia.Crypt;
using JalriNia.Utility;

namespace JalriNia.FTP
{
    public class FTPHelper
    {
        #region Private constants

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Size of the shared buffer, so control replies and data transfers are read or written in
        /// chunks of at most 8192 bytes.
        /// </summary>
        private const int BLOCK_SIZE = 8192;
        /// <summary>
        /// Messages for the IOExceptions thrown below. The ones ending in "Error #" are followed by
        /// reply.Substring(4), which is the server's reply text after its code and space.
        /// </summary>
        private const string EXCEPTION_NOT_CONNECTED = "Unable to connect to the ftp server";
        private const string EXCEPTION_OPEN_CONN_RESPONSE = "Unable to read the Open Connection response from the server. Error #";
        private const string EXCEPTION_USER_INFO = "Unable to send user information to server. Error #";
        private const string EXCEPTION_PWD_INFO = "Unable to send the password information to server. Error #";
        private const string EXCEPTION_GET_FILE_LIST = "Unable to get files list in the server";
        private const string EXCEPTION_GET_FILE_SIZE = "Unable to get the size of the file";
        private const string EXCEPTION_SET_MODE = "Unable to set the transfer mode";
        private const string EXCEPTION_READ_FILE = "Unable to retrieve the file from the server. Error #";
        private const string EXCEPTION_WRITE_FILE = "Unable to store the file in the ftp server. Error #";
        private const string EXCEPTION_WRITE_RESPONSE = "Unable to read the response after writing the file in the ftp server. Error #";
        private const string EXCEPTION_DELETE_FILE = "Unable to perform the delete file operation. Error #";
        private const string EXCEPTION_RENAME_FROM_FILE = "Unable to perform the rename from file operation. Erorr #";
        private const string EXCEPTION_RENAME_TO_FILE = "Unable to perform the rename to file operation. Error #";
        private const string EXCEPTION_CREATE_DIR = "Unable to create a new directory in the ftp server";
        private const string EXCEPTION_REMOVE_DIR = "Unable to remove a directory from ftp server";
        private const string EXCEPTION_CHANGE_DIR = "Unable to change the current working directory";
        private const string EXCEPTION_PASV = "Unable to perform the PASV command operation. Error #";
        private const string EXCEPTION_PASV_REPLY = "Malformed PASV reply: ";
        #endregion

        #region Private variables

        /// <summary>
        /// Shared by readLine, GetFileList, ReadFile and WriteFile, so only one of these may be
        /// using it at any moment.
        /// </summary>
        private byte[] buffer = new byte[BLOCK_SIZE];
        /// <summary>
        /// Control connection. It is null when not connected, and CloseConnection checks this
        /// before sending QUIT.
        /// </summary>
        private Socket clientSocket;
        /// <summary>
        /// Holds control-connection text that readLine has not yet turned into a complete reply
        /// line. ReadReply empties it before each reply, and GetFileList reuses it to collect the
        /// listing.
        /// </summary>
        private string bufferMessage;
        /// <summary>
        /// Three-digit code of the last reply, e.g. 226 for "226 Transfer complete". Callers test
        /// it right after SendCommand or ReadReply returns.
        /// </summary>
        private int returnValue;
        /// <summary>
        /// Byte count of the last Receive or Read. readLine compares it with the buffer length to
        /// decide whether to keep receiving.
        /// </summary>
        private int bytes;
        private bool debug;
        private Encoding ASCII = Encoding.ASCII;
        /// <summary>
        /// Set once login succeeds and cleared by DisposeConnection. Public commands call
        /// OpenConnection first when it is false.
        /// </summary>
        private bool isLoggedIn;
        /// <summary>
        /// Last complete reply line including its code. It can end with a carriage return, because
        /// lines are split on the line feed only.
        /// </summary>
        private string reply;

        
        #endregion

        #region Properties

        public string Host { get; set; }
        public int Port { get; set; }
        public string RemotePath { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ipAddress = string.Empty;

        #endregion

        public FTPHelper()
        {
            this.debug = false;
            this.isLoggedIn = false;
        }


        #region FTP methods

        /// <summary>
        /// FTP on a set of files (e.g. main and preview) - same FileName but different DocType - both html and pdf or just one
        /// </summary>
        /// <param name="reportDetails"></param>
        /// <returns></returns>
        public bool SendFTPFiles(ReportDetails reportDetails)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("SendFTPFiles has started: " + reportDetails.ToString());
            }

            // Any exception from configuration, login or transfer is logged and turned into a
            // false result. Files stored before the failure are not removed from the server.
            try
            {
                // send the output file to FTP
                SendFTPFile(reportDetails.OutFilePath, reportDetails.TenancyCd, reportDetails);

                // send the 'original' document if required
                if (!reportDetails.RDOStyle.IsPreview && reportDetails.RDOStyle.SendOriginal == "1")
                {
                    // The original input is sent only for PDF and PDFPPT output, and never for
                    // previews.
                    if (reportDetails.FinalOutputFormat == "PDF" || reportDetails.FinalOutputFormat == "PDFPPT")
                    {
                        SendFTPFile(reportDetails.InFilePath, reportDetails.TenancyCd, reportDetails);
                    }
                }

                // if the final output is an html with images
                if (reportDetails.PreliminaryOutputFormat == "HTML")
                {
                    // also send over any images created by the process (also used by 'Preview')
                    FileInfo outFileInfo = new FileInfo(reportDetails.OutFilePath);
                    // The image folder name is the output file name minus its last four
                    // characters, plus "_files". For example, "report.htm" gives "report_files"
                    // beside the output file.
                    string imageDirWithoutPath = outFileInfo.Name.Substring(0, outFileInfo.Name.Length - 4) + "_files";
                    string imageDirWithPath = IOHelper.PathCombine(outFileInfo.DirectoryName, imageDirWithoutPath);

                    string[] listOfImageFiles = null;

                    if (Directory.Exists(imageDirWithPath))
                    {
                        // Only files directly inside the image folder are sent; subfolders are not
                        // walked.
                        listOfImageFiles = Directory.GetFiles(imageDirWithPath);
                    }

                    if (listOfImageFiles != null && listOfImageFiles.Length > 0)
                    {
                        for (int i = 0; i < listOfImageFiles.Length; i++)
                        {
                            // Each image goes through SendFTPFile, so it gets its own login. It is
                            // stored by its bare file name in the same remote folder as the
                            // report, not in an image subfolder.
                            SendFTPFile(listOfImageFiles[i], reportDetails.TenancyCd, reportDetails);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("SendFTPFiles has failed with error: " + e.Message + ". Report: " + reportDetails.ToString(), e);
                return false;
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("SendFTPFiles has finished: " + reportDetails.ToString());
            }

            return true;
        }


        /// <summary>
        /// FTP a single file
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="tenancyCd"></param>
        /// <returns></returns>
        public bool SendFTPFile(string filePath, string tenancyCd, ReportDetails reportDetails)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("SendFTPFile has started: " + filePath);
            }

            bool isSuccess = false;

            // Connection settings are reloaded into the properties on every call. Host and port
            // are global; user, password and home folder are per tenancy.
            Host = ConfigurationHelper.GetGlobalValue("FtpHostName");
            Port = int.Parse(ConfigurationHelper.GetGlobalValue("FtpPortNumber"));
            UserName = ConfigurationHelper.GetLocalValue(tenancyCd, "FtpUserName");
            Password = ConfigurationHelper.GetLocalValue(tenancyCd, "FtpPassword");
            // A plain password is used when present. Only when it is blank is the encrypted one
            // decrypted with the configured key location, and a missing value for either throws
            // instead of trying an empty password.
            if (Password == null || Password.Trim().Length == 0)
            {
                string encryptedFtpPassword = ConfigurationHelper.GetLocalValue(tenancyCd, "FtpEncryptedPassword");

                if (encryptedFtpPassword == null || encryptedFtpPassword.Trim().Length == 0)
                {
                    string errorMessage = "Couldn't find a FTP password. Please check a local config file.";
                    log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }
                string key = ConfigurationHelper.GetLocalValue(tenancyCd, "FtpPassEncryptionKeyLocation");

                if (key == null || key.Trim().Length == 0)
                {
                    string errorMessage = "Unable to find location of an encryption key";
                    log.Error(errorMessage);
                    throw new Exception(errorMessage);
                }

                Password = AESCryptTool.DecryptString(encryptedFtpPassword, key);
            }

            // The home folder becomes "/" when unset or configured as the text "null", and it
            // always ends with a slash. For example, "out" becomes "out/", and for thumbnails
            // "out/thumbnails/".
            RemotePath = ConfigurationHelper.GetLocalValue(tenancyCd, "FtpHomeFolder", "/");

            if (RemotePath == null || RemotePath == "null" || RemotePath == string.Empty)
            {
                RemotePath = "/";
            }

            if (!RemotePath.EndsWith(@"/"))
            {
                RemotePath = RemotePath + @"/";
            }

            if (reportDetails.FinalOutputFormat == "THUMBNAIL" || reportDetails.FinalOutputFormat == "SECTTHUMBNAIL") 
            {
                //Exec each tenancy must have a 'thumbnails' remote folder for thumbnails (webservices)
                RemotePath = RemotePath + @"thumbnails/";
            }

            bool isOpen = false;

            // The loop stops at the first OpenConnection that returns true. An exception from it
            // leaves this method and reaches the caller.
            for (int i = 1; i <= 5; i++)
            {
                isOpen = OpenConnection();

                if (isOpen)
                {
                    break;
                }
            }

            if (isOpen)
            {
                // Changes to RemotePath before the upload; for "/" no CWD is sent.
                CurrentWorkingDirectory(RemotePath);

                bool isWrite = false;
                for (int i = 1; i <= 5; i++)
                {
                    // WriteFile stores the file under its bare name in the current remote
                    // directory. It retries a bad completion reply up to five times by itself.
                    isWrite = WriteFile(filePath, false);
                    if (isWrite)
                    {
                        isSuccess = true;
                        break;
                    }
                }

                if (!isWrite)
                {
                    log.Error("The FTP has failed, an error occured when writing to the server");
                    return false;
                }

                // Sends QUIT and releases the socket, so the next file opens a new connection.
                bool closeConn = CloseConnection();
                if (!closeConn)
                {
                    log.Error("The FTP has failed, the connection could not be closed.");
                    return false;
                }
            }


            if (log.IsDebugEnabled)
            {
                log.Debug("SendFTPFile has finished: " + filePath);
            }

            // False when no connection was opened; write and close failures have already returned
            // false above.
            return isSuccess;
        }


        /// <summary>
        /// Turn on/off extended debugging 
        /// </summary>
        /// <param name="debug">True or false</param>
        public void SetDebug(bool debug)
        {
            this.debug = debug;
        }

        /// <summary>
        /// Connect to the remote ftp server.
        /// </summary>
        /// <returns></returns>
        public bool OpenConnection()
        {
            bool result = false;

            // A fresh IPv4 socket replaces any earlier one, and the first address that DNS returns
            // for Host is used.
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            IPEndPoint ep = new IPEndPoint(Dns.GetHostAddresses(Host)[0], Port);

            try
            {

                clientSocket.Connect(ep);
            }
            catch
            {
                // Close the socket if it is still open
                DisposeConnection();

                // No session exists yet, so no QUIT is sent, and the underlying connect error is
                // replaced by this message.
                throw new IOException(EXCEPTION_NOT_CONNECTED);
            }

            // Did the connection complete?
            ReadReply();
            // The server must greet with 220 before it accepts commands. Any other code closes the
            // connection and throws with the server's text.
            if (returnValue != 220)
            {
                CloseConnection();
                throw new IOException(EXCEPTION_OPEN_CONN_RESPONSE + reply.Substring(4));
            }

            SendCommand("USER " + UserName);
            // A 230 reply means the user is logged in without a password, and 331 asks for one.
            // Any other code ends the login.
            if (returnValue != 331 && returnValue != 230)
            {
                CloseConnection();
                throw new IOException(EXCEPTION_USER_INFO + reply.Substring(4));
            }

            if (returnValue != 230)
            {
                SendCommand("PASS " + Password);
                // Both 230 and 202 count as a successful password step.
                if (returnValue != 230 && returnValue != 202)
                {
                    CloseConnection();
                    throw new IOException(EXCEPTION_PWD_INFO + reply.Substring(4));
                }
            }

            // Must be set before CurrentWorkingDirectory runs, because that method calls
            // OpenConnection again while isLoggedIn is false.
            isLoggedIn = true;
            //try cd to remotepath
            CurrentWorkingDirectory(RemotePath);

            result = true;

            return result;
        }

        /// <summary>
        /// Close the sockets (used by the public CloseConnection).
        /// </summary>
        private void DisposeConnection()
        {
            // Can be called repeatedly: the null check skips a socket that is already released.
            // Clearing the field stops CloseConnection from sending QUIT on it.
            if (clientSocket != null)
            {
                clientSocket.Close();
                clientSocket = null;
            }

            isLoggedIn = false;
        }

        public bool CloseConnection()
        {
            bool result = false;

            if (clientSocket != null)
            {
                // QUIT goes out only while a control socket exists. Calling this after the
                // connection was already disposed just resets the state.
                SendCommand("QUIT");
            }
            DisposeConnection();
            result = true;

            return result;
        }

        /// <summary>
        /// Get the list of the files in the current directory of the ftp server
        /// </summary>
        /// <returns>List of files in the ftp server</returns>
        public string[] GetFileList(string mask)
        {


            if (!isLoggedIn)
            {
                OpenConnection();
            }

            // The passive data connection is opened before NLST so the server can send the listing
            // over it.
            Socket socketData = CreateDataSocket();

            SendCommand("NLST " + mask);

            // A 150 or 125 reply means the listing is starting; 226 means it has already finished
            // on the server side.
            if (returnValue != 150 && returnValue != 125 && returnValue != 226)
            {
                CloseConnection();
                throw new IOException(EXCEPTION_GET_FILE_LIST);
            }

            bufferMessage = "";

            int bytes;
            while (true)
            {
                // Chunks are decoded as ASCII and appended until the server closes the data
                // connection.
                bytes = socketData.Receive(buffer, buffer.Length, 0);
                bufferMessage += ASCII.GetString(buffer, 0, bytes);
                // A zero-byte read means the server has closed the data connection.
                if (bytes == 0)
                {
                    break;
                }
            }

            char[] seperator = { '\n' };
            // Entries are split on the line feed only, so each can keep a trailing carriage
            // return. For example, "a.pdf\r\nb.pdf\r\n" gives "a.pdf\r", "b.pdf\r" and a last
            // empty entry.
            string[] files = bufferMessage.Split(seperator);

            socketData.Close();

            // Unless NLST already returned 226, the completion reply is still waiting on the
            // control connection. It must be read here, or the next command would read it in place
            // of its own reply.
            if (returnValue != 226)
            {
                ReadReply();
            }

            return files;
        }


        /// <summary>
        /// Get the size of the file
        /// </summary>
        /// <param name="fileName">Name of the file in ftp server</param>
        /// <returns></returns>
        public long GetFileSize(string fileName)
        {
            

            if (!isLoggedIn)
            {
                OpenConnection();
            }

            SendCommand("SIZE " + fileName);
            long size = 0;
            // 213 is the SIZE answer, e.g. "213 1024" gives 1024. Any other code closes the
            // connection and throws.
            if (returnValue == 213)
            {
                size = long.Parse(reply.Substring(4));
            }
            else
            {
                CloseConnection();
                throw new IOException(EXCEPTION_GET_FILE_SIZE);
            }
            return size;
        }

        /// <summary>
        /// Set the transfer mode. (A)SCII or binary
        /// </summary>
        /// <param name="mode"></param>
        public void SetTransferModeToBinary(bool mode)
        {
            

            // True sends TYPE I (binary) and false sends TYPE A (ASCII). The server must answer
            // 200 in both cases.
            if (mode)
            {
                SendCommand("TYPE I");
            }
            else
            {
                SendCommand("TYPE A");
            }

            if (returnValue != 200)
            {
                CloseConnection();
                throw new IOException(EXCEPTION_SET_MODE);
            }
        }

        /// <summary>
        /// Read a file from the ftp server to the local machine.
        /// </summary>
        /// <param name="remoteFileName">File name of the remote file</param>
        /// <param name="localFilePath">Path of the local file</param>
        /// <param name="isResume">Has to be set to TRUE for large files in case the network goes wrong.</param>
        public bool ReadFile(string remoteFileName, string localFilePath, bool isResume)
        {
            bool result = false;

            

            if (!isLoggedIn)
            {
                OpenConnection();
            }

            // Binary mode keeps the local copy identical byte for byte.
            SetTransferModeToBinary(true);
            // An empty local path saves the file under the remote name, relative to the process's
            // working directory.
            if (localFilePath.Length == 0)
            {
                localFilePath = remoteFileName;
            }

            Stream localFile;

            // A missing file is created empty so that it can be opened with FileMode.Open, which
            // keeps existing content for resuming.
            if (!File.Exists(localFilePath))
            {
                localFile = File.Create(localFilePath);
                localFile.Close();
            }

            FileStream outputStream = new FileStream(localFilePath, FileMode.Open);

            // PASV must come before REST and RETR, so the data socket is connected here.
            Socket socketData = CreateDataSocket();
            long offset = 0;
            if (isResume)
            {
                // The local file's length is the resume point. For example, 4096 bytes already
                // present sends REST 4096 and writing continues at byte 4096; any reply other than
                // 350 restarts from 0.
                offset = outputStream.Length;
                if (offset > 0)
                {
                    SendCommand("REST " + offset);
                    if (returnValue != 350)
                    {
                        //Some servers may not support resuming.
                        offset = 0;
                    }
                }
                if (offset > 0)
                {
                    outputStream.Seek(offset, SeekOrigin.Begin);
                }
            }
            SendCommand("RETR " + remoteFileName);
            // A 150 or 125 reply starts the transfer; 226 means it is already done.
            if (returnValue != 150 && returnValue != 125 && returnValue != 226)
            {
                DisposeConnection();
                throw new IOException(EXCEPTION_READ_FILE + reply.Substring(4));
            }

            // Each received chunk is written out, until a zero-byte read marks the end of the
            // file.
            do
            {
                bytes = socketData.Receive(buffer, buffer.Length, 0);
                outputStream.Write(buffer, 0, bytes);
            } while (bytes > 0);

            outputStream.Close();

            if (socketData.Connected)
            {
                socketData.Close();
            }

            // The completion reply is read here unless RETR already returned 226.
            if (returnValue != 226)
            {
                ReadReply();
            }

            result = true;

            return result;
        }

        /// <summary>
        /// Write a file to the ftp server from the local machine.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="isResume"></param>
        /// <returns></returns>
        public bool WriteFile(string fileName, bool isResume)
        {
            bool result = false;

            int i = 1;

            // Makes up to five attempts. An attempt is repeated only when the reply after sending
            // the data is not 226 or 250; errors in earlier steps throw at once.
            while (result == false && i <= 5)
            {

                if (!isLoggedIn)
                {
                    OpenConnection();
                }

                // Each attempt opens a new passive data socket before STOR.
                Socket socketSend = CreateDataSocket();
                long offset = 0;

                // Resuming asks the server for the size of a file with this name and uses it as
                // the offset. If SIZE fails, it closes the connection, so the login and data
                // socket are rebuilt and the upload starts from 0.
                if (isResume)
                {
                    try
                    {
                        SetTransferModeToBinary(true);
                        offset = GetFileSize(fileName);
                    }
                    catch (Exception)
                    {
                        offset = 0;
                        if (!isLoggedIn)
                        {
                            socketSend.Close();
                            OpenConnection();
                            socketSend = CreateDataSocket();
                        }
                    }
                }
                
                SetTransferModeToBinary(true);

                // REST makes the server continue from that byte. Without a 350 reply the whole
                // file is sent.
                if (offset > 0)
                {
                    SendCommand("REST " + offset);
                    if (returnValue != 350)
                    {
                        //Some servers may not support resuming.
                        offset = 0;
                    }
                }

                // Only the file name is sent, so the file lands in the current remote directory
                // under its local name.
                SendCommand("STOR " + Path.GetFileName(fileName));
                // A 125 or 150 reply means the server is ready to receive on the data socket.
                if (returnValue != 125 && returnValue != 150)
                {
                    CloseConnection();
                    throw new IOException(EXCEPTION_WRITE_FILE + reply.Substring(4));
                }

                // Reading starts at the offset; e.g. an offset of 8192 skips the first block,
                // which the server already has.
                FileStream inputStream = new FileStream(fileName, FileMode.Open);

                if (offset != 0)
                {
                    inputStream.Seek(offset, SeekOrigin.Begin);
                }
                // Closing the data socket after the last block tells the server the file is
                // complete, and only then does the completion reply arrive.
                while ((bytes = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    socketSend.Send(buffer, bytes, 0);
                }

                inputStream.Close();
                if (socketSend.Connected)
                {
                    socketSend.Close();
                }

                ReadReply();
                if (returnValue != 226 && returnValue != 250)
                {
                    // The connection stays logged in, so the next attempt reuses it after a
                    // one-second pause.
                    log.Error(EXCEPTION_WRITE_RESPONSE + reply.Substring(4).Trim() + ". This was try attempt " + i + " of 5. Trying again.");
                    i++;
                    Thread.Sleep(1000);
                    
                    
                }
                else
                {
                    result = true;
                    break;
                }
            }
            // After five failed replies the connection is closed and the last reply text is
            // reported.
            if (result == false)
            {
                CloseConnection();
                throw new IOException(EXCEPTION_WRITE_RESPONSE + reply.Substring(4) + ". This error has occured after 5 attempts to write the file and read the reply.");
            }
            return result;
        }

        /// <summary>
        /// Remove a file from the ftp server.
        /// </summary>
        /// <param name="fileName"></param>
        public void DeleteFileFromServer(string fileName)
        {
            

            if (!isLoggedIn)
            {
                OpenConnection();
            }

            SendCommand("DELE " + fileName);
            // Only 250 counts as deleted; anything else closes the connection and throws.
            if (returnValue != 250)
            {
                CloseConnection();
                throw new IOException(EXCEPTION_DELETE_FILE + reply.Substring(4));
            }
        }

        /// <summary>
        /// Create a new directory in the ftp server
        /// </summary>
        /// <param name="directoryName"></param>
        public void CreateDirectory(string directoryName)
        {
            

            if (!isLoggedIn)
            {
                OpenConnection();
            }

            SendCommand("MKD " + directoryName);
            // 257 and 250 are success codes. 450 and 550 are accepted too, so a MKD that the
            // server refuses neither throws nor closes the connection.
            if (returnValue != 250 && returnValue != 450 && returnValue != 257 && returnValue != 550)
            {
                CloseConnection();
                throw new IOException(EXCEPTION_CREATE_DIR);
            }
        }

        /// <summary>
        /// Change the current working directory of the ftp server
        /// </summary>
        /// <param name="directoryName"></param>
        public void CurrentWorkingDirectory(string directoryName)
        {
            
            // "." and "/" send no CWD and leave RemotePath unchanged, so a root home folder uses
            // whatever directory the server starts in.
            if (directoryName.Equals(".") || directoryName.Equals("/"))
            {
                return;
            }
            if (!isLoggedIn)
            {
                OpenConnection();
            }

            SendCommand("CWD " + directoryName);
            if (returnValue != 250)
            {
                CloseConnection();
                throw new IOException(EXCEPTION_CHANGE_DIR);
            }
            // RemotePath tracks the last successful change. A relative name is stored as given,
            // not resolved against the previous path.
            RemotePath = directoryName;
        }

        /// <summary>
        /// Send a command to the ftp server.
        /// </summary>
        /// <param name="command"></param>
        private void SendCommand(string command)
        {
            // Commands end with CRLF, as FTP requires. The reply is read at once, so on return
            // returnValue and reply describe this command.
            byte[] cmdBytes = Encoding.ASCII.GetBytes((command + "\r\n").ToCharArray());
            clientSocket.Send(cmdBytes, cmdBytes.Length, 0);
            ReadReply();
        }

        /// <summary>
        /// Read the reply from the ftp server and parse its return code.
        /// </summary>
        private void ReadReply()
        {
            bufferMessage = "";
            reply = readLine();
            // The first three characters of the last reply line are the code, e.g. "331 Password
            // required" gives 331.
            returnValue = int.Parse(reply.Substring(0, 3));
        }

        /// <summary>
        /// Read the response from the ftp server.
        /// </summary>
        /// <returns>Response</returns>
        private string readLine()
        {
            while (true)
            {
                // Receives until a read returns less than a full buffer, which is treated as the
                // end of what the server has sent for now.
                bytes = clientSocket.Receive(buffer, buffer.Length, 0);

                bufferMessage += ASCII.GetString(buffer, 0, bytes);
                if (bytes < buffer.Length)
                {
                    break;
                }
            }

            char[] seperator = { '\n' };
            // Splitting on the line feed leaves the text after the last line feed as the final
            // element. That element is empty when the data ends with a complete line.
            string[] mess = bufferMessage.Split(seperator);

            if (mess.Length < 2)
            {
                // No complete line yet: the reply was split across reads. Reading goes on unless
                // the server has closed the connection.
                if (bytes == 0)
                {
                    log.Error("Error in FTP parsing welcome message, buffermessage=" + bufferMessage);
                    throw new IOException(EXCEPTION_NOT_CONNECTED);
                }
                return readLine();
            }
            // The second-to-last element is the last complete line. For example,
            // "220-Welcome\r\n220 Ready\r\n" splits into "220-Welcome\r", "220 Ready\r" and "", so
            // "220 Ready\r" is picked.
            bufferMessage = mess[mess.Length - 2];

            // A space after the code marks the final line of a reply; a hyphen, as in
            // "220-Welcome", means more lines follow. In that case the unfinished tail is kept in
            // bufferMessage, and the recursive call appends the next data to it.
            if (!bufferMessage.Substring(3, 1).Equals(" "))
            {
                bufferMessage = mess[mess.Length - 1];
                return readLine();
            }

            return bufferMessage;
        }
        


        /// <summary>
        /// Create a data connection
        /// </summary>
        /// <returns>DataSocket</returns>
        private Socket CreateDataSocket()
        {
            // 227 is the passive-mode answer, and its text carries the data address in
            // parentheses.
            SendCommand("PASV");
            if (returnValue != 227)
            {
                CloseConnection();
                throw new IOException(EXCEPTION_PASV + reply.Substring(4));
            }

            int index1 = reply.IndexOf('(');
            int index2 = reply.IndexOf(')');
            // Takes the text between the parentheses. For example, "227 Entering Passive Mode
            // (10,0,0,5,195,80)" gives "10,0,0,5,195,80".
            string ipData = reply.Substring(index1 + 1, index2 - index1 - 1);
            int[] parts = new int[6];

            int len = ipData.Length;
            int partCount = 0;
            string buf = "";

            // Digits build up the current number, and a comma or the last character stores it in
            // parts. Any other character, such as a space, makes the reply count as malformed.
            for (int i = 0; i < len && partCount <= 6; i++)
            {
                char ch = char.Parse(ipData.Substring(i, 1));
                if (char.IsDigit(ch))
                {
                    buf += ch;
                }
                else if (ch != ',')
                {
                    throw new IOException(EXCEPTION_PASV_REPLY + reply);
                }

                if (ch == ',' || i + 1 == len)
                {
                    try
                    {
                        parts[partCount++] = int.Parse(buf);
                        buf = "";
                    }
                    catch
                    {
                        throw new IOException(EXCEPTION_PASV_REPLY + reply);
                    }
                }
            }

            string ipAddress = parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];
            int port = (parts[4] << 8) + parts[5];

            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // For a dotted IPv4 literal, Dns.GetHostAddresses returns that address itself.
            IPEndPoint ep = new IPEndPoint(Dns.GetHostAddresses(ipAddress)[0], port);

            try
            {
                s.Connect(ep);
            }
            catch
            {
                throw new IOException(EXCEPTION_NOT_CONNECTED);
            }
            
            return s;
        }
        #endregion
    }
}
