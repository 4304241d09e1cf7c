using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using JalriNia.ThreadHelper;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>007's pool family as ThreadPoolTenancy chains it: a parent pool and its child on one BusyFlag.</summary>
    public class ThreadPoolTests
    {
        /// <summary>A parent waiting for its requests to end is woken when a child's worker takes its last queued one.</summary>
        [Fact]
        public async Task ParentWaitEndsWhenAChildWorkerTakesItsLastRequest()
        {
            var flag = new BusyFlag();
            var child = new ThreadPoolFamily(1, "Child", flag);
            var parent = new ThreadPoolFamily(1, child, "Parent", flag);
            // The parent's only worker ends (an interrupt while it waits ends a worker), so its request stays queued.
            object worker = ((object[])typeof(JalriNia.ThreadHelper.ThreadPool).GetField("_poolThreads", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(parent))[0];
            var thread = (Thread)worker.GetType().GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);
            while (!thread.Join(100)) thread.Interrupt();
            Assert.True(parent.addRequestToPoolFamily(new ThreadPoolFamily.TestThread(1, 1)));

            Task wait = Task.Run(() => parent.waitForAll(false));
            await Task.Delay(500);
            Assert.False(wait.IsCompleted);
            // The child's worker, woken by a request of its own, takes the parent's first.
            Assert.True(child.addRequestToPoolFamily(new ThreadPoolFamily.TestThread(2, 2)));
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(5000)));
            child.waitForAll(true);
        }
    }
}
