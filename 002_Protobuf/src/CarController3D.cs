/*
 * Drives a networked two-lane racing car on top of Unity WheelColliders and a Rigidbody, and keeps
 * its wheel models, sounds and particles in step. Update reads keyboard, touch or random AI input
 * into control flags, and FixedUpdate turns those flags into motor torque, steering, lane-change
 * forces, boost and self-righting torques. A lane switch only moves targetLane and targetZ; later
 * physics steps push the body toward targetZ along z. Lane changes also arrive as ChangeLaneEvent
 * packets, which force the lane of the car whose PlayerId matches. Start must run before
 * FixedUpdate, because it finds the Track and RacingGameMode objects and sets the starting lane.
 */
using UnityEngine;
using LiteNetLib.Utils;
using LiteNetLib;
using System;
using TMPro;

[ExecuteInEditMode]
public class CarController3D : NetworkPlayer
{
    /// <summary>
    /// Network packet that moves one player to a lane; playerId selects the car, and toFrontLane
    /// picks the front lane when true and the back lane when false.
    /// </summary>
    public class ChangeLaneEvent
    {
        public byte playerId { get; set; }
        public bool toFrontLane { get; set; }
    }

    public Rigidbody body;
    public SyncTransform bodySyncTransform;
    public Transform centerOfMass;
    public Transform centerOfMassFlipped;
    /// <summary>
    /// Chooses which center-of-mass anchor the body uses; FixedUpdate flips it with hysteresis at
    /// up.y -0.2 and +0.2.
    /// </summary>
    bool isUpsideDown = false;
    public Rigidbody bumper;
    public Transform bumperCenterOfMass;
    public ParticleSystem collisionParticles;
    [Header("General")]
    public bool enableLaneSwitching = true;
    public bool autoAccelerate = true;
    public float downforce = 0f;

    public float perfectStartMin;
    public float perfectStartMax;
    public float perfectStartForce;

    [Header("Wheels")]
    public Axle[] axles;
    [System.Serializable]
    public class Wheel
    {
        public WheelCollider wheelCollider;
        public GameObject model;
        [NonSerialized]
        public float groundTime = 0f;
        [NonSerialized]
        public Vector3 localPosition;
    }
    [System.Serializable]
    public class Axle
    {
        public Wheel[] wheels;
        /// <summary>
        /// Multiplier applied to the shared steering angle for every wheel on this axle; 0 makes
        /// the axle unsteered.
        /// </summary>
        public float turn = 0f;
    }

    private Track track;
    private Track.Lane targetLane;
    /// <summary>
    /// World z the lane-switch force steers the body toward; it is set together with targetLane.
    /// </summary>
    private float targetZ = 0;
    RacingGameMode racingGame;

    bool manualBoostActive = false;
    float boostTimer = 0f;
    [Header("Boost")]
    public float boostMax;
    float currentBoostMax;
    public float boostForceGround;
    public float boostForceAir;
    public float boostRechargeSpeed;
    public float boostAdditionalGainForDistance;
    public float boostMaxAdditionalGainForDistance;
    public AnimationCurve boostVelocityMultiplier;
    bool continuousBoost;
    public ScriptableEvent eventBoostUse;

    /// <summary>
    /// Boost charge as a fraction of the current cap, so a full tank reads 1 and half a tank 0.5.
    /// </summary>
    public float BoostAmount
    {
        get 
        {
            return manualBoostAmount / currentBoostMax;
        }
    }

    public ParticleSystem boostParticles;
    public ParticleSystem exhaustParticles;
    public AudioSource engineSfx;
    public AudioSource boostSfx;
    public AudioClip localMotorSound;
    public AudioClip guestMotorSound;
    public ScriptableEvent eventChangeLane;

    [Header("Suspension")]
    [Range(0.1f, 20.0f)]
    [Tooltip("Natural frequency of the suspension springs. Describes bounciness of the suspension.")]
    public float naturalFrequency = 10.0f;
    [Range(0.0f, 3.0f)]
    [Tooltip("Damping ratio of the suspension springs. Describes how fast the spring returns back after a bounce. ")]
    public float dampingRatio = 0.8f;
    [Range(-1.0f, 1.0f)]
    [Tooltip("The distance along the Y axis the suspension forces application point is offset below the center of mass")]
    public float forceShift = 0.03f;
    [Tooltip("Adjust the length of the suspension springs according to the natural frequency and damping ratio. When off, can cause unrealistic suspension bounce.")]
    public bool setSuspensionDistance = true;

    /// <summary>
    /// Bit flags kept in the base player's control state; the code reads and writes them with
    /// GetControl, SetControl and HandleCommand.
    /// </summary>
    [Flags]
    public enum Control
    {
        TurnLeft = 1,
        TurnRight = 2,
        Accelerate = 4,
        Decelerate = 8,
        SwitchLane = 16,
        Boost = 32,
    }

    [Header("Parameters")]
    public float maxSpeed = 20f;
    public float turnSpeed = 25f;
    public float maxTurnSpeed = 25f;
    public float laneSwitchSpeed = 1f;
    public float motorTorque = 0.1f;
    public float acceleration = 1.0f;
    public float massMultiplier = 1f;
    public float emissions = 1f;
    float timeSinceCollision = 0;
    float airTime = 0f;
    float groundTime = 0f;
    float turnTimer = 0f;
    [NonSerialized]
    public bool isAI = false;


    /// <summary>
    /// With a track, the lane comes from the nearer lane z. For example, if BackLaneZ were 4 and
    /// FrontLaneZ 0, a car at z 1 is 3 from the back lane and 1 from the front lane, so it reads as
    /// FrontLane.
    /// </summary>
    public Track.Lane Lane {
        get {
            if ( track == null ) {
                return targetLane;
            }
            return Mathf.Abs(body.position.z - track.BackLaneZ) > Mathf.Abs(body.position.z - track.FrontLaneZ) ? Track.Lane.FrontLane : Track.Lane.BackLane;
        }

        // Without a track the value is only stored. With a track the body is moved straight to
        // that lane's z, with no lane-change animation.
        set {
            if ( track == null ) {
                targetLane = value;
            } else {
                body.position = new Vector3( body.position.x, body.position.y,  value == Track.Lane.BackLane ? track.BackLaneZ : track.FrontLaneZ );
            }
        }
    }

    /// <summary>
    /// Sets the lane goal without moving the body, so the lane-switch force in FixedUpdate carries
    /// the car there. It looks up the Track itself because it can run before Start has found it.
    /// Unlike HandleCommandControls, it does not reset turnTimer.
    /// </summary>
    public void SetLaneForced( Track.Lane lane ) {

        targetLane = lane;
        if ( track == null ) {
            track = GameObject.Find("Track")?.GetComponent<Track>();
        }

        if ( lane == Track.Lane.FrontLane ) {
            targetZ = track.FrontLaneZ;
        } else {
            targetZ = track.BackLaneZ;
        }
    }

    /// <summary>
    /// Remote players run their lane-switch commands here, once fresh control state has been read
    /// from the network; local and AI cars run them from FixedUpdate instead.
    /// </summary>
    public override void Deserialize( NetDataReader reader, byte sender ) {
        base.Deserialize( reader, sender );
        HandleCommandControls();
    }

    /// <summary>
    /// Snaps each wheel model to its collider pose and records the body-space position that
    /// LateUpdate later holds fixed.
    /// </summary>
    public void UpdatePose() {
        foreach ( Axle axle in axles ) {
            foreach ( Wheel wheel in axle.wheels ) {
                Vector3 pos;
                Quaternion rot;
                wheel.wheelCollider.GetWorldPose( out pos, out rot );

                wheel.model.transform.position = pos;
                wheel.model.transform.rotation = rot;
                wheel.localPosition = body.transform.InverseTransformPoint( pos );
            }
        }
    }


    float manualBoostAmount = 1;

    public void Start()
    {

        TextMeshPro name = transform.Find("playerOverlay/name").GetComponent<TextMeshPro>();
        name.text = this.name;
        // In the tutorial only the local player's name stays visible.
        if ( PlayerInfo.Instance.TutorialStatus == 0 && !this.IsLocalPlayer ) {
            //don't show names in tutorial for cleaner vision
            name.gameObject.SetActive(false);
        }



        //speed reduce mass instead
        body.mass *= (1f + 0.5f*massMultiplier);

        if ( this.IsLocalPlayer ) {
            exhaustParticles.gameObject.transform.localScale = emissions*Vector3.one;
        }

        // Only the local car drives the camera, owns the active AudioListener and gets the
        // highlighted name, so only one listener is enabled.
        if ( this.IsLocalPlayer ) {
            Camera.main.GetComponent<CameraController>().target = gameObject;
            name.sortingLayerID = SortingLayer.NameToID("Top");
            name.color = new Color(0.79f, 0.55f, 0f);
            engineSfx.clip = localMotorSound;
            GetComponentInChildren<AudioListener>().enabled = true;
        } else {
            transform.Find("playerOverlay/arrow").gameObject.SetActive(false);
            name.color = new Color(1f, 1f, 1f);
            engineSfx.clip = guestMotorSound;
            GetComponentInChildren<AudioListener>().enabled = false;
        }
        engineSfx.Play();

        // Freezing x keeps the car in the lane plane during setup; the motor, balance and pitch
        // torques in FixedUpdate stay off while any constraint is set.
        body.centerOfMass = centerOfMass.localPosition;
        body.constraints = RigidbodyConstraints.FreezePositionX;

        bumper.centerOfMass = bumperCenterOfMass.localPosition;

        racingGame = GameObject.Find("GameMode")?.GetComponent<RacingGameMode>();

        track = GameObject.Find("Track")?.GetComponent<Track>();
        Debug.Log("target lane: " + targetLane );

        // Spawn z above 2 starts the car in the back lane. Otherwise it keeps its own spawn z as
        // the front-lane target rather than track.FrontLaneZ.
        if ( transform.position.z > 2 ) {
            targetLane = Track.Lane.BackLane;
            targetZ = track.BackLaneZ;
        } else {
            targetLane = Track.Lane.FrontLane;
            targetZ = transform.position.z;
        }
        
        body.position = new Vector3(body.position.x, body.position.y, targetZ);

        // Unity applies substep settings to the whole vehicle, so one collider is enough: 12
        // substeps below a speed of 5 and 15 above it.
        axles[0].wheels[0].wheelCollider.ConfigureVehicleSubsteps( 5, 12, 15 );

        // Rescue for a car stuck against a wall. If the side the car is on (z above 1 means back)
        // differs from its goal, and a ray toward the goal lane hits front terrain within 20
        // units, the goal is forced back to the current side and sent to other clients.
        body.GetComponent<CollisionTrigger>().collisionEvent += ( collision ) => {

            //RESCUE
            Track.Lane lane = body.position.z > 1f ? Track.Lane.BackLane : Track.Lane.FrontLane; 
            if( targetLane != lane ){
                if( Physics.Raycast(body.position, targetLane == Track.Lane.BackLane ? Vector3.forward : Vector3.back, out RaycastHit raycastHitWall, 20f, 1 << track.terrainFrontLayer) ){
                    if( body.position.z > 1f ){
                        SetLaneForced( Track.Lane.BackLane );
                        Network.Send<ChangeLaneEvent>( new ChangeLaneEvent() { playerId = PlayerId, toFrontLane = false }, DeliveryMethod.ReliableSequenced );
                    }else{
                        SetLaneForced( Track.Lane.FrontLane );
                        Network.Send<ChangeLaneEvent>( new ChangeLaneEvent() { playerId = PlayerId, toFrontLane = true }, DeliveryMethod.ReliableSequenced );
                    }
                }
            }

        };

        if ( racingGame != null ) {
            racingGame.stateChanged += OnGameStateChanged;
        }

        bumper.GetComponent<CollisionEventSource>().EventCollisionEnter += OnBumperCollision;

        // Every car subscribes, and the handler filters packets by PlayerId.
        Network.SubscribePacket<ChangeLaneEvent>( OnReceiveChangeLaneEvent );

        UpdatePose();
    }

    public void OnDestroy() {
        Network.UnsubscribePacket<ChangeLaneEvent>( OnReceiveChangeLaneEvent );

        if ( racingGame != null ) {
            racingGame.stateChanged -= OnGameStateChanged;
        }
    }

    /// <summary>
    /// Each physics step runs in this order: commands, flip detection, steering input, lane-change
    /// force, wheel torques, audio, yaw torque, boost, recharge, balancing, downforce.
    /// </summary>
    public void FixedUpdate() {
        if ( this.IsLocalPlayer || isAI) {
            HandleCommandControls();
        }

        // The two thresholds leave a band between -0.2 and 0.2, so a car on its side does not flip
        // its center of mass every step.
        if ( isUpsideDown == false ) {
            if ( body.transform.up.y < -0.2f ) {
                isUpsideDown = true; Debug.Log("isUpsideDown: "+isUpsideDown);
                body.centerOfMass = centerOfMassFlipped.localPosition;
            }
        }

        if ( isUpsideDown == true ) {
            if ( body.transform.up.y > 0.2f ) {
                isUpsideDown = false; Debug.Log("isUpsideDown: "+isUpsideDown);
                body.centerOfMass = centerOfMass.localPosition;
            }
        }


        timeSinceCollision += Time.fixedDeltaTime;

        Vector3 angularVel = body.transform.InverseTransformVector( body.angularVelocity );

        // Auto-accelerate gives full throttle unless the car is upside down.
        float accel = (autoAccelerate && !isUpsideDown ? 1f : 0f);
        float turn = 0f;
        bool didMove = false;
        if ( GetControl((uint)Control.TurnRight) ) {
            turn += 1;
            didMove = true;
        }
        if ( GetControl((uint)Control.TurnLeft) ) {
            turn -= 1;
            didMove = true;
        }
        // turn is now -15, 0 or 15. Holding both directions gives 0, but still counts as a move,
        // so the lane goal is picked again.
        turn *= 15;
        if ( didMove ) {
            // Touch steering nudges the probe 15 units along z and picks a lane by comparing the
            // probe's distances to both lane z values, then aims targetZ at that lane.
            Vector3 newPosition = body.position + Vector3.forward*turn;
            targetLane = Mathf.Abs(newPosition.z - track.BackLaneZ) > Mathf.Abs(newPosition.z - track.FrontLaneZ) ? Track.Lane.BackLane : Track.Lane.FrontLane;
            targetZ = targetLane == Track.Lane.BackLane ? track.BackLaneZ : track.FrontLaneZ;
        }

        if ( !autoAccelerate ) {
            if ( GetControl((uint)Control.Decelerate) ) {
                accel = -1f;
            } else if ( GetControl((uint)Control.Accelerate) ) {
                accel = 1f;
            }
        }

        // A bumper hit that resets timeSinceCollision pauses steering alignment for 1 second.
        bool isInCollision = timeSinceCollision*1 < 1f;

        // turnTimer counts from 0 after each switch command. Crossing 0.3 fires eventChangeLane
        // once, for the local player only.
        if ( enableLaneSwitching && !didMove ) {

            bool wasSwitchingLanes = turnTimer < 0.3f;
            turnTimer += Time.fixedDeltaTime*laneSwitchSpeed;
            if ( this.IsLocalPlayer && wasSwitchingLanes && turnTimer >= 0.3f ) {
                if ( eventChangeLane != null ) {
                    eventChangeLane.Invoke();
                }
            }

            // The force ramps in over 0.5 timer units. It asks for at most min(10 times the
            // remaining distance, laneDistance times t), doubled by dividing by A, and subtracts t
            // times the current z velocity to damp overshoot. With t at 1 and 0.1 left to go, the
            // target is 2 minus the z velocity.
            float distanceToEnd = targetZ - body.position.z;
            float t = Mathf.Clamp01(turnTimer/0.5f);
            float A = 0.5f;
            float laneDistance = Mathf.Abs(track.BackLaneZ - track.FrontLaneZ);
            float inputForce = t * Mathf.Min(Mathf.Abs(distanceToEnd)*10, laneDistance*t) * Mathf.Sign(distanceToEnd)/A - t*body.velocity.z;
            body.AddForce( new Vector3(0, 0, inputForce), ForceMode.VelocityChange );

            // Adds a visual steer toward the new lane over 2 timer units: 60 times T up to T at
            // 0.5, so a peak of 30 degrees, then falling to 0 at T of 1.
            float T = Animate.EaseOutBack(Mathf.Clamp01(turnTimer/2f));
            turn -= Mathf.Sign( distanceToEnd ) * 30 * 2 * Mathf.Clamp01(T) * ( 1f - Mathf.Clamp01((T-0.5f)/0.5f) );
        }

        bool isInAir = true;
        foreach ( Axle axle in axles ) {
            foreach ( Wheel wheel in axle.wheels ) {
                if ( wheel.wheelCollider.isGrounded ) {
                    isInAir = false;
                    wheel.groundTime += Time.fixedDeltaTime;
                    // Forward friction rises from 0 to full grip over 0.25 s of contact and drops
                    // to 0 in the air, so landing does not jolt the car.
                    WheelFrictionCurve friction = wheel.wheelCollider.forwardFriction;
                    friction.stiffness = Mathf.Min(wheel.groundTime*4, 1f);
                    wheel.wheelCollider.forwardFriction = friction;
                } else {
                    WheelFrictionCurve friction = wheel.wheelCollider.forwardFriction;
                    friction.stiffness = 0f;
                    wheel.wheelCollider.forwardFriction = friction;
                    wheel.groundTime = 0f;
                }

                wheel.wheelCollider.steerAngle = axle.turn * turn;

                // rpm/60 is revolutions per second; times the circumference it gives ground speed.
                // velocityMul fades torque linearly to 0 at maxSpeed, so with maxSpeed 20 a speed
                // of 10 gives 0.5.
                float fwdVelocity = Mathf.Abs(wheel.wheelCollider.rpm / 60);
                float wheelCircumference = wheel.wheelCollider.radius * 2 * Mathf.PI;
                float curVelocity = fwdVelocity*wheelCircumference;
                float normalizedVelocity = 1.0f;
                float velocityMul = normalizedVelocity * (Mathf.Pow(1f-Mathf.Clamp01(curVelocity/maxSpeed), 1f));
                if ( body.constraints != RigidbodyConstraints.None ) {
                    velocityMul *= 0;
                }
                // Softens the effect of mass on torque: a 100 mass car scales like 92.5.
                float massFactor = 75f + 0.7f*(body.mass - 75f);
                // Wheels brake with 20 at top speed or while constrained, unless boost is held.
                if ( velocityMul < 0.01f && !GetControl(Control.Boost) ) {
                    wheel.wheelCollider.brakeTorque = 20f;
                } else {
                    wheel.wheelCollider.brakeTorque = 0f;
                }

                if ( wheel.groundTime < 0.01f ) {
                    wheel.wheelCollider.motorTorque = 0f;
                } else {
                    wheel.wheelCollider.motorTorque = motorTorque*acceleration*accel*velocityMul*massFactor*maxSpeed/wheelCircumference;
                }

            }
        }

        // Airborne, the engine pitch climbs 0.01 per step up to 1.5. Inside FixedUpdate,
        // Time.deltaTime returns the fixed step.
        if ( isInAir ) {
            if ( engineSfx.pitch < 1.5f ) {
                engineSfx.pitch = Mathf.Clamp(engineSfx.pitch + 0.01f, 0f, 1.5f);
            }

            airTime += Time.deltaTime;
            if ( airTime > 1f ) {
                groundTime = 0f;
            }
        } else {
            // On the ground, pitch follows squared speed: 10 gives 0.5 plus 0.25, which is 0.75,
            // and it is capped at 1.5 from 20 upward.
            engineSfx.pitch = 0.5f + Mathf.Clamp01(Mathf.Pow(body.velocity.magnitude/20, 2));
            airTime = 0;
            groundTime += Time.deltaTime;
        }

        if ( didMove && Mathf.Abs(turn) > 0.01f ) {
            // The yaw torque shrinks as the local yaw rate approaches |turn|*maxTurnSpeed, limiting
            // spin while steering.
            float angleFactor = 1f-Mathf.Clamp01(Mathf.Abs(angularVel.y)/(Mathf.Abs(turn)*maxTurnSpeed));
            Vector3 torque = new Vector3(0f, angleFactor*turn*turnSpeed, 0f);
            body.AddRelativeTorque( torque );
        }


        // A boost can only start with more than 0.2 charge. Once active, it drains 1 per second
        // until the charge is gone or the key is released.
        if ( GetControl(Control.Boost) ) {
            
            boostTimer += Time.fixedDeltaTime;

            if ( manualBoostAmount > 0.2f || (manualBoostAmount > 0f && manualBoostActive) ) {
                // continuousBoost stays true while the key is held, so the start sound plays only
                // on the first step of a press that can boost.
                if ( !manualBoostActive && !continuousBoost ) {
                    boostSfx.volume = 0.1f;
                    boostSfx.Play();
                }

                if( this.IsLocalPlayer && !manualBoostActive ){
                    if( eventBoostUse != null ){
                        eventBoostUse.Invoke();
                    }
                }

                manualBoostAmount -= Time.fixedDeltaTime;
                manualBoostActive = true;

                float velocityMultiplier = boostVelocityMultiplier.Evaluate(body.velocity.magnitude);

                float f = isInAir ? boostForceAir : boostForceGround;
                body.AddForce(f*body.transform.forward * velocityMultiplier, ForceMode.Acceleration);

                if ( boostParticles.isStopped ) {
                    boostParticles.Play();
                }
            } else {
                if ( !isInAir ) {
                    boostTimer = 0f;
                }
                manualBoostActive = false;
                if ( boostParticles.isPlaying ) {
                    boostParticles.Stop();
                }
            }

            // While boosting, a pitch torque about local -x scales down as the nose points up (P
            // goes to 0) and as the local x spin nears -6.
            float angleFactor2 = 1f-Mathf.Clamp01(-angularVel.x/6);
            float P = Mathf.Clamp01( 1 - Vector3.Dot(body.transform.forward, Vector3.up) );
            if ( body.constraints == RigidbodyConstraints.None ) {
                body.AddRelativeTorque( Vector3.left*8*P*angleFactor2, ForceMode.Acceleration );
            }

            continuousBoost = true;
        } else {
            continuousBoost = false;
            boostTimer = 0f;
            manualBoostActive = false;
            if ( boostParticles.isPlaying ) {
                boostParticles.Stop();
            }
        }

        if ( !manualBoostActive ) {
            boostSfx.volume = Mathf.Clamp(boostSfx.volume - Time.deltaTime*0.1f, 0f, 1f);
        }

        float bonusBoost = 0f;
        if ( racingGame != null ) {
            // Cars behind the leader recharge faster. With a gain of 0.1, a distance of 30 and a
            // cap of 2, the bonus is min(2, 3), which is 2, so the rate is 3 times the normal
            // rate.
            bonusBoost = Mathf.Min( boostMaxAdditionalGainForDistance, boostAdditionalGainForDistance*racingGame.GetDistanceToLeadingPlayer(body.position) );
        }
        currentBoostMax = boostMax;
        float boostRechargeIncreasedRate = 1+bonusBoost;
        manualBoostAmount = Mathf.Min( manualBoostAmount + Time.fixedDeltaTime*boostRechargeSpeed*boostRechargeIncreasedRate, currentBoostMax );

        if ( body.constraints == RigidbodyConstraints.None ) {
            Vector3 localUp = Vector3.up;
            Vector3 localRight = Vector3.right;
            if ( isInAir ) {
                // Airborne, the up target tilts toward +x as air time grows, capped at a 0.7 mix
                // with up.
                localUp = (Vector3.right*Mathf.Min(airTime, 0.7f) + Vector3.up).normalized;
            }
            // The target right axis is world right turned by the steering angle about y, then
            // tilted to match the body's up. Its cross with forward measures the remaining yaw
            // error.
            Vector3 alignedRight = (Quaternion.FromToRotation( Vector3.up, body.transform.up ) * Quaternion.Euler(0, turn, 0)) * localRight;
            if ( body.constraints == RigidbodyConstraints.None) {
                if ( !isUpsideDown && !isInCollision ) {
                    AutoBalanceSteering( Vector3.Cross(body.transform.forward, alignedRight), 1f );
                }
                AutoBalanceAir( Vector3.Cross(body.transform.up, localUp), 1f );
            }
        }

        // Downforce grows with mass and speed, and applies only on the ground without boost.
        if ( downforce > 0f && !isInAir && !GetControl(Control.Boost) ) {
            body.AddForce( Vector3.down*body.mass*downforce*body.velocity.magnitude );
        }
    }

    /// <summary>
    /// Lane-switch commands count only during RACE when a game mode exists. Each one toggles the
    /// lane and restarts turnTimer, which replays the lane-change curve.
    /// </summary>
    private void HandleCommandControls() {
        if ( racingGame != null && racingGame.GetGameState() != RacingGameMode.State.RACE ) {
            return;
        }
        if ( HandleCommand((uint)Control.SwitchLane ) ) {
            if ( targetLane == Track.Lane.BackLane ) {
                targetLane = Track.Lane.FrontLane;
                targetZ = track.FrontLaneZ;
                turnTimer = 0f;
            } else {
                targetLane = Track.Lane.BackLane;
                targetZ = track.BackLaneZ;
                turnTimer = 0f;
            }
        }
    }

    /// <summary>
    /// Only front-vehicle and chassis hits count. The car with the lower absolute z velocity takes
    /// the hit: its collision timer resets, and above an other-car speed of 5 it gets a 360 yaw
    /// velocity change whose sign comes from whether the contact is in front of or behind its
    /// center.
    /// </summary>
    private void OnBumperCollision( Collision collision ) {
        if ( collision.gameObject.layer == track.vehicleFrontLayer || collision.gameObject.layer == track.chassisLayer ) {
            float forwardSpeed = Mathf.Abs(body.velocity.z);
            float otherForwardSpeed = Mathf.Abs(collision.rigidbody.velocity.z);

            if ( forwardSpeed < otherForwardSpeed ) {
                timeSinceCollision = 0f;

                float factor = 1f;

                if ( otherForwardSpeed > 5f && factor > 0.01f ) {
                    body.AddTorque( Vector3.up*360*factor * Mathf.Sign(body.transform.InverseTransformPoint(collision.contacts[0].point).z), ForceMode.VelocityChange );
                }

                PlayParticlesAtPosition( collisionParticles, collision.contacts[0].point );
            } else {
                PlayParticlesAtPosition( collisionParticles, body.position );
            }
        }
    }

    /// <summary>
    /// A system that is already playing is left alone, so quick repeated hits do not restart it.
    /// </summary>
    private void PlayParticlesAtPosition( ParticleSystem particles, Vector3 particlePos ) {
        if ( particles != null && !particles.isPlaying ) {
            particles.transform.position = particlePos;
            particles.Play();
        }
    }

    /// <summary>
    /// steer's length is the sine of the error angle, so asin recovers the angle, and dividing by
    /// the step gives the turn rate needed to close it in one step. That rate is scaled by the
    /// inertia tensor in its own frame, only the tensor-frame y part is kept, the current spin is
    /// subtracted, and the result is applied as an impulse. Errors under 0.01 are skipped, and NaN
    /// results are dropped.
    /// </summary>
    private void AutoBalanceSteering( Vector3 steer, float balanceSpeed ) {
        float steerMagnitude = steer.magnitude;
        if ( steerMagnitude > 0.01f ) {
            steer /= steerMagnitude;

            float theta = Mathf.Asin(steerMagnitude);
            Vector3 vec = steer*theta/Time.fixedDeltaTime;

            Quaternion rot = body.inertiaTensorRotation;
            Vector3 T = Vector3.Scale(body.inertiaTensor, (Quaternion.Inverse(rot) * vec));
            T.x = T.z = 0;
            T = (rot * T);
            if ( !float.IsNaN(T.x) && !float.IsNaN(T.y) && !float.IsNaN(T.z) ) {
                T -= body.angularVelocity;
                body.AddTorque( T*balanceSpeed, ForceMode.Impulse );
            }
        }
    }

    /// <summary>
    /// Same as AutoBalanceSteering, but steer is used as given, without normalizing or taking the
    /// arcsine of its length.
    /// </summary>
    private void AutoBalanceSteering2( Vector3 steer, float balanceSpeed ) {
        float steerMagnitude = steer.magnitude;
        if ( steerMagnitude > 0.01f ) {
            Vector3 vec = steer/Time.fixedDeltaTime;

            Quaternion rot = body.inertiaTensorRotation;
            Vector3 T = Vector3.Scale(body.inertiaTensor, (Quaternion.Inverse(rot) * vec));
            T.x = T.z = 0;
            T = (rot * T);
            if ( !float.IsNaN(T.x) && !float.IsNaN(T.y) && !float.IsNaN(T.z) ) {
                T -= body.angularVelocity;
                body.AddTorque( T*balanceSpeed, ForceMode.Impulse );
            }
        }
    }

    /// <summary>
    /// Applies steer times 4 as an angular acceleration that rights the car toward the target up
    /// axis.
    /// </summary>
    private void AutoBalanceAir( Vector3 steer, float balanceSpeed ) {
        Vector3 vel = body.angularVelocity;
        vel.y = 0f;
        vel *= Mathf.Clamp01(1f*Time.fixedDeltaTime);
        body.AddTorque( steer*4*balanceSpeed, ForceMode.Acceleration );
    }

    /// <summary>
    /// Input becomes control flags before base.Update runs, and suspension springs are retuned
    /// every frame.
    /// </summary>
    public override void Update() {
        UpdateSuspension();

        if ( this.IsLocalPlayer ) {
            // With auto-accelerate, the up key means boost; otherwise up and down are throttle and
            // brake.
            if( autoAccelerate ){
                if (Input.GetKeyDown(KeyCode.UpArrow))
                    SetControl((uint)Control.Boost, true);
                if (Input.GetKeyUp(KeyCode.UpArrow))
                    SetControl((uint)Control.Boost, false);
            }else{
                if (Input.GetKeyDown(KeyCode.UpArrow))
                    SetControl((uint)Control.Accelerate, true);
                if (Input.GetKeyUp(KeyCode.UpArrow))
                    SetControl((uint)Control.Accelerate, false);

                if (Input.GetKeyDown(KeyCode.DownArrow))
                    SetControl((uint)Control.Decelerate, true);
                if (Input.GetKeyUp(KeyCode.DownArrow))
                    SetControl((uint)Control.Decelerate, false);
            }

            if ( racingGame != null && racingGame.GetGameState() == RacingGameMode.State.RACE ) {
                if( Input.GetKeyDown(KeyCode.Space)){
                    SetControl((uint)Control.SwitchLane, true);
                }
            }

            // Touch steering is read only when lane switching is off. The left half of the screen
            // turns left, and the right half turns right unless boost is held.
            if( !enableLaneSwitching ){
                foreach( Touch touch in Input.touches){
                    if( touch.position.x < Screen.width * 0.5f){
                        SetControl((uint)Control.TurnLeft, touch.phase != TouchPhase.Ended && touch.phase != TouchPhase.Canceled);
                    }else{
                        SetControl((uint)Control.TurnRight, touch.phase != TouchPhase.Ended && touch.phase != TouchPhase.Canceled && !GetControl(Control.Boost));
                    }
                }
            }

            if ( racingGame != null ) {
                // Holding boost in the lobby sets matchmakeTimeout to 0.
                if ( racingGame.GetGameState() == RacingGameMode.State.LOBBY && GetControl( Control.Boost ) ) {
                    racingGame.matchmakeTimeout = 0f;
                }
            }
        }

        // AI requests a lane switch with 0.5% chance per frame. It keeps boosting through the
        // first 0.5 s of an active boost, and otherwise starts one with 2% chance per frame.
        if ( isAI ) {
            SetControl( (uint)Control.SwitchLane, UnityEngine.Random.Range(0f, 1f) < 0.005f );
            SetControl( (uint)Control.Boost, ((manualBoostActive && boostTimer < 0.5f) || UnityEngine.Random.Range(0f, 1f) < 0.02f) );
        }

        base.Update();
    }

    /// <summary>
    /// Application.isEditor is also true in play mode inside the editor, so there the wheels always
    /// take the plain collider pose.
    /// </summary>
    private void LateUpdate() {

        if( Application.isEditor ) {
            UpdatePose();
            return;
        }

        if ( racingGame != null && racingGame.GetGameState() == RacingGameMode.State.LOBBY ) {
            return;
        }

        // Outside the editor, each wheel model keeps its recorded body-space x and z and takes
        // only the suspension height from the collider, then is placed through bodySyncTransform
        // so it follows the synced visual body.
        foreach ( Axle axle in axles ) {
            foreach ( Wheel wheel in axle.wheels ) {
                Vector3 pos;
                Quaternion rot;
                wheel.wheelCollider.GetWorldPose( out pos, out rot );

                Vector3 wheelLocalPos = body.transform.InverseTransformPoint(pos);
                float elevation = wheelLocalPos.y;
                Vector3 visualLocalPos = new Vector3(wheel.localPosition.x, elevation, wheel.localPosition.z);
                wheel.model.transform.position = bodySyncTransform.transform.TransformPoint(visualLocalPos);
                wheel.model.transform.rotation = rot;
            }
        }
    }

    private void UpdateSuspension() {
        foreach ( Axle axle in axles ) {
            foreach ( Wheel wheel in axle.wheels ) {
                WheelCollider wColl = wheel.wheelCollider;
                JointSpring spring = wColl.suspensionSpring;

                // Adjust the visual models to wheel radius.
                wheel.model.transform.localScale = Vector3.one*wheel.wheelCollider.radius;

                // kP works out to sprungMass times naturalFrequency squared, and the damper to 2
                // times dampingRatio times sprungMass times frequency. With a sprung mass of 100
                // and a frequency of 10, the spring is 10000 and the damper 1600 at a ratio of
                // 0.8.
                float omega = Mathf.Sqrt(wColl.sprungMass);
                float kP = omega*naturalFrequency;
                kP *= kP;
                spring.spring = kP;
                spring.damper = 2f * dampingRatio * Mathf.Sqrt(kP * wColl.sprungMass);
                wColl.suspensionSpring = spring;
                Vector3 localWheelPos = body.transform.InverseTransformPoint(wColl.transform.position);
                // The distance from the wheel bottom up to the center of mass; forceShift then
                // moves the force point by that much along the suspension.
                float dToBottom = body.centerOfMass.y - localWheelPos.y + wColl.radius;

                // Force application point
                wColl.forceAppPointDistance = dToBottom - forceShift;

                if ( setSuspensionDistance && spring.targetPosition > 0f ) {
                    // The rest compression must sit at targetPosition of the travel: 100 mass,
                    // 9.81 gravity, a target of 0.5 and a spring of 10000 give a distance of
                    // 981/5000, about 0.196.
                    wColl.suspensionDistance = (wColl.sprungMass * Physics.gravity.magnitude) / (spring.targetPosition * spring.spring);
                }

            }
        }
    }

    void OnGameStateChanged( RacingGameMode.State state ) {

        if ( state == RacingGameMode.State.COUNTDOWN || state == RacingGameMode.State.RACE ) {
            exhaustParticles.Play();
        }
        // At the green light, a perfect start adds a one-step forward force scaled by mass. AI
        // cars also hold boost.
        if ( state == RacingGameMode.State.RACE ) {

            if ( this.IsLocalPlayer || isAI ) {
                if ( IsPerfectStart() ) {
                    if ( isAI ) {
                        SetControl( (uint)Control.Boost, true );
                    }
                    body.AddForce( perfectStartForce*body.transform.forward*body.mass );
                    if ( this.IsLocalPlayer ) {
                        racingGame.ShowPerfectStartText();
                    }
                }
            }
        }
    }

    /// <summary>
    /// AI has a 30% chance of a perfect start and otherwise falls through to the same test as
    /// players: charge strictly between perfectStartMin and perfectStartMax.
    /// </summary>
    public bool IsPerfectStart() {
        if ( isAI && UnityEngine.Random.Range(0f, 1f) > 0.7f ) {
            return true;
        }

        if ( BoostAmount > perfectStartMin && BoostAmount < perfectStartMax ) {
            return true;
        }
        return false;       
    }

    /// <summary>
    /// Applies a packet only to the car whose PlayerId matches, by setting its lane goal rather
    /// than teleporting it.
    /// </summary>
    void OnReceiveChangeLaneEvent( object packetObj, DeliveryMethod deliveryMethod ) {
        ChangeLaneEvent packet = (ChangeLaneEvent)packetObj;
        if ( packet.playerId == PlayerId ) {
            if ( packet.toFrontLane ) {
                SetLaneForced( Track.Lane.FrontLane );
            } else {
                SetLaneForced( Track.Lane.BackLane );
            }
        }
    }
}
