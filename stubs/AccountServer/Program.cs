// Start of the account server stand-in: dotnet run --project stubs/AccountServer -- [--port N] [--data DIR] [--key KEY]
using System;
using System.IO;
using Microsoft.Extensions.Hosting;

namespace AccountServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(Arg(args, "--port", "GRAPHITE_ACCOUNT_PORT") ?? Server.DefaultPort.ToString());
            string data = Arg(args, "--data", "GRAPHITE_ACCOUNT_DATA")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Graphite", "AccountServer");
            string key = Arg(args, "--key", "GRAPHITE_ACCOUNT_KEY") ?? Server.DefaultKey;
            using var server = Server.Start(port, data, key);
            Console.WriteLine("[AccountServer] listening on " + server.Url + ", apikey " + key);
            Console.WriteLine("[AccountServer] accounts in " + Path.Combine(data, "accounts.json") + ", codes in " + Path.Combine(data, "outbox.txt"));
            server.App.WaitForShutdown();
        }

        static string Arg(string[] args, string flag, string env)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env);
        }
    }
}
