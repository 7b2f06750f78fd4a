// Stand-in for the game's backend/relay servers (not the real servers): parses the arguments,
// starts the backend and the relay on 127.0.0.1 and runs until stdin closes or Ctrl+C.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace GameServer
{
    /// <summary>Backend + relay stand-in, usable in-process: Start(...), then Stop().</summary>
    public class StandInServer
    {
        public Action<string> Log = Console.WriteLine;
        public string SharedKey = "sharedkey"; // the game's Network.sharedKey
        public int BackendPort => backend?.Port ?? 0;
        public int RelayPort => relay?.Port ?? 0;
        Backend backend;
        Relay relay;

        /// <summary>backendPort 0 picks a free port (see BackendPort); relayPort 0 runs no relay;
        /// relayAddress (host:port) is what Handshake answers as RelayServer instead of this relay.</summary>
        public void Start(int backendPort, int relayPort, string minVersion, string relayAddress = null)
        {
            if (relayPort != 0) relay = new Relay(relayPort, SharedKey, Log);
            backend = new Backend(backendPort, minVersion, relayAddress ?? "127.0.0.1:" + relayPort, Log);
        }

        public void Stop()
        {
            backend?.Stop();
            relay?.Stop();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int backendPort = 8800, relayPort = 8900;
            string minVersion = "0.0", relayAddress = null, key = "sharedkey";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--backend-port": backendPort = int.Parse(args[i + 1]); break;
                    case "--relay-port": relayPort = int.Parse(args[i + 1]); break;
                    case "--min-version": minVersion = args[i + 1]; break;
                    case "--relay-address": relayAddress = args[i + 1]; break;
                    case "--key": key = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
                }
            }
            if (args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: GameServer [--backend-port 8800] [--relay-port 8900 (0 = no relay)] " +
                                        "[--min-version 0.0] [--relay-address HOST:PORT] [--key sharedkey]");
                return 2;
            }
            var server = new StandInServer { SharedKey = key };
            server.Start(backendPort, relayPort, minVersion, relayAddress);
            Console.WriteLine("Stand-in servers running; close stdin, Ctrl+C or SIGTERM stops them.");
            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); }) { IsBackground = true }.Start();
            done.Wait();
            server.Stop();
            Console.WriteLine("Stopped.");
            return 0;
        }
    }
}
