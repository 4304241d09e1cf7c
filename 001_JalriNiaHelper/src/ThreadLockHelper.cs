/*
 * Keeps one shared lock object in a single process-wide instance, so separate callers can
 * serialize work by locking on that same object.
 */
namespace JalriNia.Helper
{
    public class ThreadLockHelper
    {
        private object _globalMutex = new object();
        private static ThreadLockHelper _instance = new ThreadLockHelper();

        /// <summary>
        /// The private constructor leaves the static field as the only instance.
        /// </summary>
        private ThreadLockHelper()
        {

        }

        public static ThreadLockHelper Instance
        {
            get { return _instance; }
        }

        public object GetGlobalMutex()
        {
            return _globalMutex;
        }
    }
}
