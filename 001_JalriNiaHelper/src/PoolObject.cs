namespace JalriNia.Helper
{
    /// <summary>
    /// One instance kept by an ObjectPoolManager: the application object, the id of the process
    /// it runs in (0 when no new process was seen) and whether a caller holds it.
    /// </summary>
    public class PoolObject
    {
        public object Object;
        public int PID;
        public bool InUse;
    }
}
