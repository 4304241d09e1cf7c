using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using log4net;

namespace JalriNia.Helper
{
    /// <summary>
    /// Pool of automation instances of one application. GetObject hands out an idle instance or
    /// starts a new one, ReturnObject makes it idle again, and CleanUp destroys instances through
    /// the subclass. Instances are keyed by GetObjectHashCode.
    /// </summary>
    public abstract class ObjectPoolManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards the creation of the subclasses' single instances.
        /// </summary>
        protected static object _syncRoot = new object();

        private readonly Dictionary<string, PoolObject> _pool = new Dictionary<string, PoolObject>();

        protected abstract string APP_NAME { get; }
        protected abstract object GetBasicInstance();
        protected abstract object GetObjectInstance(out int pid);
        protected abstract string GetObjectHashCode(object obj);
        protected abstract bool DestroyObjectInstance(PoolObject obj);

        public object GetObject()
        {
            lock (_pool)
            {
                PoolObject po = _pool.Values.FirstOrDefault(p => !p.InUse);
                if (po == null)
                {
                    po = new PoolObject();
                    po.Object = GetObjectInstance(out po.PID);
                    _pool[GetObjectHashCode(po.Object)] = po;
                    log.Info(APP_NAME + " instance added to the pool (PID=" + po.PID + ", " + _pool.Count + " in pool)");
                }
                po.InUse = true;
                return po.Object;
            }
        }

        /// <summary>
        /// An object the pool does not know is ignored.
        /// </summary>
        public void ReturnObject(object obj)
        {
            lock (_pool)
            {
                PoolObject po;
                if (_pool.TryGetValue(GetObjectHashCode(obj), out po)) po.InUse = false;
            }
        }

        /// <summary>
        /// Destroys the idle instances, and with all also those still handed out. An instance that
        /// DestroyObjectInstance does not report destroyed stays in the pool.
        /// </summary>
        public void CleanUp(bool all)
        {
            lock (_pool)
            {
                foreach (KeyValuePair<string, PoolObject> kv in _pool.Where(kv => all || !kv.Value.InUse).ToList())
                {
                    if (DestroyObjectInstance(kv.Value)) _pool.Remove(kv.Key);
                }
            }
        }

        /// <summary>
        /// Starts an instance through GetBasicInstance and takes as its pid the one process named
        /// processName that was not running before.
        /// </summary>
        protected object GetObjectAndPID(string processName, out int pid)
        {
            List<int> before = Process.GetProcessesByName(processName).Select(p => p.Id).ToList();
            object obj = GetBasicInstance();
            Process started = Process.GetProcessesByName(processName).FirstOrDefault(p => !before.Contains(p.Id));
            pid = started == null ? 0 : started.Id;
            return obj;
        }

        protected void KillProcess(int pid)
        {
            if (pid <= 0) return;
            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch (Exception ex)
            {
                log.Warn(APP_NAME + " process " + pid + " could not be ended: " + ex.Message);
            }
        }
    }
}
