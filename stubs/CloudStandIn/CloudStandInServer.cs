// Stand-in for the analytics cloud of the Touchpoint Analytics Client Service (loopback only):
// GET /config serves a configuration file, POST /authenticate answers the control intervention level,
// POST /upload stores each body it receives as a file in a folder. Each request is logged to stdout.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CloudStandIn
{
    public sealed class CloudStandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _configFile;
        private readonly string _uploadFolder;
        private readonly string _level;
        private Thread _thread;
        private int _uploads;

        public CloudStandInServer(int port, string configFile, string uploadFolder, string level = "NONE")
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _configFile = configFile;
            _uploadFolder = uploadFolder;
            _level = level;
        }

        public void Start()
        {
            Directory.CreateDirectory(_uploadFolder);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "CloudStandIn" };
            _thread.Start();
        }

        public void Stop()
        {
            if (!_listener.IsListening) return;
            _listener.Stop();
            _listener.Close();
            _thread?.Join(5000);
        }

        public void Dispose() => Stop();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            string answer;
            try
            {
                var route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
                switch (route)
                {
                    case "GET /config":
                        answer = File.ReadAllText(_configFile);
                        break;
                    case "POST /authenticate":
                        answer = "{\"level\":\"" + _level + "\"}";
                        break;
                    case "POST /upload":
                        string body;
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        {
                            body = reader.ReadToEnd();
                        }
                        var name = $"upload_{DateTime.UtcNow:yyyyMMddTHHmmssfff}_{Interlocked.Increment(ref _uploads)}.json";
                        File.WriteAllText(Path.Combine(_uploadFolder, name), body);
                        answer = "{\"stored\":\"" + name + "\"}";
                        break;
                    default:
                        status = 404;
                        answer = "{\"error\":\"not found\"}";
                        break;
                }
            }
            catch (Exception e)
            {
                status = 500;
                answer = "{\"error\":\"" + e.Message.Replace("\\", "\\\\").Replace("\"", "'") + "\"}";
            }
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {request.HttpMethod} {request.Url.AbsolutePath} -> {status}");
            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine($"Unable to answer: {e.Message}");
            }
        }
    }
}
