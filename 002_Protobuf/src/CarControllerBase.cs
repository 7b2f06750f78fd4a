/*
 * Gives one interface over a car that is driven either by a 2D CarController on the same object or
 * by a CarController3D in its children. Awake looks up both, and each property forwards to
 * whichever one is present. The 2D controller wins whenever it exists, so Awake has to run before
 * anything else reads these members.
 */
using UnityEngine;

public class CarControllerBase : MonoBehaviour
{
    private CarController carController;
    private CarController3D carController3D;

    public int Rank { get; set; }

    private int racePosition;

    /// <summary>
    /// Either lookup may return null. A car is expected to carry one of the two controllers.
    /// </summary>
    private void Awake()
    {
        carController = GetComponent<CarController>();
        carController3D = GetComponentInChildren<CarController3D>();
    }

    /// <summary>
    /// The getter returns the locally cached value. The setter also copies the value to the 2D
    /// controller, but the 3D controller never receives it.
    /// </summary>
    public int RacePosition {
        get {
            return racePosition;
        }
        set {
            if (carController != null)
            {
                carController.RacePosition = value;
            }
            racePosition = value;
        }
    }

    public bool IsAI
    {
        get
        {
            return carController != null ? carController.IsAI() : carController3D.isAI;
        }
        set
        {
            // Setting false does not switch the 2D controller's AI off; only true calls EnableAI.
            // EnableAI is given whatever Owner holds at that moment, so Owner should be assigned
            // before IsAI is set to true.
            if (carController != null && value)
            {
                carController.EnableAI(Owner);
            }

            if (carController3D != null) carController3D.isAI = value;
        }
    }

    public bool IsLocalPlayer
    {
        get
        {
            return carController != null ? carController.IsLocalPlayer : carController3D.IsLocalPlayer;
        }
    }

    /// <summary>
    /// This property can only be written. True freezes X position, and for AI cars it freezes
    /// rotation as well. False resets the constraints to None, which also clears any constraints
    /// set elsewhere.
    /// </summary>
    public bool DisableMovement
    {
        set
        {
            if(carController != null)
            {
                if (IsAI)
                {
                    carController.chassis.constraints = value ? RigidbodyConstraints2D.FreezeRotation | RigidbodyConstraints2D.FreezePositionX : RigidbodyConstraints2D.None;
                }
                else
                {
                    carController.chassis.constraints = value ? RigidbodyConstraints2D.FreezePositionX : RigidbodyConstraints2D.None;
                }
                
            }
            if (carController3D != null)
            {
                if (IsAI)
                {
                    carController3D.body.constraints = value
                        ? RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY |
                          RigidbodyConstraints.FreezeRotationZ | RigidbodyConstraints.FreezePositionX
                        : RigidbodyConstraints.None;
                }
                else
                {
                    carController3D.body.constraints = value ? RigidbodyConstraints.FreezePositionX : RigidbodyConstraints.None;
                }

            }
        }
    }

    public Vector3 Position
    {
        get
        {
            // For a 2D car this reads the chassis transform; for a 3D car it reads the rigidbody's
            // position.
            return carController != null ? carController.chassis.transform.position : carController3D.body.position;
        }
    }

    public bool BodyAlive
    {
        get
        {
            // Unity's overloaded null check also treats a destroyed body as null, so this turns
            // false once the chassis or rigidbody is destroyed.
            return carController != null ? (carController.chassis != null) : (carController3D.body != null);
        }
    }

    public Track.Lane Lane
    {
        get
        {
            return carController != null ? carController.lane : carController3D.Lane;
        }
    }

    public void SetLaneForced(Track.Lane value)
    {
        if (carController != null)
        {
            carController.SetLane(value, false);
        }
        else
        {
            carController3D.SetLaneForced(value);
        }
    }

    public byte Owner
    {
        get
        {
            return carController != null ? carController.owner : carController3D.owner;
        }
        set
        {
            if (carController != null)
            {
                carController.owner = value;
            }
            else
            {
                carController3D.owner = value;
            }
        }
    }

    public byte PlayerId {
        get {
            return carController != null ? carController.PlayerId : carController3D.PlayerId;
        }
    }
}
