using UnityEngine;

/// <summary>
/// Shadow projector. Should be child of the GameObject that casts a shadow.
/// </summary>
[ExecuteInEditMode]
public class ShadowProjector : MonoBehaviour 
{
	public Vector3 offset;
    public bool autoTransform = true;
    public float shadowDistance = 5f;

	// Use this for initialization
	void Start () 
	{
		
	}
	
	// Update is called once per frame
	void Update () 
	{
        // the shadow should always be projected down behind the object
        if (gameObject.isStatic == false)
        {
            // Cancels the parent's pitch and roll but keeps its yaw, so the shadow stays level
            // under the object.
            transform.localRotation = Quaternion.Inverse(transform.parent.rotation) * Quaternion.Euler(new Vector3(0, transform.parent.rotation.eulerAngles.y, 0));
        }
    }
}
