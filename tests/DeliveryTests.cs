/*
 * Tests delivery of a finished output file by FTP, by SFTP, or by copy to a folder, each through a
 * new tenancy whose local configuration holds the transfer keys. Tenancy writes a
 * JALVOROLocalConfiguration.xml into a fresh _T... folder of a sample-config copy. Send creates a
 * uniquely named PDF whose content is its own path, calls SendCompletedFiles, checks that the file
 * arrived intact, and deletes both copies. One test runs a one-shot FTP server on a loopback port
 * to check how a greeting split across reads is handled. Another captures log4net events to check
 * the failure message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using JalriNia.Crypt;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.FTP;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>
    /// FileTransfer.SendCompletedFiles as the renderers call it, against the FTP and SSH servers that
    /// 005_JalriNiaFTP/scripts/start-servers.sh starts (host and FTP port from the sample
    /// configuration; user, SSH port, folder and key are the script's defaults).
    /// </summary>
    [Collection("ConfigPath")]
    public class DeliveryTests
    {
        /// <summary>
        /// These match the defaults of the server start script that the summary names.
        /// </summary>
        private const string User = "jalvoroftp", Folder = "/home/jalvoroftp/out", SshPort = "2222";
        private static readonly string IdentityFile = Path.Combine(Path.GetTempPath(), "jalvoro-servers", "id_rsa");

        /// <summary>A new tenancy _T... with the given local keys in a copy of the sample config with the given global keys.</summary>
        private static string Tenancy(string[] global, params string[] local)
        {
            // The tenancy code is T plus 8 hex characters from a GUID, and its folder gets a
            // leading underscore.
            string cfg = SampleConfig.Use(global), tcy = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(Path.Combine(cfg, "_" + tcy));
            // local alternates element names and values: ("FtpUserName", "u") writes a FtpUserName
            // element with text u. Integer division drops an odd trailing name.
            new XElement("ConfigurationSettings", Enumerable.Range(0, local.Length / 2).Select(i => new XElement(local[2 * i], local[2 * i + 1])))
                .Save(Path.Combine(cfg, "_" + tcy, "JALVOROLocalConfiguration.xml"));
            return tcy;
        }

        /// <summary>Sends a new PDF output file of the tenancy; true when it arrived in folder with its content.</summary>
        private static bool Send(string tcy, string folder)
        {
            string file = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N") + ".pdf");
            // The file's content is its own unique path, so the arrived copy can be matched to
            // this send.
            File.WriteAllText(file, file);
            var rd = new ReportDetails(1, tcy, 1, 1) { OutFilePath = file, FinalOutputFormat = "PDF", RDOStyle = new DRAROVIOReport(null) };
            bool sent = FileTransfer.SendCompletedFiles(rd);
            string arrived = Path.Combine(folder, Path.GetFileName(file));
            // A true result alone is not enough: the file must also be in the target folder with
            // the same content.
            bool ok = sent && File.Exists(arrived) && File.ReadAllText(arrived) == file;
            // File.Delete does not throw when the file is absent, so clean-up also works after a
            // failed send.
            File.Delete(arrived);
            File.Delete(file);
            return ok;
        }

        [Fact]
        public void FtpSendsWithPlainAndEncryptedPassword()
        {
            Assert.True(Send(Tenancy(new string[0], "FtpUserName", User, "FtpPassword", User, "FtpHomeFolder", Folder), Folder));

            string key = Path.GetTempFileName();
            // A fresh random AES key, written in Base64, serves as the key file for encryption.
            using (Aes aes = Aes.Create()) File.WriteAllText(key, Convert.ToBase64String(aes.Key));
            // EncryptString is private and static, so it is reached through reflection.
            string cipher = (string)typeof(AESCryptTool).GetMethod("EncryptString", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { User, key });
            Assert.True(Send(Tenancy(new string[0], "FtpUserName", User, "FtpEncryptedPassword", cipher, "FtpPassEncryptionKeyLocation", key, "FtpHomeFolder", Folder), Folder));
        }

        [Fact]
        public void FtpWrongPasswordIsLoggedAndNothingSent()
        {
            var logged = new MemoryAppender();
            // BasicConfigurator attaches the appender to the root logger. It is removed in finally
            // so later tests do not keep feeding it.
            BasicConfigurator.Configure(logged);
            try
            {
                Assert.False(Send(Tenancy(new string[0], "FtpUserName", User, "FtpPassword", "wrong", "FtpHomeFolder", Folder), Folder));
                // The text after '#' is the server's reply to QUIT, read after the refused PASS.
                Assert.Contains(logged.GetEvents(), e => e.RenderedMessage.StartsWith("SendFTPFiles has failed with error: Unable to send the password information to server. Error #"));
            }
            finally
            {
                ((Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(logged);
            }
        }

        /// <summary>
        /// The timeout makes the test fail instead of hanging if the client keeps waiting for the
        /// greeting's last line.
        /// </summary>
        [Fact(Timeout = 5000)]
        public async Task FtpLogsInWhenTheGreetingsLastLineComesInALaterRead()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A control connection that sends "220-Welcome", pauses, then "220 Ready".
            Task server = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    // Only one client is expected, so listening stops once it is accepted.
                    listener.Stop();
                    writer.WriteLine("220-Welcome");
                    // The pause puts "220 Ready" into a later read than "220-Welcome", which is
                    // the multi-line greeting case under test.
                    Thread.Sleep(300);
                    writer.WriteLine("220 Ready");
                    // Reads each command's first word until QUIT or end of stream. USER gets 331,
                    // PASS gets 230, and anything else gets 200.
                    for (string cmd; (cmd = reader.ReadLine()?.Split(' ')[0]) != null && cmd != "QUIT";)
                    {
                        writer.WriteLine(cmd == "USER" ? "331 Password" : cmd == "PASS" ? "230 Logged in" : "200 OK");
                    }
                    writer.WriteLine("221 Bye");
                }
            });
            var ftp = new FTPHelper { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, RemotePath = "/", UserName = "u", Password = "p" };
            // The blocking FTPHelper calls run off the test thread, and both opening and closing
            // must return true.
            Assert.True(await Task.Run(() => ftp.OpenConnection() && ftp.CloseConnection()));
            // Awaiting the server task raises any exception from the server side in the test.
            await server;
        }

        [Fact]
        public void SftpSendsWithPasswordAndWithIdentityFile()
        {
            // Global keys that override the sample configuration: SFTP on, sent to the SSH port.
            string[] sftp = { "UseSFTP", "1", "FtpPortNumber", SshPort };
            Assert.True(Send(Tenancy(sftp, "FtpUserName", User, "FtpPassword", User, "FtpHomeFolder", Folder), Folder));
            // The password is wrong: only the key can log in.
            Assert.True(Send(Tenancy(sftp, "FtpUserName", User, "FtpPassword", "wrong", "SFTPIdentityFile", IdentityFile, "FtpHomeFolder", Folder), Folder));
        }

        [Fact]
        public void DirectSavePathGetsACopy()
        {
            // A fresh drop folder, so the file that arrives can only come from this send.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalvoro-drop-" + Guid.NewGuid().ToString("N"))).FullName;
            Assert.True(Send(Tenancy(new string[0], "DirectSavePath", dir), dir));
        }
    }
}
