using System;
using System.Linq;
using LiteNetLib.Utils;
using TMPro;
using UnityEngine;
using Xunit;

// Jobs 10 (race), 11 (driving), 12 (race rewards) from the main menu against a bot, and the rules they
// rest on. A car is moved near a line or an object where driving there would only cost time.
public class RaceTests
{
    const string Canvas = "GameMode/Canvas/";
    static RacingGameMode Game => GameObject.Find("GameMode")?.GetComponent<RacingGameMode>();
    static bool Until(Func<bool> condition, float timeout = 15) => TestGame.RunUntil(condition, timeout);
    static string Text(string path) => GameObject.Find(path)?.GetComponent<TMP_Text>().text;
    static RacingGameMode.State State => Game.GetGameState();
    static ResourceAmount Res(string name) => PlayerInfo.Instance.GetResource(GameInfo.Instance.GetResourceDefinition(name));

    static MainMenu Menu()
    {
        TestGame.Start();
        if (GameObject.Find("MainMenu/Canvas") == null) GameState.LoadMainMenu();
        Assert.True(Until(() => GameObject.Find("MainMenu/Canvas")?.GetComponent<MainMenu>().raceButton.interactable == true));
        return GameObject.Find("MainMenu/Canvas").GetComponent<MainMenu>();
    }

    // Race button → lobby; skipWait (boost in the lobby) ends the matchmaking wait: a bot fills the session.
    static CarControllerBase RaceFromMenu(string skipWait, Func<bool> inLobby = null)
    {
        Menu();
        Program.Command("press MainMenu/Canvas/Content/RaceButton");
        Assert.True(Until(() => Game?.GetLocalPlayer() != null));
        Assert.True(inLobby?.Invoke() ?? true);
        Program.Command(skipWait);
        return Game.GetLocalPlayer();
    }

    static void BackToMenu()
    {
        if (Game != null) Game.ResetToMenu();
        Until(() => GameObject.Find("MainMenu/Canvas/Content/RaceButton") != null && Game == null, 5);
    }

    static void MoveTo(CarControllerBase car, float x)
    {
        var cc = car.GetComponent<CarController>();
        if (cc != null) cc.chassis.position = new Vector2(x, cc.chassis.position.y);
        else car.GetComponent<CarController3D>().body.position = new Vector3(x, car.Position.y, car.Position.z);
    }

    [Fact]
    public void Race_AloneAgainstABot_LobbyCountdownPositionsFinishResults_RankFromTheRatingReply()
    {
        try
        {
            var me = RaceFromMenu("touch 1080 150", () => Text(Canvas + "Lobby/LobbyTitle") == "FINDING PLAYERS" &&
                Text(Canvas + "Lobby/Players/LobbyPlayer(Clone)/PlayerName") == PlayerInfo.Instance.PlayerName);
            Assert.True(Until(() => Text(Canvas + "Lobby/LobbyTitle") == "GET READY"));
            Assert.True(Until(() => State == RacingGameMode.State.COUNTDOWN && Text(Canvas + "Countdown") == "4"));
            Assert.Equal(Game.numPlayers, Game.sortedPlayers.Count);
            var bot = Game.sortedPlayers.Single(p => p != me);
            Assert.True(bot.IsAI);
            // A player reported as joined again (a rejoin) keeps one minimap icon.
            var opponentIcons = Game.minimapRoot.transform.Find("OpponentRoot");
            Network.Scene.SetPlayerObject(bot.PlayerId, bot.gameObject);
            Program.Run(1f / 60f);
            Assert.Equal(1, opponentIcons.childCount);
            Assert.True(Until(() => State == RacingGameMode.State.RACE && Text(Canvas + "Countdown") == "GO!"));

            // Another player's finish, as its RacingGameMode serializes it; unfinished (-1) is no result.
            void Receive(byte id, float time) { var w = new NetDataWriter(); w.Put(id); w.Put(time); Game.Deserialize(new NetDataReader(w.CopyData()), id); }
            Receive(8, -1f);
            Receive(9, 0.05f);
            PlayerInfo.Instance.Rank.Amount = 777;
            MoveTo(Game.sortedPlayers.Single(p => p != me), 150f);
            Assert.True(Until(() => me.RacePosition == 1 && Game.playerPosition.sprite?.name == "2nd", 2));
            MoveTo(me, 280f);
            Assert.True(Until(() => me.RacePosition == 0 && Game.playerPosition.sprite.name == "1st", 2));
            Assert.True(Until(() => State == RacingGameMode.State.RACE_RESULTS));

            var rows = Game.playerResultObjects.Select(r => r.transform.Find("PlayerName").GetComponent<TMP_Text>().text).ToArray();
            Assert.Equal(new[] { "Player 9", me.name }, rows);
            var sent = new NetDataWriter();
            Game.Serialize(sent);
            var read = new NetDataReader(sent.CopyData());
            Assert.Equal(Network.playerId, read.GetByte());
            Assert.InRange(read.GetFloat(), 0.05f, 10f);

            // Second of two places: the backend's rating (never 777 here) becomes the rank.
            Assert.True(Until(() => Game.isRankUpdateReceived, 5));
            Assert.NotEqual(777, PlayerInfo.Instance.Rank.Amount);
            Assert.Equal(PlayerInfo.Instance.Rank.Amount - 777, Game.raceRankDiff);
            Assert.True(GameObject.Find(Canvas + "NextButton").activeSelf);
        }
        finally { BackToMenu(); }
    }

    [Fact]
    public void Race_EscapeOffersRestartAndGiveUp_RestartReloadsTheTrack_GiveUpTakesTheLateRating()
    {
        try
        {
            RaceFromMenu("touch 1080 150");
            Assert.True(Until(() => State == RacingGameMode.State.COUNTDOWN));
            Program.Command("key Escape");
            var old = Game;
            Program.Command("press " + Canvas + "GiveUp/RestartButton");
            Assert.True(Until(() => Game != null && Game != old && Game.GetLocalPlayer() != null && State == RacingGameMode.State.LOBBY));
            Assert.Null(GameObject.Find(Canvas + "GiveUp"));

            Program.Command("touch 1080 150");
            Assert.True(Until(() => State == RacingGameMode.State.COUNTDOWN));
            PlayerInfo.Instance.Rank.Amount = 777;
            Program.Command("key Escape");
            Program.Command("press " + Canvas + "GiveUp/GiveUpButton");
            Assert.True(Until(() => GameObject.Find("MainMenu/Canvas/Content/RaceButton") != null && Game == null, 5));
            // The Rating reply lands after the race scene is gone: the rank is still taken.
            Assert.True(Until(() => PlayerInfo.Instance.Rank.Amount != 777, 5));
        }
        finally { BackToMenu(); }
    }

    [Fact]
    public void Driving2D_TouchesChangeLaneAndBoostOnceEach_PickupAndBombReact()
    {
        try
        {
            var me = RaceFromMenu("touch 1080 150");
            var car = me.GetComponent<CarController>();
            Assert.True(Until(() => State == RacingGameMode.State.RACE));
            Assert.Same(me.gameObject, Camera.main.GetComponent<CameraController>().target);
            int boosts = 0;
            car.eventBoostUse.Event.AddListener(n => boosts += n);

            // A tap counts in its first frame only, which a frame without a physics step misses: tap again then.
            bool TapLane(Track.Lane to) { for (int i = 0; i < 3 && car.lane != to; i++) { Program.Command("touch 150 150"); Until(() => car.lane == to, 0.3f); } return car.lane == to; }
            MoveTo(me, 0f);  // clear of the bot, which would block a lane
            Assert.True(TapLane(Track.Lane.BackLane));
            Assert.True(TapLane(Track.Lane.FrontLane));
            for (int i = 0; i < 2; i++)
            {
                float speed = car.chassis.velocity.x;
                Program.Command("touch 1080 150 0.3");
                Assert.True(car.chassis.velocity.x > speed + 2);
                Program.Command("wait 0.3");
                Assert.False(car.boostParticles.isPlaying);
            }
            Assert.Equal(2, boosts);

            MoveTo(me, 38f);
            Assert.True(Until(() => car.currentThrowable != null && Game.itemButton.activeSelf, 2));
            var bomb = GameObject.Find("Track/Bomb");
            MoveTo(me, 117f);
            Assert.True(Until(() => bomb == null, 2));
            Assert.InRange(car.chassis.velocity.x, -3f, 3f);

            // A lane check away from the world's origin covers its own box only: the barrel at x 80 is 20 away.
            var track = UnityEngine.Object.FindObjectOfType<Track>();
            Assert.False(track.IsLaneBlocked(Track.Lane.BackLane, new Vector2(100f, 1.5f), new Vector2(2f, 1f), 0f, Vector2.right, out _));
            Assert.True(track.IsLaneBlocked(Track.Lane.BackLane, new Vector2(80f, 0f), new Vector2(2f, 1f), 0f, Vector2.right, out _));
        }
        finally { BackToMenu(); }
    }

    [Fact]
    public void BlueprintVariantOfAJointedWheel_IsTheBodyTheChassisJointHolds()
    {
        TestGame.Start();
        var jeep = GameInfo.Instance.GetBlueprint("jeep");
        var variant = Engine.CreatePrefab("wheelVariant");
        variant.AddComponent<CircleCollider2D>();
        variant.AddComponent<Rigidbody2D>().mass = 3f;
        var size = new BlueprintFloatVar { upgradeEffect = "", baseValue = 1f, maxValue = 1f };
        var part = new CarPart { name = "frontWheel", size = size, positionX = size, positionY = size, variants = Enumerable.Repeat(variant, 9).ToArray() };
        var blueprint = UnityEngine.Object.Instantiate(new CarBlueprint { id = "t", prefab = jeep.prefab, parts = new[] { part }, upgradeEffects = jeep.upgradeEffects, maxLevel = 20 });
        for (int seed = 0; seed < 20; seed++)
        {
            var car = blueprint.GenerateCar(seed, 1);
            var wheel = car.transform.Find("physics/frontWheel").GetComponent<Rigidbody2D>();
            bool swapped = wheel.mass == 3f;
            var joints = car.GetComponentsInChildren<WheelJoint2D>();
            UnityEngine.Object.DestroyImmediate(car);
            if (!swapped) continue;
            Assert.Contains(joints, j => j.connectedBody == wheel);
            return;
        }
        Assert.Fail("no seed swapped the wheel");
    }

    // With no game mode in the scene (the menu), the camera still follows its target.
    [Fact]
    public void CameraFollowsItsTargetInASceneWithNoGameMode()
    {
        Menu();
        var errors = 0;
        Application.LogCallback log = (text, stack, type) => { if (type == LogType.Exception) errors++; };
        Application.logMessageReceived += log;
        var camera = new GameObject("Follow Camera", typeof(Camera));
        var target = new GameObject("Target", typeof(Rigidbody2D));
        try
        {
            target.transform.position = new Vector3(50f, 0f, 0f);
            camera.AddComponent<CameraController>().target = target;
            TestGame.RunUntil(() => false, 0.5f);
            Assert.Equal(0, errors);
            Assert.True(camera.transform.position.x > 10f, camera.transform.position.ToString());
        }
        finally
        {
            Application.logMessageReceived -= log;
            UnityEngine.Object.Destroy(camera);
            UnityEngine.Object.Destroy(target);
        }
    }

    [Fact]
    public void Driving3D_Jeep2_PerfectStart_LaneButtonAndSpaceSwitchLane_BoostDrainsAndRecharges_BotDrives()
    {
        var menu = Menu();
        PlayerInfo.Instance.SelectedVehicle.Id = "jeep2";
        try
        {
            menu.PopulateTrackList();
            var me = RaceFromMenu("key UpArrow").GetComponent<CarController3D>();
            Assert.StartsWith("3D_Track_", GameState.sharedState.levelName);
            Assert.True(Until(() => Text(Canvas + "Countdown") == "1"));
            Program.Command("down " + Canvas + "BoostButton");
            Assert.True(Until(() => me.BoostAmount < 0.62f, 2));
            Program.Command("up " + Canvas + "BoostButton");
            Assert.True(me.IsPerfectStart());
            Assert.True(Until(() => State == RacingGameMode.State.RACE, 3));
            Assert.True(Game.perfectStartText.gameObject.activeSelf);
            Assert.Same(me.gameObject, Camera.main.GetComponent<CameraController>().target);
            var bot = Game.sortedPlayers.Single(p => p.GetComponent<CarController3D>() != me);
            float botStart = bot.Position.x;
            Assert.True(bot.IsAI);
            Assert.True(Until(() => bot.Position.x > botStart + 5f, 3));  // the AI drives

            Assert.Equal(Track.Lane.FrontLane, me.Lane);
            Program.Command("down " + Canvas + "LaneButton");
            Assert.True(Until(() => me.Lane == Track.Lane.BackLane && Math.Abs(me.body.position.z - 2f) < 0.2f, 3));
            Program.Command("key Space");
            Assert.True(Until(() => me.Lane == Track.Lane.FrontLane && Math.Abs(me.body.position.z) < 0.2f, 3));

            Assert.True(Until(() => me.BoostAmount > 0.9f, 5));
            float full = me.BoostAmount;
            Program.Command("key UpArrow 0.3");
            float drained = me.BoostAmount;
            Assert.True(drained < full - 0.1f);
            Assert.True(Until(() => me.BoostAmount > drained + 0.1f, 2));

        }
        finally
        {
            PlayerInfo.Instance.SelectedVehicle.Id = "jeep";
            menu.PopulateTrackList();
            BackToMenu();
        }
    }

    [Fact]
    public void RaceRewards_NextGivesCoinsXPLevelUpAndRankChange_NextReturnsToTheMenuWithTheProfileUpdated()
    {
        try
        {
            var me = RaceFromMenu("touch 1080 150");
            Assert.True(Until(() => State == RacingGameMode.State.RACE));
            MoveTo(me, 295f);
            Assert.True(Until(() => State == RacingGameMode.State.RACE_RESULTS && Game.isRankUpdateReceived));

            PlayerInfo.Instance.CurrentDayRaceCoins = 0;
            int need = GameInfo.Instance.playerXPLevels.GetIntValue(PlayerInfo.Instance.PlayerLevel);
            Res("XP").Amount = need - 40;
            int coins = Res("Coins").Amount, parts = Res("Parts").Amount, level = PlayerInfo.Instance.PlayerLevel;
            Program.Command("press " + Canvas + "NextButton");
            Assert.True(Until(() => GameObject.Find(Canvas + "RaceRewards/PlayerXP/LevelUp") != null, 3));

            // First place: 300 coins and 100 XP, one level up paying 500 coins and 5 parts.
            var items = Game.raceRewards.GetComponent<RaceRewardScreen>().rewardsRoot.GetComponentsInChildren<TMP_Text>().Select(t => t.text);
            Assert.Equal(new[] { Game.raceRankDiff.ToString("n0"), "300" }, items);
            Assert.Equal(coins + 800, Res("Coins").Amount);
            Assert.Equal(parts + 5, Res("Parts").Amount);
            Assert.Equal(level + 1, PlayerInfo.Instance.PlayerLevel);
            Assert.Equal(60, Res("XP").Amount);
            Assert.Equal(300, PlayerInfo.Instance.CurrentDayRaceCoins);
            Assert.Equal("LEVEL " + (level + 2), Text(Canvas + "RaceRewards/PlayerXP/PlayerLevel"));

            Program.Command("press " + Canvas + "NextButton");
            Assert.True(Until(() => Text("MainMenu/Canvas/Header/Right/Panel/Coins/Text")?.Replace(",", "") == Res("Coins").Amount.ToString()
                && Text("MainMenu/Canvas/Header/Left/Level") == "Level " + (level + 2), 5));
            Assert.Null(Game);
        }
        finally { BackToMenu(); }
    }

    [Fact]
    public void RaceRewardCoinsFollowThePositionUpToTheDailyCap_RankComesFirst_NoEntryPastTheTables()
    {
        Menu();
        int day = PlayerInfo.Instance.CurrentDayRaceCoins;
        try
        {
            string Rewards(int position, int earnedToday)
            {
                PlayerInfo.Instance.CurrentDayRaceCoins = earnedToday;
                return string.Join(" ", GameInfo.Instance.GetRaceRewards(position).Select(r => r.Definition.name + r.Amount));
            }
            Assert.Equal("Rank0 Coins300 XP100", Rewards(0, 0));
            Assert.Equal("Rank0 Coins100 XP70", Rewards(1, 900));
            Assert.Equal("Rank0 XP70", Rewards(1, 1000));
            Assert.Equal("Rank0", Rewards(9, 0));
        }
        finally { PlayerInfo.Instance.CurrentDayRaceCoins = day; }
    }
}
