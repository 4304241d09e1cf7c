using System;
using System.Threading;

namespace JalriNia.Utility
{
    /// <summary>
    /// Runs an action under a RetryableFactory policy.
    /// </summary>
    public static class Retryable
    {
        /// <summary>
        /// Tries the action up to policy.Attempts times, waiting policy's interval between tries.
        /// A ThrowOn type is rethrown at once; after the last failed try OnFailure runs and that
        /// try's exception is rethrown. Failed tries are not logged here; the handlers may.
        /// </summary>
        public static void Execute(Action action, RetryableFactory policy)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    if (policy.ThrowOnTypes.Exists(t => t.IsInstanceOfType(ex)) ||
                        (policy.IgnoreOnTypes.Count > 0 && !policy.IgnoreOnTypes.Exists(t => t.IsInstanceOfType(ex)))) throw;
                    if (policy.ExceptionAction != null) policy.ExceptionAction();
                    if (attempt >= policy.Attempts)
                    {
                        if (policy.FailureAction != null) policy.FailureAction();
                        throw;
                    }
                }
                Thread.Sleep(policy.IntervalMs);
            }
        }

        /// <summary>
        /// As Execute, giving the result of the try that succeeded.
        /// </summary>
        public static T Execute<T>(Func<T> action, RetryableFactory policy)
        {
            T result = default(T);
            Execute(() => { result = action(); }, policy);
            return result;
        }
    }
}
