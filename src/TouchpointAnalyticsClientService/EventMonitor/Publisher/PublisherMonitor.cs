/*
 * Base publisher that pushes monitor models of type T to observers that pass a name whitelist.
 * Initiate first creates an instance of each type in _lstSubscribers and calls its public
 * BeginSubscription with this publisher, so those objects can call Subscribe back; only then does
 * InitEvent start the derived class's event sources. Subscribe adds an observer to _subscribed
 * when its type name, minus "Monitor", is listed in Setting.AllowedSubscribers, and returns an
 * Unsubscriber that removes it again. PublishEvent fans a message out to the current list, and
 * Close sends OnCompleted to a snapshot of it.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Settings;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor.Publisher
{
    public abstract class PublisherMonitor<T> : IObservableModel<T> where T : MonitorModel
    {
        /// <summary>
        /// Built from the open generic type, so every closed PublisherMonitor&lt;T&gt; logs under
        /// one logger name.
        /// </summary>
        private readonly ILog LOG = LogManager.GetLogger(typeof(PublisherMonitor<>));

        /// <summary>
        /// Active observers, shared by reference with every Unsubscriber this publisher returns.
        /// While it is null, Subscribe refuses every observer and PublishEvent sends nothing.
        /// </summary>
        internal List<IObserver<T>> _subscribed;
        /// <summary>
        /// Types instantiated by Initiate; null is treated as an empty list.
        /// </summary>
        internal List<Type> _lstSubscribers;

        protected PublisherMonitor()
        {
        }


        internal abstract String Name { get; }

        /// <summary>
        /// Initiate Any and all Event in the class
        /// </summary>
        public abstract void InitEvent();



        internal virtual PublisherSetting Setting { get; set; }


        /// <summary>
        /// Evaluated on every access; with no Setting or no AllowedSubscribers the list is empty,
        /// so Subscribe accepts nobody.
        /// </summary>
        private List<string> _whitelistedSubscribers => Setting?.AllowedSubscribers ?? new List<string>();

        /// <summary>
        /// Intialize all Subscriber
        /// Then  intialize  all  watcher 
        /// </summary> 
        public void Initiate()
        {
            // BeginSubscription receives this publisher as its only argument.
            var beginSubscriptionArgs = new object[] { this };
            foreach (var subscriber in _lstSubscribers ?? Enumerable.Empty<Type>())
            {
                // Errors are caught per type, so one failing subscriber does not stop the others
                // or InitEvent.
                try
                {
                    PublisherInitHelper(subscriber, "BeginSubscription", beginSubscriptionArgs);
                }
                catch (Exception ex)
                {
                    LOG.Error("Begin Subscription error [" + ex.Message + "]");
                }


            }
            // Runs after all subscriptions so the first events raised already find their observers
            // registered.
            InitEvent();
        }




        /// <summary>
        /// Trigger Event - In 
        /// </summary>
        /// <param name="Msg"></param>
        public void PublishEvent(T Msg)
        {
            foreach (var subscriber in _subscribed ?? Enumerable.Empty<IObserver<T>>())
            {
                try
                {
                    // An exception from one observer is logged and the loop moves on to the next
                    // observer.
                    subscriber.OnNext(Msg);
                }
                catch (Exception ex)
                {
                    LOG.Info("cannot publish message : " + ex.Message);
                }
            }
        }

        /// <summary> 
        /// Subscribe the Consumers 
        /// Store in the Subscriber List 
        /// return IDisposable Unsubscriber
        /// </summary> 
        public IDisposable Subscribe(IObserver<T> subscriber)
        {
            var subscriberTypeName = subscriber.GetType().Name;
            if (_subscribed != null)
            {
                // An observer already in the list falls through to the warning and gets null, not
                // a second registration.
                if (!_subscribed.Contains(subscriber))
                {
                    // Replace strips every occurrence, so a type named DisplayMonitor is checked
                    // as Display; the whitelist match is case-sensitive.
                    var subscriberName = subscriberTypeName.Replace("Monitor", "");
                    if (_whitelistedSubscribers.Contains(subscriberName))
                    {
                        LOG.Info(subscriberName + " subscribed successfully");
                        _subscribed.Add(subscriber);  
                        return new Unsubscriber<T>(this._subscribed, subscriber);
                    }
                }
                
                
            }
            LOG.Warn("Not able to subscribe : " + subscriberTypeName);
            // Refused callers receive null rather than a disposable, so they must check before
            // disposing.
            return null;
        }

        /// <summary> 
        /// Clsoe all Open PublisherMonitor
        /// </summary> 
        public virtual void Close()
        {
            try
            {
                // Iterating a copy keeps the loop valid even if an OnCompleted handler disposes
                // its Unsubscriber and shrinks _subscribed. The list itself is not cleared here.
                IObserver<T>[] arrSubscribedCopy = new IObserver<T>[_subscribed.Count];
                _subscribed.CopyTo(arrSubscribedCopy);


                foreach (var subscriber in arrSubscribedCopy ?? Enumerable.Empty<IObserver<T>>())
                {
                    try
                    {
                        subscriber.OnCompleted();
                        LOG.Info("Closed subscriber");
                    }
                    catch (Exception e)
                    {
                        LOG.Warn("Error closing subscription : " + e.Message);

                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the snapshot itself fails, for example when _subscribed is null.
                string strLogMsg = "error terminating publisher : " + ex.Message;
                LOG.Info(strLogMsg);
                EventLogUtils.WriteEntryInEvents(strLogMsg, EventLogEntryType.Information, Commons.Objects.WindowsEventCodes.GenericApplicationError);
            }
        }

        /// <summary>
        /// Holds the publisher's own list, so Dispose changes what PublishEvent iterates.
        /// </summary>
        internal class Unsubscriber<U> : IDisposable where U : T
        {
            private List<IObserver<U>> _subscribed;
            private IObserver<U> _observer;

            public Unsubscriber(List<IObserver<U>> observers, IObserver<U> observer)
            {
                this._subscribed = observers;
                this._observer = observer;
            }

            public void Dispose()
            {
                // Disposing twice, or after the observer is already gone, does nothing.
                if (_subscribed.Contains(_observer))
                {
                    _subscribed.Remove(_observer);
                }
            }
        }

        /// <summary> 
        /// Private method help Initiate Subscriber 
        /// </summary>
        /// <param name="objectType"></param>
        /// <param name="methodName"></param>
        /// <param name="parameters"></param>
        private void PublisherInitHelper(Type objectType, string methodName, object[] parameters)
        {
            try
            {
                if (objectType != null)
                {
                    // Needs a public parameterless constructor; the instance is not kept here and
                    // lives on only through whatever BeginSubscription registers.
                    object subscriber = Activator.CreateInstance(objectType);
                    // GetMethod finds public methods only; an ambiguous overload set throws
                    // AmbiguousMatchException, which the catch rewraps.
                    var method = objectType.GetMethod(methodName);
                    if (method != null)
                    {
                        method.Invoke(subscriber, parameters);
                    }
                    else
                    {
                        throw new Exception(objectType.Name + " have no such Method [" + methodName + "]");
                    }
                }
                else
                {
                    throw new Exception("Object reference not set.");
                }
            }
            catch (Exception ex)
            {
                // Invoke wraps a callee's exception in TargetInvocationException, so the inner
                // message is used to show the real cause in Initiate's log.
                throw new Exception((ex.InnerException ?? ex).Message, ex);
            }
        }
    }
}
