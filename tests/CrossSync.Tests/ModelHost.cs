using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObdeNix.CrossSync.AI.Models;

namespace CrossSync.Tests
{
    /// <summary>
    /// The OpenAI-compatible stand-in on a free loopback port, and a per-run folder for what the
    /// assistant keeps under the local application data folder.
    /// </summary>
    public sealed class ModelHost
    {
        public const string Key = "test-key";
        public readonly string BaseUrl;
        public readonly string DataHome = Path.Combine(Path.GetTempPath(), "crosssync-" + Guid.NewGuid().ToString("N"));

        public ModelHost()
        {
            Directory.CreateDirectory(DataHome);
            // Read once by the assistant's singletons (knowledge index, secret store).
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/v1";
            new Thread(() => OpenAiServerStub.Program.Main(new[] { port.ToString(), "chat-model,embed-model", Key })) { IsBackground = true }.Start();
            for (int i = 0; i < 100; i++)
            {
                try { using (var client = new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public AiProviderProfileModel Profile(string type, string model)
        {
            return new AiProviderProfileModel { Id = type + "-profile", DisplayName = type, Provider = "Ollama", Type = type, BaseUrl = BaseUrl, ModelName = model };
        }
    }
}
