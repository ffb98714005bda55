using System;
using System.IO;
using System.IO.Pipes;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager.Base
{
    /// <summary>
    /// Connects to a named pipe on this machine and sends one line per request, reading one line
    /// back. The constructor throws when no server accepts within timeout milliseconds.
    /// </summary>
    public class NamedPipeClientHelper : IDisposable
    {
        private readonly NamedPipeClientStream _pipeClient;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public NamedPipeClientHelper(string pipeName, int timeout)
        {
            _pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            _pipeClient.Connect(timeout);
            _writer = new StreamWriter(_pipeClient);
            _reader = new StreamReader(_pipeClient);
        }

        public string SendRequest(string request)
        {
            _writer.WriteLine(request);
            _writer.Flush();
            return _reader.ReadLine();
        }

        public void Dispose()
        {
            _pipeClient.Dispose();
        }
    }
}
