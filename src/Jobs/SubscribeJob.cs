/*
 * Two jobs for MessagingJob: one publishes its data and one subscribes, and each traces the
 * address involved.
 */
using GaltaNorGateway.Domain.Wcf.InvocationData;
using DrabeMex.Domain;
using DrabeMex.Domain.Jobs;
using System.Diagnostics;

namespace DrabeMex.Jobs
{
    public class PublishJob : MessagingJob
    {
        private readonly PublishData _data;

        public PublishJob(PublishData data)
        {
            _data = data;
        }

        protected override void DoJob(IMessagingClient gateway)
        {
            // The publish call sits between two trace lines, so a log that has only the first one
            // shows a publish that threw or did not return.
            Trace.TraceInformation("publishing to:" + _data.Address);
            gateway.Publish(_data);
            Trace.TraceInformation("published to:" + _data.Address);
        }
    }

    public class SubscribeJob : MessagingJob
    {
        private readonly SubscribeData _data;

        public SubscribeJob(SubscribeData data)
        {
            _data = data;
        }

        /// <summary>
        /// Returns null instead of throwing when no data was given.
        /// </summary>
        public string Address => _data?.Address;

        protected override void DoJob(IMessagingClient gateway)
        {
            gateway.Subscribe(_data);
            Trace.TraceInformation("subscribed to:" + _data.Address);
        }
    }
}
