/*
 * Runs one race scene from matchmaking to rewards. Once connected it asks the server for a
 * session, spawns the local car on a starting grid and falls back to bot opponents when
 * matchmaking times out. It then moves through lobby, countdown, race, results and rewards.
 * Network session events keep the session id list, grid slots, lobby list, minimap icons and
 * results table in step, each rebuilt from shared collections such as playersInSession,
 * sortedPlayers and playerFinishTimes. Finish times come from the finish line trigger for the
 * local car and AI cars, and from Deserialize for remote players. The local result is reported
 * once to the server, and its reply updates the rank.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Start registers the instance with Network.Scene; its network payload is the owner's id and
/// finish time, written by Serialize and read by Deserialize.
/// </summary>
public class RacingGameMode : NetworkComponent
{
    public const bool AUTO_DRIVE = true;
    public const bool BOOST_AIRCONTROL = true;

    /// <summary>
    /// Declared in flow order; Update relies on this, using state &gt;= RACE to cover RACE,
    /// RACE_RESULTS and RACE_REWARDS.
    /// </summary>
    public enum State
    {
        LOBBY,
        COUNTDOWN,
        RACE,
        RACE_RESULTS,
        RACE_REWARDS,
    }
    public delegate void StateChanged(State state);
    public delegate void RankUpdated(int rank);

    /// <summary>
    /// Called by SetGameState after each state change, including the LOBBY state set in Start.
    /// </summary>
    public StateChanged stateChanged;
    /// <summary>
    /// Called with the new rating when the server answers SendRaceFinished while this component
    /// still exists.
    /// </summary>
    public RankUpdated rankUpdated;
    public bool isRankUpdateReceived;
    /// <summary>
    /// New rating minus the rating held before the reply; meaningful only once isRankUpdateReceived
    /// is true.
    /// </summary>
    public int raceRankDiff;
    private State state;
    
    public bool RandomizeCars {
        get { return randomizeCars; }
        set { randomizeCars = value; }
    }
    
    /// <summary>
    /// Holds every car's controller. In LOBBY and COUNTDOWN it is rebuilt in owner id order; during
    /// RACE it is re-sorted each frame by x descending, so index 0 is the leader and each index
    /// becomes that car's RacePosition.
    /// </summary>
    public List<CarControllerBase> sortedPlayers = new List<CarControllerBase>();
    public List<GameObject> tracks = new List<GameObject>();
    
    /// <summary>
    /// Network time in milliseconds at which GO is shown; StartSession sets it to its timestamp
    /// plus countDownDuration.
    /// </summary>
    long countDownEndTime;
    /// <summary>
    /// Countdown length in milliseconds; with countDownRounds at 4, each shown number lasts one
    /// second.
    /// </summary>
    private const long countDownDuration = 4000;
    private const long countDownRounds = 4;
    
    public Canvas canvas;
    public TextMeshProUGUI countdownText;
    public TextMeshProUGUI raceTimeText;
    public const string raceTimeTextFormat = "0.00";
    public Image playerPosition;
    public TextMeshProUGUI perfectStartText;
    public TextMeshProUGUI pingText;
    public GameObject raceResults;
    public GameObject playerResultRoot;
    public GameObject playerResultPrefab;
    public Sprite[] playerResultSprites;
    public bool randomizeCars = true;

    public List<GameObject> ingameUiObjects;
    public GameObject gasPedalNormal;
    public GameObject gasPedalPressed;
    public GameObject brakePedalNormal;
    public GameObject brakePedalPressed;
    public GameObject jumpButtonActive;
    public GameObject laneButton;
    public GameObject boostButton;
    public GameObject nextButton;
    public GameObject itemButton;
    public GameObject playerPrefab;
    public GameObject giveUpButton;

    public GameObject lobbyRoot;
    public GameObject lobbyPlayerRoot;
    public GameObject lobbyPlayerItemPrefab;

    public GameObject minimapRoot;
    public GameObject minimapPlayerPrefab;
    /// <summary>
    /// World x of the minimap's Start and Finish markers, read in Start; UpdateMinimap places icons
    /// between them.
    /// </summary>
    private float minimapStartX;
    private float minimapEndX;
    /// <summary>
    /// Expected racer count: passed to FindGameSession, used to decide how many bots fill a session
    /// and to detect finishing last.
    /// </summary>
    public int numPlayers = 0;
    /// <summary>
    /// Player ids in the session, kept sorted ascending with one entry per id; the local id's index
    /// chooses its grid slot.
    /// </summary>
    private List<byte> playersInSession = new List<byte>();
    /// <summary>
    /// Account ids from the last session update; SendRaceFinished reports them, minus the local
    /// one, as opponents.
    /// </summary>
    private List<string> sessionPlayerIds = new List<string>();
    /// <summary>
    /// Finish time in seconds per player id. Its entry count at the moment the local car finishes
    /// is that car's zero-based finish position.
    /// </summary>
    private Dictionary<byte, float> playerFinishTimes = new Dictionary<byte, float>();
    public List<GameObject> playerResultObjects = new List<GameObject>();
    public GameObject raceRewards;
    /// <summary>
    /// Zero-based finish position, -1 until set; ResetToMenu sets it to the session size when
    /// leaving mid-race.
    /// </summary>
    private int localPlayerFinishPosition = -1;
    /// <summary>
    /// Stays -1 until the local car finishes; Deserialize ignores non-positive times, so sending it
    /// earlier adds no result.
    /// </summary>
    private float localPlayerFinishTime = -1;
    private List<GameObject> lobbyPlayerItems = new List<GameObject>();
    private Dictionary<byte, GameObject> minimapPlayers = new Dictionary<byte, GameObject>();
    public Track track;
    public float raceTimer = 0f;
    /// <summary>
    /// Seconds left in LOBBY before a lone player is moved into a bot race; Update counts it down.
    /// </summary>
    public float matchmakeTimeout;

    // event variables
    public ScriptableEvent eventRaceFinished;
    public ScriptableEvent eventRaceWon;
    public ScriptableEvent eventRaceNotWon;
    public ScriptableEvent eventRaceLost;
    public ScriptableEvent eventRaceInLastPlace;
    public ScriptableEvent eventRaceInFirstPlace;
    public ScriptableEvent eventRaceOvertake;
    public ScriptableEvent eventDriveDistanceMeters;
    #region NetData
    /// <summary>
    /// Writes the local id and finish time in the order Deserialize reads them: id first, then a
    /// float.
    /// </summary>
    public override void Serialize(NetDataWriter writer)
    {
        writer.Put(Network.playerId);
        writer.Put(localPlayerFinishTime);
        Debug.Log("Sending local finish time: " + Network.playerId + " = " + localPlayerFinishTime);
    }

    /// <summary>
    /// Only positive times are stored, so the -1 sent before a car finishes never creates a result
    /// row. A repeated message for the same id overwrites the earlier time.
    /// </summary>
    public override void Deserialize(NetDataReader reader, byte sender)
    {
        byte playerId = reader.GetByte();
        float finishTime = reader.GetFloat();
        Debug.Log("Got player result: " + playerId + " = " + finishTime);
        if (finishTime > 0)
        {
            playerFinishTimes[playerId] = finishTime;
            UpdatePlayerResults();
        }
    }
    #endregion
    
    /// <summary>
    /// Leaving during countdown or race reports the local car behind every session player: with 4
    /// ids in the session the position sent is 4, one past the last zero-based place 3.
    /// SendRaceFinished does nothing if a result was already sent.
    /// </summary>
    public void ResetToMenu()
    {
        if (state == State.RACE || state == State.COUNTDOWN)
        {
            localPlayerFinishPosition = playersInSession.Count;
            SendRaceFinished();            
        }
        Analytics.Instance.ExitLevel(SceneManager.GetActiveScene().name);
        Network.LeaveGameSession();
        GameState.LoadMainMenu();
    }

    /// <summary>
    /// Reports the driven distance before leaving the session and reloading the same scene.
    /// </summary>
    public void RestartRace()
    {
        OnRaceEnded();
        Network.LeaveGameSession();
        GameState.ReloadScene();
    }

    /// <summary>
    /// Reports whole meters driven along x since the grid position stored by
    /// UpdateStartGridPositions: spawn x -20 and current x 135.6 give 155. Nothing happens when no
    /// event is assigned.
    /// </summary>
    private void OnRaceEnded()
    {
        if (eventDriveDistanceMeters == null)
        {
            return;
        }
        eventDriveDistanceMeters.Invoke((int) Mathf.Floor(Mathf.Abs(localPlayerSpawnPosition.x - localPlayer.Position.x)));
    }

    private PlayerTrigger finishLine;
    /// <summary>
    /// Hooks the trigger on the scene object named Finish Line. The local car is handled once,
    /// guarded by its entry in playerFinishTimes. AI cars are recorded here too, while remote human
    /// cars get their times only through Deserialize.
    /// </summary>
    void SetupFinishLine()
    {
        finishLine = GameObject.Find("Finish Line").GetComponent<PlayerTrigger>();
        finishLine.playerEnterTrigger += delegate(byte playerId, GameObject playerObject) {
            if (Network.playerId == playerId && !playerFinishTimes.ContainsKey(playerId))
            {
                eventRaceFinished?.Invoke();
                // Finish order is taken from how many finish times were already recorded. That
                // count includes remote players received through Deserialize and AI cars, so the
                // check must run before the local time is added below.
                if (playerFinishTimes.Count == 0)
                {
                    eventRaceWon?.Invoke();
                }
                if (playerFinishTimes.Count > 0)
                {
                    eventRaceNotWon?.Invoke();
                }
                // With numPlayers 4 and three times already stored, the local car finished last.
                if (playerFinishTimes.Count == numPlayers - 1)
                {
                    eventRaceLost?.Invoke();
                }

                OnRaceEnded();
                
                // Zero-based: the first finisher gets 0 because no time is stored yet.
                localPlayerFinishPosition = playerFinishTimes.Count;
                localPlayerFinishTime = raceTimer;
                playerFinishTimes[playerId] = raceTimer;
                Debug.Log("Player " + playerId + " finish position: " + localPlayerFinishPosition + "! Time: " + raceTimer);

                // Set only after localPlayerFinishTime holds the real time, so a Serialize that
                // follows writes a positive value.
                networkBitsDirty = 1;
                // Points the camera at this component's object instead of the finished car.
                Camera.main.GetComponent<CameraController>().target = gameObject;
                canvas.enabled = true;
                raceResults.SetActive(true);
                SetGameState(State.RACE_RESULTS);
                UpdatePlayerResults();
                SendRaceFinished();
            } else if(playerObject != null && !playerFinishTimes.ContainsKey(playerId) && playerObject.GetComponentInParent<CarControllerBase>() != null && playerObject.GetComponentInParent<CarControllerBase>().IsAI)
            {
                Debug.Log("AI Player " + playerId + " finished! Time: " + raceTimer);
                playerFinishTimes[playerId] = raceTimer;
                UpdatePlayerResults();
            }
        };
    }

    /// <summary>
    /// Objects tagged Respawn, found once in Start; the first one supplies y and z of the grid, and
    /// all serve as bot spawn points.
    /// </summary>
    GameObject[] spawnPoints;
    /// <summary>
    /// Makes SendRaceFinished send at most once per scene instance.
    /// </summary>
    bool raceFinishedSent = false;

    /// <summary>
    /// Order matters: smoothPing is set before SetGameState because analytics reads it, and the
    /// finish line and session handlers are in place before matchmaking begins. The connection
    /// handler is also called directly when the status is already Connected, so matchmaking starts
    /// either way.
    /// </summary>
    public void Start()
    {
        smoothPing = Network.Ping;
        SetGameState(State.LOBBY);
        lobbyRoot.SetActive(true);
        raceTimer = 0f;
        StartCoroutine(UpdatePing(2f));
        raceTimeText.text = raceTimer.ToString(raceTimeTextFormat);

        minimapStartX = minimapRoot.transform.Find("Start").transform.position.x;
        minimapEndX = minimapRoot.transform.Find("Finish").transform.position.x;
        
        SetIngameControlsVisible(false);

        Network.Scene.RegisterComponent(this);
        preferredNetworkChannel = DeliveryMethod.ReliableSequenced;
        spawnPoints = GameObject.FindGameObjectsWithTag("Respawn");

        track = GameObject.Find("Track").GetComponent<Track>();

        uiButtons.Add(laneButton);
        uiButtons.Add(boostButton);

        gasPedalNormal.SetActive(false);
        brakePedalNormal.SetActive(false);

        // Don't collide vehicles
        Physics2D.IgnoreLayerCollision(LayerMask.NameToLayer("VehicleFront"), LayerMask.NameToLayer("VehicleFront"));

        Network.OnConnectedToSession += ConnectedToGameSession;
        Network.Scene.playerJoined += NetworkPlayerJoined;
        Network.Scene.playerLeft += NetworkPlayerLeft;
        Network.Scene.sessionReady += NetworkSessionReady;
        Network.Scene.sessionUpdated += NetworkSessionUpdated;

        canvas.enabled = true;
        nextButton.SetActive(false);
        SetupFinishLine();

        Network.ConnectionStatusChanged += ConnectionStatusChanged;
        if (Network.ConnectionStatus == Network.NetworkConnectionStatus.Connected)
        {
            ConnectionStatusChanged(Network.ConnectionStatus);
        }
    }

    /// <summary>
    /// Connected starts matchmaking for the current level with numPlayers and the account id; any
    /// other status returns to the main menu.
    /// </summary>
    private void ConnectionStatusChanged(Network.NetworkConnectionStatus connectionStatus)
    {
        if (connectionStatus == Network.NetworkConnectionStatus.Connected)
        {
            Debug.Log("Find session: " + numPlayers);
            Network.FindGameSession(GameState.sharedState.levelName, numPlayers, PlayerInfo.Instance.PlayerId);
        }
        else
        {
            Debug.Log("Lost connection to server");
            GameState.LoadMainMenu();
        }
    }

    /// <summary>
    /// players lists the session ids. After sorting, the local id's index picks the grid slot,
    /// falling back to slot 0 when the id is absent. Example: ids 5, 2, 9 sort to 2, 5, 9, so local
    /// id 9 spawns in slot 2, the second row.
    /// </summary>
    private void ConnectedToGameSession(bool connected, byte[] players)
    {
        if (connected)
        {
            Debug.Log("Connected to session");
            playersInSession.Clear();
            playersInSession.AddRange(players);
            playersInSession.Sort();
            int startIndex = playersInSession.Contains(Network.playerId) ? playersInSession.IndexOf(Network.playerId) : 0;
            Vector3 startPosition = GetStartingGridPosition(PlayerInfo.Instance.SelectedBlueprint.prefab, startIndex);
            PlayerInfo.Instance.SpawnVehicle(startPosition);
        }
        else
        {
            Debug.Log("Couldn't find a game session");
            GameState.LoadMainMenu();
        }
    }

    /// <summary>
    /// Detaches from the static Network events so a destroyed instance no longer receives them.
    /// </summary>
    private void OnDestroy()
    {
        Network.ConnectionStatusChanged -= ConnectionStatusChanged;
        Network.OnConnectedToSession -= ConnectedToGameSession;
    }

    /// <summary>
    /// Adds numPlayers - 1 bots, pausing 0.2 to 0.8 real seconds between them outside debug builds,
    /// then starts the session one second after the current network time.
    /// </summary>
    IEnumerator FillSessionWithBots()
    {
        for (int i = 1; i < numPlayers; ++i)
        {
            AddBotCar();
            if (!Debug.isDebugBuild)
            {
                yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(0.2f, 0.8f));
            }
        }
        isBotMatch = true;
        StartCoroutine(StartSessionAfterDelay(1f, Network.TimeMilliseconds));
        yield return null;
    }

    
    /// <summary>
    /// Set when the race is filled with bots after matchmaking times out.
    /// </summary>
    public bool isBotMatch = false;
    /// <summary>
    /// Network time in milliseconds at GO; raceTimer is measured from it.
    /// </summary>
    long raceStartTimeMillis;

    public void Update()
    {
        // Recomputed every frame from network time. Until GO sets raceStartTimeMillis it counts
        // from network time zero, and the display is refreshed only during RACE.
        raceTimer = (float) ((Network.TimeMilliseconds - raceStartTimeMillis) / 1000.0);
        if (state == State.LOBBY)
        {
            matchmakeTimeout -= Time.deltaTime;
            // Bot fallback happens only when the local car is alone in the scene and still in a
            // session; the session is left before bots are added locally.
            if (matchmakeTimeout <= 0 && Network.Scene.Players.Count == 1 && Network.IsConnectedToSession())
            {
                Debug.Log("Matchmaking took too long, racing against bots");
                Network.LeaveGameSession();
                StartCoroutine(FillSessionWithBots());
            }
        }
        if (state == State.COUNTDOWN)
        {
            // Elapsed time since the countdown start, which is countDownEndTime minus
            // countDownDuration. At 2500 ms elapsed this gives 2 whole seconds and shows 4 - 2 =
            // 2; at 4000 ms seconds reach 4, and GO is shown once network time passes
            // countDownEndTime. Before the start the truncated quotient is 0 or below, so 4 or
            // more is shown.
            long countdownTime = Network.TimeMilliseconds - (countDownEndTime - countDownDuration);
            int countdownSeconds = (int)(countdownTime / 1000);

            if (countdownSeconds <= countDownRounds - 1)
            {
                countdownText.text = (countDownRounds - countdownSeconds).ToString();
            }
            else if (Network.TimeMilliseconds >= countDownEndTime)
            {
                countdownText.text = "GO!";

                // GO releases every car held by UpdateStartGridPositions and switches to RACE, so
                // this branch runs only once.
                foreach (GameObject player in Network.Scene.Players.Values)
                {
                    player.GetComponentInChildren<CarControllerBase>().DisableMovement = false;
                }

                raceTimer = 0f;
                raceTimeText.text = raceTimer.ToString(raceTimeTextFormat);
                raceStartTimeMillis = Network.TimeMilliseconds;
                SetGameState(State.RACE);
                StartCoroutine(HideAfterSeconds(countdownText.gameObject, 2));
            }
        }
        if (state == State.RACE)
        {
            // sort cars
            sortedPlayers.RemoveAll(p => p == null);
            // Ascending x then reversed puts the leader at index 0; destroyed cars are dropped
            // first because Unity compares them equal to null.
            sortedPlayers.Sort(delegate (CarControllerBase p1, CarControllerBase p2) { return p1.Position.x.CompareTo(p2.Position.x); });
            sortedPlayers.Reverse();
            raceTimeText.text = raceTimer.ToString(raceTimeTextFormat);
        }
        if (state >= State.RACE)
        {
            UpdateMinimap();
        }
        
        // Positions are reassigned every frame in any state, so before RACE they follow owner id
        // order. The local car's position before and after reassignment is compared to fire
        // events.
        int lastRacePosition = localPlayer != null ? localPlayer.RacePosition: 0;
        for (int i = 0; i < sortedPlayers.Count; ++i)
        {
            // update race positions
            sortedPlayers[i].RacePosition = i;
        }

        if (localPlayer != null && localPlayer.RacePosition != lastRacePosition)
        {
            if (localPlayer.RacePosition < lastRacePosition)
            {
                // The argument is places gained: moving from index 3 to 1 passes 2.
                eventRaceOvertake?.Invoke(lastRacePosition - localPlayer.RacePosition);
            }
            
            // Indices are zero-based, so last place is Count - 1.
            if (localPlayer.RacePosition == sortedPlayers.Count - 1)
            {
                eventRaceInLastPlace?.Invoke();
            }

            if (localPlayer.RacePosition == 0)
            {
                eventRaceInFirstPlace?.Invoke();
            }

            lastRacePosition = localPlayer.RacePosition;
            playerPosition.sprite = GetPositionSprite(localPlayer.RacePosition);
        }

        // Escape only reveals the give-up button.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            giveUpButton.SetActive(true);
        }
    }

    /// <summary>
    /// Sends the local result once, listing the session account ids except the local one as
    /// opponents. In the reply, raceRankDiff is taken before the stored rank is overwritten. If
    /// this component has been destroyed (Unity's null check on this), only the stored rank is
    /// updated and no event fires.
    /// </summary>
    private void SendRaceFinished()
    {
        if (raceFinishedSent)
        {
            return;
        }
        
        var opponents = new List<string>(sessionPlayerIds);
        opponents.Remove(PlayerInfo.Instance.PlayerId);
        ServerLink.Instance.SendMessage(new RaceFinishedMessage
        {
            PlayerId = PlayerInfo.Instance.PlayerId,
            Opponents = opponents.ToArray(),
            Position = localPlayerFinishPosition,
        }, delegate(JObject msg)
        {
            Debug.Log("New rating is " + (int) msg["Rating"]);
            int newRank = (int) msg["Rating"];
            if(this != null)
            {
                raceRankDiff = newRank - PlayerInfo.Instance.Rank.Amount;
                isRankUpdateReceived = true;
                PlayerInfo.Instance.Rank.Amount = newRank;
                rankUpdated?.Invoke(newRank);
            }
            else
            {
                PlayerInfo.Instance.Rank.Amount = newRank;
            }
        });
        raceFinishedSent = true;
    }

    /// <summary>
    /// Positive when position is behind the leader on x; 0 when no cars are tracked.
    /// </summary>
    public float GetDistanceToLeadingPlayer(Vector3 position)
    {
        if (sortedPlayers.Count > 0)
        {
            return sortedPlayers[0].Position.x - position.x;
        }

        return 0f;
    }

    /// <summary>
    /// Looks only at indices before myPosition in the race order and keeps cars whose x exceeds
    /// position.x + distance. myPosition must not exceed the list size.
    /// </summary>
    public CarControllerBase[] GetPlayersInFrontByDistance(Vector3 position, int myPosition, float distance)
    {
        List<CarControllerBase> playersInFront = new List<CarControllerBase>();
        for (int i = 0; i < myPosition; i++)
        {
            if (sortedPlayers[i].Position.x > position.x + distance)
            {
                playersInFront.Add(sortedPlayers[i]);
            }
        }

        return playersInFront.ToArray();
    }

    /// <summary>
    /// Every car ranked ahead of myPosition, leader first; 0 gives an empty array.
    /// </summary>
    public CarControllerBase[] GetPlayersInFront(int myPosition)
    {
        List<CarControllerBase> playersInFront = new List<CarControllerBase>();
        for (int i = 0; i < myPosition; i++)
        {
            playersInFront.Add(sortedPlayers[i]);
        }

        return playersInFront.ToArray();
    }

    /// <summary>
    /// Null for the leader or when myPosition is past the end of the list.
    /// </summary>
    public CarControllerBase GetPlayerInFront(int myPosition)
    {
        if (myPosition > 0 && sortedPlayers.Count > myPosition)
        {
            return sortedPlayers[myPosition - 1];
        }
        return null;
    }
    
    /// <summary>
    /// From RACE_RESULTS it opens the reward screen for the local finish position; from any other
    /// state it leaves to the main menu.
    /// </summary>
    public void NextButtonPressed()
    {
        UISfx.PlayButtonPress();
        if (state == State.RACE_RESULTS)
        {
            SetGameState(State.RACE_REWARDS);
            raceResults.SetActive(false);
            raceRewards.SetActive(true);
            raceRewards.GetComponent<RaceRewardScreen>().InitRewards(localPlayerFinishPosition);
        } else
        {
            Analytics.Instance.ExitLevel(SceneManager.GetActiveScene().name);
            Network.LeaveGameSession();
            GameState.LoadMainMenu();
        }
    }

    /// <summary>
    /// Two cars share each grid row: row = index / 2, and each row sits 2.5 units further back from
    /// x -18.7. That x is shifted by the car's local x minus the right edge of its renderer bounds.
    /// Example: index 3 gives row 1, x = -21.2 plus that shift. y and z come from the first Respawn
    /// point, or are zero without one. A car without a MeshRenderer gets Vector3.zero.
    /// </summary>
    Vector3 GetStartingGridPosition(GameObject car, int positionIndex)
    {
        Vector3 spawnPoint = spawnPoints.Length > 0 ? spawnPoints[0].transform.position : Vector3.zero;
        int scale = positionIndex / 2;
        MeshRenderer renderer = car.GetComponentInChildren<MeshRenderer>();
        if (renderer != null)
        {
            float distanceFromBounds = car.transform.localPosition.x - renderer.bounds.center.x - renderer.bounds.extents.x;
            float offset = 0f;
            if (car.GetComponentInChildren<CarController3D>() != null && positionIndex % 2 == 1)
            {
                // Odd slots of 3D cars go into the other lane, 6 units along z. Lane assignment in
                // UpdateStartGridPositions reads the sign of z.
                offset = 6f;
            }
            return new Vector3(-18.7f - 2.5f * scale + distanceFromBounds, spawnPoint.y, spawnPoint.z + offset);
        }

        return Vector3.zero;
    }


    /// <summary>
    /// Runs only before the race: rebuilds the list in owner id order and places each car in its
    /// slot, once there are at least as many car objects as session ids. Movement is enabled
    /// briefly to move the car and set its lane, then disabled until GO. Cars placed on positive z
    /// get the back lane.
    /// </summary>
    void UpdateStartGridPositions()
    {
        if (state == State.LOBBY || state == State.COUNTDOWN)
        {
            // sort by player id
            SortPlayersByPlayerId();

            if (playersInSession.Count > sortedPlayers.Count)
            {
                return;
            }
            for (int i = 0; i < sortedPlayers.Count; ++i)
            {
                CarControllerBase player = sortedPlayers[i];
                player.DisableMovement = false;
                player.gameObject.transform.position = GetStartingGridPosition(player.gameObject, i);
                player.SetLaneForced(player.gameObject.transform.position.z > 0 ? Track.Lane.BackLane : Track.Lane.FrontLane);
                player.DisableMovement = true;

                // Stored for the driven-distance report in OnRaceEnded.
                if (player == localPlayer)
                {
                    localPlayerSpawnPosition = player.Position;
                }
            }
        }
    }

    /// <summary>
    /// Only LOBBY starts the countdown, so a second ready signal is ignored; results are refreshed
    /// either way.
    /// </summary>
    void StartSession(long timestamp)
    {
        if (state == State.LOBBY)
        {
            UpdateStartGridPositions();
            countDownEndTime = timestamp + countDownDuration;
            SetIngameControlsVisible(true);

            SetGameState(State.COUNTDOWN);

            Debug.Log("Starting game with " + sortedPlayers.Count + " players");
        }

        UpdatePlayerResults();
    }

    /// <summary>
    /// Clears and refills the controller list from Network.Scene.Players, then orders it by Owner
    /// ascending.
    /// </summary>
    void SortPlayersByPlayerId()
    {
        sortedPlayers.Clear();
        SortedList<byte, GameObject> sortedNetworkList = new SortedList<byte, GameObject>();
        foreach (KeyValuePair < byte, GameObject> netObject in Network.Scene.Players)
        {
            sortedNetworkList.Add(netObject.Key, netObject.Value);
            sortedPlayers.Add(netObject.Value.GetComponent<CarControllerBase>());
        }
        sortedPlayers.Sort(delegate (CarControllerBase p1, CarControllerBase p2) { return p1.Owner.CompareTo(p2.Owner); });
    }


    /// <summary>
    /// Uses scaled time, so pausing the game delays the hide.
    /// </summary>
    IEnumerator HideAfterSeconds(GameObject o, int seconds)
    {
        yield return new WaitForSeconds(seconds);
        o.SetActive(false);
    }

    /// <summary>
    /// Starts the session one second after the server's timestamp.
    /// </summary>
    private void NetworkSessionReady(long timestamp)
    {
        StartCoroutine(StartSessionAfterDelay(1f, timestamp));
    }

    /// <summary>
    /// Shows GET READY, waits, then shifts the timestamp by the same delay so countdown timing
    /// stays tied to network time. Example: timestamp T with a 1 s delay starts the session at T +
    /// 1000, so GO falls at T + 5000.
    /// </summary>
    IEnumerator StartSessionAfterDelay(float delaySeconds, long timestamp)
    {
        lobbyRoot.transform.Find("LobbyTitle").GetComponent<TextMeshProUGUI>().text = "GET READY";
        yield return new WaitForSeconds(delaySeconds);
        StartSession(timestamp + Mathf.FloorToInt(delaySeconds * 1000));
    }

    /// <summary>
    /// Replaces the account id list used for the opponents sent with the race result.
    /// </summary>
    private void NetworkSessionUpdated(string[] ids)
    {
        sessionPlayerIds.Clear();
        sessionPlayerIds.AddRange(ids);
    }

    /// <summary>
    /// Removing before adding keeps one entry per id when a player joins again, and any old minimap
    /// icon for that id is destroyed before a new one replaces it. The local car becomes
    /// localPlayer and gets a larger icon under LocalPlayerRoot; opponents go under OpponentRoot.
    /// </summary>
    private void NetworkPlayerJoined(byte playerId, GameObject player, bool isNewPlayer)
    {
        playersInSession.Remove(playerId);
        playersInSession.Add(playerId);
        if (minimapPlayers.TryGetValue(playerId, out var oldMinimapObject)) Destroy(oldMinimapObject);
        playersInSession.Sort();
        if (playerId == Network.playerId)
        {
            owner = playerId;
            localPlayer = player.GetComponent<CarControllerBase>();
            // add minimap symbol for local player
            var localPlayerMinimapObject = GameObject.Instantiate(minimapPlayerPrefab, minimapRoot.transform.Find("LocalPlayerRoot").transform);
            localPlayerMinimapObject.transform.localScale *= 1.5f;
            minimapPlayers[playerId] = localPlayerMinimapObject;
            
            // Only a CarController3D is acted on by ToggleControls.
            if (localPlayer.GetComponent<CarController3D>() == null)
            {
                // hide toggle controls button
                GameObject.Find("ToggleControls")?.SetActive(false);
            }
        }
        else
        {
            // add minimap symbol for opponent
            var minimapObject = GameObject.Instantiate(minimapPlayerPrefab, minimapRoot.transform.Find("OpponentRoot").transform);
            minimapPlayers[playerId] = minimapObject;
        }
        if (state == State.LOBBY || state == State.COUNTDOWN)
        {
            Debug.Log("Player joined " + playerId + " (new: " + isNewPlayer + ")");
        }
        // Grid, results, lobby list and minimap are all rebuilt from the updated collections.
        UpdateStartGridPositions();
        UpdatePlayerResults();
        UpdateLobbyPlayers();
        UpdateMinimap();
    }

    /// <summary>
    /// Removes the id from the session list, minimap and race order before rebuilding; a stored
    /// finish time is kept, so the player stays in the results.
    /// </summary>
    private void NetworkPlayerLeft(byte playerId, GameObject player)
    {
        playersInSession.Remove(playerId);
        if (minimapPlayers.TryGetValue(playerId, out var minimapObject)) Destroy(minimapObject);
        minimapPlayers.Remove(playerId);
        sortedPlayers.RemoveAll(p => p.PlayerId == playerId);
        UpdateStartGridPositions();
        UpdatePlayerResults();
        UpdateLobbyPlayers();
    }

    /// <summary>
    /// The material color's r, g and b are read as hue, saturation and value and converted to RGB,
    /// then lightened toward white with c * 0.75 + 0.25 per channel, so black becomes 404040.
    /// Unknown ids are shown as PLAYER plus the id. Output uses TextMeshPro rich text tags.
    /// </summary>
    string FormatResultText(int pos, byte player, string result)
    {
        string color = "ffffff";
        string name;
        if (Network.Scene.Players.TryGetValue(player, out GameObject playerObject))
        {
            name = playerObject.name;
            MeshRenderer meshRenderer = playerObject.GetComponentInChildren<MeshRenderer>();
            if (meshRenderer != null)
            {
                Color c = Color.HSVToRGB(
                    meshRenderer.material.color.r,
                    Mathf.Clamp01(meshRenderer.material.color.g),
                    Mathf.Clamp01(meshRenderer.material.color.b)
                );
                color = ColorUtility.ToHtmlStringRGB(c * 0.75f + new Color(0.25f, 0.25f, 0.25f));
            }
        }
        else
        {
            name = "PLAYER " + player;
        }
        return "<line-height=1%>" + pos + ". <color=#" + color + ">" + name + "</color>\n<align=\"right\">" + result + "</align></line-height>\n";
    }

    /// <summary>
    /// Turns seconds into text: 75.5 gives 01:15.500 and 9.25 gives 09.250; minutes appear only
    /// from 60 seconds up.
    /// </summary>
    string FormatResultValue(float result)
    {
        if ((int)result / 60 > 0)
        {
            return string.Format("{0:00}:{1:00}.{2:000}", (int) result / 60, (int) result%60, (result - (int)result) * 1000);
        }
        else
        {
            return string.Format("{0:00}.{1:000}", (int) result % 60, (result - (int)result) * 1000);
        }
    }

    /// <summary>
    /// Rows follow playersInSession order. A player without a spawned object shows ... for name and
    /// rank, and the local row gets a half-transparent white background.
    /// </summary>
    public void UpdateLobbyPlayers()
    {
        foreach (Transform child in lobbyPlayerRoot.transform)
        {
            Destroy(child.gameObject);
        }

        lobbyPlayerItems.Clear();

        foreach (byte playerId in playersInSession)
        {
            GameObject lobbyItemObject = GameObject.Instantiate(lobbyPlayerItemPrefab, lobbyPlayerRoot.transform);
            TextMeshProUGUI nameText = lobbyItemObject.transform.Find("PlayerName").GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI rankText = lobbyItemObject.transform.Find("PlayerRank").GetComponent<TextMeshProUGUI>();
            if (playerId == Network.playerId)
            {
                lobbyItemObject.transform.Find("Bg").GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.5f);
            }
            if (Network.Scene.Players.ContainsKey(playerId))
            {
                nameText.text = Network.Scene.Players[playerId].name;
                rankText.text = Network.Scene.Players[playerId].GetComponent<CarControllerBase>().Rank.ToString();
            }
            else
            {
                nameText.text = "...";
                rankText.text = "...";

            }
            lobbyPlayerItems.Add(lobbyItemObject);
        }
    }

    /// <summary>
    /// Maps the distance past the start line over the track length to 0..1, then places the icon's
    /// x that fraction of the way between the Start and Finish markers. Example: markers at 100 and
    /// 500 with a car halfway give 300. Cars without an icon are skipped.
    /// </summary>
    void UpdateMinimap()
    {
        foreach (var player in sortedPlayers)
        {
            if (minimapPlayers.ContainsKey(player.Owner))
            {
                float deltaSpawn = player.Position.x - track.startLine.transform.position.x;
                float playerFraction = Mathf.Clamp01(deltaSpawn / track.Distance);
                Vector3 newPosition = minimapPlayers[player.Owner].transform.position;
                newPosition.x = minimapStartX + playerFraction * (minimapEndX - minimapStartX);
                minimapPlayers[player.Owner].transform.position = newPosition;
            }
        }
    }

    /// <summary>
    /// Positions beyond the sprite array reuse the last sprite.
    /// </summary>
    Sprite GetPositionSprite(int position)
    {
        if (playerResultSprites.Length > position)
        {
            return playerResultSprites[position];
        }

        return playerResultSprites[playerResultSprites.Length - 1];
    }

    struct PlayerResult
    {
        public byte id;
        public float result;
    }
    
    /// <summary>
    /// Rows are sorted by time ascending. The comparer scales the difference by 10000 before
    /// truncating, so 12.34 against 12.30 gives 400, while times within 0.0001 s compare equal.
    /// When the count has changed, all rows are destroyed and recreated; with an unchanged count
    /// nothing is rebuilt.
    /// </summary>
    public void UpdatePlayerResults()
    {
        var playerResults = new List<PlayerResult>();
        foreach (var playerId in playerFinishTimes.Keys)
        {
            playerResults.Add(new PlayerResult
            {
                result = playerFinishTimes[playerId],
                id = playerId,
            });
        }

        playerResults.Sort(delegate (PlayerResult x, PlayerResult y) { return (int)((x.result - y.result) * 10000); });

        if (playerResults.Count != playerResultObjects.Count)
        {
            foreach (GameObject pr in playerResultObjects)
            {
                Destroy(pr);
            }
            playerResultObjects.Clear();
        }

        while (playerResults.Count > playerResultObjects.Count)
        {
            int i = playerResultObjects.Count;
            byte playerId = playerResults[i].id;
            string playerName;
            GameObject playerObject = null;
            if (Network.Scene.Players.TryGetValue(playerId, out playerObject))
            {
                playerName = playerObject.name;
            }
            else
            {
                playerName = "Player " + playerId;
            }

            GameObject playerResultObject = GameObject.Instantiate(playerResultPrefab, playerResultRoot.transform);
            playerResultObject.transform.Find("PlayerName").GetComponent<TextMeshProUGUI>().text = playerName;
            playerResultObject.transform.Find("FinishTime").GetComponent<TextMeshProUGUI>().text = FormatResultValue(playerResults[i].result);
            Image positionImage = playerResultObject.transform.Find("Position").GetComponent<Image>();
            positionImage.sprite = GetPositionSprite(i);
            // Place 1 keeps full size; places 2, 3 and later shrink to 0.75, 0.65 and 0.6.
            if (i == 1)
            {
                positionImage.transform.localScale *= 0.75f;
            }
            else if (i == 2)
            {
                positionImage.transform.localScale *= 0.65f;
            }
            else if (i > 2)
            {
                positionImage.transform.localScale *= 0.6f;
            }

            if (playerId == Network.playerId)
            {
                playerResultObject.transform.Find("Highlight").gameObject.SetActive(true);
            }

                playerResultObjects.Add(playerResultObject);
        }

        // Once the local car has a time, the results screen shows its next button and the driving
        // controls are hidden.
        if (playerFinishTimes.ContainsKey(Network.playerId))
        {
            nextButton.SetActive(true);
            SetIngameControlsVisible(false);
        }
    }

    /// <summary>
    /// Works only in LOBBY. The id is the local id plus the current player count, cast to byte so
    /// it wraps past 255: local id 2 with 1 player gives 3, then 4. That id also picks the spawn
    /// point modulo their count. The bot uses the local blueprint and vehicle level with a
    /// time-based seed. Its rank lies between 500 below and 499 above the local rank, never below
    /// 0.
    /// </summary>
    public void AddBotCar()
    {
        if (state == State.LOBBY)
        {
            if (spawnPoints.Length == 0)
            {
                Debug.LogError("No spawn points found");
                return;
            }

            
            byte newPlayerId = Network.playerId;
            newPlayerId += (byte) Network.Scene.Players.Count;
            int spawnPointIndex = newPlayerId % spawnPoints.Length;
            
            var spawnPoint = spawnPoints[spawnPointIndex];

            GameObject botObject = PlayerInfo.Instance.SelectedBlueprint.GenerateCar(System.DateTime.UtcNow.Millisecond ^ newPlayerId, PlayerInfo.Instance.SelectedVehicle.Level);
            botObject.transform.position = spawnPoint.transform.position;
            botObject.SetActive(true);

            var carController = botObject.GetComponentInChildren<CarControllerBase>();
            carController.Owner = newPlayerId;
            carController.IsAI = true;
            carController.Rank = Math.Max(PlayerInfo.Instance.Rank.Amount + UnityEngine.Random.Range(-500, 500), 0);
            
            Debug.Log("Spawn AI: " + newPlayerId);

            string[] botNames = {"Krish", "Duncan", "Emiliano", "Elsa", "Willow", "Camila", "Cortez", "Elyse", "Sage", "Denzel", "Josh", "Arjun"};
            botObject.name = botNames[UnityEngine.Random.Range(0, botNames.Length)];

            Network.Scene.SetPlayerObject(newPlayerId, botObject);

            UpdatePlayerResults();
        }
    }

    public State GetGameState()
    {
        return state;
    }

    public CarControllerBase GetLocalPlayer()
    {
        return localPlayer;
    }

    Vector3 localPlayerSpawnPosition;
    CarControllerBase localPlayer;
    
    /// <summary>
    /// Compares squared distances, which is enough to find the minimum; returns null when no
    /// buttons were added.
    /// </summary>
    public GameObject GetClosestButton(Vector2 position)
    {
        GameObject nearestButton = null;
        float bestDistance = 0f;
        foreach (var button in uiButtons)
        {
            Vector2 buttonPosition = new Vector2(button.transform.position.x, button.transform.position.y);
            float distance = (buttonPosition - position).sqrMagnitude;
            if (nearestButton == null || distance < bestDistance)
            {
                nearestButton = button;
                bestDistance = distance;
            }
        }
        return nearestButton;
    }

    List<GameObject> uiButtons = new List<GameObject>();
    /// <summary>
    /// Leaving LOBBY hides the lobby UI. Analytics receives ping rounded down to a multiple of 20
    /// by integer division, so 57 becomes 40.
    /// </summary>
    void SetGameState(State state)
    {
        this.state = state;
        if (state != State.LOBBY && lobbyRoot.activeSelf)
        {
            lobbyRoot.SetActive(false);
        }
        if (stateChanged != null) 
        {
            stateChanged(state);
        }
        Analytics.Instance.GameStateChanged(SceneManager.GetActiveScene().name, state, new Dictionary<string, object> { { "ping", 20*(smoothPing/20) }});
    }

    /// <summary>
    /// Cycles by the button's current label: CAM 1 to CAM 2 to CAM 3, and any other label to CAM 1.
    /// Each step sets rotation, offset and field of view, then applies the rotation right away.
    /// </summary>
    public void ToggleCamera()
    {
        GameObject cameraButton = GameObject.Find("ToggleCameraButton");
        CameraController camera = Camera.main.GetComponent<CameraController>();
        var cameraButtonText = cameraButton.GetComponentInChildren<TextMeshProUGUI>();
        if (cameraButtonText.text == "CAM 1")
        {
            cameraButtonText.text = "CAM 2";
            camera.rotation = new Vector3(10, 0, 0);
            camera.offset = new Vector3(10, 6, -25);
            camera.GetComponent<Camera>().fieldOfView = 30;
        }
        else if (cameraButtonText.text == "CAM 2")
        {
            cameraButtonText.text = "CAM 3";
            camera.rotation = new Vector3(20, 0, 0);
            camera.offset = new Vector3(12, 6, -25);
            camera.GetComponent<Camera>().fieldOfView = 40;
        } else
        {
            cameraButtonText.text = "CAM 1";
            camera.rotation = new Vector3(20, 45, 0);
            camera.offset = new Vector3(-8, 8, -20);
            camera.GetComponent<Camera>().fieldOfView = 40;
        }

        camera.transform.rotation = Quaternion.Euler(camera.rotation);
    }

    /// <summary>
    /// Flips lane switching on a 3D controller and matches the label and lane button to it. The
    /// boost button sits at y 0 when the lane button shows, otherwise 1.2 times its height up. Does
    /// nothing for other car types.
    /// </summary>
    public void ToggleControls()
    {
        if (localPlayer.GetComponent<CarController3D>() != null)
        {
            localPlayer.GetComponent<CarController3D>().enableLaneSwitching = !localPlayer.GetComponent<CarController3D>().enableLaneSwitching;
            bool useLaneSwitching = localPlayer.GetComponent<CarController3D>().enableLaneSwitching;
            GameObject controlsButton = GameObject.Find("ToggleControls");

            var controlsButtonText = controlsButton.GetComponentInChildren<TextMeshProUGUI>();
            controlsButtonText.text = useLaneSwitching ? "CTRL 1" : "CTRL 2";
            laneButton.SetActive(useLaneSwitching);
            // place boost button on top of gas/brake
            RectTransform boostInputControlRectTransform = boostButton.transform as RectTransform;
            float inputScale = GetComponentInChildren<CanvasScaler>().referenceResolution.y / Screen.height;
            boostInputControlRectTransform.anchoredPosition = new Vector2(boostInputControlRectTransform.anchoredPosition.x, useLaneSwitching ? 0 : boostInputControlRectTransform.sizeDelta.y * 1.2f);
            
            
        }
    }

    public void SetIngameControlsVisible(bool visible)
    {
        foreach(GameObject g in ingameUiObjects)
        {
            g.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Doubles the text's current scale before starting the scale and fade animations.
    /// </summary>
    public void ShowPerfectStartText()
    {
        perfectStartText.transform.localScale *= 2f;
        perfectStartText.gameObject.SetActive(true);
        StartCoroutine(Animate.ScaleBy(perfectStartText.gameObject, 0.5f, 0.2f, false));
        StartCoroutine(Animate.FadeOutTextAfter(perfectStartText, 2f, 0.5f));
    }

    int smoothPing;

    /// <summary>
    /// Every interval seconds the smoothed ping moves 10% toward the current one and is truncated,
    /// so 100 and 200 give 110. The label shows the raw ping. Runs until the coroutine stops with
    /// its object.
    /// </summary>
    IEnumerator UpdatePing(float interval)
    {
        while (true)
        {
            smoothPing = (int)Mathf.Lerp(smoothPing, Network.Ping, 0.1f);
            pingText.text = Network.Ping + "ms";
            yield return new WaitForSeconds(interval);
        }
    }
}
