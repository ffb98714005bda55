// Stand-in for the supervisor program ObdeNix.Supervisor, which can't be had. Started by 003 with
// --pname/--name/--pipe/--dir, it serves the named pipe given by --pipe, answers "ok" to "EXIT"
// and exits; any other request is answered "unknown".
using System;
using System.IO;
using System.IO.Pipes;

namespace ObdeNixSupervisor
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string pipe = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--pipe") pipe = args[i + 1];
            }
            Console.WriteLine("Supervisor stand-in started: " + string.Join(" | ", args));
            while (true)
            {
                // One caller at a time: a caller that comes while another is served waits in its
                // Connect until the next instance listens.
                using (var client = new NamedPipeServerStream(pipe, PipeDirection.InOut))
                {
                    client.WaitForConnection();
                    var reader = new StreamReader(client);
                    var writer = new StreamWriter(client) { AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        bool exit = line == "EXIT";
                        writer.WriteLine(exit ? "ok" : "unknown");
                        if (exit)
                        {
                            Console.WriteLine("Supervisor stand-in told EXIT, exiting");
                            return;
                        }
                    }
                }
            }
        }
    }
}
