// Stands in for the game's server: dotnet run --project stubs/Server -- [port] [--admin] [--blocked] [--message FILE] [--match-wait SECONDS] [--data DIR]
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8080, wait = -1;
            bool admin = false, blocked = false;
            string message = null, data = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--admin": admin = true; break;      // every user is an admin
                    case "--blocked": blocked = true; break;  // every user is blocked
                    case "--message": message = args[++i]; break;  // this inbox message goes once to each user
                    case "--match-wait": wait = int.Parse(args[++i]); break;  // seconds a random match waits for an opponent
                    case "--data": data = args[++i]; break;
                    default: port = int.Parse(args[i]); break;
                }
            }
            var server = new GameServer(port, data ?? FindData(), admin, message) { Blocked = blocked };
            if (wait >= 0) server.MatchWait[0] = wait;
            server.Start();
            Console.WriteLine("game server stand-in: " + server.Address + server.ServicePath + ", room relay on port " + server.TcpPort);
            Thread.Sleep(Timeout.Infinite);
        }

        // data/ of the checkout: upwards from the current folder, the program's or this source file's
        public static string FindData([CallerFilePath] string source = "")
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory, Path.GetDirectoryName(source) })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "data", "bundle.json"))) return Path.Combine(d.FullName, "data");
            return "data";
        }
    }
}
