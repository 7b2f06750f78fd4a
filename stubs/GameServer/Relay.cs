// Stand-in for the game's relay server (not the real server): a LiteNetLib 2.1.5 NetManager that
// accepts the shared key, groups players into sessions by FindSession, tells them ConnectInfo,
// SessionUpdated, SessionReady and Bye, and forwards every other packet to the sender's session.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;

// The game's packet classes (nested in its Network class): NetPacketProcessor identifies a packet by a
// hash of the type's full name ("Network+FindSession"...), and writes the public get/set properties in
// declaration order, so names, properties and their order must match the game's Network.cs.
internal class Network
{
    public class HelloPacket { public byte playerId { get; set; } }
    public class ConnectInfo { public byte playerId { get; set; } public byte[] players { get; set; } }
    public class Bye { public byte playerId { get; set; } }
    public class SessionReady { public long timestamp { get; set; } }
    public class SessionUpdated { public string[] ids { get; set; } }
    public class FindSession
    {
        public string gameId { get; set; }
        public string playerId { get; set; }
        public string gameMode { get; set; }
        public int maxPlayers { get; set; }
        public string key { get { return gameId + gameMode + maxPlayers; } set { } }
    }
    public class LeaveSessionPacket { public byte playerId { get; set; } }
}

namespace GameServer
{
    class Relay
    {
        public const int ReadyDelayMs = 0; // SessionReady's timestamp: when the session filled (the game adds its GET READY second and counts 4..1 from it)

        class Session { public string Key; public int MaxPlayers; public bool Started; public List<Member> Members = new List<Member>(); }
        class Member { public NetPeer Peer; public byte Id; public string PlayerId; public Session Session; }

        public int Port { get; }
        readonly NetManager net;
        readonly NetPacketProcessor packets = new NetPacketProcessor();
        readonly Dictionary<NetPeer, Member> members = new Dictionary<NetPeer, Member>();
        readonly List<Session> sessions = new List<Session>();
        readonly Action<string> log;
        readonly ulong findSessionHash, leaveHash;
        volatile bool running = true;
        readonly Thread poller;

        public Relay(int port, string sharedKey, Action<string> log)
        {
            this.log = log;
            findSessionHash = HashOf(new Network.FindSession());
            leaveHash = HashOf(new Network.LeaveSessionPacket());
            packets.Subscribe<Network.FindSession, NetPeer>(OnFindSession, () => new Network.FindSession());
            packets.Subscribe<Network.LeaveSessionPacket, NetPeer>((p, peer) => Leave(peer, "left"), () => new Network.LeaveSessionPacket());

            var listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += request =>
            {
                var peer = request.AcceptIfKey(sharedKey);
                log("[relay] connection request from " + request.RemoteEndPoint + (peer != null ? ": accepted" : ": refused (wrong key)"));
            };
            listener.PeerConnectedEvent += peer => log("[relay] connect " + peer);
            listener.PeerDisconnectedEvent += (peer, info) =>
            {
                log("[relay] disconnect " + peer + " (" + info.Reason + ")");
                Leave(peer, "disconnected");
            };
            listener.NetworkReceiveEvent += OnReceive;

            net = new NetManager(listener) { IPv6Enabled = false };
            if (!net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port))
                throw new InvalidOperationException("relay could not bind 127.0.0.1:" + port);
            Port = net.LocalPort;
            log("[relay] listening on 127.0.0.1:" + Port + ", key \"" + sharedKey + "\"");
            poller = new Thread(() => { while (running) { net.PollEvents(); Thread.Sleep(5); } }) { IsBackground = true, Name = "relay-poll" };
            poller.Start();
        }

        public void Stop()
        {
            running = false;
            poller.Join();
            net.Stop();
        }

        // The hash the processor writes in front of a packet of this type (its first 8 bytes).
        ulong HashOf<T>(T packet) where T : class, new()
        {
            var w = new NetDataWriter();
            packets.Write(w, packet);
            return BitConverter.ToUInt64(w.Data, 0);
        }

        void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
        {
            var data = reader.GetRemainingBytes();
            ulong hash = data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0;
            if (hash == findSessionHash || hash == leaveHash)
            {
                try { packets.ReadAllPackets(new NetDataReader(data), peer); }
                catch (Exception e) { log("[relay] bad packet from " + peer + ": " + e.Message); }
                return;
            }
            if (!members.TryGetValue(peer, out var m)) return; // in no session: nobody to forward to
            foreach (var other in m.Session.Members)
                if (other != m) other.Peer.Send(data, channel, method);
        }

        void OnFindSession(Network.FindSession find, NetPeer peer)
        {
            if (members.ContainsKey(peer)) Leave(peer, "looks for a new session");
            int max = Math.Max(find.maxPlayers, 1);
            var session = sessions.FirstOrDefault(s => s.Key == find.key && !s.Started && s.Members.Count < s.MaxPlayers);
            if (session == null) sessions.Add(session = new Session { Key = find.key, MaxPlayers = max });
            byte id = 1;
            while (session.Members.Any(x => x.Id == id)) id++;
            var m = new Member { Peer = peer, Id = id, PlayerId = find.playerId ?? "", Session = session };
            session.Members.Add(m);
            members[peer] = m;
            log("[relay] " + peer + " (" + m.PlayerId + ") joins session \"" + session.Key + "\" as player " + id +
                " (" + session.Members.Count + "/" + session.MaxPlayers + ")");

            Send(peer, new Network.ConnectInfo { playerId = id, players = session.Members.Select(x => x.Id).ToArray() });
            SendUpdated(session);
            if (session.Members.Count >= session.MaxPlayers)
            {
                session.Started = true;
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ReadyDelayMs;
                log("[relay] session \"" + session.Key + "\" ready, start at " + timestamp);
                foreach (var x in session.Members) Send(x.Peer, new Network.SessionReady { timestamp = timestamp });
            }
        }

        void Leave(NetPeer peer, string why)
        {
            if (!members.Remove(peer, out var m)) return;
            var session = m.Session;
            session.Members.Remove(m);
            log("[relay] player " + m.Id + " (" + m.PlayerId + ") " + why + ": bye to " + session.Members.Count + " in \"" + session.Key + "\"");
            foreach (var x in session.Members) Send(x.Peer, new Network.Bye { playerId = m.Id });
            if (session.Members.Count == 0) sessions.Remove(session);
            else if (!session.Started) SendUpdated(session);
        }

        void SendUpdated(Session session)
        {
            var ids = session.Members.Select(x => x.PlayerId).ToArray();
            foreach (var x in session.Members) Send(x.Peer, new Network.SessionUpdated { ids = ids });
        }

        void Send<T>(NetPeer peer, T packet) where T : class, new()
        {
            var w = new NetDataWriter();
            packets.Write(w, packet);
            peer.Send(w, DeliveryMethod.ReliableOrdered);
        }
    }
}
