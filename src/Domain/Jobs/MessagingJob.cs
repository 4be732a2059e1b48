/*
 * Base for work run against a messaging client. PerformJob runs DoJob and reports success, or the
 * thrown exception, through the optional callbacks, and never lets the exception escape.
 */
using System;

namespace DrabeMex.Domain.Jobs
{
    public abstract class MessagingJob
    {
        public Action OnJobDone;
        public Action<Exception> OnJobError;

        protected abstract void DoJob(IMessagingClient gateway);

        public void PerformJob(IMessagingClient gateway)
        {
            try
            {
                DoJob(gateway);
                OnJobDone?.Invoke();
            }
            catch (Exception ex)
            {
                OnJobError?.Invoke(ex);
            }
        }
    }

    /// <summary>
    /// Always throws, so PerformJob only ever reports it through OnJobError.
    /// </summary>
    class RestartJob : MessagingJob
    {
        protected override void DoJob(IMessagingClient gateway)
        {
            throw new ApplicationException("Restart requested");
        }
    }
}
