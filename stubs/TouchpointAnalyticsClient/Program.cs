// Stand-in for the Touchpoint Analytics client program (TouchpointAnalyticsClient.exe) that the
// service starts through ClientManagement: it records each run (time, arguments) in clientruns.log
// and keeps the client's providerexecutions.json (first run, last run, run count) in the data folder.
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace TouchpointAnalyticsClient
{
    internal static class Program
    {
        private static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "IXVEVO Touchpoint Analytics Client");

        private static int Main(string[] args)
        {
            var now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(DataFolder);

            var executionsFile = Path.Combine(DataFolder, "providerexecutions.json");
            var executions = File.Exists(executionsFile) ? JObject.Parse(File.ReadAllText(executionsFile)) : new JObject { ["firstRun"] = now, ["runCount"] = 0 };
            executions["lastRun"] = now;
            executions["lastArguments"] = new JArray(args);
            executions["runCount"] = (int)executions["runCount"] + 1;
            File.WriteAllText(executionsFile, executions.ToString());

            // the run record comes last: once it is there, the run is complete
            File.AppendAllText(Path.Combine(DataFolder, "clientruns.log"), now + "\t" + string.Join(" ", args) + Environment.NewLine);

            Console.WriteLine("Client run recorded at " + now);
            return 0;
        }
    }
}
