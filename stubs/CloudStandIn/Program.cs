// Stand-in for the analytics cloud of the Touchpoint Analytics Client Service: runs CloudStandInServer
// on 127.0.0.1 until Ctrl+C (or the process is killed).
// Usage: CloudStandIn.exe [--port 18080] [--config <taconfig.json>] [--uploads <folder>] [--level NONE]
using System;
using System.IO;
using System.Threading;

namespace CloudStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            int port = 18080;
            string config = Path.Combine(exeFolder, "taconfig.json");
            string uploads = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
            string level = "NONE";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--config": config = Path.GetFullPath(args[i + 1]); break;
                    case "--uploads": uploads = Path.GetFullPath(args[i + 1]); break;
                    case "--level": level = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine($"Unknown option {args[i]}");
                        return 2;
                }
            }
            if (args.Length % 2 != 0)
            {
                Console.Error.WriteLine("Usage: CloudStandIn.exe [--port 18080] [--config <taconfig.json>] [--uploads <folder>] [--level NONE]");
                return 2;
            }

            using (var server = new CloudStandInServer(port, config, uploads, level))
            {
                server.Start();
                Console.WriteLine($"Cloud stand-in on http://127.0.0.1:{port}/ config [{config}] uploads [{uploads}] level {level}");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
