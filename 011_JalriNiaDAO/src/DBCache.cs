using System.Collections.Generic;

namespace JalriNia.DAO
{
    /// <summary>
    /// Process-wide cache of the tenancies this server may handle, loaded from the database once,
    /// on first use.
    /// </summary>
    public class DBCache
    {
        private static readonly DBCache _instance = new DBCache();
        private List<string> _lstTcys;


        // c'tor is private as this is a singleton class
        private DBCache()
        {
        }

        public static DBCache Instance
        {
            get { return _instance; }
        }

        public List<string> TenancyList
        {
            get
            {   // open lock guard
                // The lock lets only one caller load the list. It is never reloaded, and every
                // caller gets the same List instance, so changing it changes the cache.
                lock (this)
                {   // check if list is not instantiated
                    if (null == _lstTcys)
                    {
                        // get list of valid tenants from the database
                        // then closing the database after retrieval
                        using (GeneralDAO genDAO = GeneralDAO.GetInstance())
                        {
                            _lstTcys = genDAO.GetAllowedTenancies();
                            // The using block's Dispose calls CloseConnection again, which does
                            // nothing once the connection is cleared.
                            genDAO.CloseConnection();
                        }
                    }
                }
                // return the cached list of tenancies
                return _lstTcys;
            }
        }


    }
}
