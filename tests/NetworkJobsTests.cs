using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GameServer;
using LiteNetLib;
using TMPro;
using UnityEngine;
using Xunit;

// Jobs 2 (backend link), 3 (relay session) and 5 (relay host), with the error paths they rest on.
public class NetworkJobsTests
{
    const string Popup = "MainMenu/Canvas/ConnectingPopup(Clone)/Root/Message";

    static MainMenu Menu()
    {
        TestGame.Start();
        if (GameObject.Find("MainMenu/Canvas") == null) GameState.LoadMainMenu();
        Assert.True(TestGame.RunUntil(() => GameObject.Find("MainMenu/Canvas/Content/TrackTimer") != null, 10));
        return GameObject.Find("MainMenu/Canvas").GetComponent<MainMenu>();
    }

    static string Text(string path) => GameObject.Find(path)?.GetComponent<TMP_Text>().text;

    static bool Connected() => Network.ConnectionStatus == Network.NetworkConnectionStatus.Connected && Network.IsTimeSyncDone;

    [Fact]
    public void BackendLink_TimeSyncEnablesRace_ServerStopShowsPopupAndReconnects()
    {
        var menu = Menu();
        ServerAPI.SetTimeSyncDone(false);
        Assert.True(TestGame.RunUntil(() => !menu.raceButton.interactable, 3));
        ServerAPI.TimeSync();
        Assert.True(TestGame.RunUntil(() => menu.raceButton.interactable, 5));
        Assert.InRange(Math.Abs(Network.TimeMilliseconds - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), 0, 1000);

        var server = TestGame.Server;
        int backendPort = server.BackendPort, relayPort = server.RelayPort;
        server.Stop();
        try
        {
            Assert.True(TestGame.RunUntil(() => Text(Popup) == "Connecting to server" &&
                ServerAPI.instance.ServerLinkConnectionStatus == Network.NetworkConnectionStatus.NotConnected, 10));
        }
        finally
        {
            server.Start(backendPort, relayPort, "1.0");
        }
        Assert.True(TestGame.RunUntil(() => Connected() && GameObject.Find(Popup) == null, 30));
        Assert.True(TestGame.RunUntil(() => menu.raceButton.interactable, 3));
    }

    [Fact]
    public void BackendLink_ForceUpdate_ShowsNewUpdateAvailableAndStartsNoRelay()
    {
        TestGame.Start();
        using (var old = new ExampleProcess("--server 127.0.0.1:" + TestGame.Server.BackendPort + " --data " + TestGame.NewFolder() + " --version 0.9"))
        {
            Assert.True(old.WaitFor("Handshake response", 30));
            old.Send("wait 1");
            old.Send("show");
            Assert.True(old.WaitFor(Popup + ": New Update Available", 10));
            Assert.Contains("Server link connected: False", old.Output);
            Assert.DoesNotContain("Connecting to 127.0.0.1:" + TestGame.Server.RelayPort, old.Output);
        }
    }

    [Fact]
    public void BackendLink_NoBackend_EachRefusedAttemptReportsOnceAndRetries()
    {
        TestGame.Start();
        using (var game = new ExampleProcess("--server 127.0.0.1:" + TestGame.FreePort() + " --data " + TestGame.NewFolder()))
        {
            int Count(string text) => game.Output.Split('\n').Count(line => line == text);
            var clock = Stopwatch.StartNew();
            while (Count("Connecting to server link") < 4 && clock.Elapsed.TotalSeconds < 30)
            {
                Assert.InRange(Count("Server link connected: False"), 0, Count("Connecting to server link"));
                Thread.Sleep(20);
            }
            Assert.Equal(4, Count("Connecting to server link"));
            Assert.DoesNotContain("Exception", game.Output);
        }
    }

    [Fact]
    public void RelaySession_TestGameModeFindsSessionWithSecondExample_LeaveSendsBye()
    {
        Menu();
        var savedConnected = Network.OnConnectedToSession;
        var savedStatus = Network.ConnectionStatusChanged;
        byte[] players = null;
        string[] ids = null;
        long ready = 0;
        Network.OnConnectedToSession += (connected, p) => players = p;
        try
        {
            GameState.LoadLevel("TestGameMode", "TestGameMode");
            Assert.True(TestGame.RunUntil(() => players != null, 10));
            Assert.True(Network.playerId >= 1);
            Assert.Contains(Network.playerId, players);
            Network.Scene.sessionUpdated += x => ids = x;
            Network.Scene.sessionReady += t => ready = t;

            using (var other = new ExampleProcess("--server 127.0.0.1:" + TestGame.Server.BackendPort + " --data " + TestGame.NewFolder() + " --scene TestGameMode"))
            {
                Assert.True(TestGame.RunUntil(() => ready != 0, 30), other.Output);
                Assert.Equal(2, ids.Length);
                Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ready, 0, 5000);  // when the session filled
                Assert.True(other.WaitFor("Session ready.", 5));

                Network.LeaveGameSession();
                Assert.False(Network.IsConnectedToSession());
                Assert.True(TestGame.RunUntil(() => other.Output.Contains("Player disconnected: " + Network.playerId), 10), other.Output);
            }
        }
        finally
        {
            Network.LeaveGameSession();
            Network.OnConnectedToSession = savedConnected;
            Network.ConnectionStatusChanged = savedStatus;
            GameState.LoadMainMenu();
            TestGame.RunUntil(() => GameObject.Find("MainMenu/Canvas/Content") != null, 5);
        }
    }

    // A bare LiteNetLib client of the relay host: keeps what it receives and why it was dropped.
    sealed class Probe : IDisposable
    {
        public readonly List<byte[]> Received = new List<byte[]>();
        public DisconnectReason? Dropped;
        public NetPeer Peer;
        readonly NetManager net;

        public Probe(int port, string key)
        {
            var listener = new EventBasedNetListener();
            listener.NetworkReceiveEvent += (peer, reader, channel, method) => Received.Add(reader.GetRemainingBytes());
            listener.PeerDisconnectedEvent += (peer, info) => Dropped = info.Reason;
            net = new NetManager(listener);
            net.Start();
            Peer = net.Connect("127.0.0.1", port, key);
        }

        public bool Until(Func<bool> condition, float timeout)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > timeout) return false;
                net.PollEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public void Dispose() => net.Stop();
    }

    [Fact]
    public void RelayHost_GivesEachClientItsOwnIdAndEchoesPackets_RefusesWrongKey()
    {
        int hostPort = TestGame.FreePort();
        var backend = new StandInServer { Log = _ => { } };
        backend.Start(0, 0, "1.0", "127.0.0.1:" + hostPort);
        try
        {
            using var host = new ExampleProcess("--server 127.0.0.1:" + backend.BackendPort + " --mode Server --data " + TestGame.NewFolder());
            Assert.True(host.WaitFor("Handshake response", 30));
            using (var wrong = new Probe(hostPort, "wrongkey"))
            using (var a = new Probe(hostPort, "sharedkey"))
            using (var b = new Probe(hostPort, "sharedkey"))
            {
                // The host's first packet to each client is ConnectInfo: the packet hash (8 bytes), then playerId.
                Assert.True(a.Until(() => a.Received.Count > 0, 15), host.Output);
                Assert.True(b.Until(() => b.Received.Count > 0, 15), host.Output);
                Assert.Equal(new[] { 2, 3 }, new[] { (int)a.Received[0][8], b.Received[0][8] }.OrderBy(x => x));

                var packet = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 42 };
                a.Peer.Send(packet, DeliveryMethod.ReliableOrdered);
                Assert.True(b.Until(() => b.Received.Count > 1, 5));
                Assert.Equal(packet, b.Received[1]);
                a.Until(() => false, 0.3f);
                Assert.Single(a.Received);

                Assert.True(wrong.Until(() => wrong.Dropped != null, 15));
                Assert.Equal(DisconnectReason.ConnectionRejected, wrong.Dropped);
                Assert.Empty(wrong.Received);
            }
        }
        finally
        {
            backend.Stop();
        }
    }
}
