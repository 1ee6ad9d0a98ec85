/*
 * Wraps a publisher object and starts or stops it by calling its public Initiate or Close method
 * through reflection, so the wrapper needs no compile-time type. InvokeMethod rethrows any failure
 * as a new Exception whose message comes from the inner exception when there is one; for a
 * reflection call, that is the target method's own exception. Initiate and Close log that message
 * and rethrow to the caller.
 */
using System;
using System.Reflection;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor
{
    class PublisherData
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PublisherData));

        private object MonitorObject { get; }

        public PublisherData(object monObj)
        {
            MonitorObject = monObj;
        }

        public void Initiate()
        {
            try
            {
                InvokeMethod("Initiate", null);
            }
            catch (Exception e)
            {
                LOG.Error("Failed to initialize monitor : " + e.Message);
                throw;
            }
        }

        public void Close()
        {
            try
            {
                InvokeMethod("Close", null);
            }
            catch (Exception e)
            {
                LOG.Info("Failed to close monitor : " + e.Message);
                throw;
            }
        }

        private void InvokeMethod(string methodName, object[] parameters)
        {
            try
            {
                if (MonitorObject == null)
                {
                    throw new Exception("Object reference not set.");
                }

                Type monitorType = MonitorObject.GetType();
                // GetMethod(name) finds public methods only, returns null when there is no match,
                // and throws when the name is overloaded.
                MethodInfo method = monitorType.GetMethod(methodName);
                if (method == null)
                {
                    throw new Exception(monitorType.Name + " have no such Method [" + methodName + "]");
                }

                method.Invoke(MonitorObject, parameters);
            }
            catch (Exception ex)
            {
                throw new Exception((ex.InnerException ?? ex).Message, ex);
            }
        }
    }
}
