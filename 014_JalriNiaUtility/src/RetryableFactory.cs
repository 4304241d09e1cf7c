using System;
using System.Collections.Generic;

namespace JalriNia.Utility
{
    /// <summary>
    /// Fluent retry policy for Retryable.Execute: Factory().Attempt(3).Every(3000)
    /// .ThrowOn(typeof(NotSupportedException)).OnException(...).OnFailure(...).
    /// </summary>
    public class RetryableFactory
    {
        internal int Attempts = 1;
        internal int IntervalMs = 0;
        internal List<Type> ThrowOnTypes = new List<Type>();
        internal List<Type> IgnoreOnTypes = new List<Type>();
        internal Action ExceptionAction;
        internal Action FailureAction;

        public static RetryableFactory Factory()
        {
            return new RetryableFactory();
        }

        /// <summary>
        /// How many times the action is tried in all.
        /// </summary>
        public RetryableFactory Attempt(int attempts)
        {
            Attempts = attempts;
            return this;
        }

        /// <summary>
        /// Milliseconds to wait between tries.
        /// </summary>
        public RetryableFactory Every(int milliseconds)
        {
            IntervalMs = milliseconds;
            return this;
        }

        /// <summary>
        /// An exception of this type (or a subtype) is rethrown at once, without further tries.
        /// </summary>
        public RetryableFactory ThrowOn(Type exceptionType)
        {
            ThrowOnTypes.Add(exceptionType);
            return this;
        }

        /// <summary>
        /// An exception of this type (or a subtype) is tried again. Once any type is given this
        /// way, exceptions of other types are rethrown at once.
        /// </summary>
        public RetryableFactory IgnoreOn(Type exceptionType)
        {
            IgnoreOnTypes.Add(exceptionType);
            return this;
        }

        /// <summary>
        /// Called after each failed try.
        /// </summary>
        public RetryableFactory OnException(Action action)
        {
            ExceptionAction = action;
            return this;
        }

        /// <summary>
        /// Called once when the last try has failed, before its exception is rethrown.
        /// </summary>
        public RetryableFactory OnFailure(Action action)
        {
            FailureAction = action;
            return this;
        }
    }
}
