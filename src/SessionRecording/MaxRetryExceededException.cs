/*
 * Defines an exception that carries the retry count reached and the allowed maximum, and puts both
 * into its message in the form count/max.
 */
using System;

namespace SessionRecording
{
    public class MaxRetryExceededException : Exception
    {
        public int RetryCount { get; }
        public int MaxRetryCount { get; }

        public MaxRetryExceededException(int retryCount, int maxRetryCount)
            : base($"Maximum retry count exceeded: {retryCount}/{maxRetryCount}")
        {
            RetryCount = retryCount;
            MaxRetryCount = maxRetryCount;
        }
    }
}
