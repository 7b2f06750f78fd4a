/*
 * Draws a stretched sprite as a rope for each SpringJoint2D on this object. One sprite per joint
 * is created under the parent at start. Each frame the sprite is placed midway between the joint's
 * anchor and the connected point, rotated toward that point, with its width set to the distance
 * between them.
 */
using System.Collections.Generic;
using UnityEngine;

public class SpringJointRenderer : MonoBehaviour
{
    public GameObject spritePrefab;

    private SpringJoint2D[] springJoints;
    private SpriteRenderer[] springJointRopes;

    private void Start()
    {
        springJoints = GetComponents<SpringJoint2D>();

        List<SpriteRenderer> ropes = new List<SpriteRenderer>();
        foreach (SpringJoint2D joint in springJoints)
        {
            GameObject instance = Instantiate(spritePrefab, transform.parent);
            ropes.Add(instance.GetComponent<SpriteRenderer>());
        }
        springJointRopes = ropes.ToArray();
    }

    private void Update()
    {
        for (int i = 0; i < springJointRopes.Length; ++i)
        {
            SpringJoint2D joint = springJoints[i];

            Vector3 worldAnchor = transform.TransformPoint(joint.anchor);
            // The connected point is the connected body's position plus connectedAnchor in world
            // axes, without that body's rotation or scale.
            Vector3 connectedAnchor = joint.connectedBody.transform.position - worldAnchor;
            connectedAnchor.x += joint.connectedAnchor.x;
            connectedAnchor.y += joint.connectedAnchor.y;

            // Example: an offset of (3, 4) gives a sprite 5 units wide, rotated about 53 degrees.
            springJointRopes[i].size = new Vector2(connectedAnchor.magnitude, 1f);
            springJointRopes[i].transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Rad2Deg * Mathf.Atan2(connectedAnchor.y, connectedAnchor.x));
            springJointRopes[i].transform.position = worldAnchor + 0.5f * connectedAnchor;
        }
    }
}
