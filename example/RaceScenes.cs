// Unity's part for the races: the track scenes, the "TestGameMode" scene, the game mode prefabs and
// the car blueprints with their car prefabs, as blank placeholders carrying the game's components
// with the object and child names the scripts look up. No game logic lives here.
// Cars drive along +x (the 3D car's body faces +x); the start grid is at x ≈ -20 (RacingGameMode
// puts it there), the start line at x = -16 and the finish line at x = 300.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static partial class Scenes
{
    public const string Track2D = "Track_Canyon", Track3D = "3D_Track_Desert";
    const float StartX = -16f, FinishX = 300f;

    static void RegisterRaceScenes()
    {
        // Project settings: the layers and the sorting layer the race scripts name.
        string[] layers = { "Chassis", "VehicleNoCollision", "VehicleFront", "VehicleBack", "TerrainFront",
            "VehicleFrontCollision", "VehicleBackCollision", "ObjectFront", "ObjectBack" };
        for (int i = 0; i < layers.Length; i++) Engine.Layers[8 + i] = layers[i];
        Engine.Layers[23] = "TerrainBack";  // 12 and 23 are the road layers CollisionSfx knows
        if (!Engine.SortingLayers.Contains("Top")) Engine.SortingLayers.Add("Top");

        Engine.RegisterScene(Track2D, () => BuildTrackScene(false));
        Engine.RegisterScene("Track_Forest", () => BuildTrackScene(false));  // a second track for the menu's list
        Engine.RegisterScene(Track3D, () => BuildTrackScene(true));
        Engine.RegisterScene("TestGameMode", BuildTestGameMode);
    }

    static int Layer(string name) => LayerMask.NameToLayer(name);

    // ---- scenes ----

    static void BuildTrackScene(bool is3D)
    {
        LoadAssets();
        SceneBasics("RacingGameMode", is3D);
        var track = TrackObject();
        if (is3D)
        {
            // Cones in the lanes (ObjectBack children are moved onto the back lane by Track).
            foreach (var (x, back) in new[] { (60f, false), (140f, true), (220f, false) })
            {
                var cone = Obj("Cone", track, typeof(BoxCollider), typeof(MeshRenderer));
                cone.layer = Layer(back ? "ObjectBack" : "ObjectFront");
                cone.transform.localPosition = new Vector3(x, 0f, 0f);
            }
            return;
        }
        Pickup(track, 40f);
        var (barrel, barrelBody) = Knockable("Barrel", track, 80f, false, typeof(BarrelHit));
        barrel.GetComponent<BarrelHit>().animationbody = barrelBody;
        var bomb = Obj("Bomb", track, typeof(CircleCollider2D), typeof(Bomb));
        bomb.layer = Layer("ObjectFront");
        bomb.transform.localPosition = new Vector3(120f, 0f, 0f);
        bomb.GetComponent<Bomb>().explosionPrefab = Explosion();
        var (gate, gateBody) = Knockable("Gate", track, 160f, false, typeof(GateHit));
        gate.GetComponent<GateHit>().animationbody = gateBody;
        Pickup(track, 200f);
        (barrel, barrelBody) = Knockable("Barrel", track, 240f, true, typeof(BarrelHit));
        barrel.GetComponent<BarrelHit>().animationbody = barrelBody;
    }

    // No race and no track here: a test of spawning and driving networked cars, with a loose
    // crate in their way (a scene NetworkBody2D: whoever hits it owns it, until that player leaves).
    static void BuildTestGameMode()
    {
        LoadAssets();
        SceneBasics("TestGameMode", false);
        var crate = Obj("Crate", null, typeof(Rigidbody2D), typeof(BoxCollider2D), typeof(NetworkBody2D));
        crate.transform.position = new Vector3(10f, 0f, 0f);
        crate.GetComponent<NetworkBody2D>().Reset();  // the editor registers it with the NetworkScene on adding
    }

    // GameState (spawns the game mode as "GameMode" and loads Shared), NetworkScene, camera, spawn points.
    static void SceneBasics(string gameMode, bool is3D)
    {
        var state = Obj("GameState", null, typeof(GameState)).GetComponent<GameState>();
        state.gameMode = gameMode;
        state.supportedGameModes = GameModePrefabs();
        Obj("NetworkScene", null, typeof(NetworkScene));

        var cam = Obj("Main Camera", null, typeof(Camera), typeof(AudioSource), typeof(AudioListener), typeof(CameraController));
        cam.tag = "MainCamera";
        cam.GetComponent<Camera>().fieldOfView = 40f;
        var follow = cam.GetComponent<CameraController>();
        follow.music = cam.GetComponent<AudioSource>();
        follow.offset = is3D ? new Vector3(-8f, 8f, -20f) : new Vector3(5f, 2f, -20f);
        follow.rotation = is3D ? new Vector3(20f, 45f, 0f) : new Vector3(5f, 0f, 0f);
        follow.startPosition = new Vector3(-30f, 5f, -25f);
        follow.startRotation = new Vector3(10f, 20f, 0f);
        follow.screenPosMin = 0.3f;
        follow.screenPosMax = 0.7f;

        for (int i = 0; i < 4; i++)
        {
            var spawn = Obj("SpawnPoint" + i, null);
            spawn.tag = "Respawn";
            spawn.transform.position = new Vector3(-20f - 2.5f * i, 0f, 0f);
        }
    }

    // "Track" with the lanes' ground (below the cars), "Start Line/Model" and the finish trigger
    // "Finish Line" (2D and 3D trigger, spanning both lanes) with its "Model".
    static Transform TrackObject()
    {
        var track = Obj("Track", null, typeof(Track)).transform;
        foreach (var (name, z) in new[] { ("TerrainFront", 0f), ("TerrainBack", 2f) })
        {
            var ground = Obj(name, track, typeof(BoxCollider2D), typeof(BoxCollider), typeof(MeshRenderer));
            ground.layer = Layer(name);
            ground.transform.localPosition = new Vector3(140f, -1.5f, z);
            ground.transform.localScale = new Vector3(420f, 1f, 2f);
        }
        var start = Obj("Start Line", track);
        start.transform.localPosition = new Vector3(StartX, 0f, 0f);
        Obj("Model", start.transform, typeof(MeshRenderer));
        var finish = Obj("Finish Line", track, typeof(BoxCollider2D), typeof(BoxCollider), typeof(PlayerTrigger));
        finish.transform.localPosition = new Vector3(FinishX, 0f, 0f);
        finish.GetComponent<BoxCollider2D>().isTrigger = true;
        finish.GetComponent<BoxCollider2D>().size = new Vector2(1f, 20f);
        finish.GetComponent<BoxCollider>().isTrigger = true;
        finish.GetComponent<BoxCollider>().size = new Vector3(1f, 20f, 40f);
        Obj("Model", finish.transform, typeof(MeshRenderer));
        return track;
    }

    static void Pickup(Transform track, float x)
    {
        var pickup = Obj("Pickup", track, typeof(CircleCollider2D), typeof(Collectible), typeof(MeshRenderer));
        pickup.layer = Layer("ObjectFront");
        pickup.GetComponent<CircleCollider2D>().isTrigger = true;
        pickup.transform.localPosition = new Vector3(x, 0f, 0f);
    }

    // A barrel or gate: "NAME/Hit" takes the car's hit and knocks "NAME/Model" (a kinematic 3D body) off.
    static (GameObject hit, Rigidbody body) Knockable(string name, Transform track, float x, bool backLane, Type hitScript)
    {
        var root = Obj(name, track);
        root.layer = Layer(backLane ? "ObjectBack" : "ObjectFront");
        root.transform.localPosition = new Vector3(x, 0f, 0f);
        var hit = Obj("Hit", root.transform, typeof(BoxCollider2D), hitScript);
        hit.layer = root.layer;
        var body = Obj("Model", root.transform, typeof(Rigidbody), typeof(MeshRenderer)).GetComponent<Rigidbody>();
        body.isKinematic = true;
        return (hit, body);
    }

    static GameObject explosion;
    static GameObject Explosion()
    {
        if (explosion != null) return explosion;
        explosion = Engine.CreatePrefab("Explosion");
        explosion.AddComponent<ParticleSystem>();
        explosion.AddComponent<SpriteRenderer>();
        explosion.AddComponent<FadeOut>().fadeOutTime = 1f;
        return explosion;
    }

    // ---- game mode prefabs ----

    static GameObject[] gameModePrefabs;

    /// <summary>The prefabs GameState.supportedGameModes holds, named as the game mode they are.</summary>
    public static GameObject[] GameModePrefabs()
    {
        if (gameModePrefabs != null) return gameModePrefabs;
        LoadAssets();
        var test = Engine.CreatePrefab("TestGameMode");
        test.AddComponent<TestGameMode>();
        return gameModePrefabs = new[] { RacingGameModePrefab(), test };
    }

    // Canvas positions are screen pixels (a screen-space canvas): touches find the nearest of the
    // lane button (left) and the boost button (right).
    static GameObject RacingGameModePrefab()
    {
        var go = Engine.CreatePrefab("RacingGameMode");
        var game = go.AddComponent<RacingGameMode>();
        game.numPlayers = 2;  // a session starts when full (the relay stand-in): two players race each other, or one and a bot
        game.matchmakeTimeout = 10f;
        game.eventRaceFinished = Event("RaceFinished");
        game.eventRaceWon = Event("RaceWon");
        game.eventRaceNotWon = Event("RaceNotWon");
        game.eventRaceLost = Event("RaceLost");
        game.eventRaceInLastPlace = Event("RaceInLastPlace");
        game.eventRaceInFirstPlace = Event("RaceInFirstPlace");
        game.eventRaceOvertake = Event("RaceOvertake");
        game.eventDriveDistanceMeters = Event("DriveDistanceMeters");

        var canvas = Obj("Canvas", go.transform, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)).transform;
        game.canvas = canvas.GetComponent<Canvas>();

        // The resource header (shown with the rewards) and the particles root, as the menu has them.
        var header = Obj("Header", canvas).transform;
        Counter(Path(header, "Left/Panel"), rank);
        Counter(Path(header, "Right/Panel"), coins);
        Counter(Path(header, "Right/Panel"), parts);
        header.gameObject.SetActive(false);
        Obj("ParticlesRoot", canvas);

        game.lobbyRoot = Obj("Lobby", canvas);
        Text("LobbyTitle", game.lobbyRoot.transform, "FINDING PLAYERS");
        game.lobbyPlayerRoot = Obj("Players", game.lobbyRoot.transform);
        game.lobbyPlayerItemPrefab = Prefab("LobbyPlayer");
        Obj("Bg", game.lobbyPlayerItemPrefab.transform, typeof(Image));
        Text("PlayerName", game.lobbyPlayerItemPrefab.transform);
        Text("PlayerRank", game.lobbyPlayerItemPrefab.transform);

        game.countdownText = Text("Countdown", canvas);
        game.raceTimeText = Text("RaceTime", canvas);
        game.pingText = Text("Ping", canvas);
        game.perfectStartText = Text("PerfectStart", canvas, "PERFECT START!");
        game.perfectStartText.gameObject.SetActive(false);
        game.playerPosition = Obj("PlayerPosition", canvas, typeof(Image)).GetComponent<Image>();
        game.playerResultSprites = Array.ConvertAll(new[] { "1st", "2nd", "3rd", "4th" }, n =>
        {
            var s = Sprite.Create(Tex(n), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            s.name = n;
            return s;
        });

        game.raceResults = Obj("RaceResults", canvas);
        game.playerResultRoot = Obj("Players", game.raceResults.transform);
        game.raceResults.SetActive(false);
        game.playerResultPrefab = Prefab("PlayerResult");
        Text("PlayerName", game.playerResultPrefab.transform);
        Text("FinishTime", game.playerResultPrefab.transform);
        Obj("Position", game.playerResultPrefab.transform, typeof(Image));
        Obj("Highlight", game.playerResultPrefab.transform, typeof(Image)).SetActive(false);

        game.minimapRoot = Obj("Minimap", canvas);
        Obj("Start", game.minimapRoot.transform).transform.localPosition = new Vector3(340f, 680f, 0f);
        Obj("Finish", game.minimapRoot.transform).transform.localPosition = new Vector3(940f, 680f, 0f);
        Obj("LocalPlayerRoot", game.minimapRoot.transform).transform.localPosition = new Vector3(0f, 680f, 0f);
        Obj("OpponentRoot", game.minimapRoot.transform).transform.localPosition = new Vector3(0f, 680f, 0f);
        game.minimapPlayerPrefab = Prefab("MinimapPlayer", typeof(Image));

        // In-race controls (shown from the countdown on).
        var lane = Obj("LaneButton", canvas, typeof(Image), typeof(LaneButton));
        lane.transform.localPosition = new Vector3(200f, 150f, 0f);
        Text("Text", lane.transform, "LANE");
        var laneButton = lane.GetComponent<LaneButton>();
        laneButton.laneTutorial = Obj("Tutorial", lane.transform);
        laneButton.laneTutorialArrow = Obj("Arrow", laneButton.laneTutorial.transform, typeof(Image));
        laneButton.laneTutorial.SetActive(false);
        var boost = Obj("BoostButton", canvas, typeof(Image), typeof(BoostButton));
        boost.transform.localPosition = new Vector3(1080f, 150f, 0f);
        Text("Text", boost.transform, "BOOST");
        var boostButton = boost.GetComponent<BoostButton>();
        boostButton.boostFill = Obj("BoostFill", boost.transform, typeof(Image)).GetComponent<Image>();
        boostButton.perfectStartArea = Obj("PerfectStartArea", boost.transform, typeof(Image)).GetComponent<Image>();
        boostButton.perfectStartAreaTop = Obj("PerfectStartAreaTop", boost.transform, typeof(Image)).GetComponent<Image>();
        boostButton.boostTutorial = Obj("Tutorial", boost.transform);
        boostButton.boostTutorialArrow = Obj("Arrow", boostButton.boostTutorial.transform, typeof(Image));
        boostButton.boostTutorial.SetActive(false);
        game.laneButton = lane;
        game.boostButton = boost;
        game.ingameUiObjects = new System.Collections.Generic.List<GameObject> { lane, boost, game.raceTimeText.gameObject, game.playerPosition.gameObject };
        foreach (var o in game.ingameUiObjects) o.SetActive(false);
        game.gasPedalNormal = Obj("GasPedal", canvas, typeof(Image));
        game.brakePedalNormal = Obj("BrakePedal", canvas, typeof(Image));
        game.itemButton = Obj("ItemButton", canvas, typeof(Image));
        game.itemButton.SetActive(false);

        Btn("ToggleControls", canvas, game.ToggleControls, "CTRL 1");
        Btn("ToggleCameraButton", canvas, game.ToggleCamera, "CAM 1");
        game.nextButton = Btn("NextButton", canvas, game.NextButtonPressed, "NEXT").gameObject;
        // Escape shows the give-up panel.
        game.giveUpButton = Obj("GiveUp", canvas);
        Btn("GiveUpButton", game.giveUpButton.transform, game.ResetToMenu, "GIVE UP");
        Btn("RestartButton", game.giveUpButton.transform, game.RestartRace, "RESTART");
        game.giveUpButton.SetActive(false);

        var rewards = Obj("RaceRewards", canvas, typeof(RaceRewardScreen));
        var xpRoot = Obj("PlayerXP", rewards.transform).transform;
        Obj("XPBar", xpRoot, typeof(Image));
        Text("PlayerLevel", xpRoot);
        var levelUp = Obj("LevelUp", xpRoot);
        Text("Text", levelUp.transform, "LEVEL UP!");
        Obj("Rewards", levelUp.transform);
        levelUp.SetActive(false);
        rewards.GetComponent<RaceRewardScreen>().rewardsRoot = (RectTransform)Obj("Rewards", rewards.transform).transform;
        rewards.SetActive(false);
        game.raceRewards = rewards;
        return go;
    }

    // ---- car blueprints ----

    static CarBlueprint[] blueprints;

    public static CarBlueprint[] Blueprints()
    {
        if (blueprints != null) return blueprints;
        LoadAssets();
        BlueprintUpgradeEffect Effect(string id, BlueprintUpgradeEffect.EffectType type, float min, float max) =>
            new BlueprintUpgradeEffect { id = id, name = id, type = type, baseValue = min, maxValue = max, craftingVariance = 10f };
        BlueprintFloatVar Var(float min, float max) => new BlueprintFloatVar { upgradeEffect = "", baseValue = min, maxValue = max };
        CarPart Part(string name, float minSize, float maxSize, float chance = 1f, GameObject variant = null) => new CarPart
        {
            name = name, size = Var(minSize, maxSize), positionX = Var(0f, 0f), positionY = Var(0f, 0f),
            variants = variant != null ? new[] { variant } : new GameObject[0], randomizeColor = true, chanceToEnable = chance,
        };
        var roofBox = Engine.CreatePrefab("roofBox");
        roofBox.AddComponent<MeshRenderer>();
        return blueprints = new[]
        {
            Blueprint("jeep", Car2D(), new[] { Part("body", 0.9f, 1.1f), Part("roof", 0.8f, 1.2f, 0.7f, roofBox) },
                Effect("torque", BlueprintUpgradeEffect.EffectType.MaxMotorTorque, 1500f, 3000f),
                Effect("brake", BlueprintUpgradeEffect.EffectType.MaxBrakeTorque, 2000f, 4000f),
                Effect("speed", BlueprintUpgradeEffect.EffectType.MaxSpeed, 15f, 22f),
                Effect("grip", BlueprintUpgradeEffect.EffectType.Grip, 0.8f, 1.2f),
                Effect("drive", BlueprintUpgradeEffect.EffectType.WheelDrive, 0.4f, 0.6f)),
            Blueprint("jeep2", Car3D(), new[] { Part("chassisModel", 0.95f, 1.05f) },
                Effect("torque", BlueprintUpgradeEffect.EffectType.MaxMotorTorque, 1f, 1.5f),
                Effect("boost", BlueprintUpgradeEffect.EffectType.Boost, 1f, 1.5f),
                Effect("stability", BlueprintUpgradeEffect.EffectType.Stability, 0f, 1f),
                Effect("emissions", BlueprintUpgradeEffect.EffectType.Emissions, 1f, 2f)),
        };
    }

    // As an asset loads: the fields are there before OnEnable links the parts to their effects.
    static CarBlueprint Blueprint(string id, GameObject prefab, CarPart[] carParts, params BlueprintUpgradeEffect[] effects)
    {
        var asset = UnityEngine.Object.Instantiate(new CarBlueprint { id = id, name = id, prefab = prefab, parts = carParts, upgradeEffects = effects, maxLevel = 20 });
        ((UnityEngine.Object)asset).name = id;
        return asset;
    }


    static ParticleSystem Particles(string name, Transform parent) => Obj(name, parent, typeof(ParticleSystem)).GetComponent<ParticleSystem>();

    // The 2D car: CarController on the root, "physics/chassis" (Rigidbody2D, colliders, wheel joints)
    // with "physics/rearWheel" and "physics/frontWheel"; "model" follows the chassis (the lane
    // offset is its z).
    static GameObject Car2D()
    {
        var car = Engine.CreatePrefab("jeep");
        var cc = car.AddComponent<CarController>();
        car.AddComponent<CarControllerBase>();
        var physics = Obj("physics", car.transform).transform;
        var chassis = Obj("chassis", physics, typeof(Rigidbody2D), typeof(BoxCollider2D), typeof(CollisionTrigger), typeof(NetworkBody2D));
        cc.chassis = chassis.GetComponent<Rigidbody2D>();
        cc.chassis.mass = 100f;
        chassis.GetComponent<NetworkBody2D>().allowOwnershipTransfer = false;  // a car's body stays its player's
        chassis.GetComponent<BoxCollider2D>().size = new Vector2(2.2f, 0.8f);
        Obj("laneCollider", chassis.transform, typeof(CapsuleCollider2D)).GetComponent<CapsuleCollider2D>().size = new Vector2(2f, 0.6f);
        Obj("vehicleCollider", chassis.transform, typeof(PolygonCollider2D)).GetComponent<PolygonCollider2D>().points =
            new[] { new Vector2(-1.1f, -0.4f), new Vector2(1.1f, -0.4f), new Vector2(1.1f, 0.4f), new Vector2(-1.1f, 0.4f) };
        var head = Obj("headHit", chassis.transform, typeof(BoxCollider2D), typeof(CollisionTrigger));
        head.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        head.GetComponent<BoxCollider2D>().size = new Vector2(1.6f, 0.4f);
        cc.headHitTrigger = head.GetComponent<CollisionTrigger>();
        Rigidbody2D Wheel(string name, float x)
        {
            var wheel = Obj(name, physics, typeof(Rigidbody2D), typeof(CircleCollider2D));
            wheel.transform.localPosition = new Vector3(x, -0.5f, 0f);
            wheel.GetComponent<CircleCollider2D>().radius = 0.4f;
            var rb = wheel.GetComponent<Rigidbody2D>();
            rb.mass = 10f;
            var joint = chassis.AddComponent<WheelJoint2D>();
            joint.anchor = new Vector2(x, -0.5f);
            joint.connectedBody = rb;
            joint.useMotor = true;
            return rb;
        }
        cc.rearWheel = Wheel("rearWheel", -1f);
        cc.frontWheel = Wheel("frontWheel", 1f);
        foreach (var col in chassis.transform.parent.GetComponentsInChildren<Collider2D>(true))
        {
            col.gameObject.tag = "Player";
            col.gameObject.layer = Layer(col.name == "vehicleCollider" ? "VehicleFrontCollision" : "VehicleFront");
        }
        car.layer = Layer("VehicleFront");

        var model = Obj("model", car.transform, typeof(SyncTransform));
        model.GetComponent<SyncTransform>().target = chassis.transform;
        model.GetComponent<SyncTransform>().targetBody = cc.chassis;  // serialized by SyncTransform's edit-mode Start
        cc.model = model.transform;
        Obj("body", model.transform, typeof(MeshRenderer)).transform.localScale = new Vector3(3.6f, 1f, 1.8f);
        var roof = Obj("roof", model.transform, typeof(MeshRenderer)).transform;
        roof.localPosition = new Vector3(-0.3f, 0.9f, 0f);
        roof.localScale = new Vector3(1.6f, 0.6f, 1.6f);
        Obj("wheelRear", model.transform, typeof(MeshRenderer)).transform.localPosition = new Vector3(-1f, -0.5f, 0f);
        var turning = Obj("wheelFront", model.transform, typeof(MeshRenderer)).transform;
        turning.localPosition = new Vector3(1f, -0.5f, 0f);
        cc.turningWheels = new[] { turning };
        cc.turningWheelCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 0.3f), new Keyframe(1f, 0f));

        GameObject Arrow(string name)
        {
            var arrow = Obj(name, car.transform, typeof(PlayerArrow), typeof(MeshRenderer));
            var follow = arrow.GetComponent<PlayerArrow>();
            follow.targetXY = chassis.transform;
            follow.targetZ = model.transform;
            follow.offset = new Vector3(0f, 2f, 0f);
            return arrow;
        }
        cc.playerArrowFront = Arrow("playerArrowFront");
        cc.playerArrowBack = Arrow("playerArrowBack");
        cc.infoText = Obj("infoText", car.transform, typeof(TextMesh)).GetComponent<TextMesh>();
        cc.boostParticles = Particles("boostParticles", car.transform);
        cc.collisionParticles = Particles("collisionParticles", car.transform);
        cc.headHitParticles = Particles("headHitParticles", car.transform);
        cc.exhaustParticles = Particles("exhaustParticles", car.transform);
        cc.throwablePrefab = ThrownBomb();

        cc.eventBoostUse = Event("BoostUse");
        cc.eventChangeLane = Event("ChangeLane");
        cc.eventDriveDistanceMeters = Event("DriveDistanceMeters");
        cc.maxMotorTorque = 2000f; cc.maxBrakeTorque = 3000f; cc.maxIdleTorque = 200f;
        cc.maxSpeed = 18f; cc.maxAirSpeed = 200f; cc.maxAirControlTorque = 5f;
        cc.maxMotorTorqueBoost = 1000f; cc.maxSpeedBoost = 6f; cc.additionalBoostMultiplier = 0.5f; cc.speedBoostEndDistance = 5f;
        cc.manualBoostMax = 1f; cc.manualBoostPower = 3000f; cc.manualBoostGainSpeed = 0.25f;
        cc.manualBoostAdditionalGainForDistance = 0.02f; cc.manualBoostMaxAdditionalGainForDistance = 1f;
        cc.manualBoostVelocityMultiplier = AnimationCurve.Linear(0f, 1f, 30f, 0f);
        cc.autoBalanceCurve = cc.autoBalanceCurveAC = cc.autoBalanceCurveACBoosting = AnimationCurve.Linear(-1f, -1f, 1f, 1f);
        return car;
    }

    static GameObject ThrownBomb()
    {
        var bomb = Engine.CreatePrefab("ThrownBomb");
        bomb.AddComponent<Rigidbody2D>();
        bomb.AddComponent<CircleCollider2D>();
        bomb.AddComponent<Bomb>().explosionPrefab = Explosion();
        return bomb;
    }

    // The 3D car: CarController3D on the root; "body" (Rigidbody facing +x, wheel colliders on two
    // axles, "bumper" in front); "model" follows the body and holds the wheel models;
    // "playerOverlay/name" and "playerOverlay/arrow".
    static GameObject Car3D()
    {
        var car = Engine.CreatePrefab("jeep2");
        var cc = car.AddComponent<CarController3D>();
        car.AddComponent<CarControllerBase>();
        var body = Obj("body", car.transform, typeof(Rigidbody), typeof(BoxCollider), typeof(CollisionTrigger), typeof(NetworkBody));
        body.tag = "Player";
        body.layer = Layer("Chassis");
        body.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        body.GetComponent<BoxCollider>().size = new Vector3(1.6f, 1f, 2.2f);
        cc.body = body.GetComponent<Rigidbody>();
        cc.body.mass = 100f;
        body.GetComponent<NetworkBody>().allowOwnershipTransfer = false;
        cc.centerOfMass = Obj("centerOfMass", body.transform).transform;
        cc.centerOfMass.localPosition = new Vector3(0f, -0.3f, 0f);
        cc.centerOfMassFlipped = Obj("centerOfMassFlipped", body.transform).transform;
        cc.centerOfMassFlipped.localPosition = new Vector3(0f, 0.3f, 0f);
        var bumper = Obj("bumper", body.transform, typeof(Rigidbody), typeof(BoxCollider), typeof(CollisionEventSource));
        bumper.tag = "Player";
        bumper.layer = Layer("VehicleFront");
        bumper.transform.localPosition = new Vector3(0f, 0f, 1.2f);
        bumper.GetComponent<BoxCollider>().size = new Vector3(1.6f, 0.5f, 0.2f);
        cc.bumper = bumper.GetComponent<Rigidbody>();
        cc.bumper.mass = 10f;
        cc.bumperCenterOfMass = Obj("centerOfMass", bumper.transform).transform;

        var model = Obj("model", car.transform, typeof(SyncTransform));
        model.GetComponent<SyncTransform>().target = body.transform;
        cc.bodySyncTransform = model.GetComponent<SyncTransform>();
        Obj("chassisModel", model.transform, typeof(MeshRenderer)).transform.localScale = new Vector3(1.6f, 0.8f, 2.2f);
        CarController3D.Wheel Wheel(string name, float x, float z)
        {
            var wheel = Obj("collider" + name, body.transform, typeof(WheelCollider));
            wheel.transform.localPosition = new Vector3(x, -0.3f, z);
            var collider = wheel.GetComponent<WheelCollider>();
            collider.radius = 0.4f;
            return new CarController3D.Wheel { wheelCollider = collider, model = Obj("wheel" + name, model.transform, typeof(MeshRenderer)) };
        }
        cc.axles = new[]
        {
            new CarController3D.Axle { turn = 1f, wheels = new[] { Wheel("FL", -0.8f, 0.75f), Wheel("FR", 0.8f, 0.75f) } },
            new CarController3D.Axle { turn = 0f, wheels = new[] { Wheel("RL", -0.8f, -0.75f), Wheel("RR", 0.8f, -0.75f) } },
        };

        var overlay = Obj("playerOverlay", car.transform);
        overlay.transform.localPosition = new Vector3(0f, 2f, 0f);
        Obj("name", overlay.transform, typeof(TextMeshPro));
        Obj("arrow", overlay.transform, typeof(MeshRenderer));
        cc.boostParticles = Particles("boostParticles", car.transform);
        cc.exhaustParticles = Particles("exhaustParticles", car.transform);
        cc.collisionParticles = Particles("collisionParticles", car.transform);
        cc.engineSfx = Obj("engineSfx", car.transform, typeof(AudioSource)).GetComponent<AudioSource>();
        cc.boostSfx = Obj("boostSfx", car.transform, typeof(AudioSource)).GetComponent<AudioSource>();
        cc.localMotorSound = Clip("motorLocal");
        cc.guestMotorSound = Clip("motorGuest");
        Obj("listener", car.transform, typeof(AudioListener));

        cc.eventBoostUse = Event("BoostUse");
        cc.eventChangeLane = Event("ChangeLane");
        cc.maxSpeed = 20f; cc.motorTorque = 0.1f; cc.acceleration = 1f; cc.massMultiplier = 1f;
        cc.boostMax = 1f; cc.boostForceGround = 15f; cc.boostForceAir = 10f; cc.boostRechargeSpeed = 0.15f;
        cc.boostAdditionalGainForDistance = 0.02f; cc.boostMaxAdditionalGainForDistance = 1f;
        cc.boostVelocityMultiplier = AnimationCurve.Linear(0f, 1f, 30f, 0.2f);
        cc.perfectStartMin = 0.6f; cc.perfectStartMax = 0.8f; cc.perfectStartForce = 300f;
        return car;
    }
}
