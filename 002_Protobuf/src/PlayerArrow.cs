/*
 * Each frame places this object at x and y from targetXY and z from targetZ, plus a fixed offset.
 */
using UnityEngine;

public class PlayerArrow : MonoBehaviour
{
    public Transform targetXY;
    public Transform targetZ;
    public Vector3 offset;

    private void Start()
    {

    }

    private void Update()
    {
        Vector3 pos = transform.position;
        pos.x = targetXY.transform.position.x;
        pos.y = targetXY.transform.position.y;
        pos.z = targetZ.transform.position.z;

        transform.position = pos + offset;
    }
}
