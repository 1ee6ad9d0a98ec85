/*
 * Runs every loaded provider's service module on its own background loop. Initialize loads the
 * providers kept by ServiceProvidersLoader, calls Setup on each module and builds one unstarted
 * Task per provider; Start launches those tasks, and RequestStop cancels them, waits for them and
 * closes the modules, so the calls must come in that order. Each loop runs its module once per
 * sampleFrequency seconds, but only while no process named TouchpointAnalyticsClient is running.
 * The public methods lock the orchestrator itself, and each Run call holds a lock on its provider.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Providers
{
    class ServiceProvidersOrchestrator
    {
        private static ILog LOG = LogManager.GetLogger(typeof(ServiceProvidersOrchestrator));
        private static readonly IEventLog _loggingWrapper = EventLogManager.GetEventLogWrapper(typeof(ServiceProvidersOrchestrator));

        private List<Provider> _providers;
        private List<Task> _providerTasks;
        /// <summary>
        /// One token shared by all provider tasks; cancelling it ends every loop.
        /// </summary>
        private CancellationTokenSource _cancelationRequester;
        /// <summary>
        /// Set by Start; RequestStop acts only while it is true and clears it first, so a second
        /// stop request returns at once.
        /// </summary>
        private bool m_isStarted = false;

        public ServiceProvidersOrchestrator(){  }

        public void Initialize()
        {
            try
            {
                lock (this)
                {
                    // The loader drops providers without a service module or without a
                    // service.providers.<name>.sampleFrequency setting, which RunServiceModule
                    // reads.
                    _providers = new ServiceProvidersLoader().LoadProviders();
                    LOG.InfoFormat("Loaded {0} service provider", _providers.Count);

                    if (_providers.Count == 0)
                    {
                        LOG.Info("No provider has a service component"); return;
                    }

                    if (_providers.Count == 0) return;

                    LOG.InfoFormat("Initializing controllers...");
                    _providerTasks = new List<Task>();
                    _cancelationRequester = new CancellationTokenSource();


                    _providers.ForEach(provider =>
                    {
                        var controller = provider.ServiceModule;
                        
                        LOG.InfoFormat("Initializing controller for {0}...", ((TouchpointAnalyticsClient.Commons.Utils.ProviderLogInfoUtils)provider).Name);
                        controller.Setup(provider);

                        // Created but not started; it ends only when the async loop finishes,
                        // because Wait blocks its worker thread for the loop's whole life.
                        _providerTasks.Add(new Task(() => { RunServiceModule(provider).Wait(); }, _cancelationRequester.Token));
                        
                    });
                }
            }
            catch (Exception ex)
            {
                string strLogMessage = "Exception while collecting SystemStateMonitor sample(s).Error : " + ex.Message;
                _loggingWrapper.LogWindowsEventError(strLogMessage, Commons.Objects.WindowsEventCodes.Generic);
                LOG.Error(strLogMessage);
            }
        }

        public void Start()
        {
            try
            {
                lock (this)
                {
                    // Start before Initialize, or with no providers, does nothing.
                    if (_providers == null) return;
                    if (_providers.Count == 0) return;
                     
                    LOG.InfoFormat("Starting Task");
                    // Calling Start a second time makes Task.Start throw
                    // InvalidOperationException, which the catch logs.
                    _providerTasks.ForEach(task => { task.Start(); });
                    m_isStarted = true;
                }
            }
            catch (Exception ex)
            {
                string strLogMessage = "Exception in Start() ServiceProvidersOrchestrator.Error : " + ex.Message;
                _loggingWrapper.LogWindowsEventError(strLogMessage, Commons.Objects.WindowsEventCodes.SystemStateMonitor_StartFailed);
                LOG.Error(strLogMessage);
            }
        }

        public void RequestStop()
        {
            lock (this)
            {
                if (m_isStarted)
                {
                    m_isStarted = false;
                    if (_providers.Count == 0) return;

                    LOG.InfoFormat("Requesting Stop");
                    // Cancellation interrupts each pending Task.Delay, so loops exit without
                    // waiting out a full period.
                    _cancelationRequester.Cancel();

                    // Waiting for every loop before Close means no module is closed while its Run
                    // is still executing; this wait happens while holding the lock.
                    _providerTasks.ForEach(task => { task.Wait(); });
                    _providers.ForEach(provider => provider.ServiceModule.Close());
                }
            }
        }



        private bool ClientIsRunning()
        {
            // Matches any process with that name, given without an extension.
            var process = Process.GetProcessesByName("TouchpointAnalyticsClient");
            return process.Length == 0 ? false : true;
        }

        private async Task RunServiceModule(Provider provider)
        {
           

            // Seconds from configuration become milliseconds: a sampleFrequency of 30 gives 30000.
            // The loader already kept only providers for which this setting had a value.
            var delayMs =TaConfigurationFile.Instance.ReadInt(string.Format("service.providers.{0}.sampleFrequency", ((TouchpointAnalyticsClient.Commons.Utils.ProviderLogInfoUtils)provider).Name)).Value * 1000 ;

            while (!_cancelationRequester.Token.IsCancellationRequested)
            {
                try
                {
                    // While the client process runs, the module is skipped; the loop waits one
                    // period and continues, bypassing the second delay so each pass waits only
                    // once.
                    if (ClientIsRunning())
                    {
                        await Task.Delay(delayMs, _cancelationRequester.Token);
                        continue;
                    }
                    LOG.DebugFormat("Running service provider {0}", ((TouchpointAnalyticsClient.Commons.Utils.ProviderLogInfoUtils)provider).Name);
                    var timeBefore = DateTime.Now ;
                    // Locking on the provider keeps Run from overlapping any other code that locks
                    // the same provider object.
                    lock (provider)
                    {
                        provider.ServiceModule.Run();
                    }
                    // Measured with DateTime.Now, so it includes time spent waiting for the
                    // provider lock; anything over 1000 ms logs a warning.
                    double timetaken = (DateTime.Now - timeBefore).TotalMilliseconds;
                    LOG.DebugFormat("Service provider {0} took {1}ms", ((TouchpointAnalyticsClient.Commons.Utils.ProviderLogInfoUtils)provider).Name, timetaken);
                    if (timetaken > 1000)
                        LOG.WarnFormat("Provider {0} is doing too much work", ((TouchpointAnalyticsClient.Commons.Utils.ProviderLogInfoUtils)provider).Name);
                }
                catch (TaskCanceledException) { }
                catch (Exception e)
                {
                    // Only the stack trace is logged, not the message, and the loop keeps running
                    // after any exception.
                    LOG.WarnFormat("Exception while running provider {0}: {1}", ((TouchpointAnalyticsClient.Commons.Utils.ProviderLogInfoUtils)provider).Name, e.StackTrace);
                }

                // If cancellation fired during the first delay, its exception was swallowed above
                // and this delay throws immediately, after which the loop condition ends the task.
                try
                {
                    await Task.Delay(delayMs, _cancelationRequester.Token);
                }
                catch (TaskCanceledException) { }
            }
            string task_cancelled = "[SystemStateMonitor] task cancelled call";
            // Written once per provider as its loop ends.
            _loggingWrapper.LogWindowsEventWarning(task_cancelled, Commons.Objects.WindowsEventCodes.ServiceStatusChange);
        }
    }
}
