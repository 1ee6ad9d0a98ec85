/*
 * Checks the V1 monitor pipeline from sampling through aggregation to upload, along with
 * StatisticSummary.Process, packet persistence and freezing, plug-in signature checks and the
 * consent gate. The end-to-end theory edits the bundled taconfig.json to sample every minute,
 * serves it from a local server on a free port and waits for the first upload of class 7.43
 * events. The other tests drive the aggregation and loading code directly with TestDataClass
 * packets. MonitorKeeper's private singleton is cleared before a run and on Dispose. The
 * constructor snapshots existing pipeline entries, and Dispose deletes only new ones, deepest
 * first.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CloudStandIn;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Aggregation;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Helper;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Persistence;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Settings;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientService.Code.TouchpointAnalyticsClient.Service.Monitors.Helper;
using Xunit;
using Monitor = IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring.Monitor;

namespace TouchpointAnalyticsClientService.Tests
{
    /// <summary>V1 monitor groups: sample, aggregate, transfer; consent and plug-in signature.</summary>
    public sealed class V1MonitorTests : IDisposable
    {
        private const string ProcessMonitor = "WindowsProcessMonitor";
        /// <summary>
        /// xUnit builds a new instance for each test, so this snapshot of existing entries is taken
        /// before every test.
        /// </summary>
        private readonly HashSet<string> _existing = new HashSet<string>(Entries());
        /// <summary>
        /// A per-instance work folder named by a GUID, which Dispose deletes.
        /// </summary>
        private readonly string _work = Path.Combine(Path.GetTempPath(), "V1MonitorTests_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// 9.99 is the class id that GetEvaluationClassId returns in the Process test.
        /// </summary>
        [DataClassKey("9.99")]
        public class TestDataClass : MonitorDataClass
        {
            /// <summary>
            /// GroupBy makes Name the key, giving one evaluation per distinct name. Ids 2 and 3
            /// come back as the group key and the sample count.
            /// </summary>
            [GroupBy, JsonProperty("2")] public string Name { get; set; }
            [JsonProperty("3")] public int SamplePointsActual { get; set; }
            /// <summary>
            /// Each attribute adds one operation with its id. Cpu yields 8 (sum) and 9 (maximum),
            /// and Memory yields 13 (average) and 14 (minimum).
            /// </summary>
            [Sum("8"), Maximum("9")] public double Cpu { get; set; }
            [Average("13"), Minimum("14")] public double Memory { get; set; }
        }

        /// <summary>
        /// The attributes are declared only on the interfaces, yet ids 20 and 21 are expected, so
        /// statistics of the implemented interfaces are collected.
        /// </summary>
        public interface ILoad { [Sum("20")] double Load { get; set; } }
        public interface IUsage { [Maximum("21")] double Usage { get; set; } }
        public class TwoInterfacesDataClass : MonitorDataClass, ILoad, IUsage
        {
            public double Load { get; set; }
            public double Usage { get; set; }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)] // sent after a random delay
        public void SampledProcessesAreAggregatedAndUploadedAsEventsOfClass743(int transferType)
        {
            int port = TestEnvironment.FreePort();
            // Starts from the bundled configuration and points cloud.url at the free loopback
            // port, so uploads reach the local server.
            var config = JObject.Parse(File.ReadAllText(Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, "taconfig.json")));
            config["cloud"]["url"] = $"http://127.0.0.1:{port}/";
            // the README demo's group: a sample a minute, aggregated and sent at each sample, not aligned to the hour
            var group = config["monitorGroups"].Single(g => (string)g["Description"] == "ProcessMonitorGroup");
            group["SamplePeriod"] = 1;
            group["AggregationPeriod"] = 0;
            group["AggregationType"] = 0;
            group["TransferType"] = transferType;
            Directory.CreateDirectory(_work);
            // served.json is the configuration the local server hands out. The same JSON also
            // becomes the data-folder configuration.
            File.WriteAllText(Path.Combine(_work, "served.json"), config.ToString());
            var uploads = Path.Combine(_work, "uploads");

            using (new TestEnvironment().Consent().Configuration(config.ToString()).Plugins())
            using (var cloud = new CloudStandInServer(port, Path.Combine(_work, "served.json"), uploads))
            {
                cloud.Start();
                // Cleared so MonitorKeeper loads its monitors again now that SampleMonitors.dll is
                // in place.
                ResetMonitorKeeper();
                // Every event's DT must fall between a minute before this time and the end of the
                // wait.
                var startedAt = DateTime.Now;
                // as TouchpointAnalyticsClientService.StartMonitorAndAggregatorOrchestrators starts it
                var orchestrator = new MonitorsOrchestrator();
                Assert.True(orchestrator.StartSetup());
                JObject upload = null;
                try
                {
                    // the first sample is taken at the next full minute and sent at the one after it
                    Assert.True(SpinWait.SpinUntil(() => (upload = FirstUpload(uploads)) != null, TimeSpan.FromMinutes(3.5)), "nothing was uploaded");
                    // After a send, the .agg file and the monitor's history file must be removed.
                    // The waits allow for deletion that runs after the upload is stored.
                    Assert.True(SpinWait.SpinUntil(() => !Directory.EnumerateFiles(TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER + ProcessMonitor).Any(), TimeSpan.FromSeconds(10)),
                        "the sent aggregation was not deleted");
                    Assert.True(SpinWait.SpinUntil(() => !Directory.EnumerateFiles(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER, ProcessMonitor + "*").Any(), TimeSpan.FromSeconds(15)),
                        "the sent history file was kept");
                }
                finally
                {
                    // Stopped in finally, so a failed wait does not leave monitors sampling.
                    orchestrator.StopSetup();
                }

                Assert.NotNull(upload["unit"]);
                // Each event is an object with one property, named by the class id and holding the
                // data. This unwraps the data.
                var events = upload["events"].Select(e => (JObject)((JProperty)e.Single()).Value).ToList();
                Assert.All(upload["events"], e => Assert.Equal("7.43", ((JProperty)e.Single()).Name));
                var processNames = new HashSet<string>(System.Diagnostics.Process.GetProcesses().Select(p => p.ProcessName));
                // At least one event names a process that is running now, and at least one has a
                // positive memory average (13).
                Assert.Contains(events, e => processNames.Contains((string)e["2"]));
                Assert.Contains(events, e => (double)e["13"] > 0);
                foreach (var e in events)
                {
                    Assert.True((double)e["8"] >= 0 && (double)e["13"] >= 0); // a kernel thread using CPU has no memory
                    Assert.Equal("ProcessMonitorGroup", (string)e["1"]);
                    Assert.True(e["12"] != null && e["17"] != null && e["I"] != null);
                    // DT is parsed in yyyyMMddTHHmmss form.
                    var dt = TimeUtils.ParseDateTime((string)e["DT"], new[] { "yyyyMMddTHHmmss" });
                    Assert.InRange(dt, startedAt.AddMinutes(-1), DateTime.Now);
                }

                // Takes the last MonitorGroup_ history file by name order. Its encrypted content
                // is an array with one 7.45 record for the group.
                var groupEvent = Directory.GetFiles(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER, "MonitorGroup_*")
                    .OrderBy(f => f).Select(f => JArray.Parse(IOHandler.ReadEncryptedContent(f)).Single()["7.45"]).Last();
                Assert.Equal("ProcessMonitorGroup", (string)groupEvent["1"]);
            }
        }

        /// <summary>The first upload the cloud stand-in kept; null while there is none or it is still being written.</summary>
        private static JObject FirstUpload(string uploads)
        {
            try
            {
                var first = Directory.GetFiles(uploads).OrderBy(f => f).FirstOrDefault();
                // Parsing a file that is still being written throws. The catch turns that into
                // null, so the poll tries again.
                return first == null ? null : JObject.Parse(File.ReadAllText(first));
            }
            catch (Exception)
            {
                return null;
            }
        }

        [Fact]
        public void ProcessMakesOneEvaluationPerKeyCombinationWithTheOperationsOfItsValues()
        {
            // Three packets. a is in all three (cpu 1, 2, 3; memory 10, 20, 30), and b is in the
            // first and last (cpu 5, 1; memory 50, 70).
            var summary = Summary();
            var packets = Packets(new[] { ("a", 1.0, 10.0), ("b", 5.0, 50.0) }, new[] { ("a", 2.0, 20.0) }, new[] { ("a", 3.0, 30.0), ("b", 1.0, 70.0) });

            // A minimum of 3 samples is met, and a cap of 0 takes every packet.
            Assert.True(summary.Process(packets, 3, "20240102T100000", null, 0, 1));

            // read back as the transfer reads an .agg file
            var read = Read(summary);
            Assert.Equal("G", read.MonitorGroupName);
            Assert.Equal("20240102T100000", read.Timestamp);
            // The evaluations follow from the data. For a: cpu sum 1+2+3=6, max 3, memory average
            // (10+20+30)/3=20, min 10, from 3 samples. For b: cpu sum 6, max 5, memory average
            // (50+70)/2=60, min 50, from 2 samples.
            Assert.Equal(2, read.NumberOfEvaluations);
            Assert.Equal(new[] { "a", "b" }, Enumerable.Range(0, 2).Select(i => (string)read.BindGroupKeyData(i, null)["2"]));
            Assert.Equal("9.99", read.GetEvaluationClassId(0));
            Assert.Equal("1.0", read.GetEvaluationClassVersion(0));
            Assert.Equal(3, (int)read.BindSampleCountKeyData(0, null)["3"]);
            Assert.Equal(2, (int)read.BindSampleCountKeyData(1, null)["3"]);
            Assert.Equal(new Dictionary<string, double> { { "8", 6 }, { "9", 3 }, { "13", 20 }, { "14", 10 } }, Results(read, 0));
            Assert.Equal(new Dictionary<string, double> { { "8", 6 }, { "9", 5 }, { "13", 60 }, { "14", 50 } }, Results(read, 1));

            // at most maxAllowedSample packets: the latest ones
            Assert.True(summary.Process(packets, 1, "20240102T100000", null, 2, 1));
            Assert.Equal(new Dictionary<string, double> { { "8", 5 }, { "9", 3 }, { "13", 25 }, { "14", 20 } }, Results(Read(summary), 0));

            // the statistics of every interface the data class implements
            var both = Summary(typeof(TwoInterfacesDataClass));
            // A single packet with Load 2 and Usage 3 gives a sum of 2 (id 20) and a maximum of 3
            // (id 21).
            Assert.True(both.Process(new[] { JsonConvert.DeserializeObject(new PacketSample(new[] { new TwoInterfacesDataClass { Load = 2, Usage = 3 } }).ToString()) }, 1, "20240102T100000", null, 0, 1));
            Assert.Equal(new Dictionary<string, double> { { "20", 2 }, { "21", 3 } }, Results(Read(both), 0));
        }

        [Fact]
        public void FewerSamplesThanTheMinimumAreDiscardedNotAggregatedNorSamplesThatCouldNotBeFrozen()
        {
            // Two packets fall short of the minimum of 3, so Process returns false.
            Assert.False(Summary().Process(Packets(new[] { ("a", 1.0, 10.0) }, new[] { ("a", 2.0, 20.0) }), 3, "20240102T100000", null, 0, 0));

            const string name = "V1TestMonitor";
            var persistor = PersistorFactory.GetPacketPersistorForMonitor(name, true);
            persistor.Save(new PacketSample(new[] { 1 }));
            persistor.Save(new PacketSample(new[] { 2 }));
            // Freezing sets samples 1 and 2 aside for the aggregator.
            persistor.FreezeForProcessing();
            persistor.Save(new PacketSample(new[] { 3 })); // sampled after the aggregation began: the next period's
            // The aggregator requires 3 samples but finds only the two frozen ones, so it discards
            // them and writes no aggregation folder.
            var aggregator = new GroupAggregator(3, new[] { name });
            aggregator.SetupTransfer(1, 0);
            aggregator.Process(new MonitorGroup { SamplePeriod = 1, AggregationPeriod = 1 }, "20240102T100000", null, 0);

            // The frozen samples are gone, and the live sample file holds only sample 3.
            Assert.Equal(0, persistor.SamplesAvailable);
            Assert.False(Directory.Exists(TouchpointAnalyticsClientConstants.AGGREGATIONS_FOLDER + name));
            var sampleFile = TouchpointAnalyticsClientConstants.SAMPLE_PACKET_FOLDER + name + "/" + TouchpointAnalyticsClientConstants.SAMPLE_FILE_NAME;
            var kept = IOHandler.ReadEncryptedLines(sampleFile);
            Assert.Equal(3, (int)JObject.Parse(kept.Single())["Sample"][0]);

            // something is in the way of the temp file: the sample file stays as it is
            Directory.CreateDirectory(sampleFile + ".tmp");
            // Freezing cannot create its temp file, so the single remaining line must be left as
            // it was.
            persistor.FreezeForProcessing();
            kept = IOHandler.ReadEncryptedLines(sampleFile);
            Assert.Equal(3, (int)JObject.Parse(kept.Single())["Sample"][0]);
        }

        [Fact]
        public void OnlyPluginsSignedWithTheServiceKeyAreLoaded()
        {
            using (new TestEnvironment().Plugins())
            {
                // Compiled into the plug-in folder next to SampleMonitors.dll, with no signature.
                var unsigned = Path.Combine(TestEnvironment.PluginFolder, "UnsignedMonitor.dll");
                try
                {
                    Compile(unsigned);
                    var loader = new ServiceMonitorsLoader();
                    // The type passes the provider check by its shape, so only the signature check
                    // rejects it.
                    Assert.True(loader.IsTypeOfInterest(Assembly.LoadFile(unsigned).GetType("UnsignedMonitor")));
                    Assert.False(loader.VerifyFileSignature(unsigned));

                    // LoadMonitors scans the folder, keeps the sample monitors and leaves out the
                    // unsigned one.
                    var loaded = loader.LoadMonitors().Select(m => m.Type.Name).ToList();
                    Assert.Contains(ProcessMonitor, loaded);
                    Assert.DoesNotContain("UnsignedMonitor", loaded);
                }
                finally
                {
                    File.Delete(unsigned);
                }
            }
        }

        [Fact]
        public void WithoutConsentNoMonitorIsStarted()
        {
            // ProcessData is set to 0 while the bundled configuration and plug-ins are in place,
            // so only the missing consent holds the monitors back.
            using (new TestEnvironment().Consent(false).Configuration(File.ReadAllText(Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, "taconfig.json"))).Plugins())
            {
                ResetMonitorKeeper();
                Assert.False(new MonitorsOrchestrator().StartSetup());
                // The missing sample folder shows that the process monitor never sampled.
                Assert.False(Directory.Exists(TouchpointAnalyticsClientConstants.SAMPLE_PACKET_FOLDER + ProcessMonitor));
            }
        }

        private static StatisticSummary Summary(Type dataClass = null)
        {
            // Calls the private ExtractStatistics on ServiceMonitorsLoader to build, from the data
            // class's attributes, the statistics a loaded monitor would get.
            var extract = typeof(ServiceMonitorsLoader).GetMethod("ExtractStatistics", BindingFlags.Instance | BindingFlags.NonPublic);
            return new StatisticSummary((List<StatisticGroup>)extract.Invoke(new ServiceMonitorsLoader(), new object[] { dataClass ?? typeof(TestDataClass) }));
        }

        /// <summary>Sample packets as PacketPersistor keeps and reads them.</summary>
        private static object[] Packets(params (string name, double cpu, double memory)[][] packets)
        {
            // Each packet goes through PacketSample's JSON and back to an untyped object, which is
            // the form Process receives.
            return packets.Select(p => JsonConvert.DeserializeObject(new PacketSample(p.Select(i => new TestDataClass { Name = i.name, Cpu = i.cpu, Memory = i.memory }).ToList()).ToString())).ToArray();
        }

        /// <summary>The summary as MonitorKeeper saves it and the transfer reads it back.</summary>
        private static ObjectCreator Read(StatisticSummary summary)
        {
            // A JSON round trip gives ObjectCreator the same untyped tree it reads from an .agg
            // file. The group name "G" is checked after reading.
            return new ObjectCreator(JsonConvert.DeserializeObject(JsonConvert.SerializeObject(new Monitor(typeof(TestDataClass)) { MonitorGroup = "G", Summary = summary })));
        }

        private static Dictionary<string, double> Results(ObjectCreator read, int evaluation)
        {
            var results = new Dictionary<string, double>();
            // Flattens the operations of every statistic in one evaluation into a map from
            // attribute id to value, so a repeated id would overwrite an earlier one.
            for (int s = 0; s < read.GetNumberOfStatisticsForEvaluation(evaluation); s++)
            {
                for (int o = 0; o < read.GetNumberOfOperation(evaluation, s); o++)
                {
                    results[read.GetAttributeId(evaluation, s, o)] = ((JToken)read.GetOperationValue(evaluation, s, o)).Value<double>();
                }
            }
            return results;
        }

        private static void Compile(string output)
        {
            // The source implements IProvider but is compiled with no signing key.
            const string source = @"using System.Collections.Generic; using IXVEVO.TouchpointAnalyticsClient.API.Providers;
public class UnsignedData : IXVEVO.TouchpointAnalyticsClient.Commons.Objects.MonitorDataClass { }
public class UnsignedMonitor : IProvider<IEnumerable<UnsignedData>> {
    public string Name { get { return ""UnsignedMonitor""; } }
    public void Setup() { } public void Close() { }
    public IEnumerable<UnsignedData> Run() { return new List<UnsignedData> { new UnsignedData() }; } }";
            // References System, System.Core, the assembly holding MonitorKeeper and Json.NET, and
            // writes the assembly to the given path.
            var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", typeof(MonitorKeeper).Assembly.Location, typeof(JsonConvert).Assembly.Location }, output);
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            // Compiler errors are joined into the assertion message.
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
        }

        /// <summary>The monitors are loaded once per process: load them again with this test's plug-ins.</summary>
        private static void ResetMonitorKeeper()
        {
            // Nulls the static _instance so the next access builds a new MonitorKeeper.
            typeof(MonitorKeeper).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        /// <summary>What the pipeline writes: monitor data, history, transfer files and the unit id.</summary>
        private static IEnumerable<string> Entries()
        {
            var roots = new[] { TouchpointAnalyticsClientConstants.MONITOR_DATA_FOLDER, TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER, TouchpointAnalyticsClientConstants.TransferInterfaceFolder };
            // Lists every file and directory below each existing root, the roots themselves, and
            // unit.id if it exists.
            return roots.Where(Directory.Exists).SelectMany(r => Directory.GetFileSystemEntries(r, "*", SearchOption.AllDirectories).Concat(new[] { r }))
                .Concat(new[] { Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "unit.id") }.Where(File.Exists));
        }

        public void Dispose()
        {
            ResetMonitorKeeper();
            if (Directory.Exists(_work)) Directory.Delete(_work, true);
            // Longest paths first, so children are removed before their parents. A directory is
            // removed only when empty, so one that still holds earlier entries stays.
            foreach (var entry in Entries().Where(e => !_existing.Contains(e)).OrderByDescending(e => e.Length))
            {
                if (File.Exists(entry)) File.Delete(entry);
                else if (Directory.Exists(entry) && !Directory.EnumerateFileSystemEntries(entry).Any()) Directory.Delete(entry);
            }
        }
    }
}
