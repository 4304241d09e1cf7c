using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Settings;

namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// Fixed set of STA workers serving a FIFO queue. _objects, _nObjects, _terminated and the
    /// workers' shouldRun are changed under _cvFlag, which may be shared by several pools. The
    /// CondVars release that flag while a worker waits.
    /// </summary>
    public class ThreadPool
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A ThreadPool is used to process multiple requests in parallel
        /// </summary>

        /// <summary>
        /// List containing all _objects to be processed
        /// </summary>
        protected System.Collections.ArrayList _objects;
        /// <summary>
        /// Number of _objects in the pool counting  ALSO the ones being processed which have already been removed from the pool
        /// </summary>
        protected int _nObjects;
        /// <summary>
        /// Requests pool to assign the threads
        /// </summary>

        protected BusyFlag _cvFlag;

        /// <summary>
        /// Pool of threads
        /// </summary>
        protected ThreadPoolThread[] _poolThreads;

        /// <summary>
        /// Object which works as traffic light for _objects queue
        /// </summary>
        private CondVar _cvAvailable;
        /// <summary>
        /// Object which works as traffic light to determine the pool when there are no _objects
        /// </summary>
        protected CondVar _cvEmpty;

        /// <summary>
        /// Priority level of threads in this pool
        /// </summary>
        private int _threadPriority = 2;
        /// <summary>
        /// Name of the pool for logging purposes
        /// </summary>
        private string _poolName = "undefined";

        /// <summary>
        /// Set by waitForAll(true); after that, adding a request throws.
        /// </summary>
        protected bool _terminated = false;


        public abstract class ThreadPoolRequest
        {
            /// <summary>
            /// This method will be executed asyncronousy via ThreadPool
            /// </summary>
            public abstract void Invoke();
        }




        /// <summary>
        /// Threads used in the ThreadPool
        /// </summary>
        protected class ThreadPoolThread
        {
            private ThreadPool _parent;
            private Thread _thread;
            public bool shouldRun = true;
            public ThreadPoolThread(ThreadPool parent)
            {
                _parent = parent;
                ThreadStart ts = new ThreadStart(runDelegate);
                // New threads are foreground threads, so the process keeps running until every
                // worker leaves its loop.
                _thread = new Thread(ts);
                // Apartment state must be set to STA in order to interact with Excel.
                _thread.SetApartmentState(ApartmentState.STA);
                // Although Excel's time zone is not affected, I could not find a way to change it in PowerPoint
                // Setting the culture fixes the issue
                _thread.CurrentCulture = new CultureInfo("en-gb");
            }
            public void Start() { _thread.Start(); }
            /// <summary>
            /// every thread will execute this method when thread is started
            /// </summary>
            public void runDelegate()
            {
                // The filter stays registered on this thread for its whole life and is removed
                // when the loop ends.
                using (new MessageFilter())
                {
                    ThreadPool.log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ", " + Thread.CurrentThread.Name + " started");
                    ThreadPoolRequest j = null;
                    while (shouldRun)
                    {
                        try
                        {

                            // The flag is held across the queue check and the wait. cvWait frees
                            // it while blocked and takes it back before returning, so a signal
                            // from addRequestToPool cannot fall between the empty check and the
                            // wait.
                            _parent._cvFlag.getBusyFlag();

                            while (j == null && shouldRun)
                            {

                                try
                                {
                                    // Virtual: in ThreadPoolFamily this may take a request from a
                                    // parent pool and move its count to this pool.
                                    j = _parent.getNextThread();

                                }
                                catch (IndexOutOfRangeException e)
                                {
                                    ThreadPool.log.Error(Thread.CurrentThread.Name + ": ARRAY INDEX OUT OF BOUNDS", e);
                                    j = null;
                                }
                                catch (InvalidCastException e)
                                {
                                    ThreadPool.log.Error(Thread.CurrentThread.Name + ": Unexpected data", e);
                                    j = null;
                                }

                                if (j == null)
                                {
                                    // wait for next request.
                                    try
                                    {
                                        ThreadPool.log.Debug(Thread.CurrentThread.Name + ": Request queue empty. Waiting");
                                        _parent._cvAvailable.cvWait();
                                        ThreadPool.log.Debug(Thread.CurrentThread.Name + ": Awake");
                                    }
                                    catch (ThreadInterruptedException)
                                    {
                                        // An interrupt while waiting ends the thread. The flag has
                                        // been reacquired by then, so the finally releases it.
                                        return;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            _parent._cvFlag.freeBusyFlag();
                        }

                        // Set by shutdown while this worker waited; leave without running
                        // anything.
                        if (!shouldRun) break;

                        ThreadPool.log.Debug(Thread.CurrentThread.Name + ": Running queued request with priority " + Thread.CurrentThread.Priority);

                        // Run request
                        try
                        {
                            // Runs without the flag, so other workers and callers can use the
                            // queue meanwhile.
                            j.Invoke();
                            ThreadPool.log.Debug(Thread.CurrentThread.Name + ": Queued request finished");
                        }
                        catch (ThreadAbortException e)
                        {
                            ThreadPool.log.Warn(Thread.CurrentThread.Name + ": Stopped");
                            throw e;
                        }
                        catch (Exception e)
                        {
                            // Any other failure is logged and swallowed so the worker survives.
                            // The count is still decremented below.
                            ThreadPool.log.Error(Thread.CurrentThread.Name + ": Unhandled error thrown by request has been caught: " + e.Message, e);
                        }

                        // decrement count
                        try
                        {
                            _parent._cvFlag.getBusyFlag();

                            // Decremented only after the request has finished, so _nObjects counts
                            // queued plus running requests and waitForAll also waits for work in
                            // progress.
                            _parent._nObjects--;
                            ThreadPool.log.Debug(Thread.CurrentThread.Name + ": " + _parent._nObjects + " requests running or queued");

                            if (_parent._nObjects == 0)
                            {
                                // Wakes every thread waiting in waitForAll once nothing is queued or
                                // running.
                                _parent._cvEmpty.cvBroadcast();
                            }
                        }
                        finally
                        {
                            _parent._cvFlag.freeBusyFlag();
                        }
                        // Cleared so the inner loop fetches a fresh request.
                        j = null;
                    }
                    ThreadPool.log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ", " + Thread.CurrentThread.Name + ": Finishing");
                }
            }
        }

        /// <summary>
        /// Constructor of an empty ThreadPool. This constructor exists only for inheriting
        /// </summary>
        public ThreadPool() { }
        /// <summary>
        /// Constructor of a ThreadPool of a given size
        /// </summary>
        /// <param name="iPoolSize">Number of threads</param>
        /// <param name="poolName"></param>
        public ThreadPool(int iPoolSize, string poolName)
        {
            this.configurePool(iPoolSize, 0, poolName);
        }
        /// <summary>
        /// Constructor of a ThreadPool of a given size, timeout value and PoolName
        /// </summary>
        /// <param name="iPoolSize"></param>
        /// <param name="timeoutMillis"></param>
        /// <param name="poolName"></param>
        public ThreadPool(int iPoolSize, int timeoutMillis, string poolName)
        {
            this.configurePool(iPoolSize, timeoutMillis, poolName);
        }

        /// <summary>
        /// Constructor of a ThreadPool, externally managing the BusyFlag used by this class. This is templated in use-case related class.
        /// </summary>
        /// <param name="iPoolSize"></param>
        /// <param name="poolName"></param>
        /// <param name="globalFlag"></param>
        public ThreadPool(int iPoolSize, string poolName, BusyFlag globalFlag)
        {
            // Stored before configurePool so no private flag is created, and both CondVars bind to
            // the shared one.
            _cvFlag = globalFlag;
            this.configurePool(iPoolSize, 0, poolName);
        }
        /// <summary>
        /// Constructor of a ThreadPool, using timeouts for threads, externally managing the BusyFlag used by this class. This is templated in use-case related class.
        /// </summary>
        /// <param name="iPoolSize"></param>
        /// <param name="timeoutMillis"></param>
        /// <param name="poolName"></param>
        /// <param name="globalFlag"></param>
        public ThreadPool(int iPoolSize, int timeoutMillis, string poolName, BusyFlag globalFlag)
        {
            _cvFlag = globalFlag;
            this.configurePool(iPoolSize, timeoutMillis, poolName);
        }

        /// <summary>
        /// Configuration of the ThreadPool
        /// </summary>
        /// <param name="iPoolSize">Pool size</param>
        /// <param name="poolName"></param>
        protected void configurePool(int iPoolSize, string poolName)
        {
            this.configurePool(iPoolSize, 0, poolName);
        }
        protected void configurePool(int iPoolSize, int timeoutMillis, string poolName)
        {
            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + " started");
            // Only zero is checked here; a negative size fails when the thread array is allocated.
            if (iPoolSize == 0)
            {
                throw new System.Exception("Thread Pool size must be greater than zero");
            }

            if (_cvFlag == null)
            {
                _cvFlag = new BusyFlag();
            }
            _cvAvailable = new CondVar(_cvFlag);
            _cvEmpty = new CondVar(_cvFlag);
            _objects = new ArrayList();

            // Create new thread pool
            _poolThreads = new ThreadPoolThread[iPoolSize];

            // Store name of pool
            _poolName = poolName;

            for (int i = 0; i < iPoolSize; i++)
            {
                _poolThreads[i] = new ThreadPoolThread(this);
                // Threads start here, before any derived constructor body runs, so a
                // ThreadPoolFamily worker may fetch requests before _parentPool and _childPool are
                // set.
                _poolThreads[i].Start();
            }
        }

        /// <summary>
        /// This method provides a new thread to the thread which is ready to be assigned to work
        /// </summary>
        /// <returns></returns>
        protected virtual ThreadPoolRequest getNextThread()
        {

            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + " starting for " + getPoolDescription());
            ThreadPoolRequest ret = null;
            try
            {
                // Reentrant: the worker loop and ThreadPoolFamily call this already holding the
                // flag. Returns null on an empty queue and leaves _nObjects unchanged.
                _cvFlag.getBusyFlag();
                if (_objects.Count > 0)
                {
                    ret = (ThreadPoolRequest)_objects[0];
                    _objects.RemoveAt(0);
                }
            }
            finally
            {
                _cvFlag.freeBusyFlag();
            }
            return ret;
        }


        /// <summary>
        /// Adds part of request to queue and invokes its processing
        /// </summary>
        /// <param name="target"></param>
        public void addRequestToPool(ThreadPoolRequest target)
        {
            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + " starting for " + getPoolDescription());
            try
            {
                _cvFlag.getBusyFlag();

                // Checked under the flag, so nothing can be queued once waitForAll(true) has set
                // it.
                if (_terminated) throw new System.Exception("Thread Pool has shut down for " + getPoolDescription());

                _objects.Add(target);

                // Counted together with the queue insert; the matching decrement happens only
                // after the request runs. The signal that follows wakes one idle worker.
                _nObjects++;

                // Tell all threads to check their queues
                _cvAvailable.cvSignal();
            }
            finally
            {
                _cvFlag.freeBusyFlag();
            }
        }

        /// <summary>
        /// Provides a string description of the pool
        /// </summary>
        /// <returns></returns>
        protected string getPoolDescription()
        {
            // Running is derived: with _nObjects at 5 and 2 queued it reports 3.
            return "DRAROVIOThreadPool:" + _poolName + ". Priority:" + _threadPriority + " Size:"
                + _poolThreads.Length + " Running:"
                + (_nObjects - _objects.Count) + " Queued:" + _objects.Count;
        }


        /// <summary>
        /// Wait for all requests to finish.
        /// </summary>
        public void waitForAll(bool terminate)
        {
            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + " starting for " + getPoolDescription());
            try
            {
                _cvFlag.getBusyFlag();

                // Rechecked after each wake-up. The flag is released while waiting and held again
                // when the count is tested.
                while (_nObjects != 0)
                {
                    _cvEmpty.cvWait();
                }
                log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ". No more running or queued requests for " + getPoolDescription());

                if (terminate)
                {
                    log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ". Instructing all pool threads to terminate" + getPoolDescription());

                    // Only flags the workers to stop; this does not wait for the threads to exit.
                    for (int i = 0; i < _poolThreads.Length; i++)
                    {
                        _poolThreads[i].shouldRun = false;

                    }

                    // tell all threads to check their values
                    _cvAvailable.cvBroadcast();

                    // The flag has been held since the count reached zero, so no request can be
                    // added between that check and this point.
                    _terminated = true;


                }
            }
            finally
            {
                _cvFlag.freeBusyFlag();
            }
            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + " finishing for " + getPoolDescription());

        }

        public void waitForAll()
        {
            // Waits, then shuts the pool down.
            this.waitForAll(true);
        }
    }


    /// <summary>
    /// Pools chained into a parent/child family that share one BusyFlag. A parent with no free
    /// worker hands a request down to a child that has one. An idle worker takes work from its
    /// ancestors' queues before its own. Each pool's _nObjects counts the requests its own workers
    /// will run.
    /// </summary>
    public class ThreadPoolFamily : ThreadPool
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Sample request: prints, sleeps up to 500 ms, prints again.
        /// </summary>
        public class TestThread : ThreadPoolRequest
        {
            int p, i;

            public TestThread(int p, int i)
            {
                this.p = p;
                this.i = i;
            }

            public override void Invoke()
            {
                try
                {
                    System.Console.WriteLine("Starting " + i + " p=" + p);

                    Thread.Sleep(new Random().Next(500));
                    System.Console.WriteLine("Finishing " + i + " p=" + p);



                }
                catch
                {

                }



            }
        }

        private ThreadPoolFamily _childPool;
        private ThreadPoolFamily _parentPool;
        /// <summary>
        /// Requests pushed here by the parent. Workers take these from this pool's own queue before
        /// looking at the ancestors, so a handed-down request does not wait behind the parent's
        /// queue.
        /// </summary>
        private int _urgentJobs = 0;


        /// <summary>
        /// Constructor without timeout for ThreadPoolFamily
        /// </summary>
        /// <param name="iPoolSize"></param>
        /// <param name="poolName"></param>
        /// <param name="globalFlag"></param>
        public ThreadPoolFamily(int iPoolSize, string poolName, BusyFlag globalFlag)
            : base(iPoolSize, poolName, globalFlag)
        { }
        /// <summary>
        /// Constructor with timeout for ThreadPoolFamilly
        /// </summary>
        /// <param name="iPoolSize"></param>
        /// <param name="timeoutMillis"></param>
        /// <param name="poolName"></param>
        /// <param name="globalFlag"></param>
        public ThreadPoolFamily(int iPoolSize, int timeoutMillis, string poolName, BusyFlag globalFlag)
            : base(iPoolSize, timeoutMillis, poolName, globalFlag)
        { }
        /// <summary>
        /// Constructor with timeout for ThreadPoolFamilly also including children Pool
        /// </summary>
        /// <param name="iPoolSize"></param>
        /// <param name="timeoutMillis"></param>
        /// <param name="childPool"></param>
        /// <param name="poolName"></param>
        /// <param name="globalFlag"></param>
        public ThreadPoolFamily(int iPoolSize, int timeoutMillis, ThreadPoolFamily childPool, string poolName, BusyFlag globalFlag)
            : base(iPoolSize, timeoutMillis, poolName, globalFlag)
        {
            // Runs after the base constructor has already started this pool's workers; links the
            // pools in both directions.
            setChildPool(childPool);
            if (childPool != null)
            {
                childPool.setParentPool(this);
            }
        }

        /// <summary>
        /// Constructor without timeout for ThreadPoolFamily. It is assigned to a parent pool.
        /// </summary>
        /// <param name="iPoolSize"></param>
        /// <param name="childPool"></param>
        /// <param name="poolName"></param>
        /// <param name="globalFlag"></param>
        public ThreadPoolFamily(int iPoolSize, ThreadPoolFamily childPool, string poolName, BusyFlag globalFlag)
            : base(iPoolSize, poolName, globalFlag)
        {
            setChildPool(childPool);
            if (childPool != null)
            {
                childPool.setParentPool(this);
            }
        }

        /// <summary>
        /// Sets the parent pool for this pool. This method is only visible for this class. Only the constructors can set the parent pool
        /// </summary>
        /// <param name="parentPool"></param>
        protected void setParentPool(ThreadPoolFamily parentPool)
        {
            _parentPool = parentPool;
        }

        /// <summary>
        /// Sets the Child pool for this pool. This method is only visible for this class. Only the constructors can set the parent pool
        /// </summary>
        /// <param name="childPool"></param>
        protected void setChildPool(ThreadPoolFamily childPool)
        {
            _childPool = childPool;
        }


        protected override ThreadPoolRequest getNextThread()
        {
            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + " starting for " + getPoolDescription());
            ThreadPoolRequest ret = null;
            try
            {
                _cvFlag.getBusyFlag();

                // The counter drops even if another pool's worker already took the request and
                // this returns null.
                if (_urgentJobs > 0)
                {
                    ret = base.getNextThread();
                    _urgentJobs--;
                }
                else
                {
                    ret = getHighestRequest();
                    if (ret != null)  // if there's no parent, my own invocation has incremented the jobs.
                    {
                        // If the request came from this pool's own queue, getHighestRequest
                        // already decremented the count, so this restores it. If it came from an
                        // ancestor, the ancestor's count dropped and this pool's rises, since this
                        // pool's worker will run it and decrement here.
                        _nObjects++;
                    }                    
                }
            }
            finally
            {
                _cvFlag.freeBusyFlag();
            }
            return ret;
        }

        /// <summary>
        /// Gets one request for processing. If parent pool is exists, gets the request from the child pool. Otherwise it gets the first request of the first queue
        /// </summary>
        /// <returns></returns>
        private ThreadPoolRequest getHighestRequest()
        {
            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + " starting for " + getPoolDescription());
            ThreadPoolRequest tpi = null;
            try
            {
                _cvFlag.getBusyFlag();

                // Get request from parent
                if (_parentPool != null)
                {
                    // Recursion reaches the topmost ancestor first, so the head of the highest
                    // queue in the chain is served before nearer queues.
                    tpi = _parentPool.getHighestRequest();
                }

                // If no parent or parent queue empty, get it from me
                if (tpi == null)
                {
                    tpi = base.getNextThread();
                    if (tpi != null)
                    {
                        // Moves the count off this pool; the pool whose worker runs the request
                        // adds it back to its own count. A worker of a child pool may take the
                        // last one, so a waitForAll on this pool is woken here too.
                        _nObjects--;
                        if (_nObjects == 0)
                        {
                            _cvEmpty.cvBroadcast();
                        }
                    }
                }

            }
            finally
            {
                _cvFlag.freeBusyFlag();
            }
            return tpi;

        }


        /// <summary>
        /// Adds one request to the pool. 
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool addRequestToPoolFamily(ThreadPoolRequest target)
        {
            return this.addRequestToPoolFamily(target, true);
        }

        /// <summary>
        /// Adds one request to the pool. It flags whether the pool has been called directly or by recursition. 
        /// </summary>
        /// <param name="target"></param>
        /// <param name="isCalledPool"></param>
        /// <returns></returns>
        private bool addRequestToPoolFamily(ThreadPoolRequest target, bool isCalledPool)
        {
            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + " starting for " + getPoolDescription());
            bool requestSent = false;
            try
            {
                _cvFlag.getBusyFlag();
                if (_terminated) throw new System.Exception("Thread Pool has shut down for " + getPoolDescription());

                // A free worker exists only when nothing is queued and fewer requests are counted
                // than threads. With 3 threads and _nObjects at 2, the request is accepted.
                if (_objects.Count == 0 && _nObjects < _poolThreads.Length)
                {
                    // Pool has space, and queue is empty. Assign request to this pool
                    log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ": Queue is empty and has spare slot so adding in for " + getPoolDescription());
                    base.addRequestToPool(target);

                    if (!isCalledPool)
                    {
                        // Marks a request handed down from the parent so this pool's workers take
                        // it first.
                        _urgentJobs++;
                    }

                    requestSent = true;


                }
                else if (_childPool == null)
                {
                    // Only the directly called pool queues a request it cannot start at once. A
                    // pool reached from its parent returns false, so the request goes back up.
                    log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ": No child pool available to check for " + getPoolDescription());
                    // No children but pool full
                    // only if this pool has been directly called, place the request in queue anyway
                    if (isCalledPool)
                    {
                        log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ": All child pools full so just add to current queue for " + getPoolDescription());
                        base.addRequestToPool(target);

                    }
                    else
                    {
                        requestSent = false;
                    }

                }
                else
                {
                    // Recurses down the whole chain while holding the shared flag, which works
                    // because the flag is reentrant.
                    log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ": Check space in the child pool for " + getPoolDescription());
                    // Check space in the child pool
                    requestSent = _childPool.addRequestToPoolFamily(target, false);


                    
                    // If it hasn't been sent to any child pool, send it to my own queue.
                    if (!requestSent)
                    {
                        // Only if this pool has been called directly
                        if (isCalledPool)
                        {
                            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ": All child pools full so just add to current queue for " + getPoolDescription());
                            // Queued here without the urgent mark.
                            base.addRequestToPool(target);

                        }
                    }
                }
            }
            finally
            {
                _cvFlag.freeBusyFlag();
            }
            log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + " finishing for " + getPoolDescription());
            // True only when some pool had a free worker. A request queued by the called pool
            // returns false even though it was queued.
            return requestSent;
        }


    };
}
