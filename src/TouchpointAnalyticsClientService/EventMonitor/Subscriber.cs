/*
 * Base class for consumers of monitor models. OnNext only queues each message, and a background
 * worker thread hands messages to ProcessMessage one at a time in arrival order, so the
 * publisher's thread does no processing. BeginSubscription subscribes, starts the worker and then
 * calls AfterSubscribe. CloseSubscription unsubscribes and completes the queue, letting the worker
 * drain the remaining messages, exit and dispose the queue.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor
{
    public abstract class Subscriber<T> : IObserverModel<T>, IObserver<T> where T : MonitorModel
    {
        // Subscription details holder. Useful for unsubscribing.
        private IDisposable _unsubscriber;

        /// <summary>
        /// Uses the open generic type, so every derived subscriber shares one logger.
        /// </summary>
        private readonly ILog LOG = LogManager.GetLogger(typeof(Subscriber<>));

        private BlockingCollection<T> _msgQueue = new BlockingCollection<T>();
        
        public abstract string Name { get; }

        protected Subscriber()
        {
        }

        public abstract void AfterSubscribe();
        public abstract void ProcessMessage(T message);

        public void BeginSubscription(IObservableModel<T> provider)
        {
            // When ShouldCollect returns false, there is no subscription, no worker thread and no
            // AfterSubscribe call.
            if (ShouldHelper.ShouldCollect())
            {
                try
                {
                    _unsubscriber = provider.Subscribe(this);

                    new Thread(ProcessMessages)
                    {
                        IsBackground = true
                    }.Start();

                    // An exception here is caught below, but the subscription and worker thread
                    // stay active.
                    AfterSubscribe();
                }
                catch (Exception e)
                {
                    string message = "Error subscribing to Provider : " + e.Message;
                    LOG.Warn(message);

                }
            }
        }

        private void ProcessMessages()
        {

            foreach (var message in _msgQueue.GetConsumingEnumerable())
            {
                try
                {
                    // A failing message is logged and the loop moves on to the next one.
                    ProcessMessage(message);
                }
                catch (Exception ex)
                {
                    LOG.Info("Error processing message : " + ex.Message);
                }
            }
            _msgQueue.Dispose();
        }

        public virtual void CloseSubscription()
        {
            try
            {
                if (_unsubscriber != null)
                {
                    _unsubscriber.Dispose();
                }
                // After this, OnNext throws InvalidOperationException from Add, and the worker
                // ends once the queued messages are processed.
                _msgQueue.CompleteAdding();
            }
            catch (Exception e)
            {
                LOG.Info("Exception closing subscription : " + e.Message);
            }
        }

        public virtual void OnCompleted()
        {
            CloseSubscription();
        }

        public virtual void OnError(Exception error)
        {
            LOG.Info("Not implemented method : " + error.Message);
        }

        public virtual void OnNext(T value)
        {
            LOG.Info($"Received {value}");
            _msgQueue.Add(value);
        }
    }
}
