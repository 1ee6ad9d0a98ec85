/*
 * Wraps one monitor sample with the OperationID that PacketPersistor.Save assigns, and turns both
 * into the single JSON line that Save appends.
 */
using log4net;
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Settings
{
    public class PacketSample
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PacketSample));

        public PacketSample(object sampleToKeep)
        {
            Sample = sampleToKeep;
        }

        public int OperationID { get; set; }
        public object Sample { get; }

        /// <summary>
        /// Serializes OperationID and Sample, leaving out null members. A failure is logged and
        /// returns an empty string, which Save treats as nothing to store.
        /// </summary>
        public override string ToString()
        {
            try
            {
                return JsonConvert.SerializeObject(this, new JsonSerializerSettings()
                { NullValueHandling = NullValueHandling.Ignore });
            }
            catch (Exception exception)
            {
                LOG.Error("Unable to serialize sample content. Reason: " + exception.Message);
                return string.Empty;
            }
        }
    }
}
