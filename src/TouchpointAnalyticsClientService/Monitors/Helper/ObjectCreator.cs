using log4net;
using Newtonsoft.Json.Linq;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Helper
{
    /// <summary>
    /// Reads a summary through dynamic member access. A missing member or an out-of-range position
    /// fails at run time, not compile time.
    /// </summary>
    public class ObjectCreator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ObjectCreator));
        private readonly dynamic _fullObject;

        public ObjectCreator(object contentToParse)
        {
            this._fullObject = contentToParse;
        }

        public string MonitorGroupName
        {
            get { return _fullObject.MonitorGroup; }
        }

        public string Timestamp
        {
            get { return _fullObject.Summary.Timestamp; }
        }

        public int NumberOfEvaluations
        {
            get
            {
                // Evaluations must be a JSON array, or this conversion throws.
                JArray evaluations = _fullObject.Summary.Evaluations;
                return evaluations.Count;
            }
        }

        /// <summary>
        /// This is a problem function that should be used with caution:
        /// It merges all the group keys of a specific evaluation into the given JObject,
        /// adding or overwriting keys that already exist there.
        /// </summary>
        public JObject BindGroupKeyData(int evaluationPos, JObject jObject)
        {
            try
            {
                if (jObject == null)
                {
                    jObject = new JObject();
                }
                // Any exception, such as an out-of-range position, is logged. The JObject is then
                // returned as given, or newly created when it was null.
                jObject.Merge(_fullObject.Summary.Evaluations[evaluationPos].GroupKeys);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to Merge Group Key Data in JObject object. Reason: " + ex.Message);
            }
            return jObject;
        }

        /// <summary>
        /// This is a problem function that should be used with caution:
        /// It parses an evaluation and adds all the sample counter data in the given json object
        /// </summary>
        public JObject BindSampleCountKeyData(int evaluationPos, JObject jObject)
        {
            try
            {
                if (jObject == null)
                {
                    jObject = new JObject();
                }
                jObject.Merge(_fullObject.Summary.Evaluations[evaluationPos].SampleCountProperty);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to Merge Sample Count Data in JObject object. Reason: " + ex.Message);
            }
            return jObject;
        }

        /// <summary>
        /// Gets the timestamp of an evaluation, or an empty string if it cannot be read
        /// </summary>
        public String BindTimeStampData(int evaluationPos, JObject jObject)
        {
            string timestamp = string.Empty;
            try
            {
                // Reads the evaluation's own TimeStamp.Timestamp, not the top-level
                // Summary.Timestamp. Failures give an empty string.
                timestamp = _fullObject.Summary.Evaluations[evaluationPos].TimeStamp.Timestamp;
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to Merge Sample Count Data in JObject object. Reason: " + ex.Message);
            }
            return timestamp;
        }

        /// <summary>
        /// Gets the Evaluation ClassVersion based on evaluation position
        /// </summary>
        public String GetEvaluationClassVersion(int evaluationPos)
        {
            // Not guarded: an out-of-range position or missing GroupKeys throws to the caller. The
            // class version is read from GroupKeys.V.
            return _fullObject.Summary.Evaluations[evaluationPos].GroupKeys.V;
        }

        /// <summary>
        /// Gets the Evaluation ClassId based on evaluation position
        /// </summary>
        public String GetEvaluationClassId(int evaluationPos)
        {
             string classId = _fullObject.Summary.Evaluations[evaluationPos].GroupKeys.ClassID;
             // A missing ClassID becomes an empty string instead of null.
             if (classId == null ) { classId = string.Empty; }
             return classId;
        }

        /// <summary>
        /// Gets the Number of Statistics for an Evaluation
        /// </summary>
        public int GetNumberOfStatisticsForEvaluation(int evaluationPos)
        {
            JArray statistics = _fullObject.Summary.Evaluations[evaluationPos].Statistics;
            return statistics.Count;
        }

        /// <summary>
        /// Gets the Samples Count for a certain Statistics
        /// </summary>
        public int GetSamplesCount(int evaluationPos, int statPos)
        {
            JValue samples = _fullObject.Summary.Evaluations[evaluationPos].Statistics[statPos].NrOfSampledPackets;
            // NrOfSampledPackets must convert to int, or ToObject throws.
            return samples.ToObject<int>();
        }

        /// <summary>
        /// Gets the Number Of Operations for an Evaluation Statistic
        /// </summary>
        public int GetNumberOfOperation(int evaluationPos, int statPos)
        {
            JArray operations = _fullObject.Summary.Evaluations[evaluationPos].Statistics[statPos].Operation;
            return operations.Count;
        }

        /// <summary>
        /// Gets the Attribute ID for an Operation in an Evaluation Statistics
        /// </summary>
        public String GetAttributeId(int evaluationPos, int statPos, int operPos)
        {
            dynamic operation = _fullObject.Summary.Evaluations[evaluationPos].Statistics[statPos].Operation[operPos];
            // Each Operation array entry wraps a nested Operation object that holds the
            // AttributeId.
            return operation.Operation.AttributeId;
        }

        /// <summary>
        /// Gets the Result for an Operation in an Evaluation Statistics
        /// </summary>
        public Object GetOperationValue(int evaluationPos, int statPos, int operPos)
        {
            return _fullObject.Summary.Evaluations[evaluationPos].Statistics[statPos].Operation[operPos].Result;
        }
    }
}
