// Stand-in for the Gemini Live API server. It understands no speech: every
// answer "the model" gives is the next line of the replies file.
// Usage: GeminiLive.exe [--port 8765] [--replies replies.txt]
using System;
using System.Threading;

namespace GeminiLive
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8765;
            string replies = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--replies" && i + 1 < args.Length) replies = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: GeminiLive.exe [--port 8765] [--replies replies.txt]");
                    return 2;
                }
            }

            var server = replies == null
                ? new GeminiLiveServer(port, new string[0])
                : new GeminiLiveServer(port, replies);
            server.Start();

            // Run until killed: Ctrl+C / SIGTERM end the process, and with it every connection.
            // (No Console.CancelKeyPress: under Mono it switches on the terminal driver, which clears the screen.)
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
