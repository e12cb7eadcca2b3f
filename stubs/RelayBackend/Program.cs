// Stand-in for the relay backend: the console program around RelayBackendServer. A line
// "report <iikoUid>" on standard input asks for a stop-list report, as the Telegram user would.
using System;
using System.Text;
using System.Threading;
using StopList;

namespace RelayBackend
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: RelayBackend.exe <port> [api-key]");
                return 2;
            }

            Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
            var apiKey = args.Length > 1 ? args[1] : TelegramRelayConfig.EmbeddedApiKey;
            using (var server = new RelayBackendServer(port, apiKey, Console.Out))
            {
                server.Start();
                Console.WriteLine($"Relay backend stand-in on http://127.0.0.1:{port}/; type \"report <iikoUid>\" to ask for a report.");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var parts = line.Trim().Split(new[] { ' ' }, 2);
                    if (parts[0] == "report" && parts.Length == 2)
                    {
                        server.RequestReport(parts[1]);
                        Console.WriteLine("Report asked for " + parts[1].Trim());
                    }
                    else if (parts[0].Length > 0)
                    {
                        Console.WriteLine("usage: report <iikoUid or server address>");
                    }
                }

                // Standard input is closed (e.g. started in the background): keep serving.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
