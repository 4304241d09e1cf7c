/*
 * Runs GeneralDAO against a live SQL Server and checks the results through a separate
 * SqlConnection built from the configuration. Open, Command and Exec insert fixture rows with
 * named parameters, and NewId gives random keys so tests sharing the database do not trip over
 * each other's rows. Each test calls SampleConfig.Use first because GetInstance and
 * ConfigurationHelper read whichever configuration is current. The ConfigPath collection stops
 * xUnit from running these tests in parallel with other tests that swap that configuration.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using JalriNia.Crypt;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Settings;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>
    /// GeneralDAO's jobs through MSSQLDAO, as the programs call them, against the SQL Server
    /// stand-in (stubs/SqlServer) started on the sample configuration's DRAROVIODbDataSource.
    /// Each test works on rows of its own, inserted with parameterised SQL.
    /// </summary>
    [Collection("ConfigPath")]
    public class DaoTests
    {
        /// <summary>
        /// One generator is shared by all tests, and Random is not thread-safe, so NewId locks it.
        /// </summary>
        private static readonly Random Rnd = new Random();

        /// <summary>
        /// Returns a value from 1 to int.MaxValue - 1, since Next's upper bound is exclusive.
        /// </summary>
        internal static int NewId()
        {
            lock (Rnd) return Rnd.Next(1, int.MaxValue);
        }

        /// <summary>Opens a connection of the tests' own, with the configuration's plain password.</summary>
        private static SqlConnection Open()
        {
            // Reads DRAROVIODbPassword as it stands, so this works only while that key holds the
            // plain password. ConnectsWithAnEncryptedPassword takes its copy before blanking the
            // key.
            var conn = new SqlConnection("Data Source=" + ConfigurationHelper.GetGlobalValue("DRAROVIODbDataSource") +
                ";User ID=" + ConfigurationHelper.GetGlobalValue("DRAROVIODbUserID") +
                ";Password=" + ConfigurationHelper.GetGlobalValue("DRAROVIODbPassword") + ";");
            conn.Open();
            return conn;
        }

        private static SqlCommand Command(SqlConnection conn, string sql, params object[] nameValues)
        {
            var cmd = new SqlCommand(sql, conn);
            // AddWithValue infers the SQL type from the CLR value, so a byte[] goes in as binary
            // blob data.
            for (int i = 0; i < nameValues.Length; i += 2) cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
            return cmd;
        }

        internal static void Exec(string sql, params object[] nameValues)
        {
            // Each statement gets its own connection and commits on its own, so the row is visible
            // to the DAO's connections afterwards.
            using (SqlConnection conn = Open()) Command(conn, sql, nameValues).ExecuteNonQuery();
        }

        /// <summary>An instance with one revision and no XML row.</summary>
        internal static void InsertReport(int tid, int id)
        {
            // The instance points at definition 3, which GetDataReadsReportRowWithItsBlobs adds
            // under the same TID. inst.docx and Quarterly are what that test reads back as RINAME
            // and RDEFNAME.
            Exec("INSERT INTO TBL_RG_REPORT_INSTANCE (TID, REPORT_INSTANCE_ID, REPORT_DEFINITION_ID, REPORT_NAME_NM, REPORT_DEFINITION_NM, PREVIEW_REPORT_NB) " +
                "VALUES (@TID, @ID, @DEF, @NAME, @DEFNAME, @PREVIEW)", "TID", tid, "ID", id, "DEF", 3, "NAME", "inst.docx", "DEFNAME", "Quarterly", "PREVIEW", 0);
            // Revision 1 holds the values that the GetData tests check: rev.docx, DOCX,
            // ERROR_MESSAGE_FG 1 and this fixed START_DT.
            Exec("INSERT INTO TBL_RG_REPORT_REVISION (TID, REPORT_INSTANCE_ID, REVISION_NB, REPORT_NAME_NM, OUTPUT_FORMAT_CD, OUTPUT_LANG_CD, ERROR_MESSAGE_FG, START_DT) " +
                "VALUES (@TID, @ID, @REV, @NAME, @FMT, @LANG, @FLAG, @START)",
                "TID", tid, "ID", id, "REV", 1, "NAME", "rev.docx", "FMT", "DOCX", "LANG", "en-US", "FLAG", 1, "START", new DateTime(2024, 5, 6, 7, 8, 9));
        }

        /// <summary>
        /// Copies the whole stream into memory so blob content can be compared byte for byte.
        /// </summary>
        private static byte[] ReadAll(Stream s)
        {
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        [Fact]
        public void GetDataReadsReportRowWithItsBlobs()
        {
            SampleConfig.Use();
            int tid = NewId(), id = NewId();
            // The data blob is random bytes, so every byte value, not only text, must survive the
            // round trip through GetLOB.
            byte[] style = Encoding.UTF8.GetBytes("<DRAROVIOReport/>"), data = new byte[20000];
            Rnd.NextBytes(data);
            InsertReport(tid, id);
            // This definition row uses the same TID and id 3, so the joined query can return
            // REPORT_DEFINITION_CODE_CD QTR.
            Exec("INSERT INTO TBL_REPORT_DEFINITION (TID, REPORT_DEFINITION_ID, REPORT_DEFINITION_CODE_CD, DEFAULT_OUTP_TYPE_CD) VALUES (@TID, @DEF, @CD, @OUTP)",
                "TID", tid, "DEF", 3, "CD", "QTR", "OUTP", "PDF");
            Exec("INSERT INTO TBL_RG_REPORT_XML (TID, REPORT_INSTANCE_ID, REVISION_NB, REPORT_PROPERTIES_TRANS_BLOB, REPORT_DATA_TRANS_BLOB) VALUES (@TID, @ID, @REV, @STYLE, @DATA)",
                "TID", tid, "ID", id, "REV", 1, "STYLE", style, "DATA", data);

            using (GeneralDAO dao = GeneralDAO.GetInstance())
            {
                Assert.IsType<MSSQLDAO>(dao);
                using (DbDataReader r = dao.GetData(new ReportDetails(tid, "T", id, 1)))
                {
                    Assert.True(r.Read());
                    Assert.Equal("rev.docx", r.GetString(r.GetOrdinal("RVNAME")));
                    Assert.Equal("inst.docx", r.GetString(r.GetOrdinal("RINAME")));
                    Assert.Equal("Quarterly", r.GetString(r.GetOrdinal("RDEFNAME")));
                    Assert.Equal(1, r.GetInt32(r.GetOrdinal("ERROR_MESSAGE_FG")));
                    Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), r.GetDateTime(r.GetOrdinal("START_DT")));
                    Assert.Equal("QTR", r.GetString(r.GetOrdinal("REPORT_DEFINITION_CODE_CD")));
                    // GetLOB returns the named blob column of the current row as a stream.
                    Assert.Equal(style, ReadAll(dao.GetLOB(r, "REPORT_PROPERTIES_TRANS_BLOB")));
                    Assert.Equal(data, ReadAll(dao.GetLOB(r, "REPORT_DATA_TRANS_BLOB")));
                    // Exactly one row: the joins must not multiply the revision.
                    Assert.False(r.Read());
                }
                // An unknown instance id gives an empty reader, not an exception.
                using (DbDataReader r = dao.GetData(new ReportDetails(tid, "T", NewId(), 1)))
                    Assert.False(r.Read());
            }
        }

        [Fact]
        public void StatusWritesReachTheDatabase()
        {
            SampleConfig.Use("IsDebug", "0");
            int tid = NewId(), id = NewId();
            InsertReport(tid, id);
            // The path contains a folder and a space. UpdateReportName must store only the file
            // name, Q1 report.pdf.
            var rd = new ReportDetails(tid, "T", id, 1) { OutFilePath = Path.Combine(Path.GetTempPath(), "Q1 report.pdf") };

            using (GeneralDAO dao = GeneralDAO.GetInstance())
            {
                // The 300-character message is read back at 253 characters, so the stored text is
                // cut.
                dao.LogComponentErrToDB(rd, new string('e', 300));
                // CompletedCaution is expected to be stored as "5.1", and Completed conversion as
                // "C".
                dao.LogReportStatusToDB(rd, GeneralDAO.ReportStatus.CompletedCaution);
                dao.LogReportConversionStatusToDB(rd, GeneralDAO.ReportConversionStatus.Completed);
                dao.UpdateReportName(rd);
            }

            using (SqlConnection conn = Open())
            {
                using (SqlDataReader r = Command(conn, "SELECT RPT_GEN_MSG_TX, ERROR_TYPE_CODE_CD, UPT_DT FROM TBL_RG_REPORT_ERROR_LOG WHERE TID = @TID AND REPORT_INSTANCE_ID = @ID AND REVISION_NB = @REV",
                    "TID", tid, "ID", id, "REV", 1).ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(new string('e', 253), r.GetString(0));
                    Assert.Equal(GeneralDAO.MessageStatus.Err, r.GetString(1));
                    // Duration makes the difference absolute, so UPT_DT passes if it is within
                    // five minutes either side of the test's clock.
                    Assert.True((DateTime.Now - r.GetDateTime(2)).Duration() < TimeSpan.FromMinutes(5));
                    Assert.False(r.Read());
                }
                using (SqlDataReader r = Command(conn, "SELECT RV.REPORT_STATUS, RV.CHECKIN_CONVERSION_STATUS, RV.REPORT_NAME_NM, RI.REPORT_NAME_NM FROM TBL_RG_REPORT_REVISION RV, TBL_RG_REPORT_INSTANCE RI " +
                    "WHERE RV.TID = @TID AND RV.REPORT_INSTANCE_ID = @ID AND RI.TID = RV.TID AND RI.REPORT_INSTANCE_ID = RV.REPORT_INSTANCE_ID", "TID", tid, "ID", id).ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal("5.1", r.GetString(0));
                    Assert.Equal("C", r.GetString(1));
                    Assert.Equal("Q1 report.pdf", r.GetString(2));
                    Assert.Equal("Q1 report.pdf", r.GetString(3));
                }
            }
        }

        [Fact]
        public void TenanciesComeFromTheDatabaseFilteredByConfiguration()
        {
            // Fresh codes make sure the Contains checks are met by this test's rows, not by rows
            // left from earlier runs.
            string a = "A" + NewId(), b = "B" + NewId();
            SampleConfig.Use();
            foreach (string t in new[] { a, b }) Exec("INSERT INTO TBL_TENANT (TENANT_CD) VALUES (@T)", "T", t);

            using (GeneralDAO dao = GeneralDAO.GetInstance())
            {
                List<string> all = dao.GetDBTenancyList();
                Assert.Contains(a, all);
                Assert.Contains(b, all);
            }

            // An empty JALVOROTenancies yields no tenancies, and ALL yields every database
            // tenancy.
            Assert.Empty(Cached(""));
            List<string> allowed = Cached("ALL");
            Assert.Contains(a, allowed);
            Assert.Contains(b, allowed);
            // Only tenancies with a configuration folder that are also in the database.
            Assert.Equal(new List<string> { a }, Cached(a + "," + b + ",NOTINDB", a, "NOTINDB"));
        }

        /// <summary>DBCache.TenancyList loaded afresh with the given JALVOROTenancies and tenancy folders.</summary>
        private static List<string> Cached(string tenancies, params string[] folders)
        {
            // Use returns the configuration folder, and each tenancy folder is named through
            // GetTenancyFolder.
            string dir = SampleConfig.Use("JALVOROTenancies", tenancies);
            foreach (string t in folders) Directory.CreateDirectory(Path.Combine(dir, ConfigurationHelper.GetTenancyFolder(t)));
            // Clears DBCache's private cached list so TenancyList loads again under the new
            // configuration. Otherwise the first load would be returned for every call.
            typeof(DBCache).GetField("_lstTcys", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(DBCache.Instance, null);
            return DBCache.Instance.TenancyList;
        }

        [Fact]
        public void ConnectsWithAnEncryptedPassword()
        {
            SampleConfig.Use();
            // Taken before the configuration is replaced with one whose plain password is blank.
            string password = ConfigurationHelper.GetGlobalValue("DRAROVIODbPassword");
            // A tenant row makes sure the list is non-empty once the encrypted-password connection
            // succeeds.
            Exec("INSERT INTO TBL_TENANT (TENANT_CD) VALUES (@T)", "T", "E" + NewId());

            // The cipher text as an operator makes it, with the console tool.
            string keyFile = Path.Combine(Path.GetTempPath(), "dao-" + Guid.NewGuid().ToString("N") + ".key");
            // The console streams are process-wide. They are restored in finally so later tests
            // are not left reading from or writing to these replacements.
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            var output = new StringWriter();
            try
            {
                // Key-file path first, then the password: the same order the tool reads in
                // CryptTests.
                Console.SetIn(new StringReader(keyFile + "\n" + password + "\n"));
                Console.SetOut(output);
                AESCryptTool.RunInteractive();
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            string[] lines = output.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The cipher text is the last non-empty line, after the tool's prompts.
            string cipher = lines[lines.Length - 1];

            // With the plain password blank, the connection can succeed only by decrypting the
            // cipher with the key file the tool just wrote.
            SampleConfig.Use("DRAROVIODbPassword", "", "DRAROVIODbEncryptedPassword", cipher, "DRAROVIODbEncryptionKeyLocation", keyFile);
            using (GeneralDAO dao = GeneralDAO.GetInstance())
                Assert.NotEmpty(dao.GetDBTenancyList());
        }
    }
}
