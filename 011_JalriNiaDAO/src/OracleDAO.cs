/*
 * Supplies the System.Data.OracleClient objects GeneralDAO builds on; its SQL keeps the colon
 * parameter prefix unchanged for this type.
 */
using System.Data.Common;
using System.Data.OracleClient;
using System.IO;

namespace JalriNia.DAO
{
    public class OracleDAO : GeneralDAO
    {
        #region methods that return oracle specific classes
        protected override System.Data.Common.DbConnection GetConnection(string connURL)
        {
            return new OracleConnection(connURL);
        }

        protected override DbParameter GetParameter(string paramName, object paramValue)
        {
            return new OracleParameter(paramName, paramValue);
        }


        protected override DbCommand GetCommand(string sqlTxt, DbConnection dbConn)
        {
            return new OracleCommand(sqlTxt, (OracleConnection)dbConn);
        }

        public override Stream GetLOB(DbDataReader reader, string field)
        {

            // OracleLob is itself a Stream, so the LOB column is returned directly after being
            // located by field name.
            return ((OracleDataReader)reader).GetOracleLob(reader.GetOrdinal(field));
            
        }

        #endregion
    }
}
