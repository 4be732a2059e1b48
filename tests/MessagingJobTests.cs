/*
 * Runs a publish job and a subscribe job against one fake connection and checks which outcomes
 * each reports through its callbacks.
 */
using DrabeMex.Jobs;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using System;
using System.Collections.Generic;
using Xunit;

namespace DrabeMex.Tests
{
    public class MessagingJobTests
    {
        [Fact]
        public void Failures_of_the_job_and_of_OnJobDone_reach_OnJobError_and_a_failed_job_is_not_done()
        {
            // Only a publish to address "broken" throws, and the exception message is that call
            // text.
            var connections = new FakeConnections
            {
                Failure = (connection, call) => call == "publish broken" ? new InvalidOperationException(call) : null
            };
            var gateway = connections.Next().Value.MessegingClient;
            var reported = new List<string>();

            var failingJob = new PublishJob(new PublishData("broken", new byte[0], TimeSpan.MaxValue));
            failingJob.OnJobDone = () => reported.Add("done");
            failingJob.OnJobError = e => reported.Add(e.Message);
            // Publish throws here, so only the error message should be recorded and "done" should
            // never appear.
            failingJob.PerformJob(gateway);

            var failingOnJobDone = new SubscribeJob(new SubscribeData("fine", TimeSpan.MaxValue));
            // This job succeeds, and the exception thrown from OnJobDone is expected to reach
            // OnJobError.
            failingOnJobDone.OnJobDone = () => throw new InvalidOperationException("OnJobDone");
            failingOnJobDone.OnJobError = e => reported.Add(e.Message);
            failingOnJobDone.PerformJob(gateway);

            // The exact list also proves that the failed publish job never called OnJobDone.
            Assert.Equal(new[] { "publish broken", "OnJobDone" }, reported);
        }
    }
}
