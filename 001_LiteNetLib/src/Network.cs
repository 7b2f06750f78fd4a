/*
 * A Unity component that owns one LiteNetLib NetManager and a shared NetPacketProcessor, and runs
 * either as a relay server or as a client of that relay. As a server it forwards each received
 * packet to every other peer and hands out player ids. As a client it connects, takes the id it is
 * given, then exchanges game packets with the NetworkScene. Awake stores the single instance that
 * the static members read, and InitializeRelay with a "host:port" string starts the server or the
 * client. LateUpdate drives each frame: it applies the simulation settings, sends scene updates,
 * polls LiteNetLib events (which dispatch packets to subscribers) and samples byte rates.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using UnityEngine.Assertions;
using Debug = UnityEngine.Debug;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

#pragma warning disable CS0649
public class Network : MonoBehaviour
{
    /// <summary>
    /// Awake replaces this with a fresh processor, so any subscription registered on the earlier
    /// object is dropped.
    /// </summary>
    public static NetPacketProcessor packets = new NetPacketProcessor();
    /// <summary>
    /// Set by the receive handler just before ReadAllPackets, so the SubscribePacket wrappers can
    /// pass the delivery method of the packet being dispatched; it is only meaningful during that
    /// call.
    /// </summary>
    private DeliveryMethod currentPacketDeliveryMethod;
    
    public enum NetworkConnectionStatus
    {
        NotConnected,
        Connected,
        UpdateRequired
    }

    public delegate void ConnectionStatusDelegate(NetworkConnectionStatus status);

    /// <summary>
    /// players is ConnectInfo.players when a client joins, or a one-element array holding the local
    /// id in Local mode.
    /// </summary>
    public delegate void SessionConnectedDelegate(bool connected, byte[] players);

    public static SessionConnectedDelegate OnConnectedToSession;
    public static ConnectionStatusDelegate ConnectionStatusChanged;


    /// <summary>
    /// Both are overwritten by DoInitializeRelay from its "host:port" argument.
    /// </summary>
    private String serverAddress = "localhost";
    private int port = 8900;
    /// <summary>
    /// Used as the connection key on both sides: the server accepts only requests carrying it, and
    /// clients pass it to Connect. FindGameSession also sends it as gameId.
    /// </summary>
    public String sharedKey = "sharedkey";
    public String sessionId = "default";
    public enum NetworkMode
    {
        Local,
        Client,
        Server,
        PeerToPeer
    };

    public NetworkMode mode;
    public GameObject playerPrefab;
    /// <summary>
    /// Set in Awake and cleared in Stop. Most static members dereference it without a null check,
    /// so they need a live component.
    /// </summary>
    static Network instance = null;

    NetManager netManager;
    EventBasedNetListener eventListener;
    public bool enableSmoothing = false;
    // Packet-level network simulation

    [Header("Simulate Packet Loss (%)"), Range(0, 100)]
    public int packetLoss = 0; // Percentage 0...100%

    [Header("Simulate Latency (milliseconds)"), Range(0, 500)]
    public int latency = 0;  // Min. virtual network latency in milliseconds

    [Range(0, 500)]
    public int jitter = 0;  // Max. random virtual network latency in addition to Min
    
    static public NetworkMode Mode
    {
        get { return instance.mode; }
    }
    
    static public NetworkPrefabs Prefabs
    {
        get { return instance.prefabs; }
    }

    static public bool EnableSmoothing
    {
        get { return instance != null ? instance.enableSmoothing : false; }
    }
    NetworkPrefabs prefabs = new NetworkPrefabs();
    public static NetworkScene Scene { get { return instance.scene; } }
    /// <summary>
    /// Stays -1 until FindScene registers playerPrefab; SpawnLocalPlayer refuses an id that
    /// Prefabs.IsValid rejects.
    /// </summary>
    private int playerPrefabId = -1;

    public static int PlayerPrefabId { get { return instance.playerPrefabId; } set { instance.playerPrefabId = value; } }

    NetworkScene scene = null;

    public delegate void ReceivePacketDelegate(object packet, DeliveryMethod deliveryMethod);
    
    /// <summary>
    /// The server hands out 2, 3, 4… to peers in connect order; the byte increment wraps to 0 after
    /// 255.
    /// </summary>
    private byte serverPlayerIdCounter = 2; // the host is player 1

    /// <summary>
    /// Fires ConnectionStatusChanged only on a transition. prevSignaledConnectionStatus starts as
    /// NotConnected, so a first NotConnected reading raises nothing.
    /// </summary>
    public static void UpdateConnectionStatus() {
        NetworkConnectionStatus currentStatus = ConnectionStatus;    
        bool statusChanged = currentStatus != instance.prevSignaledConnectionStatus;
        
        if ( statusChanged ) {
            instance.prevSignaledConnectionStatus = currentStatus;
            if ( Network.ConnectionStatusChanged != null ) Network.ConnectionStatusChanged(currentStatus);
        }
    }

    /// <summary>
    /// Checked in order: no ServerAPI means NotConnected; a server link that is not Connected
    /// passes its own status through (for example UpdateRequired); otherwise the relay peer count
    /// decides.
    /// </summary>
    public static NetworkConnectionStatus ConnectionStatus {
        get {
            if ( ServerAPI.instance == null ) return NetworkConnectionStatus.NotConnected;
            
            if ( ServerAPI.instance.ServerLinkConnectionStatus != NetworkConnectionStatus.Connected ) {
                return ServerAPI.instance.ServerLinkConnectionStatus;
            }
            return IsRelayConnected ? NetworkConnectionStatus.Connected : NetworkConnectionStatus.NotConnected;
        }
    }

    /// <summary>
    /// Local mode counts as connected with no peer at all; other modes need at least one peer in
    /// the Connected state.
    /// </summary>
    private static bool IsRelayConnected {
        get {
            return Mode == NetworkMode.Local || instance.netManager.GetPeersCount(ConnectionState.Connected) > 0;
        }
    }

    
    /// <summary>
    /// Set when ConnectInfo arrives, or by FindGameSession in Local mode. Cleared by
    /// LeaveGameSession or by a client disconnect while a scene exists. Send transmits nothing
    /// while it is false.
    /// </summary>
    private bool connectedToSession = false;
    
    /// <summary>
    /// 0 means no id has been assigned yet. LateUpdate sends scene updates only when it is
    /// non-zero, and SpawnLocalPlayer refuses 0.
    /// </summary>
    public static byte playerId = 0;
    
    /// <summary>
    /// instance is set first so FindScene and static callers can use it. The Vector2, Vector3 and
    /// Quaternion serializers are registered before any packet with such fields is written or read.
    /// </summary>
    public void Awake()
    {
        instance = this;
        packets = new NetPacketProcessor();
        eventListener = new EventBasedNetListener();
        netManager = new NetManager(eventListener);

        packets.RegisterNestedType((writer, vector) => NetworkUtils.Put(writer, vector), NetworkUtils.GetVector2);
        packets.RegisterNestedType((writer, vector) => NetworkUtils.Put(writer, vector), NetworkUtils.GetVector3);
        packets.RegisterNestedType((writer, quaternion) => NetworkUtils.Put(writer, quaternion), NetworkUtils.GetQuaternion);

        // Find any already active NetworkScene and set it up
        SceneManager.sceneLoaded += SceneChanged;
        FindScene();        
    }

    /// <summary>
    /// Calls made before Awake or after Stop are ignored without a message.
    /// </summary>
    public static void InitializeRelay(string server) {
        if ( instance == null ) {
            return;
        }
        
        instance.DoInitializeRelay(server);
    }

    /// <summary>
    /// "host:9000" splits into two parts. A string with no colon or several colons fails the length
    /// check. If the port does not parse, port is left at 0 and serverAddress has already been
    /// replaced, but nothing starts. Local and PeerToPeer modes start nothing here.
    /// </summary>
    public void DoInitializeRelay(string server) {
        String[] serverParts = server.Split(':');

        if ( serverParts.Length != 2 ) {
            Debug.LogError("Could not parse relay server address!");
            return;
        }
        
        serverAddress = serverParts[0];
        if ( !int.TryParse(serverParts[1], out port) ) {
            Debug.LogError("Could not parse relay server address!");
            return;
        }
        
        if ( mode == NetworkMode.Server ) {
            StartServer();
        } else if ( mode == NetworkMode.Client ) {
            StartClient();
        }
    }

    public void OnApplicationQuit()
    {
        Stop();
    }

    public void OnDestroy()
    {
        Stop();
    }

    /// <summary>
    /// The ServerLink is shut down first. Clearing instance makes InitializeRelay and
    /// IsConnectedToSession see no component, and unhooking sceneLoaded stops scene rescans.
    /// </summary>
    void Stop()
    {
        // Shutdown serverlink itself too.
        ServerLink.Instance.Shutdown();
        
        SceneManager.sceneLoaded -= SceneChanged;
        instance = null;
        if (netManager != null)
            netManager.Stop();
    }

    /// <summary>
    /// Both parameters are ignored; every load triggers a full rescan.
    /// </summary>
    void SceneChanged(UnityEngine.SceneManagement.Scene newScene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        Debug.Log("SceneChanged");
        FindScene();
    }

    /// <summary>
    /// Order matters: the scene registers with the network, the player prefab gets an id, the local
    /// player id is fixed, and only then is the scene activated. Client mode leaves playerId as
    /// ConnectInfo set it.
    /// </summary>
    void FindScene()
    {
        scene = FindObjectOfType<NetworkScene>();
        if (scene == null) return;
        scene.RegisterNetwork();

        if (playerPrefab != null)
            playerPrefabId = prefabs.RegisterPrefab(playerPrefab);

        if (mode == NetworkMode.Local || mode == NetworkMode.Server)
        {
            playerId = 1;
            scene.SetOwner(playerId);
        }
        else if (mode == NetworkMode.PeerToPeer && playerId == 0)
        {
            // Generate a unique-enough playerId
            playerId = (byte)(1 + (DateTime.UtcNow.Subtract(UnixEpoch).TotalSeconds % 254));
        }

        scene.Activate();
    }

    [Serializable]
    private class HelloPacket
    {
        public byte playerId { get; set; }
    }

    [Serializable]
    private class ConnectInfo
    {
        public byte playerId { get; set; }
        public byte[] players { get; set; }
    }

    [Serializable]
    private class Bye
    {
        public byte playerId { get; set; }
    }

    [Serializable]
    private class SessionReady
    {
        public long timestamp { get; set; }
    }
    
    [Serializable]
    private class SessionUpdated
    {
        public string[] ids { get; set; }
    }
    
    [Serializable]
    private class FindSession
    {
        public string gameId { get; set; }
        public string playerId { get; set; }
        public string gameMode { get; set; }
        public int maxPlayers { get; set; }
        /// <summary>
        /// Built from gameId, gameMode and maxPlayers, so "g", "duel" and 2 give "gduel2". The
        /// empty setter discards any assigned value.
        /// </summary>
        public string key { get { return gameId + gameMode + maxPlayers; } set { } }
    }

    [Serializable]
    public class LeaveSessionPacket {
        public byte playerId { get; set; }
    }

    [Serializable]
    public class RaceFinishedPacket
    {
        public byte numPlayers { get; set; }
        public byte[] defeatedPlayers { get; set; }
    }

    [Serializable]
    public class RankUpdatePacket {
        public int rankDelta { get; set; }
    }

    /// <summary>
    /// Called once by StartClient or StartServer, and only after that do connections, receives and
    /// the built-in packet subscriptions work.
    /// </summary>
    private void SetupEventHandlers()
    {
        netManager.UpdateTime = 0; // For LiteNetLib's internal update loop - we run our own

        // Only a server accepts incoming connections, and only when the request carries sharedKey;
        // clients reject every incoming request.
        eventListener.ConnectionRequestEvent += (request) =>
        {
            if (mode == NetworkMode.Server)
                request.AcceptIfKey(sharedKey);
            else
                request.Reject();
        };

        // On the server, the new peer alone gets its id in a ConnectInfo with players left null.
        // On a client, reconnectDelay is set to 2 so the first retry after a later drop waits 2
        // seconds.
        eventListener.PeerConnectedEvent += (peer) =>
        {
            Debug.Log("Peer connected: " + peer);
            if (mode == NetworkMode.Server) {
                byte id = serverPlayerIdCounter++;
                var info = new ConnectInfo { playerId = id};
                var writer = new NetDataWriter();
                packets.Write(writer, info);
                peer.Send(writer, DeliveryMethod.ReliableOrdered);
            }

            if (mode == NetworkMode.Client) {
                UpdateConnectionStatus();
                reconnectDelay = 2;
            }
        };

        // The keys are copied into an array first so the Players dictionary can change while
        // remote players are removed; the local player stays. A reconnect starts only when no
        // connected peer remains.
        eventListener.PeerDisconnectedEvent += (peer, disconnectInfo) =>
        {
            Debug.Log("Peer disconnected: " + peer + " - " + disconnectInfo.Reason + ", " + disconnectInfo.SocketErrorCode);
            if (mode == NetworkMode.Client)
            {
                if (scene != null) // If we were connected to session world, despawn other players
                {
                    var playerIds = new byte[scene.Players.Count];
                    scene.Players.Keys.CopyTo(playerIds, 0);
                    foreach (var playerId in playerIds)
                        if (playerId != Network.playerId)
                            scene.PlayerDisconnected(playerId);
                    connectedToSession = false;
                }

                UpdateConnectionStatus();
                
                if (instance.netManager.GetPeersCount(ConnectionState.Connected) <= 0) {
                    StartCoroutine(Connect());
                }
            }
        };

        // The server forwards only the user payload slice, on the same channel and with the same
        // delivery method, to every peer except the sender, and then dispatches the packet locally
        // too. The catch stops an exception from a reader or handler from escaping into
        // PollEvents.
        eventListener.NetworkReceiveEvent += (fromPeer, dataReader, channel, deliveryMethod) =>
        {
            // Echo any received data to all other connected peers
            // Not efficient for large player counts, but works for demo
            if (mode == NetworkMode.Server)
            {
                foreach (var peer in netManager)
                    if (peer != fromPeer)
                        peer.Send(dataReader.RawData, dataReader.UserDataOffset, dataReader.UserDataSize, channel, deliveryMethod);
            }
            try
            {
                this.currentPacketDeliveryMethod = deliveryMethod;
                packets.ReadAllPackets(dataReader, fromPeer);
            } catch (Exception) {
            }
        };

        // Non-server modes retry on a socket error when no peer is connected; the server does not
        // reconnect.
        eventListener.NetworkErrorEvent += (endPoint, socketErrorCode) =>
        {
            Debug.Log("Network error: " + endPoint.Address + ":" + endPoint.Port + " - " + socketErrorCode);
            if (mode != NetworkMode.Server && instance.netManager.GetPeersCount(ConnectionState.Connected) <= 0) {
                StartCoroutine(Connect());
            }
        };
        // connectedToSession must be true before the HelloPacket is sent, because Send drops
        // packets while it is false.
        packets.Subscribe((ConnectInfo connectInfo, NetPeer peer) =>
        {
            connectedToSession = true;
            playerId = connectInfo.playerId;
            Send(new HelloPacket {playerId = playerId}, DeliveryMethod.ReliableOrdered);

            if ( Network.OnConnectedToSession != null ) Network.OnConnectedToSession(true, connectInfo.players);
        }, () => new ConnectInfo());
        packets.Subscribe((Bye packet, NetPeer peer) =>
        {
            Debug.Log("Player disconnected: " + packet.playerId);
            scene.PlayerDisconnected(packet.playerId);
        }, () => new Bye());
        packets.Subscribe((SessionReady packet) =>
        {
            Debug.Log("Session ready.");
            scene.SessionReady(packet.timestamp);
        }, () => new SessionReady());
        packets.Subscribe((SessionUpdated packet) =>
        {
            Debug.Log("Session updated.");
            scene.SessionUpdated(packet.ids);
        }, () => new SessionUpdated());
        
        // The receiver replies by sending its owned objects to the peer that said hello. On the
        // server, the same Hello is also forwarded to the other peers.
        packets.Subscribe((HelloPacket packet, NetPeer peer) =>
        {
            if (peer == null) return;
            Debug.Log("Hello from peer: " + peer.Address + ":" + peer.Port);
            scene.SendOwnedToPeer(peer);
        }, () => new HelloPacket());
    }
    
    /// <summary>
    /// One list of delegates per packet type, so a single processor subscription per type can fan
    /// out to many listeners.
    /// </summary>
    private Dictionary<Type, List<ReceivePacketDelegate>> packetHandlers = new Dictionary<Type, List<ReceivePacketDelegate>>();
    private NetworkConnectionStatus prevSignaledConnectionStatus = NetworkConnectionStatus.NotConnected;

    /// <summary>
    /// Packets are dropped when there is no session or no connected peer. A client's only peer is
    /// the relay, which forwards the packet to everyone else.
    /// </summary>
    public static void Send<T>(T packet, DeliveryMethod method) where T : class,new()
    {
        if (instance.connectedToSession && instance.netManager.GetPeersCount(ConnectionState.Connected) > 0) {
            var writer = new NetDataWriter();
            packets.Write(writer, packet);
            instance.netManager.SendToAll(writer, method);
        }
    }

    /// <summary>
    /// Unlike Send, no session is required, so FindSession can go out before joining.
    /// </summary>
    public static void SendToServer<T>(T packet, DeliveryMethod method) where T : class, new() {
        if ( instance.netManager.GetPeersCount(ConnectionState.Connected) > 0) {
            var writer = new NetDataWriter();
            packets.Write(writer, packet);
            instance.netManager.SendToAll(writer, method);
        }
    }
    
    /// <summary>
    /// The wrapper looks up the list at dispatch time, so delegates added or removed later take
    /// effect. Each delegate gets the delivery method recorded by the receive handler.
    /// </summary>
    public static void SubscribePacket<T>(ReceivePacketDelegate receivePacketDelegate) where T: class,new() {
        List<ReceivePacketDelegate> delegateList;
        
        if ( instance.packetHandlers.TryGetValue(typeof(T), out delegateList) ) {
            delegateList.Add(receivePacketDelegate);
        } else {
            instance.packetHandlers[typeof(T)] = new List<ReceivePacketDelegate> {receivePacketDelegate};
        }
        
        packets.Subscribe((T packet, NetPeer peer) =>
        {
            List<ReceivePacketDelegate> delegates;
            if ( instance.packetHandlers.TryGetValue(typeof(T), out delegates) ) {
                foreach ( var d in delegates ) {
                    d(packet, instance.currentPacketDeliveryMethod);
                }
            }
        }, () => new T());
    }

    /// <summary>
    /// Removes the first matching delegate. The processor subscription stays and dispatches to the
    /// rest of the list, which may be empty.
    /// </summary>
    public static void UnsubscribePacket<T>(ReceivePacketDelegate receivePacketDelegate)
    {
        if (instance == null) return;
        List<ReceivePacketDelegate> delegateList;
        
        if ( instance.packetHandlers.TryGetValue(typeof(T), out delegateList) ) {
            delegateList.Remove(receivePacketDelegate);
        }
    }

    /// <summary>
    /// A delay of 0 makes the first connect attempt immediate.
    /// </summary>
    void StartClient()
    {
        SetupEventHandlers();
        netManager.Start();
        reconnectDelay = 0;
        StartCoroutine(Connect());
    }

    private int reconnectDelay = 0;

    /// <summary>
    /// Returns early while an outgoing attempt is pending, so disconnect and error events cannot
    /// start parallel attempts. Starting from 0, the waits run 0, 1, 2, 3, 4, 4… seconds; after a
    /// successful connect the next wait is 2.
    /// </summary>
    IEnumerator Connect()
    {
        if (netManager.GetPeersCount(ConnectionState.Outgoing) > 0)
        {
            yield break;
        }

        // Reduce spam to server
        yield return new WaitForSecondsRealtime(reconnectDelay);
        reconnectDelay = Mathf.Clamp(reconnectDelay + 1, 0, 4);
        netManager.Connect(serverAddress, port, sharedKey);
        Debug.Log("Connecting to " + serverAddress + ":" + port);
    }

    void StartServer()
    {
        SetupEventHandlers();
        // Listens on the port parsed from the relay address.
        netManager.Start(port);
    }

    static readonly System.DateTime UnixEpoch = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

    public static int Time
    {
        // Seconds since the Unix epoch, shifted by the server offset so clients share one clock.
        get { return (int)System.DateTime.UtcNow.Subtract(UnixEpoch).TotalSeconds + ServerAPI.TimeOffsetSeconds; }
    }
    
    public static long TimeMilliseconds
    {
        // Adds ServerAPI.TimeOffset, not TimeOffsetSeconds.
        get { return (long)System.DateTime.UtcNow.Subtract(UnixEpoch).TotalMilliseconds + ServerAPI.TimeOffset; }
    }

    public static bool IsTimeSyncDone {
        get {
            return ServerAPI.IsTimeSyncDone;
        }
    }
    
    public static int Day
    {
        // Integer day count on the shifted clock: Time 90000 gives day 1.
        get { return Time / (60 * 60 * 24); }
    }
    public static int DayTimeLeft
    {
        // Seconds until the next day boundary: Time 90000 leaves 86400 − 3600 = 82800.
        get { return 60 * 60 * 24 - Time % (60 * 60 * 24); }
    }

    /// <summary>
    /// In Local mode there is no connected peer, so the request sends nothing, and the session is
    /// marked joined with the callback given only the local id.
    /// </summary>
    public static void FindGameSession(string filter, int numPlayers, string id)
    {
        // Relies on server to match players to a session
        SendToServer(new FindSession {
            gameId = instance.sharedKey,
            gameMode = filter,
            maxPlayers = numPlayers,
            playerId = id
        }, DeliveryMethod.ReliableOrdered);
        if ( Mode == NetworkMode.Local ) instance.connectedToSession = true;
        if ( Mode == NetworkMode.Local ) if ( Network.OnConnectedToSession != null) Network.OnConnectedToSession(true, new[] { playerId });
    }

    public static bool IsConnectedToSession() {
        return instance != null && instance.connectedToSession;
    }

    /// <summary>
    /// Does nothing when no session is joined; otherwise it tells the server and clears the flag at
    /// once.
    /// </summary>
    public static void LeaveGameSession() {
        if ( instance.connectedToSession ) {
            SendToServer(new LeaveSessionPacket { playerId = playerId }, DeliveryMethod.ReliableOrdered);
            instance.connectedToSession = false;
        }
    }

    public static GameObject SpawnLocalPlayer() {
        return SpawnLocalPlayer(null);
    }
    
    public static GameObject SpawnLocalPlayer(Vector3 position)
    {
        return SpawnLocalPlayer(position, null);
    }
    
    /// <summary>
    /// Spawn points are picked by id modulo their count: id 5 with 3 "Respawn" objects gives index
    /// 2. With no spawn points, it returns null.
    /// </summary>
    public static GameObject SpawnLocalPlayer(NetworkPrefabs.SerializeGenerated serialize)
    {
        var spawnpoints = GameObject.FindGameObjectsWithTag("Respawn");
        if (spawnpoints.Length == 0)
        {
            Debug.LogError("No spawn points found");
            return null;
        }
        
        int spawnpointIndex = playerId % spawnpoints.Length;
        var spawnpoint = spawnpoints[spawnpointIndex];
        
        return SpawnLocalPlayer(spawnpoint.transform.position, serialize);
    }

    /// <summary>
    /// Each check returns null with a log message: an unassigned id, no scene, an invalid prefab
    /// id, and a player already spawned for this id.
    /// </summary>
    public static GameObject SpawnLocalPlayer(Vector3 position, NetworkPrefabs.SerializeGenerated serialize)
    {
        if (playerId == 0)
        {
            Debug.LogError("Not connected to session, playerId = 0");
            return null;
        }
        if (Scene == null)
        {
            Debug.LogError("NetworkScene not found");
            return null;
        }
        Debug.Log("Spawn player: " + playerId);

        if (!Prefabs.IsValid(PlayerPrefabId)) {
            Debug.Log("Invalid player prefab: " + PlayerPrefabId);
            return null;
        }
        if (Scene.Players.ContainsKey(playerId))
        {
            Debug.LogError("Player already spawned!");
            return null;
        }
        
        return Scene.Instantiate(playerId, PlayerPrefabId, position, Quaternion.identity, serialize);
    }

    /// <summary>
    /// Byte counters from the previous sample and the rates derived from them, updated in
    /// LateUpdate.
    /// </summary>
    private long bytesInPrev = 0, bytesOutPrev = 0;
    private float bytesIn, bytesOut, statsTimer;

    /// <summary>
    /// Returns an empty string when the component or scene is missing; otherwise it shows the
    /// frame, byte rates, local id and each peer's ping.
    /// </summary>
    public static string DebugText()
    {
        if (!instance || !instance.scene)
            return String.Empty;

        String str = "Frame=" + instance.scene.Frame + "\n" +
            "IN: " + instance.bytesIn + "  OUT: " + instance.bytesOut + "\n\n" +
            "Player: " + playerId + "\nPeers connected: " + instance.netManager.ConnectedPeersCount + "\n";
        foreach (var peer in instance.netManager) { 
            str += peer.Address + " --- Ping: " + peer.Ping;
        }
        return str;
    }

    public static int Ping {
        get {
            // Ping of the first peer, which for a client is the relay; 0 with no peers.
            return instance.netManager.ConnectedPeersCount > 0 ? instance.netManager.FirstPeer.Ping : 0;
        }
    }
    
    /// <summary>
    /// ServerLink messages are processed before the netManager check, so they run even when the
    /// relay is absent. Scene updates are sent before PollEvents, so the local state for this frame
    /// goes out before incoming packets are handled.
    /// </summary>
    public void LateUpdate()
    {
        ServerLink.Instance.ProcessMessages();
        if (netManager == null)
            return;
        
        // Update network simulation from inspector
        int minLatency = latency;
        // latency 50 and jitter 30 give a simulated delay of 50 to 80 ms. Simulation is switched
        // off when both are 0.
        int maxLatency = latency + jitter;
        netManager.SimulateLatency = maxLatency > 0;
        netManager.SimulationMinLatency = minLatency;
        netManager.SimulationMaxLatency = maxLatency;

        netManager.SimulatePacketLoss = packetLoss > 0;
        netManager.SimulationPacketLossChance = packetLoss;

        // Send local player state, catch up on past frames
        if (playerId != 0 && scene != null)
            scene.SendUpdate();
        netManager.PollEvents();
        
        // Update stats (for debugging)
        statsTimer += UnityEngine.Time.deltaTime;
        // Rates are bytes per second over the elapsed window: 600 bytes received over 0.25 s gives
        // 2400.
        if (statsTimer > 0.2f)
        {
            bytesIn = (float)(netManager.Statistics.BytesReceived - bytesInPrev) / statsTimer;
            bytesOut = (float)(netManager.Statistics.BytesSent - bytesOutPrev) / statsTimer;
            bytesInPrev = netManager.Statistics.BytesReceived;
            bytesOutPrev = netManager.Statistics.BytesSent;
            statsTimer = 0;
        }
    }

    /** The maximum time in seconds to predict ahead of last received remote player state. */
    public static float MaxPredictionTime = 0.15f;
}
