/*
 * Checks that GetInstance picks the DAO class from DRAROVIODbType: the sample default gives
 * MSSQLDAO, ORACLE gives OracleDAO, and a lower-case spelling throws.
 */
using System;
using JalriNia.DAO;
using Xunit;

namespace JalriNia.Tests
{
    [Collection("ConfigPath")]
    public class DaoFactoryTests
    {
        [Fact]
        public void GetInstancePicksTheDaoByDbType()
        {
            SampleConfig.Use();
            // Only the type matters here, so each instance is disposed at once.
            using (GeneralDAO dao = GeneralDAO.GetInstance()) Assert.IsType<MSSQLDAO>(dao);

            SampleConfig.Use("DRAROVIODbType", "ORACLE");
            using (GeneralDAO dao = GeneralDAO.GetInstance()) Assert.IsType<OracleDAO>(dao);

            // The match is exact: any other spelling is refused.
            SampleConfig.Use("DRAROVIODbType", "mssql");
            Assert.Throws<Exception>(() => GeneralDAO.GetInstance());
        }
    }
}
