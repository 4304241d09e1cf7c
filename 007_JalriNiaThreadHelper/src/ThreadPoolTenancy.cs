using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Settings;

namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// One ThreadPoolFamily array per tenancy, with one pool per enabled priority level. Each
    /// pool's child is the previously created pool.
    /// </summary>
    public class ThreadPoolTenancy
    {
        public string PoolName { get; internal set; }
        public int Count
        {
            get { return this._tenanciesThreadPools.Count; }
        }
        public bool ContainsTenancy(string tenancyID)
        {
            return this._tenanciesThreadPools.ContainsKey(tenancyID);
        }
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private Dictionary<string, ThreadPoolFamily[]> _tenanciesThreadPools = new Dictionary<string, ThreadPoolFamily[]>();

        public ThreadPoolTenancy(string poolName, string @default)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name + " started");
            log.Info(String.Format("Initialising Thread Pools ({0})", poolName));
            this.PoolName = poolName;

            var isMasterTenancy = false;
            List<String> tenancies = new List<String>(DBCache.Instance.TenancyList);
            // With no tenancies, a single "ALL" set is built and its priorities are read under
            // "MASTER".
            if (tenancies.Count == 0)
            {
                isMasterTenancy = true;
                log.Debug(System.Reflection.MethodBase.GetCurrentMethod().Name + ". No tenancies specified, creating one pool for all");
                tenancies.Add("ALL");
            }

            foreach (var tenancyID in tenancies)
            {
                log.Info("Initialising Thread Pools for tenancy: " + tenancyID);

                //*******get master pool if it's master tenant
                var tenancyTemp = tenancyID;
                if (isMasterTenancy)
                    tenancyTemp = "MASTER";

                var poolPriorityDic = ConfigurationHelper.GetThreadPoolPriority(tenancyTemp, poolName, @default);


                // Ascending key order decides the chain. The first enabled level has no child, and
                // each later one takes the previous enabled level as its child.
                var orderedPriorites = poolPriorityDic.OrderBy(pair => { return pair.Key; });

                int numberOfAllPriorities = poolPriorityDic.Count;
                int currentPriorityIndex = -1;
                // Sized for every level, enabled or not; each level keeps its own index and a
                // disabled level leaves its slot null. With counts 2, 0 and 3 for three keys,
                // index 0 holds the first, index 1 stays null, and index 2 holds the third.
                var tenancyThreadPools = new ThreadPoolFamily[numberOfAllPriorities];

                // Registered before its pools are built; a tenancy listed twice makes
                // Dictionary.Add throw.
                this._tenanciesThreadPools.Add(tenancyID, tenancyThreadPools);

                //*******now creating a threadpool for all priorories of a specific tenant.
                var globalFlag = new BusyFlag();


                // Index of the last enabled pool, -1 until one is created. All pools of the
                // tenancy share globalFlag, so the hand-off between them runs under one reentrant
                // lock.
                var currentPriorityThreadPoolIndex = -1;
                var childPoolName = "";

                foreach (var pair in orderedPriorites)
                {
                    currentPriorityIndex++;
                    string priorityName = Enum.GetName(typeof(ThreadPoolPriorityEnum), pair.Key);

                    string currentPriorityThreadPoolName = string.Format("{0}-{1}-{2}", tenancyID, poolName, priorityName);

                    
                        // +++++++ this is the most important line in this class ++++++
                    if (pair.Value > 0)//if count is 0 it's disabled
                    {
                        if (currentPriorityThreadPoolIndex == -1) // it's the first level of parent/child
                        {
                            log.Info(string.Format("Initialising ({0})'s ({1}) Thread Pool for tenancy ({2}) with ({3}) threads", poolName, priorityName, tenancyID, pair.Value.ToString()));
                            tenancyThreadPools[currentPriorityIndex] = new ThreadPoolFamily(pair.Value, currentPriorityThreadPoolName, globalFlag);
                        }
                        else
                        {
                            log.Info(string.Format("Initialising ({0})'s ({1}) Thread Pool for tenancy ({2}) with ({3}) threads. Child pool is ({4})", poolName, priorityName, tenancyID, pair.Value.ToString(), childPoolName));
                            // The previous enabled pool becomes this pool's child.
                            tenancyThreadPools[currentPriorityIndex] = new ThreadPoolFamily(pair.Value, tenancyThreadPools[currentPriorityThreadPoolIndex], currentPriorityThreadPoolName, globalFlag);
                        }

                        currentPriorityThreadPoolIndex = currentPriorityIndex;
                        childPoolName = priorityName;
                    }
                    else
                    {
                        log.Info(string.Format("({0})'s ({1}) Thread Pool for tenancy ({2}) is disabled.", poolName, priorityName, tenancyID));
                    }


                } //***********end foreach priority
            }


        }
        /// <summary>
        /// Constructor taking the pool name
        /// </summary>
        /// <param name="poolName"></param>
        public ThreadPoolTenancy(string poolName) : this(poolName, null) { }

        /// <summary>
        /// Shut down all thread pools
        /// </summary>
        public void ShutDown()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name + " started");
            log.Info("Shutdown. Instructing thread pools to stop.");
            // Each waitForAll blocks until that pool has nothing queued or running, so pools stop
            // one after another in index order.
            foreach (var threadPoolDetails in this._tenanciesThreadPools.Values)
            {
                for (int priorityLevel = 0; priorityLevel < threadPoolDetails.Length; priorityLevel++)
                {
                    if (threadPoolDetails[priorityLevel] != null)
                        threadPoolDetails[priorityLevel].waitForAll(true);
                }
            }
            log.Info("Shutdown. All thread pools stopped.");
            log.Debug(MethodBase.GetCurrentMethod().Name + " finished");
        }

        /// <summary>
        ///  add request to the thread pool based on tnancy priority.
        /// </summary>
        /// <param name="requestToSchedule">a report request that should be scheduled by this threadpool</param>
        public void AddRequest(ReportMsg requestToSchedule, ThreadPoolFamily.ThreadPoolRequest request)
        {
            ThreadPoolFamily[] threadPoolsForTenancy = this.GetThreadPoolFamilyForTenancy(requestToSchedule.TenancyCd);

            var priority = requestToSchedule.Priority;
            // Priority is used directly as an array index; out-of-range values fall back to Low.
            if (priority < 0 || priority > threadPoolsForTenancy.Length - 1)
            {
                log.Warn("Unknown priority " + priority + " for Request " + requestToSchedule.ReportID);
                priority = (int)ThreadPoolPriorityEnum.Low;
            }

            // Walks to lower indexes until a slot holds a pool. Disabled levels leave their slots
            // null, so when no level from priority down to 0 is enabled, the lowest enabled level
            // above takes the request.
            int priorityLevel = priority;
            while (priorityLevel > 0 && threadPoolsForTenancy[priorityLevel] == null) priorityLevel--;
            while (priorityLevel < threadPoolsForTenancy.Length - 1 && threadPoolsForTenancy[priorityLevel] == null) priorityLevel++;
            if (threadPoolsForTenancy[priorityLevel] != null)
            {
                log.Info("Adding request to thread pool " + priorityLevel + ": " + requestToSchedule.ToString());

                threadPoolsForTenancy[priorityLevel].addRequestToPoolFamily(request);//Add to the pool or one of its children. If not possible add it to itself.
            }
        }



        private ThreadPoolFamily[] GetThreadPoolFamilyForTenancy(string tenancyCd)
        {
            ThreadPoolFamily[] selectedThreadPoolsForTenancy;
            // A single "ALL" set serves every tenancy code; otherwise an unlisted code throws
            // KeyNotFoundException.
            if (this._tenanciesThreadPools.Count == 1 && this._tenanciesThreadPools.ContainsKey("ALL"))
            {
                selectedThreadPoolsForTenancy = this._tenanciesThreadPools["ALL"];
            }
            else
            {
                selectedThreadPoolsForTenancy = this._tenanciesThreadPools[tenancyCd];
            }
            return selectedThreadPoolsForTenancy;
        }
    }
}
