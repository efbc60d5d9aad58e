// Stand-in for QuareFen.FaultHandling, the maker's retry library, which no registry serves. It
// hands on to Polly and Polly.Contrib.WaitAndRetry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Polly;

namespace QuareFen.FaultHandling
{
    public static class Backoff
    {
        public static IEnumerable<TimeSpan> AwsDecorrelatedJitterBackoff(TimeSpan minDelay, TimeSpan maxDelay, int maxRetries, bool fastFirst)
        {
            return Polly.Contrib.WaitAndRetry.Backoff.AwsDecorrelatedJitterBackoff(minDelay, maxDelay, maxRetries, fastFirst: fastFirst);
        }
    }

    public static class Policy
    {
        /// <summary>
        /// Runs the action again after each delay while it throws an IOException, and rethrows after
        /// the last delay.
        /// </summary>
        public static T Retry<T>(Func<CancellationToken, T> action, IEnumerable<TimeSpan> delays)
        {
            return Polly.Policy.Handle<IOException>().WaitAndRetry(delays).Execute(action, CancellationToken.None);
        }
    }
}
