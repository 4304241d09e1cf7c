/*
 * Supplies the SQL Server provider objects GeneralDAO builds on. GeneralDAO also checks for this
 * type to rewrite parameter prefixes to @ and to permit integrated security.
 */
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;

namespace JalriNia.DAO
{
    public class MSSQLDAO : GeneralDAO
    {
        #region methods that return MSSQL specific classes
        protected override DbConnection GetConnection(string connURL)
        {
            return new SqlConnection(connURL);
        }

        protected override DbParameter GetParameter(string paramName, object paramValue)
        {
            return new SqlParameter(paramName, paramValue);
        }


        protected override DbCommand GetCommand(string sqlTxt, DbConnection dbConn)
        {
            return new SqlCommand(sqlTxt, (SqlConnection)dbConn);
        }

        public override Stream GetLOB(DbDataReader reader, string field)
        {

            // Exposes the LOB column as the stream of its SqlBytes value, located by field name.
            return ((SqlDataReader)reader).GetSqlBytes(reader.GetOrdinal(field)).Stream;

        }
        #endregion
    }
}
