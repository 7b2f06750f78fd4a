// Stand-in for the game's backend server (not the real server): ServerLink's TCP protocol, each
// message a 4-byte big-endian length + one BSON document, every byte XORed with ServerLink.ed's key.
// Handshake, PollTime and RaceFinished are worked out from what the client sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    class Backend
    {
        // Operation numbers: Handshake and PollTime from Messages.cs; RaceFinished = GameOperation.RaceFinished.
        public const int Handshake = 1, PollTime = 2, RaceFinished = 3;

        // ServerLink.ed's key table and its length (the game's placeholder: 263 zero bytes).
        static readonly byte[] t_data = new byte[263];
        const ulong dl = 263;

        public int Port { get; }
        readonly TcpListener listener;
        readonly Version minVersion;
        readonly string relayServer;
        readonly Action<string> log;
        readonly Dictionary<string, int> ratings = new Dictionary<string, int>();
        readonly List<TcpClient> clients = new List<TcpClient>();
        volatile bool running = true;

        public Backend(int port, string minVersion, string relayServer, Action<string> log)
        {
            this.minVersion = ParseVersion(minVersion);
            this.relayServer = relayServer;
            this.log = log;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            log("[backend] listening on 127.0.0.1:" + Port + ", min version " + this.minVersion + ", relay " + relayServer);
            new Thread(AcceptLoop) { IsBackground = true, Name = "backend-accept" }.Start();
        }

        public void Stop()
        {
            running = false;
            listener.Stop();
            lock (clients) foreach (var c in clients) c.Close();
        }

        void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                lock (clients) clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "backend-client" }.Start();
            }
        }

        // One connection: the client's send offset (eoff) decodes what it sends, its receive offset
        // (doff) encodes what it gets; both start at 0 with the connection, as ed.reset() does.
        void Serve(TcpClient client)
        {
            var from = client.Client.RemoteEndPoint;
            log("[backend] connect " + from);
            ulong eoff = 0, doff = 0;
            try
            {
                var stream = client.GetStream();
                var head = new byte[4];
                while (running)
                {
                    if (!ReadFully(stream, head)) break;
                    for (int i = 0; i < 4; i++) head[i] ^= t_data[eoff++ % dl];
                    int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(head, 0));
                    var body = new byte[length];
                    if (!ReadFully(stream, body)) break;
                    for (int i = 0; i < length; i++) body[i] ^= t_data[eoff++ % dl];

                    JObject request;
                    using (var reader = new BsonDataReader(new MemoryStream(body)))
                        request = JObject.Load(reader);
                    var reply = Handle(request, from);
                    if (reply == null) continue;
                    reply["MessageId"] = request["MessageId"];

                    var buf = new MemoryStream();
                    buf.Write(new byte[4], 0, 4);
                    using (var writer = new BsonDataWriter(buf) { CloseOutput = false })
                        reply.WriteTo(writer);
                    var bytes = buf.ToArray();
                    BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length - 4)).CopyTo(bytes, 0);
                    for (int i = 0; i < bytes.Length; i++) bytes[i] ^= t_data[doff++ % dl];
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            catch (Exception e) { log("[backend] error from " + from + ": " + e.Message); }
            lock (clients) clients.Remove(client);
            client.Close();
            log("[backend] disconnect " + from);
        }

        static bool ReadFully(Stream s, byte[] buf)
        {
            for (int n = 0, r; n < buf.Length; n += r)
                if ((r = s.Read(buf, n, buf.Length - n)) <= 0) return false;
            return true;
        }

        JObject Handle(JObject m, EndPoint from)
        {
            int op = (int?)m["Operation"] ?? 0;
            switch (op)
            {
                case Handshake:
                {
                    string version = (string)m["Version"];
                    bool forceUpdate = ParseVersion(version) < minVersion;
                    long token = Random.Shared.NextInt64(1, long.MaxValue);
                    log("[backend] handshake from " + from + ": version " + version + ", force update " + forceUpdate + ", session " + token);
                    return new JObject { ["SessionToken"] = token, ["ForceUpdate"] = forceUpdate, ["RelayServer"] = relayServer };
                }
                case PollTime:
                {
                    long clientTime = (long)m["ClientTime"];
                    long offset = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - clientTime;
                    log("[backend] poll time from " + from + " (session " + m["SessionToken"] + "): offset " + offset + " ms");
                    return new JObject { ["TimeOffset"] = offset };
                }
                case RaceFinished:
                {
                    string player = (string)m["PlayerId"] ?? "";
                    int opponents = (m["Opponents"] as JArray)?.Count ?? 0;
                    int position = Math.Max((int?)m["Position"] ?? 0, 0); // 0 = first
                    // +10 for first down to -10 for last among max(opponents + 1, position + 1) places.
                    int places = Math.Max(opponents + 1, position + 1);
                    int delta = places == 1 ? 10 : (int)Math.Round(10 - 20.0 * position / (places - 1));
                    int rating;
                    lock (ratings)
                    {
                        ratings.TryGetValue(player, out rating);
                        ratings[player] = rating = Math.Max(rating + delta, 0);
                    }
                    log("[backend] race finished: " + player + " position " + position + " of " + places + " -> rating " + rating + " (" + delta.ToString("+0;-0;0") + ")");
                    return new JObject { ["Rating"] = rating };
                }
                default:
                    log("[backend] unknown operation " + op + " from " + from + ": " + m.ToString(Newtonsoft.Json.Formatting.None));
                    return null;
            }
        }

        // Dotted numbers as a System.Version ("1" = 1.0, "1.2.3b" = 1.2.3); nothing numeric = 0.0.
        static Version ParseVersion(string s)
        {
            var match = Regex.Match(s ?? "", @"^\s*(\d+)(\.\d+){0,3}");
            if (!match.Success) return new Version(0, 0);
            var v = match.Value.Trim();
            return Version.TryParse(v.Contains('.') ? v : v + ".0", out var version) ? version : new Version(0, 0);
        }
    }
}
