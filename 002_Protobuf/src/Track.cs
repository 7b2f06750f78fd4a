/*
 * Sets up a two-lane track and answers lane-change queries. Awake resolves layer indices by name
 * and builds contact filters for the front-lane and back-lane layers. It also finds the terrain
 * and start/finish line children and measures the x distance between the lines. Start then scales
 * the terrain and lines, and moves back-lane terrain and objects in z according to the configured
 * lane width. Both IsLaneBlocked overloads report the first collider they find in the other lane,
 * either by overlapping the given colliders against that lane's filter or by testing an overlap
 * box against layer rules.
 */
using UnityEngine;

public class Track : MonoBehaviour
{
    public enum Lane
    {
        FrontLane,
        BackLane
    }

    /// <summary>
    /// These layer fields are overwritten by name lookups in Awake, so inspector values do not
    /// survive.
    /// </summary>
    public int vehicleNoCollisionLayer;
    public int vehicleBackLayer;
    public int vehicleFrontLayer;
    public int vehicleBackCollisionLayer;
    public int vehicleFrontCollisionLayer;
    public int chassisLayer;
    public int terrainBackLayer;
    public int terrainFrontLayer;
    public int objectBackLayer;
    public int objectFrontLayer;

    GameObject terrainFront;
    GameObject terrainBack;

    public float FrontLaneZ => terrainFront.transform.position.z;
    public float BackLaneZ => terrainBack.transform.position.z;

    public GameObject startLine;
    public GameObject finishLine;
    public float Distance { get; set; }

    /// <summary>
    /// Shared result buffer for OverlapCollider; at most 32 hits per collider are reported.
    /// </summary>
    Collider2D[] hits = new Collider2D[32];

    ContactFilter2D frontLaneFilter = new ContactFilter2D();
    ContactFilter2D backLaneFilter = new ContactFilter2D();

    private void Awake()
    {
        vehicleNoCollisionLayer = LayerMask.NameToLayer("VehicleNoCollision");
        vehicleBackLayer = LayerMask.NameToLayer("VehicleBack");
        vehicleFrontLayer = LayerMask.NameToLayer("VehicleFront");
        vehicleBackCollisionLayer = LayerMask.NameToLayer("VehicleBackCollision");
        vehicleFrontCollisionLayer = LayerMask.NameToLayer("VehicleFrontCollision");
        chassisLayer = LayerMask.NameToLayer("Chassis");
        terrainBackLayer = LayerMask.NameToLayer("TerrainBack");
        terrainFrontLayer = LayerMask.NameToLayer("TerrainFront");
        objectBackLayer = LayerMask.NameToLayer("ObjectBack");
        objectFrontLayer = LayerMask.NameToLayer("ObjectFront");

        backLaneFilter.SetLayerMask(LayerMask.GetMask("VehicleBack", "VehicleBackCollision", "TerrainBack", "ObjectBack"));
        frontLaneFilter.SetLayerMask(LayerMask.GetMask("VehicleFront", "VehicleFrontCollision", "TerrainFront", "ObjectFront"));

        terrainFront = transform.Find("TerrainFront").gameObject;
        terrainBack = transform.Find("TerrainBack").gameObject;
        startLine = transform.Find("Start Line/Model").gameObject;
        finishLine = transform.Find("Finish Line/Model").gameObject;

        // Example: a start line at x 10 and a finish line at x 510 give a distance of 500.
        Distance = finishLine.transform.position.x - startLine.transform.position.x;
    }

    public void Start()
    {
        Vector3 scale = terrainFront.transform.localScale;
        scale.z = 2f * GameInfo.Instance.laneWidth;
        terrainFront.transform.localScale = scale;
        terrainBack.transform.localScale = scale;
        // Back terrain z is -2 + 4·laneWidth. Example: lane width 1 puts it at z 2, and lane width
        // 1.5 puts it at z 4.
        terrainBack.transform.position = new Vector3(terrainBack.transform.position.x, terrainBack.transform.position.y, -2f + 4f * GameInfo.Instance.laneWidth);

        Vector3 lineScale = startLine.transform.localScale;
        lineScale.z *= GameInfo.Instance.laneWidth;
        startLine.transform.localScale = lineScale;
        finishLine.transform.localScale = lineScale;
        // Both lines sit at z 2·(laneWidth − 1), which is 0 for a lane width of 1.
        startLine.transform.position = new Vector3(startLine.transform.position.x, startLine.transform.position.y, 2f * (GameInfo.Instance.laneWidth - 1f));
        finishLine.transform.position = new Vector3(finishLine.transform.position.x, finishLine.transform.position.y, 2f * (GameInfo.Instance.laneWidth - 1f));

        foreach (Transform child in transform)
        {
            // Only direct children are checked; back-layer objects get the same z as the back
            // terrain.
            if (child.gameObject.layer == objectBackLayer)
                child.position = new Vector3(child.position.x, child.position.y, -2f + 4f * GameInfo.Instance.laneWidth);
        }
    }

    public bool IsLaneBlocked(Lane currentLane, Collider2D[] colliders, out GameObject blockingObject)
    {
        foreach (Collider2D collider in colliders)
        {
            // The filter is for the opposite lane: a vehicle in the back lane checks front-lane
            // layers, and a vehicle in the front lane checks back-lane layers.
            int hitCount = collider.OverlapCollider(currentLane == Lane.BackLane ? frontLaneFilter : backLaneFilter, hits);
            for (int i = 0; i < hitCount; ++i)
            {
                Collider2D hit = hits[i];
                // The first valid hit in the buffer counts as blocking and is returned.
                if (hit)
                {
                    blockingObject = hit.gameObject;
                    return true;
                }
            }
        }

        blockingObject = null;
        return false;
    }

    public bool IsLaneBlocked(Lane currentLane, Vector2 origin, Vector2 size, float angle, Vector2 direction, out GameObject blockingObject)
    {
        // This overload uses layer rules instead of the contact filters.
        Collider2D[] colliders = Physics2D.OverlapBoxAll(origin, size, angle);
        foreach (Collider2D collider in colliders)
        {
            // Skips the track's own collider, triggers, and any collider on a layer that does not
            // belong to the other lane.
            if (collider && collider.gameObject != gameObject && !collider.isTrigger && !IsLaneChangeAllowed(currentLane, collider.gameObject.layer))
            {
                blockingObject = collider.gameObject;
                return true;
            }
        }

        blockingObject = null;
        return false;
    }

    private bool IsLaneChangeAllowed(Lane currentLane, int colliderLayer)
    {
        // Only the other lane's vehicle, terrain and object layers block; the collision and
        // chassis layers never do.
        if (currentLane == Lane.FrontLane)
        {
            if (colliderLayer == vehicleBackLayer || colliderLayer == terrainBackLayer || colliderLayer == objectBackLayer)
                return false;
        }
        else
        {
            if (colliderLayer == vehicleFrontLayer || colliderLayer == terrainFrontLayer || colliderLayer == objectFrontLayer)
                return false;
        }

        return true;
    }
}
