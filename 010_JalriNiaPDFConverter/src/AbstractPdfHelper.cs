/*
 * Defines the file-name-based operations a PDF backend must supply: page info, page count and
 * keyword appending. Both the explicit Dispose and the finalizer go through Dispose(bool), which
 * here only sets a flag; derived classes override it and chain to the base.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using log4net;

namespace JalriNia.PDFConverter
{
    public abstract class AbstractPdfHelper : IDisposable
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool disposed = false;

        public abstract PageInfo GetPageInfo(string fileName, int pageNumber);
        public abstract int GetPageCount(string fileName);

        public abstract void AddKeywords(string fileName, IDictionary<string, string> metadata);

        ~AbstractPdfHelper()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        #region IDisposable Members

        void IDisposable.Dispose()
        {
            Dispose(true);
            // Once disposed explicitly, the finalizer is skipped.
            GC.SuppressFinalize(this);    
        }

        #endregion
    }
}
