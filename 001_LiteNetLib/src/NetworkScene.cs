/*
 * Tracks NetworkComponents by 32-bit id and moves them between peers with three packet types.
 * Instantiate assigns ids carrying the owner in the top byte and sends a reliable create packet.
 * It also keeps that packet in createdObjects so SendOwnedToPeer can replay it, and
 * DestroyNetworkObject reverses both steps. SendUpdate advances per-player frame estimates and,
 * for each delivery channel, packs id-plus-Serialize records of owned, active, dirty components
 * into a SceneUpdatePacket. OnReceiveSceneUpdate drops stale unreliable frames, updates latency,
 * and hands each record to Deserialize. RegisterNetwork hides scene components until Activate.
 */
using System.Collections.Generic;
using UnityEngine;
using LiteNetLib;
using LiteNetLib.Utils;
using System;
using System.Linq;
using Newtonsoft.Json;


/// <summary>
/// Awake on an inactive object runs only once it becomes active, so this delays the callback until
/// then and then removes itself. The callback must be assigned before activation.
/// </summary>
internal class CallWhenActive : MonoBehaviour {
    public delegate void Callback();

    public Callback callback;

    public void Awake() {
        if (callback != null) {
            callback();
        }
        Destroy(this);
    }
}

/// <summary>
/// Per-player timing. LastReceivedFrame is the newest frame seen from that player, and
/// LocalEstimatedFrame is our running guess of their current frame, advanced in SendUpdate.
/// </summary>
public class PlayerNetworkInfo {
    public int Ping;
    public uint LastReceivedFrame;
    public uint LocalEstimatedFrame;

    public float Latency; //Seconds between frames of transmission (Approximated RTT/2)
    public float AvgLatency;
    public float TimeAccum;

    public int LatencyDeltaFrames {
        get {
            // The uint difference is cast to int, so a received frame ahead of the estimate gives
            // a negative value: 3 minus 5 becomes -2.
            return (int)(LocalEstimatedFrame - LastReceivedFrame);
        }
    }

    //Age of packets received
    public int EstimatedLastPacketAgeInFrames {
        get {
            // For example, latency 0.06 s with a 0.02 s step gives 3 frames, plus 2 delta frames,
            // for 5.
            return Mathf.RoundToInt(Latency / Time.fixedUnscaledDeltaTime) + LatencyDeltaFrames;
        }
    }

    public float EstimatedLastPacketAge {
        get {
            // The same estimate in seconds: 0.06 plus 2 times 0.02 gives 0.10 s.
            return Latency + LatencyDeltaFrames * Time.fixedUnscaledDeltaTime;
        }
    }
}


public class NetworkScene : MonoBehaviour
{
	public delegate void PlayerJoinEvent(byte playerId, GameObject player, bool isNewPlayer);
	public delegate void PlayerLeaveEvent(byte playerId, GameObject player);
	public delegate void SessionReadyEvent(long timestamp);
	public delegate void SessionUpdatedEvent(string[] ids);
	public PlayerJoinEvent playerJoined;
	public SessionReadyEvent sessionReady;
	public SessionUpdatedEvent sessionUpdated;
	public PlayerLeaveEvent playerLeft;

	class CreateObjectPacket
	{
		public byte owner { get; set; }
		public int prefab { get; set; }
		public int[] componentIds { get; set; }
		public Vector3 position { get; set; }
		public Quaternion rotation { get; set; }
		public byte[] data { get; set; }
	}

	class DestroyObjectPacket
	{
		public int[] componentIds { get; set; }
	}

	class SceneUpdatePacket
	{
		public uint header { get; set; } // 8bit = compressed ping, 24bit = frame

		public byte sender { get; set; }
		public byte[] data { get; set; }

		/// <summary>
		/// Ping travels halved, so decoded values are even and top out at 510. For example, a
		/// stored 37 becomes 74.
		/// </summary>
		public int GetPing() { return (int)((header >> 24) & 0xff) * 2; }
		public uint GetFrame() { return header & 0xffffff; }
		public void Init(byte packetSender, uint packetFrame, int packetPing, byte[] packetData)
		{
			sender = packetSender;
			// Pings of 510 or more saturate at 255. The frame keeps only 24 bits, so larger frame
			// numbers wrap.
			byte compressedPing = (byte)((packetPing) / 2 < 255 ? (packetPing / 2) : 255);
			header = ((uint)compressedPing << 24) | (packetFrame & 0xffffff);
			data = packetData;
		}
	}

	[HideInInspector]
	public List<NetworkComponent> networkComponents = new List<NetworkComponent>();
	/// <summary>
	/// Serialized so ids handed out to components in the editor persist with the scene.
	/// </summary>
	[HideInInspector, SerializeField]
	private int nextFreeId = 1;

	/// <summary>
	/// Entries are created on first lookup by GetPlayerNetworkInfo.
	/// </summary>
	private Dictionary<byte, PlayerNetworkInfo> playerNetworkInfo = new Dictionary<byte, PlayerNetworkInfo>();
	private List<CreateObjectPacket> createdObjects = new List<CreateObjectPacket>();
	private Dictionary<int, NetworkComponent> componentsById = new Dictionary<int, NetworkComponent>();
	private Dictionary<byte, GameObject> players = new Dictionary<byte, GameObject>();
	private SceneUpdatePacket updatePacket = new SceneUpdatePacket();
	/// <summary>
	/// Auto-resizing writers, starting at 1400 bytes, reused on every call.
	/// </summary>
	NetDataWriter componentDataWriter = new NetDataWriter(true, 1400);
	NetDataReader componentDataReader = new NetDataReader();
	NetDataWriter netDataWriter = new NetDataWriter(true, 1400);
	NetDataReader netDataReader = new NetDataReader();

	/// <summary>
	/// Our own estimated frame, stamped into every outgoing update header.
	/// </summary>
	public uint Frame { get { return GetPlayerNetworkInfo(Network.playerId).LocalEstimatedFrame; } }

	public PlayerNetworkInfo GetPlayerNetworkInfo(byte player)
	{
		PlayerNetworkInfo info;
		if (!playerNetworkInfo.TryGetValue(player, out info))
		{
			info = new PlayerNetworkInfo();
			// Any lookup, even for an unknown player, adds an entry that SendUpdate later
			// iterates.
			playerNetworkInfo.Add(player, info);
		}
		return info;
	}

	public Dictionary<byte, GameObject> Players { get { return players; } }

	public GameObject LocalPlayer
	{
		get
		{
			GameObject player;
			if (players.TryGetValue(Network.playerId, out player))
				return player;
			else
				return null;
		}
	}

	int NewId(byte owner)
	{
		// The owner goes in the top byte and the shared counter in the low 24 bits. For example,
		// owner 2 with counter 5 gives 0x02000005.
		return ((owner & 0xff) << 24) | (nextFreeId++ & 0xffffff);
	}

	ushort GlobalIdToLocalId(int id)
	{
		// Keeps only the low 16 bits, so together with LocalIdToGlobalId an id round-trips only
		// while its counter is below 65536.
		return (ushort)(id & 0xffff);
	}

	int LocalIdToGlobalId(byte playerId, ushort localId)
	{
		return ((playerId & 0xff) << 24) | localId;
	}

	public void SetPlayerObject(byte playerId, GameObject gameObject)
	{
		// Computed before the assignment so a replaced player object reports false.
		bool isNewPlayer = !players.ContainsKey(playerId);
		players[playerId] = gameObject;
		if (playerJoined != null)
		{
			if (gameObject.activeSelf)
				playerJoined(playerId, gameObject, isNewPlayer);
			else
            {
				// The lambda captures the arguments; playerJoined fires when the object is first
				// activated.
				var caller = gameObject.AddComponent<CallWhenActive>();
				caller.callback = () => playerJoined(playerId, gameObject, isNewPlayer);
            }
		}
	}

	public void PlayerDisconnected(byte playerId)
	{
		GameObject playerObject;
		if (players.TryGetValue(playerId, out playerObject))
		{
			// Removed before the callback so handlers already see the player gone from Players.
			players.Remove(playerId);
			if(playerLeft != null)
				playerLeft(playerId, playerObject);

			Destroy(playerObject);
		}

		// take ownership of disconnected player's objects, but only if its not us
		// (in which case we're no longer part of the game and don't care)
		if (playerId != Network.playerId)
		{
			// Ownership is reassigned even when no player object was registered for that id.
			foreach (var comp in networkComponents)
			{
				if (comp.allowOwnershipTransfer && comp.owner == playerId)
					comp.owner = Network.playerId;
			}
		}
	}

	public void RegisterNetwork()
	{
		UnregisterNetwork();
		foreach(var comp in networkComponents)
		{
			componentsById[comp.id] = comp;
			// Scene-placed networked objects stay hidden until Activate is called.
			comp.gameObject.SetActive(false);
		}
		Network.SubscribePacket<CreateObjectPacket>(OnReceiveCreateObject);
		Network.SubscribePacket<DestroyObjectPacket>(OnReceiveDestroyObject);
		Network.SubscribePacket<SceneUpdatePacket>(OnReceiveSceneUpdate);
	}

	public void OnDestroy()
	{
		UnregisterNetwork();
	}

	void UnregisterNetwork()
	{
		Network.UnsubscribePacket<CreateObjectPacket>(OnReceiveCreateObject);
		Network.UnsubscribePacket<DestroyObjectPacket>(OnReceiveDestroyObject);
		Network.UnsubscribePacket<SceneUpdatePacket>(OnReceiveSceneUpdate);
	}

	void OnReceiveCreateObject(object packetObj, DeliveryMethod deliveryMethod)
	{
		var packet = (CreateObjectPacket)packetObj;

		// Creates for unknown prefab ids are silently ignored.
		if (!Network.Prefabs.IsValid(packet.prefab))
			return;

		// check if we already have a few of those object ids
		// CreateObject packets might come twice on unreliable channel if they're losing packets (first packet loss)
		// but we simply don't handle that and instead rely on reliable channel working.
		if (Network.Mode == Network.NetworkMode.Client)
		{
			// On clients, if any id in the packet is already known, the whole create is ignored.
			foreach (int componentId in packet.componentIds)
				if (componentsById.ContainsKey(componentId))
					return;
		}

		// The data holds generator parameters, if any, followed by each component's
		// SerializeCreate output. One reader consumes them in the same order Instantiate wrote
		// them.
		componentDataReader.SetSource(packet.data);
		GameObject obj = Network.Prefabs.InstantiatePrefab(packet.prefab, packet.position, packet.rotation, componentDataReader);
		var networkComponents = obj.GetComponentsInChildren<NetworkComponent>();
		// Ids are paired with components by GetComponentsInChildren order, so both sides need
		// identical hierarchies.
		if (networkComponents.Length != packet.componentIds.Length)
		{
			Debug.LogError("Prefab components don't match");
			Destroy(obj);
			return;
		}
		for (int i = 0; i < networkComponents.Length; i++)
		{
			var comp = networkComponents[i];
			comp.id = packet.componentIds[i];
			comp.owner = packet.owner;
			comp.DeserializeCreate(componentDataReader);
			this.networkComponents.Add(comp);
			componentsById[comp.id] = comp;
		}

		// Owner 0 never becomes a registered player object.
		if (packet.prefab == Network.PlayerPrefabId && packet.owner != 0)
			SetPlayerObject(packet.owner, obj);
	}

	void OnReceiveDestroyObject(object packetObj, DeliveryMethod deliveryMethod)
	{
		var packet = (DestroyObjectPacket)packetObj;
		foreach (int id in packet.componentIds)
		{
			NetworkComponent comp;
			if (componentsById.TryGetValue(id, out comp))
			{
				// The id is dropped even when the component was already destroyed.
				componentsById.Remove(id);
				if (comp != null) // will be null if it was deleted else where in the game
					Destroy(comp.gameObject);
			}
		}
	}

	void OnReceiveSceneUpdate(object packetObj, DeliveryMethod deliveryMethod)
	{
		var packet = (SceneUpdatePacket)packetObj;
		netDataReader.SetSource(packet.data);

		// Only unreliable packets get the stale-frame check and latency update; other channels are
		// applied as they arrive.
		if (deliveryMethod == DeliveryMethod.Unreliable)
		{
			// sequenced delivery. if a packet is late, totally ignore it and all of its data
			var playerNetInfo = GetPlayerNetworkInfo(packet.sender);
			var frame = packet.GetFrame();
			// For example, after frame 120 a packet at 118 or 120 is dropped and 121 is accepted.
			if (frame <= playerNetInfo.LastReceivedFrame)
				return;

			playerNetInfo.Ping = packet.GetPing();
			playerNetInfo.LastReceivedFrame = frame;

			// handle sudden discontinuity in frame numbering (restarted a round of gameplay)
			if (playerNetInfo.LocalEstimatedFrame < playerNetInfo.LastReceivedFrame)
			{
				// Jumps the estimate up to the received frame when it has fallen behind.
				playerNetInfo.LocalEstimatedFrame = playerNetInfo.LastReceivedFrame;
				playerNetInfo.TimeAccum = 0; // resetting accum to make sure we don't bump local estimated frame count immediately
			}

			// packet ping is not round trip, but one way (two packets modify the same frame number in both ends, it's not exactly a round trip!)
			float latency = (float)packet.GetPing() / 2000f + (float)Network.Ping / 2000f;   // allocate latency on both ends
			// Pings are in milliseconds: 60 and 40 give 0.03 + 0.02 = 0.05 s. The average moves
			// 10% of the way toward each sample.
			playerNetInfo.AvgLatency = Mathf.Lerp(playerNetInfo.AvgLatency, latency, 0.1f);
			playerNetInfo.Latency = latency;
		}

		// Records have no length prefix, so each Deserialize must read exactly what its Serialize
		// wrote.
		while (!netDataReader.EndOfData)
		{
			var id = netDataReader.GetInt();
			NetworkComponent comp;
			if (componentsById.TryGetValue(id, out comp) && comp != null)
				comp.Deserialize(netDataReader, packet.sender);
			else
			{
				// Without a length, the remaining records cannot be located, so the rest of the
				// packet is skipped.
				Debug.LogWarning("Unkown component id (" + id + "): whole update packet lost!");
				return;
			}
		}
	}

	public void Reset()
	{
		// Re-registers every component in the scene, numbering from 1 again with each component's
		// current owner.
		Network.playerId = 0;
		networkComponents.Clear();
		nextFreeId = 1;
		var comps = FindObjectsOfType<NetworkComponent>();
		foreach (var comp in comps)
			RegisterComponent(comp);
	}

	public Vector3 GetPlayerSpawnPosition(byte playerId)
	{
		// Spawn points are objects tagged Respawn.
		var spawns = GameObject.FindGameObjectsWithTag("Respawn");
		if (spawns.Length == 0)
		{
			Debug.LogError("No spawn points found");
			return Vector3.zero;
		}

		var sortedPlayers = new List<byte>();
		foreach (var player in players.Keys)
			sortedPlayers.Add(player);

		sortedPlayers.Sort();

		// quick and dirty: find where we're at in sorted list and spawn our player there
		int idx = sortedPlayers.IndexOf(playerId);
		if (idx >= 0)
		{
			// Players are ranked by id and wrap over the spawn points. With players {1,4,7} and
			// two spawns, player 7 has rank 2 and gets spawns[0].
			var spawn = spawns[idx % spawns.Length];
			return spawn.transform.position;
		}

		// didnt' find ourselves, return 0,0,0
		return Vector3.zero;
	}

	public void ResetPlayerToFreeSpawnPoint()
	{
		GameObject obj;
		if (players.TryGetValue(Network.playerId, out obj))
	  	obj.transform.position = GetPlayerSpawnPosition(Network.playerId);
	}

	public GameObject Instantiate(byte owner, int prefabId)
	{
		return Instantiate(owner, prefabId, Vector3.zero, Quaternion.identity);
	}

	public GameObject Instantiate(byte owner, int prefabId, Vector3 position, Quaternion rotation)
	{
		return Instantiate(owner, prefabId, position, rotation, null);
	}

	public GameObject Instantiate(byte owner, int prefabId, Vector3 position, Quaternion rotation, NetworkPrefabs.SerializeGenerated serializeParameters)
	{
		// Shared buffer: generator parameters, then each component's create data, end up in one
		// array.
		componentDataWriter.Reset();
		GameObject obj;
		if (serializeParameters != null)
		{
			serializeParameters(componentDataWriter);

			// Reads the parameters just written. The writer keeps them, so SerializeCreate output
			// is appended after them.
			componentDataReader.SetSource(componentDataWriter.Data);
			obj = Network.Prefabs.InstantiatePrefab(prefabId, position, rotation, componentDataReader);
		}
		else
			obj = Network.Prefabs.InstantiatePrefab(prefabId, position, rotation);

		var networkComponents = obj.GetComponentsInChildren<NetworkComponent>();
		foreach(var networkComp in networkComponents)
		{
			// Every component of the new object gets an id tagged with the given owner, not with
			// the local player.
			networkComp.id = NewId(owner);
			networkComp.owner = owner;

			// force complete serialization
			networkComp.networkBitsDirty = System.UInt32.MaxValue;
			networkComp.SerializeCreate(componentDataWriter);

			this.networkComponents.Add(networkComp);
			componentsById[networkComp.id] = networkComp;
		}

		var packet = new CreateObjectPacket()
		{
			owner = owner,
			prefab = prefabId,
			componentIds = networkComponents.Select(c => c.id).ToArray(),
			position = position,
			rotation = rotation,
			data = componentDataWriter.CopyData()
		};

		// Kept so SendOwnedToPeer can replay it until the object is destroyed here.
		createdObjects.Add(packet);

		Network.Send<CreateObjectPacket>(packet, DeliveryMethod.ReliableOrdered);

		// special treatment for player objects
		if (prefabId == Network.PlayerPrefabId && owner != 0)
			SetPlayerObject(owner, obj);

		return obj;
	}

	public void DestroyNetworkObject(GameObject gameObject)
	{
		// Ids are collected in component order, the same order the create packet stored, so the
		// match below compares element by element.
		var networkComponents = gameObject.GetComponentsInChildren<NetworkComponent>();
		var componentIds = new int[networkComponents.Length];
		int c = 0;
		foreach (var networkComponent in networkComponents)
		{
			this.networkComponents.Remove(networkComponent);
			componentsById.Remove(networkComponent.id);
			componentIds[c++] = networkComponent.id;
		}
		Destroy(gameObject);

		Network.Send<DestroyObjectPacket>(new DestroyObjectPacket() { componentIds = componentIds }, DeliveryMethod.ReliableOrdered);

		// remove from list of dynamic objects (in case it was instantiated locally and not known by other clients)
		foreach (var created in createdObjects)
		{
			if (created.componentIds.Length != componentIds.Length)
				continue;

			bool match = true;
			for (int i = 0; i < componentIds.Length; i++)
			{
				if (created.componentIds[i] != componentIds[i])
				{
					match = false;
					break;
				}
			}
			if (match)
			{
				// The loop breaks right after removing, so the modified list is never enumerated
				// further.
				createdObjects.Remove(created);
				break;
			}
		}
	}

	public void RegisterComponent(NetworkComponent networkComponent)
	{
		// Repeated registration is a no-op; otherwise the id uses the component's current owner.
		if (networkComponents.Contains(networkComponent))
			return;

		networkComponent.id = NewId(networkComponent.owner);
		networkComponents.Add(networkComponent);
		componentsById[networkComponent.id] = networkComponent;
	}

	public void SetOwner(byte owner)
	{
		foreach (var networkComponent in networkComponents)
		{
			// Components with transfer disabled keep their owner.
			if (!networkComponent.allowOwnershipTransfer)
				continue;
			networkComponent.owner = owner;
		}
	}

	public void Activate()
	{
		// Reverses the deactivation done in RegisterNetwork.
		foreach (var comp in networkComponents)
			comp.gameObject.SetActive(true);
	}

	public void SessionReady(long timestamp)
	{
		if (sessionReady == null)
		{
			return;
		}

		sessionReady(timestamp);
	}
	public void SessionUpdated(string[] ids)
	{
		if (sessionUpdated == null)
        {
			return;
		}

		sessionUpdated(ids);
	}

	/// <summary>
	/// Sends every create packet recorded here and not yet destroyed, whoever owns the object now.
	/// </summary>
	public void SendOwnedToPeer(NetPeer peer)
	{
		foreach (var packet in createdObjects)
		{
			var writer = new NetDataWriter();
			Network.packets.Write(writer, packet);
			peer.Send(writer, DeliveryMethod.ReliableOrdered);
		}
	}

	void SendUpdateForChannel(DeliveryMethod channel, bool sendAll)
	{
		netDataWriter.Reset();

		foreach (var networkComponent in networkComponents)
		{
			// Unity objects destroyed elsewhere compare equal to null.
			if (networkComponent == null)
				continue;

			// don't even process non-active objects
			if (!networkComponent.gameObject.activeSelf)
				continue;

			// is it a player object?
			if (!networkComponent.IsLocalPlayer)
				continue;

			// sendAll ignores both the channel and the dirty state.
			if (sendAll || (networkComponent.preferredNetworkChannel == channel && networkComponent.networkBitsDirty != 0))
			{
				if (sendAll)
					networkComponent.networkBitsDirty = System.UInt32.MaxValue;

				// add a marker for data for the next object. if it's too old, we can ignore the whole rest of packet that follows
				int startIndex = netDataWriter.Length;
				netDataWriter.Put(networkComponent.id);
				networkComponent.Serialize(netDataWriter);
				// Cleared after writing, so the next send includes only new changes.
				networkComponent.networkBitsDirty = 0;

				// optimize: don't write anything if nothing changed
				if (netDataWriter.Length == startIndex)
				{
					// The 4 bytes are the int id; rewinding drops the record when Serialize wrote
					// nothing.
					netDataWriter.SetPosition(netDataWriter.Length - 4); // undo id write
					continue;
				}

				// for small amounts of unreliable data, no need to worry can still fit to packet
				if (channel == DeliveryMethod.Unreliable && netDataWriter.Length + 4 >= 506)
				{
					Debug.Log("Update packet too big, can't send everything...");
					break; 
				}
			}
		}

		if (netDataWriter.Length > 0)
		{
			// The header carries our frame and ping for the receiver's stale check and latency
			// estimate.
			updatePacket.Init(Network.playerId, Frame, Network.Ping, netDataWriter.CopyData());
			Network.Send<SceneUpdatePacket>(updatePacket, channel);
		}
	}

	public void SendUpdate()
	{
		// update ping for my player
		var playerInfo = GetPlayerNetworkInfo(Network.playerId);
		playerInfo.Ping = Network.Ping;

		// update frame estimate for all playing players
		foreach (var pni in playerNetworkInfo.Values)
		{
			if (pni.LastReceivedFrame > 0 || pni == playerInfo) // don't advance frame counter until first packet received
			{
				// Real time is converted into whole fixed steps. With a 0.02 s step, 0.015 + 0.03
				// = 0.045 adds two frames and leaves 0.005.
				pni.TimeAccum += Time.unscaledDeltaTime;
				while (pni.TimeAccum >= Time.fixedUnscaledDeltaTime)
				{
					pni.TimeAccum -= Time.fixedUnscaledDeltaTime;
					pni.LocalEstimatedFrame++;
				}
			}
		}

		// Each channel gets its own packet, containing only components whose preferred channel
		// matches.
		SendUpdateForChannel(DeliveryMethod.Unreliable, false);
		SendUpdateForChannel(DeliveryMethod.ReliableUnordered, false);
		SendUpdateForChannel(DeliveryMethod.Sequenced, false);
		SendUpdateForChannel(DeliveryMethod.ReliableOrdered, false);
		SendUpdateForChannel(DeliveryMethod.ReliableSequenced, false);
	}

	public void Update()
	{
		// Purges entries whose objects were destroyed elsewhere.
		networkComponents.RemoveAll(networkComponent => networkComponent == null);
	}

	public string DebugText()
	{
		string text = "Player = " + Network.playerId + "\n";
		text += "Next Free Id = " + nextFreeId + "\n";
		foreach (var networkComponent in networkComponents)
		{
			if (networkComponent == null)
				continue;
			// One line per live component: type, id, owner and object name.
			text += networkComponent.GetType() + " " + networkComponent.id + " (" + networkComponent.owner + ")    " + networkComponent.gameObject.name + "\n";
		}
		return text;
	}

}
