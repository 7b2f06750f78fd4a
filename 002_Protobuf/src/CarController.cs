using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CarController : NetworkPlayer
{
	public const bool SHOW_LANE_INFO = false;
	public const bool SHOW_STUNNED_INFO = false;

#if UNITY_EDITOR
	public const bool ENABLE_CANNON = true;
#else
	public const bool ENABLE_CANNON = false;
#endif

#if UNITY_EDITOR
	public const bool ENABLE_STUN = true;
#else
	public const bool ENABLE_STUN = false;
#endif
	public ScriptableEvent eventBoostUse;
	public ScriptableEvent eventChangeLane;
	public ScriptableEvent eventDriveDistanceMeters;

	public float maxMotorTorqueBoost;
	public float additionalBoostMultiplier;
	public float maxSpeedBoost;
	public float speedBoostEndDistance;

	public float maxMotorTorque;
	public float maxBrakeTorque;
	public float maxSpeed;
	public float maxAirSpeed;
	public float maxAirControlTorque;
	public float maxIdleTorque;
	public float LANE_OFFSET = 4;
	[Range(0, 1)]
	public float wheelDrive = 0.5f;

	private PhysicsMaterial2D wheelMaterial;
	public bool swapDirectionWhenBraking;


	public GameObject centerOfMass;
	public Transform[] turningWheels;
	public AnimationCurve turningWheelCurve;
	
	private GameObject[] colliders;

	public ParticleSystem boostParticles;
	public TextMesh infoText;
	
	public ParticleSystem collisionParticles;
	public ParticleSystem headHitParticles;
	public ParticleSystem exhaustParticles;

	public Rigidbody2D chassis;
	public Rigidbody2D rearWheel;
	public Rigidbody2D frontWheel;
	private WheelJoint2D[] wheels;

	private Collider2D[] laneColliders;
	private Collider2D[] vehicleCollider;

	private float airTime;

	public CollisionTrigger headHitTrigger;
	public GameObject throwablePrefab;
	public GameObject cannonBallPrefab;
	public GameObject currentThrowable;

	public class LaneSwitchCollisionEvent
	{
		public byte targetPlayerId { get; set; }
	}

	private enum Control {
		MoveLeft = 1 << 0,
		MoveRight = 1 << 1,
		ChangeLane = 1 << 3,
		OnBackLane = 1 << 4,
		ToBackLane = 1 << 5,
		ToFrontLane = 1 << 6,
		Boosting = 1 << 7
	}

	public float grip {
		get {
			return this.wheelMaterial.friction;
		}

		set {
			wheelMaterial.friction = value;
		}
	}

	public Transform model;
	public GameObject playerArrowFront;
	public GameObject playerArrowBack;
	public Track.Lane lane;

	private bool changingLane;
	private float changeLaneTimer;
	private RacingGameMode racingGame;
	private Track track;
	private int racePosition;
	private float boostAmount;
	private float boostDisabledTimer;
	private bool isAI;
	private bool inAir;
	private float throwCooldown;
	private float stunnedTimer;
	private float dir = 1;

	public int RacePosition {
		get {
			return racePosition;
		}

		set {
			racePosition = value;
		}
	}

	public Vector2 position {
		get {
			return chassis.position;
		}
	}

	private void UpdateCarParts() {
		wheels = GetComponentsInChildren<WheelJoint2D>();
		chassis = transform.Find("physics/chassis").GetComponent<Rigidbody2D>();
		rearWheel = transform.Find("physics/rearWheel").GetComponent<Rigidbody2D>();
		frontWheel = transform.Find("physics/frontWheel").GetComponent<Rigidbody2D>();
		colliders = GetComponentsInChildren<Collider2D>().Select(v => v.gameObject).ToArray();

		wheelMaterial = new PhysicsMaterial2D();
		foreach (WheelJoint2D joint in wheels)
		{
			if(joint.connectedBody.sharedMaterial!=null){
				wheelMaterial.friction = joint.connectedBody.sharedMaterial.friction;
				wheelMaterial.bounciness = joint.connectedBody.sharedMaterial.bounciness;
			}
			joint.connectedBody.sharedMaterial = wheelMaterial;
		}

		turningWheelStartRotations = new float[turningWheels.Length];
		for(int i=0; i<turningWheels.Length; i++){
			turningWheelStartRotations[i] = turningWheels[i].localRotation.eulerAngles.y;
		}

		foreach(var rb in GetComponentsInChildren<Rigidbody2D>()){
			rb.interpolation = RigidbodyInterpolation2D.Interpolate;
		}

		if(centerOfMass!=null){
			chassis.centerOfMass = new Vector2(centerOfMass.transform.localPosition.x, centerOfMass.transform.localPosition.y);
		}
		
	}

	public void Awake() {
		racingGame = GameObject.Find("GameMode")?.GetComponent<RacingGameMode>();
		track = GameObject.Find("Track")?.GetComponent<Track>();

		laneColliders = chassis.transform.Find("laneCollider").GetComponents<CapsuleCollider2D>();
		vehicleCollider = chassis.transform.Find("vehicleCollider").GetComponents<PolygonCollider2D>();
		UpdateCarParts();
		
		if(racingGame != null){
			racingGame.stateChanged += OnGameStateChanged;
		}
	}


	private void OnGameStateChanged(RacingGameMode.State state){
		if(state == RacingGameMode.State.COUNTDOWN || state == RacingGameMode.State.RACE){
			if(IsLocalPlayer){
				Camera.main.GetComponent<CameraController>().target = gameObject;
			}
		}
		if(state == RacingGameMode.State.RACE){
			manualBoostMask = GameObject.Find("BoostFill").GetComponent<Image>();
			exhaustParticles.Play();
			SetPhysicsLane(lane, true);
		}
	}

	private void PlayParticlesAtPosition(ParticleSystem particles, Vector3 particlePos){
		if(particles != null && particles.isPlaying != true){
			Vector3 pos = particles.transform.position;
			pos.x = particlePos.x;
			pos.y = particlePos.y;
			particles.transform.position = pos;
			particles.Play();
		}
	}

	public void Start()
	{
		spawnPosition = position;
		LANE_OFFSET *= GameInfo.Instance.laneWidth;

		if (!IsLocalPlayer) {
			playerArrowFront.SetActive(false);
			playerArrowBack.SetActive(false);
		}


		chassis.GetComponent<CollisionTrigger>().collisionEvent2D += (collision) => {
			if(collision.contacts.Length>0){
				if(collision.relativeVelocity.sqrMagnitude > 4){
					PlayParticlesAtPosition(collisionParticles, collision.contacts[0].point);
				}
			}
		};

		headHitTrigger.collisionEvent2D += (collision) => {
			if(collision.gameObject.tag == "Player"){
				CarController collidedPlayer = collision.collider.GetComponentInParent<CarController>();
				if(collidedPlayer != null && collidedPlayer!=this && !headHitParticles.isPlaying){
					collidedPlayer.chassis.AddForce(300 * collidedPlayer.transform.right * collidedPlayer.chassis.mass);
					if(collision.contacts.Length>0){
						PlayParticlesAtPosition(collisionParticles, collision.contacts[0].point);
						headHitParticles.Play();
					}
				}
			}
		};

		Network.SubscribePacket<LaneSwitchCollisionEvent>(OnReceiveLaneSwitchCollisionEvent);
	}


	void OnDestroy() {
		if(wheels != null){
			foreach(var wheel in wheels){
				if(wheel != null){
					var motor = wheel.motor;
					motor.motorSpeed = 0;
					wheel.motor = motor;

					wheel.useMotor = true;
				}
			}
		}

		foreach(var ps in GetComponentsInChildren<ParticleSystem>()){
			ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
		}

		if(playerArrowFront!=null){
			Destroy(playerArrowFront);
		}
		if(playerArrowBack!=null){
			Destroy(playerArrowBack);
		}

		Network.UnsubscribePacket<LaneSwitchCollisionEvent>(OnReceiveLaneSwitchCollisionEvent);

		if(racingGame != null){
			racingGame.stateChanged -= OnGameStateChanged;
		}
	}

	public void OnRaceEnded(){
		if(chassis != null){
			eventDriveDistanceMeters?.Invoke(Mathf.FloorToInt(Mathf.Abs(spawnPosition.x - chassis.position.x)));
		}
	}

	public Vector2 Rotate(Vector2 v, float angle) {
		return new Vector2(v.x * Mathf.Cos(angle) - v.y * Mathf.Sin(angle), v.x * Mathf.Sin(angle) + v.y * Mathf.Cos(angle));
	}

	private bool AllowLaneChange { get { return chassis.constraints == RigidbodyConstraints2D.None;}}
	private bool AllowBoost { get { return chassis.constraints == RigidbodyConstraints2D.None;}}

	public void StartLaneChangeIfNeeded(Track.Lane targetLane){
		if(lane != targetLane){
			if(laneSwitchCoroutineActive){
				if(laneSwitchTargetLane != targetLane){
					SetLane(targetLane, true);
				}
			}else{
				SetLane(targetLane, true);
			}
		}
	}

	private bool accelerating = false;
	private bool braking = false;

	private float rearWheelChassisTerrainTimer;
	private Renderer playerRenderer;

	public Renderer Renderer{
		get{
			if(playerRenderer==null){
				playerRenderer = gameObject.GetComponentInChildren<Renderer>();
			}
			return playerRenderer;
		}
	}

	public void FixedUpdate() {
		if (chassis == null) { return; }


		accelerating = false;
		braking = false;
		float steer = 0;
		if (GetControl<Control>(Control.MoveRight)) {
			steer = 1;
			accelerating = true;
		}
		if (GetControl<Control>(Control.MoveLeft)) {
			steer = -1;
			braking = true;
		}

		if (!changingLane && GetControl<Control>(Control.ChangeLane) && AllowLaneChange) {
			if (laneSwitchCoroutineActive == false || IsLocalPlayer) {
				GameObject obstacle;
				if (track.IsLaneBlocked(lane, laneColliders, out obstacle)) {
					if(!laneSwitchCoroutineActive){
					changingLane = true;
					changeLaneTimer = 0;
					float openLaneZ;
					if (obstacle.layer == track.vehicleBackLayer || obstacle.layer == track.vehicleFrontLayer) {
						openLaneZ = (lane == Track.Lane.BackLane ? 0.25f : 0.75f) * LANE_OFFSET;
					} else {
						openLaneZ = (lane == Track.Lane.BackLane ? 0.75f : 0.25f) * LANE_OFFSET;
					}

					StartCoroutine( ChangeLaneCoroutine(lane, GetOtherLane(lane), model, openLaneZ, 1, true, true) );
					}
				} else {
					changingLane = true;
					changeLaneTimer = 0;
					if (IsLocalPlayer) eventChangeLane?.Invoke();
					if (lane == Track.Lane.BackLane) {
						SetLane(Track.Lane.FrontLane, true);
					} else {
						SetLane(Track.Lane.BackLane, true);
					}
				}
			}
		}

		if(!IsLocalPlayer && AllowLaneChange){
			if(GetControl<Control>(Control.ToBackLane)){
				StartLaneChangeIfNeeded(Track.Lane.BackLane);
			}
			if(GetControl<Control>(Control.ToFrontLane)){
				StartLaneChangeIfNeeded(Track.Lane.FrontLane);
			}
			if(GetControl<Control>(Control.OnBackLane)){
				if(lane != Track.Lane.BackLane){
					if(!changingLane && !laneSwitchCoroutineActive){
						SetLane(Track.Lane.BackLane, false);
					}
				}
			}else{
				if(lane != Track.Lane.FrontLane){
					if(!changingLane && !laneSwitchCoroutineActive){
						SetLane(Track.Lane.FrontLane, false);
					}
				}
			}
		}

		infoText.gameObject.SetActive(false);
		inAir = true;
		foreach (WheelJoint2D wheel in wheels){
			inAir = inAir && !wheel.connectedBody.IsTouchingLayers();
		}

		bool idle = false;
		Vector2 relativeVelocity = chassis.GetVector(chassis.velocity);

		if (accelerating && braking) {
			steer = 0;
			idle = true;
		}

		foreach(var wheel in wheels){
			if(wheel == null){
				steer = 0;
				idle = false;
			}
		}

		float maxSpeedWithBoost = maxSpeed+boostAmount*maxSpeedBoost;
		float maxMotorTorqueWithBoost = maxMotorTorque+boostAmount*maxMotorTorqueBoost;


		
		int wheelIndex = 0;
 		foreach (WheelJoint2D wheel in wheels)
		{
			if(wheel == null) continue;

			float wheelPosition = wheels.Length>0 ? (float)wheelIndex/(wheels.Length-1) : 0;
			float rearWheelCoefficient = (1-wheelDrive)*(1-wheelPosition) + wheelDrive*wheelPosition;
			wheelIndex++;

			wheel.useMotor = true;
			if (wheel.useMotor)
			{
				var wheelTurningSpeedPerMinute = Mathf.Abs(wheel.connectedBody.angularVelocity/360) ;
				var wheelCircumference = wheel.connectedBody.GetComponent<CircleCollider2D>().radius *2 * Mathf.PI;
				var relativeTurningSpeed = wheelTurningSpeedPerMinute * wheelCircumference;

				var motor = wheel.motor;
				if (idle) {
					motor.maxMotorTorque = maxBrakeTorque ;
					motor.motorSpeed = 0;
				} else if (Mathf.Abs(steer) < 0.1f){
					var decel = (0.3f + 0.7f * Mathf.Min(relativeTurningSpeed/maxSpeedWithBoost, 1.0f));
					motor.maxMotorTorque = maxIdleTorque * decel;
					motor.motorSpeed = 0;
				}else{
					var motorStrength = rearWheelCoefficient * (1-Mathf.Min(relativeTurningSpeed/maxSpeedWithBoost, 1.0f));

					if(relativeTurningSpeed>maxSpeedWithBoost) {
						motor.maxMotorTorque = maxIdleTorque;
					}else{
						motor.maxMotorTorque = maxMotorTorqueWithBoost * motorStrength;
					}
					motor.motorSpeed = -steer * 360.0f * maxSpeedWithBoost  / wheelCircumference;

				}
				if (inAir) {
					motor.maxMotorTorque = 0; }
				wheel.motor = motor;
			}
		}


		if (inAir) {
			airTime += Time.fixedDeltaTime;
			if (Mathf.Abs(steer) > 0.01f) {
				float airSpeedMultiplication = 1 - Mathf.Clamp01(chassis.angularVelocity/(steer*maxAirSpeed));
				float torque = steer * chassis.inertia * maxAirControlTorque * airSpeedMultiplication;

				if(GetControl<Control>(Control.Boosting)){
					var currAngle = Mathf.DeltaAngle(chassis.rotation, autoBalanceTargetAngleAC);
					var evalFactorAC = autoBalanceCurveACBoosting.Evaluate(currAngle/180.0f);
					torque *= evalFactorAC;
				}
				else
				{
					var currAngle = Mathf.DeltaAngle(chassis.rotation, autoBalanceTargetAngleAC);

					var evalFactorAC = autoBalanceCurveAC.Evaluate(currAngle/180.0f);

					torque *= evalFactorAC;
				}
				
				chassis.AddTorque(torque, ForceMode2D.Force);
			}

			chassis.angularDrag = isAI ? 5 : 0.2f;
		} else {
			airTime = 0;
			chassis.angularDrag = 0;
		}


		/* Manage swapping direction if enabled */
		if (!inAir && swapDirectionWhenBraking) {
			var reverseSpeedBarrier = -3.1f;
			if (dir > 0 && steer < -0.1f && relativeVelocity.x < -reverseSpeedBarrier) {
				dir = -1;
				foreach (var ps in GetComponentsInChildren<ParticleSystem>()) {
					ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
				}
				transform.localScale = new Vector3(-1, 1, 1);
				foreach (var ps in GetComponentsInChildren<ParticleSystem>()) {
					ps.Play();
				}
			} else if (dir < 0 && steer > 0.1f && relativeVelocity.x > reverseSpeedBarrier) {
				dir = 1;
				foreach (var ps in GetComponentsInChildren<ParticleSystem>()) {
					ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
				}
				transform.localScale = new Vector3(1, 1, 1);
				foreach (var ps in GetComponentsInChildren<ParticleSystem>()) {
					ps.Play();
				}
			}
		}

		if (changingLane) {
			changeLaneTimer += Time.fixedDeltaTime;
			if (changeLaneTimer >= 0.05f) {
				changingLane = false;
				changeLaneTimer = 0;
			}
		}

		if (throwCooldown > 0) {
			throwCooldown -= Time.fixedDeltaTime;
		}

		if (stunnedTimer > 0) {
			stunnedTimer -= Time.fixedDeltaTime;
		}

		UpdateManualBoost();
	}


	private float manualBoostAmount = 1;
	public Image manualBoostMask;

	public float manualBoostMax;
	public float manualBoostPower;
	public float manualBoostGainSpeed;
	
	public float manualBoostAdditionalGainForDistance;
	public float manualBoostMaxAdditionalGainForDistance;

	public AnimationCurve manualBoostVelocityMultiplier;

	public float autoBalanceTargetAngle;
	public AnimationCurve autoBalanceCurve;
	public float autoBalanceTargetAngleAC;
	public AnimationCurve autoBalanceCurveAC;
	public AnimationCurve autoBalanceCurveACBoosting;
	
	private Vector2 spawnPosition;
	private bool manualBoostActive = false;

	private void UpdateManualBoost(){

		boostAmount = 0;
		if (boostDisabledTimer > 0) boostDisabledTimer -= Time.fixedDeltaTime;

		if(AllowBoost){
			if (GetControl<Control>(Control.Boosting) && boostDisabledTimer <= 0) {
				if ((manualBoostAmount > 0.1f) || (manualBoostAmount > 0 && manualBoostActive)) {

					if (IsLocalPlayer&&!manualBoostActive){
						eventBoostUse?.Invoke();
					}
					manualBoostAmount -= Time.fixedDeltaTime;
					manualBoostActive = true;

					boostAmount = 1;
					var boostPower = manualBoostVelocityMultiplier.Evaluate(chassis.velocity.magnitude);
					chassis.AddForce(manualBoostPower * chassis.transform.right * boostPower);
				}else{
					manualBoostActive = false;
				}
			}else{
				// Released (or disabled by a hit): the next press is a new boost, and the particles stop.
				manualBoostActive = false;
			}

			var distanceFactor = Mathf.Min(manualBoostMaxAdditionalGainForDistance,manualBoostAdditionalGainForDistance*(racingGame != null ? racingGame.GetDistanceToLeadingPlayer(position) : 0));
			var boostGainFactor = 1 + distanceFactor;
			manualBoostAmount = Mathf.Min(manualBoostAmount + Time.fixedDeltaTime * manualBoostGainSpeed * boostGainFactor, manualBoostMax);
		}

		

		if(IsLocalPlayer && manualBoostMask!=null){
			manualBoostMask.fillAmount = manualBoostAmount / manualBoostMax;
		}

		if(manualBoostActive){
			if(boostParticles.isStopped){
				boostParticles.Play();
			}

			var main = boostParticles.main;
			main.startLifetime = 0.3f*boostAmount ;
		}else{
			if (boostParticles.isPlaying){
				boostParticles.Stop();
			}
		}
	}

	private uint HandleInputAt(Vector2 position, TouchPhase phase){
		uint controls = 0;
		if (racingGame == null) return controls;
		var buttonAtTouchPosition = racingGame.GetClosestButton(position);

		if(buttonAtTouchPosition == racingGame.brakePedalNormal){
			controls |= (uint)Control.MoveLeft;
		}

		if(buttonAtTouchPosition == racingGame.gasPedalNormal){
			controls |= (uint)Control.MoveRight;
		}

		if(buttonAtTouchPosition == racingGame.laneButton && phase == TouchPhase.Began){
			controls |= (uint)Control.ChangeLane;
		}

		if(buttonAtTouchPosition == racingGame.boostButton){
			controls |= (uint)Control.Boosting;
		}

		if(buttonAtTouchPosition == racingGame.boostButton && racingGame.GetGameState() == RacingGameMode.State.LOBBY){
			racingGame.matchmakeTimeout = 0;
		}

		return controls;
	}


	public void EnableAI(byte playerId) {
		owner = playerId;
		isAI = true;
	}

	public bool IsAI(){
		return isAI;
	}


	public override void Update() {
		if (IsLocalPlayer) {
			uint inputs = 0;

			foreach(Touch touch in Input.touches){
				if(touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled){
					continue;
				}
				inputs |= HandleInputAt(touch.position, touch.phase);
			}

			SetControl(Control.MoveLeft, !((inputs & (uint)Control.MoveLeft)==0) );
			SetControl(Control.MoveRight, (inputs & (uint)Control.MoveRight)!=0 && !GetControl<Control>(Control.MoveLeft) );
			SetControl(Control.ChangeLane, !((inputs & (uint)Control.ChangeLane)==0) );
			SetControl(Control.Boosting, !((inputs & (uint)Control.Boosting)==0) );
			if (inAir) {
				if( (controls & (uint)Control.Boosting) != 0 ){
					controls |= (uint)Control.MoveRight;
				}else{
					var currAngle = Mathf.DeltaAngle(chassis.rotation, autoBalanceTargetAngleAC);
					if (currAngle < 0)
					{
						controls |= (uint)Control.MoveLeft;
					}
					else
					{
						controls |= (uint)Control.MoveRight;

					}
				}
			} else {
				if(!frontWheel.IsTouchingLayers() && rearWheel.IsTouchingLayers() && chassis.IsTouchingLayers()){
					rearWheelChassisTerrainTimer += Time.deltaTime;
				}else{
					rearWheelChassisTerrainTimer = 0; 
				}

				if(rearWheelChassisTerrainTimer>0.1f)
				{
					controls |= (uint)Control.MoveLeft;
				}
				else
				{
					controls |= (uint)Control.MoveRight;
				}
			}
		} else if (isAI) {
			controls = 0;
			if (inAir) {
				float rot = Mathf.Sin(0.01745329f * chassis.rotation);
				if (Mathf.Abs(rot) > 0.3f) {
					if (rot > 0)
						controls |= (uint)Control.MoveLeft;
					else
						controls |= (uint)Control.MoveRight;
				}
			} else {
				controls |= (uint)Control.MoveRight;
			}

			if (Random.Range(0.0f, 1.0f) < 0.01f) {
				controls |= (uint)Control.ChangeLane;
			}
			
			if ((currentThrowable != null && Random.Range(0.0f, 1.0f) < 0.005f) || manualBoostActive || Random.Range(0.0f, 1.0f) < 0.01f) {
				manualBoostActive = true;
				controls |= (uint)Control.Boosting;
			}
		}

		if (IsLocalPlayer || isAI) {
			SetControl(Control.OnBackLane, lane == Track.Lane.BackLane);
			SetControl(Control.ToBackLane, laneSwitchCoroutineActive && laneSwitchCoroutineInterruptable && laneSwitchTargetLane==Track.Lane.BackLane);
			SetControl(Control.ToFrontLane, laneSwitchCoroutineActive && laneSwitchCoroutineInterruptable && laneSwitchTargetLane==Track.Lane.FrontLane);
		}

		if (IsLocalPlayer) {
			UpdateFloaters();
		}

		base.Update();
	}

	// The car can be flipped up by pushing itself up with its wheels
	private void Jump() {
		chassis.AddForce(new Vector2(100, 400));
		foreach (WheelJoint2D wheel in wheels) {
			wheel.connectedBody.AddForce(new Vector3(0, -400));
		}
	}

	public void SetPhysicsLane(Track.Lane lane, bool force = false) {
		if (!force && this.lane == lane) return;
		LayerMask laneLayerMask;
		LayerMask vehicleCollisionLayer;
		if(racingGame != null && racingGame.GetGameState() == RacingGameMode.State.LOBBY){
			laneLayerMask = track.vehicleNoCollisionLayer;
			vehicleCollisionLayer = track.vehicleNoCollisionLayer;
		}else{
			if (lane == Track.Lane.BackLane) {
				laneLayerMask = track.vehicleBackLayer;
				vehicleCollisionLayer = track.vehicleBackCollisionLayer;
			} else {
				laneLayerMask = track.vehicleFrontLayer;
				vehicleCollisionLayer = track.vehicleFrontCollisionLayer;
			}
		}
		this.lane = lane;

		if(colliders== null) return;
		gameObject.layer = laneLayerMask;
		foreach(var col in colliders){
			col.layer = laneLayerMask; 
		}
		foreach(var col in vehicleCollider){
			col.gameObject.layer = vehicleCollisionLayer; 
		}

		headHitTrigger.gameObject.layer = laneLayerMask;
	}

	public void SetLane(Track.Lane lane, bool smooth) {
		float laneOffset = lane == Track.Lane.BackLane ? LANE_OFFSET : 0;
		if (smooth) {
			if (laneSwitchCoroutineActive && laneSwitchCoroutine != null) {
				if(laneSwitchCoroutineInterruptable){
					StopCoroutine(laneSwitchCoroutine);
					laneSwitchCoroutineActive = false;
				}else{
					return;
				}
			}

			laneSwitchCoroutine = StartCoroutine(ChangeLaneCoroutine(this.lane, lane, model, laneOffset, 1, false, false));
			SetPhysicsLane(lane);
		} else {
			model.localPosition = new Vector3(model.localPosition.x, model.localPosition.y, laneOffset);
			SetPhysicsLane(lane);
		}
	}

	private float[] turningWheelStartRotations;

	Track.Lane laneSwitchTargetLane = Track.Lane.BackLane;
	bool laneSwitchCoroutineActive = false;
	bool laneSwitchCoroutineInterruptable = true;
	Coroutine laneSwitchCoroutine;

	private IEnumerator ChangeLaneCoroutine(Track.Lane originalLane, Track.Lane targetLane, Transform t, float endZ, float speed, bool returnAfter, bool laneBlocked) {
		laneSwitchCoroutineActive = true;
		laneSwitchTargetLane = targetLane;
		if (returnAfter) {
			laneSwitchCoroutineInterruptable = false;
		}

		float startZ = t.localPosition.z;
		Vector3 newPosition = new Vector3();

		int direction = endZ > 2 ? 1 : -1;
		bool airSwitch = airTime > 0.15f;
		int startDirection = 1;
		if (chassis.velocity.x < 0) {
			direction = direction * -1;
			startDirection = -1;
		}


		for (float phase = 0; phase < 1; ) {
			phase += speed * Time.deltaTime;
			float rad = phase * Mathf.PI;
			float s = Mathf.Sin(rad);
			float s2 = Mathf.Sin(rad * 0.5f);
			float wheelRotation = 3 * turningWheelCurve.Evaluate(phase);
			float turnCoeff = laneBlocked ? 0.4f : 1f;
			if (airSwitch) {
				t.localRotation = Quaternion.Euler(Mathf.LerpAngle(t.localRotation.eulerAngles.x, 20 * direction * s, 0.2f), Mathf.LerpAngle(t.localRotation.eulerAngles.y, -20 * direction * s, 0.5f), 0);
			} else {
				t.localRotation = Quaternion.Euler(0, Mathf.LerpAngle(t.localRotation.eulerAngles.y, -20 * direction * s * turnCoeff, 0.5f), 0);
			}

			newPosition.Set(t.localPosition.x, t.localPosition.y, Mathf.Lerp(startZ, endZ, s2));
			for (int i = 0; i < turningWheels.Length; i++) {
				turningWheels[i].localRotation = Quaternion.Euler(0, turningWheelStartRotations[i] - 40 * direction * wheelRotation * startDirection * turnCoeff, 0);
			}
			t.localPosition = newPosition;

			yield return null;
		}

		t.localPosition = new Vector3(t.localPosition.x, t.localPosition.y, endZ);
		t.localRotation = Quaternion.Euler(0, 0, 0);

		for (int i = 0; i < turningWheels.Length; i++) {
			turningWheels[i].localRotation = Quaternion.Euler(0, turningWheelStartRotations[i], 0);
		}

		if (returnAfter) {
			GameObject obstacle;
			if (track.IsLaneBlocked(lane, laneColliders, out obstacle)) {
				CarController cc = obstacle.GetComponentInParent<CarController>();
				if (cc != null) {
					if(racingGame.isBotMatch){
						cc.OnReceiveLaneSwitchCollisionEvent(new LaneSwitchCollisionEvent() { targetPlayerId = cc.PlayerId}, LiteNetLib.DeliveryMethod.ReliableSequenced);
					}else{
						Network.Send(new LaneSwitchCollisionEvent() { targetPlayerId = cc.PlayerId}, LiteNetLib.DeliveryMethod.ReliableSequenced);
					}
					manualBoostAmount = Mathf.Min(manualBoostAmount + 0.1f, manualBoostMax);
				}
			}
			
			PlayParticlesAtPosition(collisionParticles, position);
			StartCoroutine(ChangeLaneCoroutine(originalLane, targetLane, t, startZ, speed, false, laneBlocked));
		} else {
			laneSwitchCoroutineActive = false;
			laneSwitchCoroutineInterruptable = true;
		}
	}

	private void UpdateBoost(){
		if(boostAmount>0){
			if(accelerating){
				boostAmount -= Mathf.Max(0, 0.5f*Time.fixedDeltaTime);
			}else{
				boostAmount -= Mathf.Max(0, 2*Time.fixedDeltaTime);
			}
		}else{
			boostAmount = 0;
		}

		if(boostDisabledTimer>0){
			boostDisabledTimer -= Time.fixedDeltaTime;
			boostAmount = 0;
		}else{
			if(RacePosition>0 && accelerating){
				var playersInFront = racingGame.GetPlayersInFrontByDistance(position, RacePosition, speedBoostEndDistance);
				if(playersInFront.Length>0){
					boostAmount = 1;
					boostAmount += additionalBoostMultiplier * (playersInFront.Length-1);
				}
			}
		}

		if(boostAmount>0){
			if(boostParticles.isStopped){
				boostParticles.Play();
			}

			var main = boostParticles.main;
			main.startLifetime = 0.3f*boostAmount ;
		}else{
			if (boostParticles.isPlaying){
				boostParticles.Stop();
			}
		}
	}

	private void UpdateFloaters() {
		if (lane == Track.Lane.FrontLane) {
			playerArrowFront.SetActive(true);
			playerArrowBack.SetActive(false);
		} else {
			playerArrowFront.SetActive(false);
			playerArrowBack.SetActive(true);
		}
	}

	public void OnCollected(GameObject item) {
		if (IsLocalPlayer) {
			racingGame.itemButton.SetActive(true);
		}
		currentThrowable = item;
	}

	private void ShootCannon() {
		GameObject ball = GameObject.Instantiate(cannonBallPrefab, transform.position + 2 * transform.right + transform.up, Quaternion.identity);
		ball.GetComponent<Rigidbody2D>().AddForce(2000 * transform.right + 600 * transform.up);
		ball.GetComponent<Rigidbody2D>().AddTorque(Random.Range(-200f, 200f));

		if (lane == Track.Lane.BackLane) {
			ball.layer = LayerMask.NameToLayer("ObjectBack");
			ball.transform.position = ball.transform.position + new Vector3(0, 0, LANE_OFFSET);
		} else {
			ball.layer = LayerMask.NameToLayer("ObjectFront");
		}
	}

	private void ThrowItem(GameObject item) {
		GameObject goItemThrown = GameObject.Instantiate(item, transform.position + 2 * transform.right + transform.up, Quaternion.identity);
		goItemThrown.GetComponent<Rigidbody2D>().AddForce(2000 * transform.right + 600 * transform.up);
		goItemThrown.GetComponent<Rigidbody2D>().AddTorque(Random.Range(-200f, 200f));

		if (lane == Track.Lane.BackLane) {
			goItemThrown.layer = LayerMask.NameToLayer("ObjectBack");
			goItemThrown.transform.position = goItemThrown.transform.position + new Vector3(0, 0, LANE_OFFSET);
		} else {
			goItemThrown.layer = LayerMask.NameToLayer("ObjectFront");
		}

		if (IsLocalPlayer) {
			racingGame.itemButton.SetActive(false);
		}

		currentThrowable = null;
	}

	private Track.Lane GetOtherLane(Track.Lane lane) {
		if (lane == Track.Lane.BackLane) {
			return Track.Lane.FrontLane;
		} else {
			return Track.Lane.BackLane;
		}
	}

	void OnReceiveLaneSwitchCollisionEvent(object packetObj, LiteNetLib.DeliveryMethod deliveryMethod) {
		LaneSwitchCollisionEvent lse = (LaneSwitchCollisionEvent)packetObj;

		if (lse.targetPlayerId == this.PlayerId) {
			chassis.AddForce(new Vector2(0, 350*chassis.mass));
			chassis.AddForce( -30*chassis.velocity*chassis.mass);
			boostDisabledTimer = 2f;
		}
	}
}
