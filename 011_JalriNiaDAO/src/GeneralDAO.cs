/*
 * Reads report details and tenant codes from, and writes status, message and name changes to,
 * report tables in either Oracle or SQL Server. GetInstance picks a subclass from configuration.
 * The subclass supplies the provider's connection, command, parameter and LOB-reading objects,
 * while this base class holds all the SQL, written with colon-prefixed parameters that are
 * rewritten to @ for SQL Server. Every query goes through GetConnection, which opens one
 * connection on first use and keeps it in _dbConn until CloseConnection or Dispose. Each database
 * write runs only when the IsDebug setting is exactly "0", and query failures are logged and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Text;
using JalriNia.Crypt;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using log4net;

using JalriNia.Utility;


namespace JalriNia.DAO
{
    /// <summary>
    /// No lock guards _dbConn, so concurrent calls on one instance share that single connection.
    /// </summary>
    public abstract class GeneralDAO : IDisposable
    {
        #region SQLS
        /// <summary>
        /// Joins the instance, revision and stored XML rows for one report, revision and tenant,
        /// with TID matched across all three tables. The LEFT OUTER JOIN keeps the row when an
        /// instance has no matching definition and leaves the RD columns null. The two
        /// REPORT_NAME_NM columns are told apart by the aliases RVNAME and RINAME.
        /// </summary>
        private const string _sqlGetReportDetails =
            "SELECT  RV.REPORT_NAME_NM RVNAME,  RV.OUTPUT_FORMAT_CD,  RV.ERROR_MESSAGE_FG,  " +
            "RV.START_DT,  RX.REPORT_PROPERTIES_TRANS_BLOB,  RX.REPORT_DATA_TRANS_BLOB,  RI.REPORT_NAME_NM RINAME,  " +
            "RI.REPORT_DEFINITION_NM RDEFNAME,  RD.DEFAULT_OUTP_TYPE_CD,  RV.OUTPUT_LANG_CD,  RI.PREVIEW_REPORT_NB,  " +
            "RD.REPORT_DEFINITION_CODE_CD FROM TBL_RG_REPORT_INSTANCE RI     LEFT OUTER JOIN  TBL_REPORT_DEFINITION RD " +
            "ON RI.REPORT_DEFINITION_ID = RD.REPORT_DEFINITION_ID AND RI.TID = RD.TID,   TBL_RG_REPORT_REVISION RV,   " +
            "TBL_RG_REPORT_XML RX WHERE RI.REPORT_INSTANCE_ID = RV.REPORT_INSTANCE_ID AND RX.REPORT_INSTANCE_ID = RI.REPORT_INSTANCE_ID " +
            "AND RX.REVISION_NB = RV.REVISION_NB AND RI.REPORT_INSTANCE_ID = :REPORT_ID AND RV.REVISION_NB = :VERSION_NUM " +
            "AND RI.TID = RV.TID AND RV.TID = RX.TID AND RI.TID = :TID";

        /// <summary>
        /// Inserts one message row per call; LogComponentStatusToDB binds all six parameters and
        /// shortens the text before binding.
        /// </summary>
        private const string _sqlUpdateErrorLog =
            "INSERT INTO TBL_RG_REPORT_ERROR_LOG (TID, REPORT_INSTANCE_ID, REVISION_NB, RPT_GEN_MSG_TX, " +
            "ERROR_TYPE_CODE_CD, UPT_DT) VALUES (:TID, :REPORT_INSTANCE_ID, :REVISION_NB, :RPT_GEN_MSG_TX, " +
            ":ERROR_TYPE_CODE_CD, :UPT_DT)";

        /// <summary>
        /// Changes only the revision row keyed by instance, revision and tenant; a key that matches
        /// nothing updates zero rows without raising an error.
        /// </summary>
        private const string _sqlUpdateStatus =
            "UPDATE TBL_RG_REPORT_REVISION SET REPORT_STATUS = :REPORT_STATUS, UPT_DT = :UPT_DT " +
            " WHERE REPORT_INSTANCE_ID = :REPORT_INSTANCE_ID AND REVISION_NB = :REVISION_NB AND TID = :TID";

        /// <summary>
        /// Uses the same key as the status update but sets CHECKIN_CONVERSION_STATUS, with values
        /// such as those in ReportConversionStatus.
        /// </summary>
        private const string _sqlUpdateConversionStatus =
                          "UPDATE TBL_RG_REPORT_REVISION SET CHECKIN_CONVERSION_STATUS " +
                          " = :CHECKIN_CONVERSION_STATUS , UPT_DT = :UPT_DT " +
                          " WHERE REPORT_INSTANCE_ID = :REPORT_INSTANCE_ID " +
                          "AND REVISION_NB = :REVISION_NB AND TID = :TID";

        /// <summary>
        /// Together with _sqlUpdateNM2, writes the same file name to the revision row and to its
        /// instance row; UpdateReportName runs the two in that order.
        /// </summary>
        private const string _sqlUpdateNM1 =
                    "UPDATE TBL_RG_REPORT_REVISION SET REPORT_NAME_NM = :REPORT_NAME_NM " +
                    " WHERE REPORT_INSTANCE_ID = :REPORT_INSTANCE_ID AND REVISION_NB = :REVISION_NB AND TID = :TID";

        private const string _sqlUpdateNM2 =
                    "UPDATE TBL_RG_REPORT_INSTANCE SET REPORT_NAME_NM = :REPORT_NAME_NM " +
                    " WHERE REPORT_INSTANCE_ID = :REPORT_INSTANCE_ID AND TID = :TID";

        // Database Report Status indicators
        public static class ReportStatus
        {
            /// <summary>
            /// These codes are strings, not numbers, and are bound as text to REPORT_STATUS through
            /// LogReportStatusToDB.
            /// </summary>
            public const string Rendering = "3.4";
            public const string Aborted = "4";
            public const string Completed = "5";
            public const string CompletedCaution = "5.1"; // caution 
            public const string CompletedWarnErr = "6"; // Errors and warnings
        }

        public static class MessageStatus
        {
            /// <summary>
            /// Written to ERROR_TYPE_CODE_CD: the LogComponentLogToDB string overloads write Log,
            /// while LogComponentErrToDB and the error-list overload write Err.
            /// </summary>
            public const string Log = "Log";
            public const string Err = "Err";
        }
        // Database Report Conversion Status
        public static class ReportConversionStatus
        {
            public const string Submitted = "S";
            public const string Completed = "C";
            public const string Failed = "F";
        }

        /// <summary>
        /// Has no DISTINCT or filter, so every TENANT_CD row, repeats included, reaches
        /// GetDBTenancyList.
        /// </summary>
        private const string _sqlGetTenants =
            "SELECT T.TENANT_CD FROM TBL_TENANT T";

        #endregion
        /// <summary>
        /// Resolved once from this class's static initializer, so log entries carry the GeneralDAO
        /// name even when the instance is an OracleDAO or MSSQLDAO.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        //uses MSSQL or Oracle DbConnection object

        private DbConnection _dbConn = null;
        #region abstract methods
        /// <summary>
        /// Only builds the provider connection from the string that GetConnection() assembles;
        /// opening it and retrying stay in the base class.
        /// </summary>
        protected abstract DbConnection GetConnection(string connURL);
        /// <summary>
        /// Receives names without a prefix, as GeneralDAO passes them, for example "REPORT_ID".
        /// </summary>
        protected abstract DbParameter GetParameter(string paramName, object paramValue);
        protected abstract DbCommand GetCommand(string sqlTxt, DbConnection dbConn);
        // LOB type field needs to handled slightly differently between SQLServer and Oracle
        public abstract Stream GetLOB(DbDataReader reader, string field);
        #endregion
        #region factory method
        /// <summary>
        /// Picks the subclass from DRAROVIODbType. The match is exact and case-sensitive, so "oracle" or
        /// " MSSQL" throws. The returned instance opens no connection until its first query.
        /// </summary>
        public static GeneralDAO GetInstance()
        {
            GeneralDAO genDao = null;
            string conf = ConfigurationHelper.GetGlobalValue("DRAROVIODbType");
            if (conf.Equals("ORACLE"))
            {
                genDao = new OracleDAO();
            }
            else
                if (conf.Equals("MSSQL"))
                {
                    genDao = new MSSQLDAO();
                }
                else
                {
                    // Any other value, including a different case or surrounding spaces, is logged
                    // and raised as a plain Exception, and no instance is returned.
                    log.Error("Unknown configuration property for DRAROVIODbType.  It should be either ORACLE or MSSQL");
                    throw new Exception("Unknown configuration property for DRAROVIODbType.  It should be either ORACLE or MSSQL");
                }
            return genDao;
        }
        #endregion

        /// <summary>
        /// Closes db connection.
        /// </summary>
        public void CloseConnection()
        {
            
            if (_dbConn != null)
            {
                // Because _dbConn is nulled in finally, a Close that throws still leaves the next
                // GetConnection to build a new connection, and the exception still propagates. A
                // second call finds null and does nothing.
                try
                {
                    if (log.IsDebugEnabled) { log.Debug("***Closing DB Connection"); }
                    _dbConn.Close();
                }
                finally
                {
                    _dbConn = null;
                }
            }
        }
        #region IDisposable members
        /// <summary>
        /// This is an explicit implementation, so it is reachable only through an IDisposable
        /// reference such as a using block gives. It only closes the connection, so the instance
        /// can open a new one afterwards.
        /// </summary>
        void IDisposable.Dispose()
        {
            CloseConnection();
        }

        #endregion
        #region data retrieval method
        /// <summary>
        /// Opens the database connection if none is open yet and stores it in a private instance variable. 
        /// </summary>
        /// <returns>the open <c>DbConnection</c></returns>
        protected DbConnection GetConnection()
        {
            if (log.IsDebugEnabled)
            {
                log.Debug(MethodBase.GetCurrentMethod().Name + " started.");
            }
            // The connection is built once per instance; later calls return the stored _dbConn
            // without rebuilding it.
            if (null == _dbConn)
            {
                // get a connection

                string dbDataSource = ConfigurationHelper.GetGlobalValue("DRAROVIODbDataSource");
                string userName = ConfigurationHelper.GetGlobalValue("DRAROVIODbUserID");
                string password = ConfigurationHelper.GetGlobalValue("DRAROVIODbPassword");
                // Credential rules. An empty user ID is accepted only for MSSQLDAO, which then
                // gets integrated security below. A user ID with an empty password takes the
                // decrypted DRAROVIODbEncryptedPassword. A user ID with a password uses that
                // password as given. The check compares exact types, so a subclass of MSSQLDAO
                // would be treated like Oracle here.
                if (userName == null || userName == string.Empty)
                {
                    if (GetType() != typeof(MSSQLDAO))
                    {
                        string errorMsg = "User Id must be supplied for Oracle DB connections";
                        log.Error(errorMsg);
                        throw new Exception(errorMsg);
                    }
                }
                else 
                    if (password == null || password.Equals(string.Empty)) 
                {
                    string encKeyLocation = ConfigurationHelper.GetGlobalValue("DRAROVIODbEncryptionKeyLocation");
                    if (encKeyLocation == null || encKeyLocation.Equals(string.Empty))
                    {
                        string errMssg = "Unable to find location of an encryption key";
                        log.Error(errMssg);
                        throw new Exception(errMssg);
                    }

                    // If decryption gives an empty string, no Password entry is appended below.
                    password = AESCryptTool.DecryptString(ConfigurationHelper.GetGlobalValue("DRAROVIODbEncryptedPassword"), encKeyLocation);
                }



                // Example: SQL Server, no user ID, data source DS and a max pool size of 10 yields
                // "Data Source=DS;Integrated Security=SSPI;Max Pool Size=10;".
                StringBuilder connString = new StringBuilder();
                connString.Append("Data Source=" + dbDataSource + ";");

                if (userName != null && userName != string.Empty)
                {
                    connString.Append("User ID=" + userName + ";");

                    if (password != null && password != String.Empty)
                    {
                        connString.Append("Password=" + password + ";");
                    }
                }
                else
                {
                    connString.Append("Integrated Security=SSPI;");
                }

                // Each optional pool setting is appended only when its configured value is neither
                // null nor empty; otherwise the provider's default applies.
                if (ConfigurationHelper.GetGlobalValue("DRAROVIODbMinPoolSize") != null && ConfigurationHelper.GetGlobalValue("DRAROVIODbMinPoolSize") != "")
                {
                    connString.Append("Min Pool Size=" + ConfigurationHelper.GetGlobalValue("DRAROVIODbMinPoolSize") + ";");
                }

                if (ConfigurationHelper.GetGlobalValue("DRAROVIODbMaxPoolSize") != null && ConfigurationHelper.GetGlobalValue("DRAROVIODbMaxPoolSize") != "")
                {
                    connString.Append("Max Pool Size=" + ConfigurationHelper.GetGlobalValue("DRAROVIODbMaxPoolSize") + ";");
                }

                if (ConfigurationHelper.GetGlobalValue("DRAROVIODbConnectionLifetime") != null && ConfigurationHelper.GetGlobalValue("DRAROVIODbConnectionLifetime") != "")
                {
                    connString.Append("Connection Lifetime=" + ConfigurationHelper.GetGlobalValue("DRAROVIODbConnectionLifetime") + ";");
                }

                if (log.IsDebugEnabled) { log.Debug("***Opening New DB Connection"); }
                // The connection is stored before it is opened, so the lambda and the catch below
                // both work on this same object.
                _dbConn = GetConnection(connString.ToString());

                try
                {
                    // Open runs inside Retryable with a policy configured by Attempt(3),
                    // Every(3000) and ThrowOn(NotSupportedException), with empty exception and
                    // failure callbacks. Any exception that leaves Retryable reaches the catch.
                    Retryable.Execute(() => _dbConn.Open(),
                             RetryableFactory.Factory().Attempt(3).Every(3000).ThrowOn(typeof(NotSupportedException)).OnException(()=>{ }).OnFailure(()=>{ }));
                }
                catch
                {
                    // An unopened connection is not kept, so the next call builds a fresh one.
                    _dbConn.Dispose();
                    _dbConn = null;
                    throw;
                }


            }
            
            return _dbConn;
        }

        /// <summary>
        /// Reads the report details, opens the database connection and stores it in a private instance variable. 
        /// </summary>
        /// <param name="reportDetails">the <c>ReportDetails</c> object that holds information relevant to a particular DRAROVIO request</param>
        /// <returns>a <c>DbReader</c> object representing the result set from the report definition query</returns>
        public DbDataReader GetData(ReportDetails reportDetails)
        {
            if (log.IsInfoEnabled)
            {
                log.Info(MethodBase.GetCurrentMethod().Name + " started for id=" + reportDetails.ReportId +
                    ", version=" + reportDetails.RevisionNo + ", TID=" + reportDetails.TenancyId);
            }
            try
            {
                // Reuses the instance connection and opens it on first use.
                DbConnection newConn = GetConnection();

                string SqlToUse;
                // SQL Server marks parameters with @ and Oracle with :, so every colon in the text
                // becomes @ for MSSQLDAO. Any literal colon added to this SQL would be rewritten
                // too.
                SqlToUse = this is MSSQLDAO ? _sqlGetReportDetails.Replace(':', '@') : _sqlGetReportDetails;
                DbCommand dbCmd = GetCommand(SqlToUse, newConn);
                dbCmd.Parameters.Add(GetParameter("REPORT_ID", reportDetails.ReportId));
                dbCmd.Parameters.Add(GetParameter("VERSION_NUM", reportDetails.RevisionNo));
                dbCmd.Parameters.Add(GetParameter("TID", reportDetails.TenancyId));
                // The reader is returned open and still uses _dbConn. The caller must finish with
                // it before CloseConnection or Dispose. GetLOB reads the BLOB columns from a
                // reader like this one by field name.
                return dbCmd.ExecuteReader();
            }
            catch (Exception ex)
            {
                log.Error("Error in GetData: " + ex.Message +
                    ", for " + reportDetails, ex);
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// Writes one Err row per entry in NewErrorList, using each entry's ToString as the text.
        /// An exception stops the loop, so entries after a failed insert are not written.
        /// </summary>
        public void LogComponentLogToDB(ReportDetails reportDetails, DRAROVIOComponent drarovioComp)
        {
            try
            {
                // This check only skips the loop; LogComponentStatusToDB checks the same setting
                // again for each entry.
                if (ConfigurationHelper.GetGlobalValue("IsDebug") == "0")
                {
                    drarovioComp.NewErrorList.ForEach((ex) =>
                    {
                        LogComponentStatusToDB(reportDetails.TenancyId, reportDetails.ReportId, reportDetails.RevisionNo,
                        ex.ToString(), MessageStatus.Err);
                    });
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in LogComponentStatusToDB: " + ex.Message +
                    ", for report Instance " + reportDetails.ReportId, ex);
                throw ex;
            }
        }

        /// <summary>
        /// ReportMsg and ReportDetails carry the same key under different names (TID/TenancyId,
        /// ReportID/ReportId). These overloads only map the names and choose Log or Err.
        /// </summary>
        public void LogComponentLogToDB(ReportDetails reportDetails, string message)
        {
            LogComponentStatusToDB(reportDetails.TenancyId, reportDetails.ReportId, reportDetails.RevisionNo,
                message, MessageStatus.Log);
        }

        public void LogComponentLogToDB(ReportMsg reportMsg, string message)
        {
            LogComponentStatusToDB(reportMsg.TID, reportMsg.ReportID, reportMsg.RevisionNo,
                message, MessageStatus.Log);
        }

        public void LogComponentErrToDB(ReportDetails reportDetails, string message)
        {
            LogComponentStatusToDB(reportDetails.TenancyId, reportDetails.ReportId, reportDetails.RevisionNo,
                message, MessageStatus.Err);
        }

        public void LogComponentErrToDB(ReportMsg reportMsg, string message)
        {
            LogComponentStatusToDB(reportMsg.TID, reportMsg.ReportID, reportMsg.RevisionNo,
                message, MessageStatus.Err);
        }

        /// <summary>
        /// Text longer than 254 characters is cut to its first 253: a 254-character message is kept
        /// whole, and a 300-character one becomes 253. A null message throws at the length check,
        /// outside the try and its error log.
        /// </summary>
        public void LogComponentStatusToDB(int tid, int repId, int revNo, string message, string status)
        {
            if (message.Length > 254)
            {
                message = message.Substring(0, 253);
            }
            try
            {
                // only log if debug is turned off
                if (ConfigurationHelper.GetGlobalValue("IsDebug") == "0")
                {
                    DbConnection newConn = GetConnection();

                    string SqlToUse;
                    SqlToUse = this is MSSQLDAO ? _sqlUpdateErrorLog.Replace(':', '@') : _sqlUpdateErrorLog;
                    DbCommand dbCmd = GetCommand(SqlToUse, newConn);

                    dbCmd.Parameters.Add(GetParameter("TID", tid));
                    dbCmd.Parameters.Add(GetParameter("REPORT_INSTANCE_ID", repId));
                    dbCmd.Parameters.Add(GetParameter("REVISION_NB", revNo));
                    dbCmd.Parameters.Add(GetParameter("RPT_GEN_MSG_TX", message));
                    dbCmd.Parameters.Add(GetParameter("ERROR_TYPE_CODE_CD", status));
                    // DateTime.Now gives the server's local time, not UTC.
                    dbCmd.Parameters.Add(GetParameter("UPT_DT", DateTime.Now));

                    // Each call inserts a new row, so the same message sent twice appears twice.
                    dbCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in LogComponentStatusToDB: " + ex.Message +
                    ", for report Instance " + repId, ex);
                throw ex;
            }
        }

        public void LogReportStatusToDB(ReportMsg reportMsg, string status)
        {
            LogReportStatusToDB(reportMsg.TID, reportMsg.ReportID, reportMsg.RevisionNo, status);
        }

        public void LogReportStatusToDB(ReportDetails reportDetails, string status)
        {
            LogReportStatusToDB(reportDetails.TenancyId, reportDetails.ReportId, reportDetails.RevisionNo, status);
        }

        /// <summary>
        /// The status is bound as given, with no check against ReportStatus.
        /// </summary>
        public void LogReportStatusToDB(int tid, int repId, int revNo, string status)
        {
            try
            {
                // only log if debug is turned off
                if (ConfigurationHelper.GetGlobalValue("IsDebug") == "0")
                {
                    DbConnection newConn = GetConnection();

                    string SqlToUse;
                    SqlToUse = this is MSSQLDAO ? _sqlUpdateStatus.Replace(':', '@') : _sqlUpdateStatus;
                    DbCommand dbCmd = GetCommand(SqlToUse, newConn);

                    dbCmd.Parameters.Add(GetParameter("TID", tid));
                    dbCmd.Parameters.Add(GetParameter("REPORT_INSTANCE_ID", repId));
                    dbCmd.Parameters.Add(GetParameter("REVISION_NB", revNo));
                    dbCmd.Parameters.Add(GetParameter("REPORT_STATUS", status));
                    dbCmd.Parameters.Add(GetParameter("UPT_DT", DateTime.Now));

                    dbCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in LogReportStatusToDB: " + ex.Message +
                    ", for report Instance " + repId, ex);
                throw ex;
            }

        }

        public void LogReportConversionStatusToDB(ReportMsg reportMsg, string status)
        {
            LogReportConversionStatusToDB(reportMsg.TID, reportMsg.ReportID, reportMsg.RevisionNo, status);
        }

        public void LogReportConversionStatusToDB(ReportDetails reportDetails, string status)
        {
            LogReportConversionStatusToDB(reportDetails.TenancyId, reportDetails.ReportId, reportDetails.RevisionNo, status);
        }

        /// <summary>
        /// Works like LogReportStatusToDB but writes CHECKIN_CONVERSION_STATUS.
        /// </summary>
        public void LogReportConversionStatusToDB(int tid, int repId, int revNo, string status)
        {
            try
            {
                // only log if debug is turned off
                if (ConfigurationHelper.GetGlobalValue("IsDebug") == "0")
                {
                    DbConnection newConn = GetConnection();

                     string SqlToUse;
                    SqlToUse = this is MSSQLDAO ? _sqlUpdateConversionStatus.Replace(':', '@') : _sqlUpdateConversionStatus;
                    DbCommand dbCmd = GetCommand(SqlToUse, newConn);

                    dbCmd.Parameters.Add(GetParameter("TID", tid));
                    dbCmd.Parameters.Add(GetParameter("REPORT_INSTANCE_ID", repId));
                    dbCmd.Parameters.Add(GetParameter("REVISION_NB", revNo));
                    dbCmd.Parameters.Add(GetParameter("CHECKIN_CONVERSION_STATUS", status));
                    dbCmd.Parameters.Add(GetParameter("UPT_DT", DateTime.Now));

                    dbCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in LogReportConversionStatusToDB: " + ex.Message +
                    ", for report Instance " + repId, ex);
                throw ex;
            }

        }


        /// <summary>
        /// Stores only the file-name part of OutFilePath; for example, C:\out\r1.pdf gives r1.pdf.
        /// FileInfo only parses the path here, so the file need not exist. A null or empty path
        /// throws, and the catch logs and rethrows it.
        /// </summary>
        public void UpdateReportName(ReportDetails reportDetails)
        {
            try
            {
                // only update if debug is turned off
                if (ConfigurationHelper.GetGlobalValue("IsDebug") == "0")
                {
                    DbConnection conn = GetConnection();
                    DbCommand Cmd;

                    FileInfo fInfo = new FileInfo(reportDetails.OutFilePath);
                    string fName = fInfo.Name;

                    string SqlToUse;
                    SqlToUse = this is MSSQLDAO ? _sqlUpdateNM1.Replace(':', '@') : _sqlUpdateNM1;
                    Cmd = GetCommand(SqlToUse, conn);

                    Cmd.Parameters.Add(GetParameter("TID", reportDetails.TenancyId));
                    Cmd.Parameters.Add(GetParameter("REPORT_INSTANCE_ID", reportDetails.ReportId));
                    Cmd.Parameters.Add(GetParameter("REVISION_NB", reportDetails.RevisionNo));
                    Cmd.Parameters.Add(GetParameter("REPORT_NAME_NM", fName));

                    Cmd.ExecuteNonQuery();

                    // The instance-level update has no REVISION_NB, so it renames the instance
                    // whichever revision called it. It reuses the same connection as the first
                    // update.
                    SqlToUse = this is MSSQLDAO ? _sqlUpdateNM2.Replace(':', '@') : _sqlUpdateNM2;
                    Cmd = GetCommand(SqlToUse, conn);

                    Cmd.Parameters.Add(GetParameter("TID", reportDetails.TenancyId));
                    Cmd.Parameters.Add(GetParameter("REPORT_INSTANCE_ID", reportDetails.ReportId));
                    Cmd.Parameters.Add(GetParameter("REPORT_NAME_NM", fName));

                    Cmd.ExecuteNonQuery();

                }
            }
            catch (Exception ex)
            {
                log.Error("Error in GetData: " + ex.Message +
                    ", for report Instance " + reportDetails, ex);
                throw ex;
            }
        }



        /// <summary>
        /// Retrieves the list of tenancies that are allowed to process reports
        /// on this server.  This list is comprised of the tenancies that
        /// are allowed (configured to be used on the server) and exist in the
        /// database.  In other words tenencies that have configuration files
        /// and are present in the database as well.
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllowedTenancies()
        {
            // declare and init variable
            List<string> tcys = new List<string>();                             // final list of tcy
            // An empty value returns an empty list without querying the database.
            string allowableTcys =                                              // as configured for this node
				ConfigurationHelper.GetGlobalValue("JALVOROTenancies", "");

            // iterate and add valid tcys            
            if (!allowableTcys.Equals(""))
            {
                List<string> dbTcys = GetDBTenancyList();                       // all tcys in the database
                // Exactly "ALL" returns the database list itself, with no folder check; any other
                // value is treated as a comma list and filtered below.
                if (allowableTcys.Equals("ALL")) tcys = dbTcys;                 // all database tcys
                else
                {                                                               // random list of tcys
                    // Split does not trim, so "A, B" yields " B", which must match a tenant code
                    // exactly, space included. Empty items from ",," fail the length check. A code
                    // listed twice is added twice. The folder path is ConfigPath concatenated
                    // directly with GetTenancyFolder's result.
                    string[] tcysArr = allowableTcys.Split(',');
                    foreach (string tcy in tcysArr)
                    {
                        // validate that tcy folder exists and that it is in the database
                        if (tcy != null &&                                      // no null tcys
                            tcy.Length > 0 &&                                   // has at least one char
                            Directory.Exists(GlobalVariables.Instance.ConfigPath +   // folder exisits
                                ConfigurationHelper.GetTenancyFolder(tcy)) &&
                            dbTcys.Contains(tcy))                               // exists in database
                            tcys.Add(tcy);                                      // ok to use
                    }
                }
            }
            return tcys;
        }

        /// <summary>
        /// Retrieves the distinct list of tenancies that exist in the database.
        /// This list is used to create a filtered list of allowed tenancies
        /// that can be used by the WS-RS for processing.
        /// </summary>
        /// <returns></returns>
        public List<string> GetDBTenancyList()
        {
            List<string> lstTcys = new List<string>();

            try
            {
                // Runs on the shared instance connection and opens it if needed.
                DbConnection newConn = GetConnection();
                string SqlToUse;
                SqlToUse = this is MSSQLDAO ? _sqlGetTenants.Replace(':', '@') : _sqlGetTenants;
                DbCommand dbCmd = GetCommand(SqlToUse, newConn);

                // The reader is disposed here, so unlike GetData nothing stays attached to the
                // connection on return; the connection itself stays open.
                using (DbDataReader drTcys = dbCmd.ExecuteReader())
                {
                    // An empty TBL_TENANT is an error, not an empty list. The catch below logs and
                    // rethrows it, so GetAllowedTenancies fails too unless its setting is empty.
                    if (drTcys.HasRows)
                    {
                        while (drTcys.Read())
                        {
                            // A null TENANT_CD makes GetString throw. Codes are added in reader
                            // order.
                            lstTcys.Add(drTcys.GetString(drTcys.GetOrdinal("TENANT_CD")));
                        }
                    }
                    else
                    {
                        log.Error("No tenants found in TBL_TENANT");
                        throw new Exception("No tenants found in TBL_TENANT");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in GetTenancyList: " + ex.Message, ex);
                throw ex;
            }
            return lstTcys;
        }

	}
}
