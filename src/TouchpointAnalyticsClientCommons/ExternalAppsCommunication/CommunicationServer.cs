using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication
{
    /// <summary>
    /// A loopback TCP server for the external apps: on the port its configuration key gives, it takes
    /// text lines, keeps the last one (encrypted) in the data folder file named after the server and
    /// answers each with "ACK " and the line it stored. Each connection is served on the thread pool.
    /// </summary>
    public abstract class CommunicationServer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CommunicationServer));

        /// <summary>A connection that stays silent this long is closed.</summary>
        private const int ReceiveTimeoutMs = 30000;

        private readonly string _portKey;
        private readonly object _sync = new object();
        private TcpListener _listener;

        protected CommunicationServer(string portKey)
        {
            _portKey = portKey;
        }

        /// <summary>The data folder file that keeps the last message received.</summary>
        internal string MessageFile => Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, GetType().Name + ".msg");

        /// <summary>Starts listening on 127.0.0.1; false when the configuration gives no port.</summary>
        public bool Start()
        {
            lock (_sync)
            {
                if (_listener != null)
                {
                    return true;
                }
                var port = TaConfigurationFile.Instance.ReadInt(_portKey);
                if (port == null || port <= 0 || port > IPEndPoint.MaxPort)
                {
                    LOG.Warn($"{GetType().Name} not started: no port configured at [{_portKey}].");
                    return false;
                }
                var listener = new TcpListener(IPAddress.Loopback, port.Value);
                listener.Start();
                _listener = listener;
                new Thread(() => Accept(listener)) { IsBackground = true, Name = GetType().Name }.Start();
                LOG.Info($"{GetType().Name} listening on 127.0.0.1:{port}.");
                return true;
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _listener?.Stop();
                _listener = null;
            }
        }

        private void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    LOG.Info($"{GetType().Name} stopped listening.");
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
                {
                    client.ReceiveTimeout = ReceiveTimeoutMs;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine("ACK " + Keep(line));
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Warn($"{GetType().Name}: connection ended with an error: {e.Message}");
            }
        }

        private string Keep(string message)
        {
            lock (_sync)
            {
                Directory.CreateDirectory(TouchpointAnalyticsClientConstants.CommonDataFolderPath);
                File.WriteAllText(MessageFile, CryptoUtils.EncryptString(message) + Environment.NewLine);
            }
            return message;
        }
    }
}
