/*
 * Callers of Publish and Subscribe turn each request into a job, put it on a blocking queue and
 * wait until the job reports done or fails with a non-communication error.
 * StartWithAutoReconnecting runs a long-running loop that builds a fresh gateway worker and
 * heartbeat for each connection attempt. The loop forwards non-heartbeat messages to
 * OnMessagingMsgPublishReceived, replays finished subscriptions and then runs queued jobs one at a
 * time. Restart sets a flag that the loop polls about every 100 ms; any exception ends the
 * attempt, disposes the worker and heartbeat and starts a new one. A job that did not finish stays
 * in _nextJob and runs first on the next connection.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.OwnedInstances;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using DrabeMex.Domain.GatewayWorker;
using DrabeMex.Domain.Heartbeats;
using DrabeMex.Domain.Jobs;
using DrabeMex.Jobs;

namespace DrabeMex.Domain.GatewayInstanceMasters
{
    public class AutoReconnectableMaster : IMessagingClient
    {
        #region fields
        /// <summary>
        /// Cancelled only by Dispose; it is checked together with the external token to stop the
        /// loop and to end the wait for a job.
        /// </summary>
        private readonly CancellationTokenSource _internalCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Filled by Publish and Subscribe on caller threads and drained one job at a time by the
        /// loop thread.
        /// </summary>
        private readonly BlockingCollection<MessagingJob> _jobs = new BlockingCollection<MessagingJob>();
        /// <summary>
        /// Holds subscriptions that completed, at most one per Address; every new connection
        /// replays them before running queued jobs.
        /// </summary>
        private readonly ConcurrentQueue<SubscribeJob> _subscriptionToRestore = new ConcurrentQueue<SubscribeJob>();
        /// <summary>
        /// The job taken from _jobs that has not yet finished; it survives a failed attempt, so an
        /// interrupted job is retried rather than lost.
        /// </summary>
        private MessagingJob _nextJob;
        private Task _gatewayWorker;
        /// <summary>
        /// The task running the last job; a restart may leave it running on the old connection.
        /// </summary>
        private Task _gatewayAction = Task.CompletedTask;
        private readonly CancellationToken _externalCancellationToken;
        private readonly Func<Owned<IGatewayWorker>> _gatewayWorkerFactory;
        private readonly Func<Owned<IHeartbeatFromMaster>> _workerHearbeatFactory;
        /// <summary>
        /// Set by Restart on a caller thread and read by the loop thread, hence volatile; cleared
        /// after each attempt.
        /// </summary>
        private volatile bool _restartRequested = false;
        #endregion

        /// <summary>
        /// Raised from the current gateway's client for each published message that the heartbeat
        /// does not claim.
        /// </summary>
        public event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;

        public AutoReconnectableMaster(ClientSettings settings, Func<Owned<IGatewayWorker>> gatewayWorkerFactory, Func<Owned<IHeartbeatFromMaster>> workerHearbeatFactory)
        {
            _externalCancellationToken = settings.Cancellation;
            _gatewayWorkerFactory = gatewayWorkerFactory;
            _workerHearbeatFactory = workerHearbeatFactory;
        }

        /// <summary>
        /// The only code in this class that takes from _jobs is the loop started by
        /// StartWithAutoReconnecting, so without that loop this call waits forever.
        /// </summary>
        public void Publish(PublishData data)
        {
            var job = new PublishJob(data);
            var resetEvent = new ManualResetEvent(false);
            Exception error = null;
            // The error is stored before Set, so the waiting thread reads it after WaitOne
            // returns.
            job.OnJobError += e =>
            {
                // publish execute once so communication exception is not expected.
                if (e is CommunicationException)
                    return;

                error = e;
                resetEvent.Set();
            };
            job.OnJobDone += () => resetEvent.Set();

            _jobs.Add(job);
            resetEvent.WaitOne();
            if (error != null)
                throw error;
        }

        public void Subscribe(SubscribeData data)
        {
            var resetEvent = new ManualResetEvent(false);
            Exception error = null;
            var job = new SubscribeJob(data);
            // Handlers run in the order they were added, so this one records the job for replay
            // before the one added after it releases the caller.
            job.OnJobDone += () =>
            {

                // restore subscriptions after reconnectiong
                Action onSubscripted = () => _subscriptionToRestore.Enqueue(job);
                // A second subscription to the same Address is not recorded, so replay runs only
                // the first job for each address; for example, subscribing to one address twice
                // leaves one entry.
                foreach (var subscribeJob in _subscriptionToRestore)
                {
                    if (subscribeJob.Address == job.Address)
                    {
                        onSubscripted = () => { };
                        break;
                    }
                }
                
                onSubscripted();
            };
            job.OnJobError += e =>
            {
                // subscribe execute once so communication exception is not expected.
                if (e is CommunicationException)
                    return;

                error = e;
                resetEvent.Set();
            };
            job.OnJobDone += () => resetEvent.Set();

            _jobs.Add(job);
            resetEvent.WaitOne();

            if (error != null)
                throw error;
        }

        /// <summary>
        /// The running job task is not stopped; the loop notices the flag within about 100 ms,
        /// while waiting for a job, before starting one or while a job runs.
        /// </summary>
        public void Restart()
        {
            _restartRequested = true;
        }

        /// <summary>
        /// Returns at once; clientId is passed to each new gateway's messaging client on every
        /// connection.
        /// </summary>
        public void StartWithAutoReconnecting(string clientId)
        {
            Func<bool> isCancelNotRequested = () => !_externalCancellationToken.IsCancellationRequested && !_internalCancellationTokenSource.IsCancellationRequested;

            Trace.TraceInformation("StartWithAutoReconnecting started");

            // LongRunning gives the blocking loop its own thread; the external token passed here
            // only prevents a start that has not yet begun.
            _gatewayWorker = Task.Factory.StartNew(() =>
                {
                    Trace.TraceInformation("StartWithAutoReconnecting - worker started");
                    while (isCancelNotRequested())
                    {
                        Trace.TraceInformation("StartWithAutoReconnecting - next loop");

                        try
                        {
                            // The using blocks dispose both objects whenever the inner loop ends
                            // by an exception, which is how every restart tears down a connection.
                            using (var gateway = _gatewayWorkerFactory().Value)
                            using (var heartbeat = _workerHearbeatFactory().Value)
                            {
                                Trace.TraceInformation("StartWithAutoReconnecting - starting gateway");
                                gateway.Start();
                                gateway.MessegingClient.OnMessagingMsgPublishReceived += obj =>
                                {
                                    // Do not forward heartbeat message to the subscriber
                                    if (!heartbeat.IsHeartbeatMessage(obj))
                                        OnMessagingMsgPublishReceived?.Invoke(obj);
                                };

                                Trace.TraceInformation("StartWithAutoReconnecting - messegingClient");
                                gateway.MessegingClient.StartWithAutoReconnecting(clientId);

                                Trace.TraceInformation("StartWithAutoReconnecting - hearbeat - starting...");
                                heartbeat.Start();
                                Trace.TraceInformation("StartWithAutoReconnecting - hearbeat - done");

                                // A job left running by a restart ends with its disposed connection;
                                // it is run again only if it did not finish there, and a
                                // subscription it finished is replayed below.
                                Task.WaitAny(_gatewayAction);

                                Trace.TraceInformation("StartWithAutoReconnecting - restoring");
                                // An exception during replay ends this attempt like any other
                                // failure, and the next connection replays the whole queue again.
                                foreach (var subscribeJob in _subscriptionToRestore)
                                {
                                    subscribeJob.PerformJob(gateway.MessegingClient);
                                }

                                while (isCancelNotRequested())
                                {
                                    Trace.TraceInformation("StartWithAutoReconnecting - next message loop");
                                    // A job left over from a failed attempt is run again before
                                    // anything new is taken.
                                    if (_nextJob == null)
                                    {
                                        MessagingJob job = null;
                                        using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(_externalCancellationToken, _internalCancellationTokenSource.Token))
                                        {
                                            Trace.TraceInformation("StartWithAutoReconnecting - getting message job");
                                            // The 100 ms timeout lets an idle loop notice a
                                            // restart. A cancelled token makes TryTake throw
                                            // OperationCanceledException, which the general catch
                                            // logs before the outer condition ends the loop.
                                            while (!_jobs.TryTake(out job, millisecondsTimeout: 100, cancellationToken: cancel.Token))
                                            {
                                                if (_restartRequested)
                                                    throw new ApplicationException("restart requested");
                                            }
                                        }
                                        Trace.TraceInformation("StartWithAutoReconnecting - got job");

                                        _nextJob = job;

                                        // During reconnectiong communication exception can be occur. It expect and should be ignore.
                                        _nextJob.OnJobError += e =>
                                        {
                                            // This handler runs after the caller's handlers, which
                                            // ignore a CommunicationException, so the caller keeps
                                            // waiting while this rethrow ends the attempt.
                                            if (e is CommunicationException)
                                                throw e;
                                        };
                                    }

                                    // Checked again so that a pending job is not started on a
                                    // connection that is about to be torn down.
                                    if (_restartRequested)
                                        throw new ApplicationException("restart required");

                                    // Running the job on its own task lets this thread keep
                                    // polling the restart flag. Storing the task in _gatewayAction
                                    // makes the next connection wait for it.
                                    var gatewayAction = _gatewayAction = Task.Factory.StartNew(() =>  
                                    {
                                        Trace.TraceInformation("StartWithAutoReconnecting - PeformingJob");
                                        _nextJob.PerformJob(gateway.MessegingClient);
                                        // Cleared only after the job ran, even on a connection a
                                        // restart abandoned; a communication error thrown above
                                        // leaves the job to be retried on the next connection.
                                        _nextJob = null;
                                        Trace.TraceInformation("StartWithAutoReconnecting - job done");
                                    });

                                    Trace.TraceInformation("StartWithAutoReconnecting - waiting for the job completion");
                                    // Wait rethrows a job failure as an AggregateException, so a
                                    // failed job also ends the attempt and leads to a reconnect. A
                                    // Dispose during a running job still waits here until the job
                                    // completes.
                                    while (!gatewayAction.IsCompleted)
                                    {
                                        if (!gatewayAction.Wait(100) && _restartRequested)
                                            throw new ApplicationException("restart required");
                                    }
                                    // Throws the failure of a task that ended before the loop above
                                    // waited on it.
                                    gatewayAction.Wait();
                                    Trace.TraceInformation("StartWithAutoReconnecting - job done");
                                }
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            // Only this exception type stops reconnecting for good; all others
                            // fall through to another attempt.
                            break;
                        }
                        catch (Exception exception)
                        {
                            // Failures such as restart requests, job errors and replay errors are
                            // logged here, and the outer loop reconnects at once unless a token is
                            // cancelled.
                            Trace.TraceError(exception.ToString());
                        }
                        // Cleared after every attempt, so a single Restart causes at most one
                        // reconnect, even if the attempt failed for another reason.
                        _restartRequested = false;
                    }
                }, 
                cancellationToken: _externalCancellationToken, 
                creationOptions: TaskCreationOptions.LongRunning,
                scheduler: TaskScheduler.Default
            );
        }

        public void StartWithExplicitConnect(string clientId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The loop stops at its next check and disposes the current worker and heartbeat. This
        /// method does not wait for that.
        /// </summary>
        public void Dispose()
        {
            _internalCancellationTokenSource.Cancel();
        }
    }
}
