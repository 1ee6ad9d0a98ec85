using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors
{
    /// <summary>
    /// Represents a logical group defining several monitors to be queried on a 
    /// specific interval, aggregation and transfer settings.
    /// </summary>
    public class MonitorGroup : MonitorDataClass
    {
        /// <summary>
        /// Fixed for the class, so every instance reports the same version and id.
        /// </summary>
        public override string ClassVersion => "1.0";
        public override string ClassID => "7.45";

        /// <summary>
        /// GroupAggregator caps samples at AggregationPeriod * 60 / SamplePeriod. For example, 30
        /// and 10 give 180, and a SamplePeriod of 0 makes that division throw.
        /// </summary>
        public MonitorGroup()
        {
            // Every new instance gets a fresh UUID. The property has no setter, so it cannot be
            // assigned afterwards.
            UUID = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Defined the global internal identifier on SA
        /// </summary>
        public string UUID { get; }

        /// <summary>
        /// Description for this monitor group
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The version of the monitor group to be persisted in SA DB as part of schema
        /// </summary>
        public string GroupVersion { get; set; }

        /// <summary>
        /// The period of time, in minutes, between 2 monitors sampling cycles for this group:
        ///   -1: no aggregations are enabled on agent side. Aggregated points defined here no matter
        ///   -0: when there are available sampled points sampling should end (not in practice)
        ///   - n: samples are generated each "n" minutes and based on the aggregation settings: 
        ///         if n{samples} < SamplePointsMin{point to be aggregated} then to aggregation is performed and n{samples} are transferred...
        ///     
        /// </summary>
        public int SamplePeriod { get; set; }

        /// <summary>
        /// The period of time, in minutes, between 2 monitors aggregation cycles for this group.
        /// Only in effect when SamplePeriod is != 0. 
        /// By this setting, samples(represented by a group defining monitors) are evaluated and processed by an aggregation.
        /// </summary>
        public int AggregationPeriod { get; set; }

        /// <summary>
        /// Minimum number of points to perform an aggregation: 
        ///  - 0: aggregation is performed no matter the number of points available: zero or more
        ///  - 1: aggregation is performed on one or more points available
        ///  - 2: aggregation is performed on two or more points available
        ///    - n: aggregation is performed on 'n' or more points available
        /// </summary>
        public int SamplePointsMin { get; set; }

        /// <summary>
        /// Defined the number of non-aggregated samples to be transferred to SO web service: 
        ///  - 0 : all points are transferred or the max client limit is exceeded
        ///  - 1 : one point is transferred only
        ///  - 2 : two points are to be transferred
        ///  - n : 'n' points are to be transferred  or the max client limit is exceeded
        /// </summary>
        public int TransferData { get; set; }

        /// <summary>
        /// Defines the aggregation method to be performed on sampled points:
        ///   Unit: Processes each generated fils on its own without normalization.
        ///   Batch: Normalizes all available files and performs the aggregation on the bulk set.
        /// </summary>
        public Aggregation.AggregationType AggregationType { get; set; }

        /// <summary>
        /// Defines the transfer method to be used for sampled points:
        ///   Web: Data is pushed across the web service via HTTP
        ///   File: Data is moved to a remote or local folder and not to be accessed by the client.
        /// </summary>
        public Transfer.TransferType TransferType { get; set; }

        /// <summary>
        /// The list of pre-configured monitors to be queried
        /// </summary>
        public String[] Monitors { get; set; }
    }
}
