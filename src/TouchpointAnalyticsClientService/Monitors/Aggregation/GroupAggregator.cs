/*
 * Turns persisted sample packets for each configured monitor into an aggregated summary and hands
 * the result to a transfer handler. SetupTransfer must run before Process, because each
 * per-monitor worker calls _transferHandler. Process copies its arguments into fields and then
 * runs InspectSamplesToAggregate for every monitor name in parallel, so those fields are how the
 * arguments reach the workers. Each worker either rolls back a persistor holding too few samples,
 * or passes its content through Aggregate to the monitor's summary, commits or rolls back by the
 * outcome, and sends the aggregated content when it succeeded.
 */
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation
{
    public class GroupAggregator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GroupAggregator));

        /// <summary>
        /// Minimum number of available samples a monitor needs before its packets are aggregated
        /// instead of rolled back.
        /// </summary>
        private readonly int _minSamplePoints;
        private readonly string[] _monitors;

        private TransferHandler _transferHandler;

        private object value = 0;
        private string aggregateTime = string.Empty;

        private MonitorGroup monitorGroup;
        private int aggType;
        private bool UploadAllAggregated = false;

        public GroupAggregator(int minSamplePoints, string[] monitors)
        {
            _minSamplePoints = minSamplePoints;
            _monitors = monitors;
        }

        public void Process(MonitorGroup monitorGroup, string aggregateTime, object value, int aggType, bool uploadAllAggregated = false)
        {
            this.monitorGroup = monitorGroup;
            this.aggregateTime = aggregateTime;
            this.value = value;
            this.aggType = aggType;
            this.UploadAllAggregated = uploadAllAggregated;

            Parallel.ForEach(_monitors, InspectSamplesToAggregate);
        }

        private void InspectSamplesToAggregate(string monitor)
        {
            var persistorForMonitor = PersistorFactory.GetPacketPersistorForMonitor(monitor, false);
            var samplesAvailable = persistorForMonitor.SamplesAvailable;

            // Below the threshold the persisted samples are rolled back instead of aggregated;
            // with a minimum of 5 and 3 samples available, all 3 are discarded.
            if (samplesAvailable < _minSamplePoints)
            {
                // We can't aggregate no new info. Invalidate existent samples
                LOG.Info($"Not enought packets available for aggregation for monitor [{monitor}]. Minimum Expected [{_minSamplePoints}]; Found [{persistorForMonitor.RunInvokedCount}]. Existent samples will be deleted.");
                persistorForMonitor.Rollback();
                LOG.Info("Samples discarded. Ready to collect new samples.");
            }
            else
            {
                LOG.Info($"[{samplesAvailable}] sampled packets available after [{persistorForMonitor.RunInvokedCount}] collections. Aggreation will start.");

                // Number of samples the aggregation period can hold: with AggregationPeriod 60 and
                // SamplePeriod 300, 60 * 60 / 300 = 12. Integer division truncates, and a
                // SamplePeriod of zero throws DivideByZeroException.
                int maxAllowedSample = monitorGroup.AggregationPeriod * 60 / monitorGroup.SamplePeriod;

                if (Aggregate(persistorForMonitor, _minSamplePoints, aggregateTime, value, maxAllowedSample, aggType))
                {
                    _transferHandler.SendAggregatedContent(monitor, monitorGroup, UploadAllAggregated, aggType);
                }
                else
                {
                    LOG.Warn($"Sample content for monitor [{monitor}] was not successfully aggregated");
                }
            }
        }

        /// <summary>
        /// Returns false on null or empty content without committing or rolling back. Otherwise the
        /// monitor's summary decides: on success the keeper saves it and the commit result is
        /// returned, and on failure the persistor is rolled back.
        /// </summary>
        private static bool Aggregate(PacketPersistor persistor, int minSamplePoints, string aggregateTime, object value, int maxAllowedSample, int aggType)
        {
            var bind = persistor.Bind.ToString();

            LOG.Debug("Starting to process [" + bind + "] sample content");

            var samplesToAggregate = persistor.GetContentForProcessing();

            if (samplesToAggregate == null)
            {
                LOG.Debug("No samples Found to process.");
                return false;
            }

            if (samplesToAggregate.Length == 0)
            {
                LOG.Debug("Zero samples found to process.");
                return false;
            }

            LOG.Debug("Found [" + samplesToAggregate.Length + "] samples to process.");

            var status = MonitorKeeper.Instance[bind].Summary.Process(samplesToAggregate, minSamplePoints, aggregateTime, value, maxAllowedSample, aggType);

            if (status)
            {
                // Save runs before CommitProcessing, so the summary is saved even when the commit
                // then returns false.
                MonitorKeeper.Instance.Save(bind);
                return persistor.CommitProcessing();
            }
            else
            {
                LOG.Warn("Unable to process samples from monitor [" + bind + "]. Rollbacking the files.");
                persistor.Rollback();
                return false;
            }
        }

        public void SetupTransfer(int monitorGroupTransferData, TransferType monitorGroupTransferType)
        {
            _transferHandler = new TransferHandler(monitorGroupTransferData, monitorGroupTransferType);
        }
    }
}
