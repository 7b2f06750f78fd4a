/*
 * Moves and rotates the camera each LateUpdate to follow the 3D or 2D rigidbody under the target,
 * blending position, velocity and the target's viewport position with weights scaled by frame
 * time. A racing game mode found by name gates this. In the lobby the camera stays put. During the
 * countdown it eases toward its race rotation and fades the music. Once the race starts it snaps
 * to the race rotation and keeps following.
 */
using UnityEngine;

public class CameraController : MonoBehaviour
{
    public GameObject target;
    public Vector3 offset;
    public float screenPosMin;
    public float screenPosMax;
    public Vector3 rotation;
    public Vector3 startPosition;
    public Vector3 startRotation;

    public AudioSource music;

    private Vector3 targetPos;
    private Vector3 targetViewPos;
    private Vector3 targetVel;

    private RacingGameMode racingGame;
    private Camera cam;
    private bool raceStarted;

    // Start is called before the first frame update
    void Start()
    {
        racingGame = GameObject.Find("GameMode")?.GetComponent<RacingGameMode>();
        cam = GetComponent<Camera>();
        transform.rotation = Quaternion.Euler(startRotation);
        transform.position = startPosition;
    }

    void LateUpdate()
    {
        if (target == null)
            return;

        Rigidbody rb = target.GetComponentInChildren<Rigidbody>();
        Rigidbody2D rb2 = target.GetComponentInChildren<Rigidbody2D>();

        // Nothing moves without a target carrying a Rigidbody or Rigidbody2D; when both exist the
        // 3D body is used.
        if (rb == null && rb2 == null)
            return;

        Vector3 rbp;
        Vector3 rbv;

        if (rb != null)
        {
            rbp = rb.position;
            rbv = rb.velocity;
        }
        else
        {
            rbp = rb2.position;
            rbv = rb2.velocity;
        }

        // Blend weights: at 60 fps tp is about 0.083 and tv about 0.167, and they exceed 1 once
        // deltaTime passes 0.2 and 0.1.
        float tp = Time.deltaTime * 5f;
        float tv = Time.deltaTime * 10f;

        // Once raceStarted is set the game state is never checked again; with no game mode found
        // the camera follows from the first frame.
        if (!raceStarted && racingGame != null)
        {
            if (racingGame.GetGameState() == RacingGameMode.State.LOBBY)
                return;
            else if (racingGame.GetGameState() == RacingGameMode.State.COUNTDOWN)
            {
                // Following slows to 12% during the countdown, so tp is about 0.01 at 60 fps.
                tp *= 0.12f;
                tv *= 0.12f;

                float q = Mathf.Clamp01(Time.deltaTime);
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(rotation), q);

                // Volume drops by 0.1 per second but never below 0.1.
                music.volume = Mathf.Clamp(music.volume - Time.deltaTime * 0.1f, 0.1f, 1f);
            }
            else if (racingGame.GetGameState() == RacingGameMode.State.RACE)
            {
                raceStarted = true;
                transform.rotation = Quaternion.Euler(rotation);
            }
        }

        targetVel = targetVel * (1f - tv) + tv * rbv;
        targetPos = targetPos * (1f - tp) + tp * rbp;
        // Viewport position of the target one frame ahead along its smoothed velocity; only its y
        // is used below.
        targetViewPos = (1f - tv) * targetViewPos + tv * cam.WorldToViewportPoint(rbp + targetVel * Time.deltaTime);

        Vector3 p = rbp;

        p.x = (1f - tp) * transform.position.x + tp * (p.x + offset.x);

        // Vertical follow starts only when the predicted target leaves the
        // screenPosMin..screenPosMax band. Its weight grows with distance to the nearer band edge,
        // e.g. tp 0.083 and 0.1 outside gives t of 0.083.
        if (targetViewPos.y > screenPosMax || targetViewPos.y < screenPosMin)
        {
            float t = Mathf.Clamp01(tp * Mathf.Min(Mathf.Abs(screenPosMin - targetViewPos.y), Mathf.Abs(screenPosMax - targetViewPos.y)) * 10f);
            p.y = (1f - t) * transform.position.y + t * (p.y + offset.y);
        }
        else
        {
            p.y = transform.position.y;
        }

        // Raises the camera by 0.1 units per unit of smoothed speed, blended in by deltaTime.
        p.y = Mathf.Lerp(p.y, p.y + 0.1f * targetVel.magnitude, Time.deltaTime);

        // Orthographic cameras zoom out with speed toward size 5 plus a quarter of the speed and
        // keep their z; perspective cameras ease z toward offset.z.
        if (cam.orthographic)
        {
            cam.orthographicSize = (cam.orthographicSize) * (1f - tp) + tp * (5f + targetVel.magnitude * 0.25f);
            transform.position = new Vector3(p.x, p.y, transform.position.z);
        }
        else
            transform.position = new Vector3(p.x, p.y, (transform.position.z) * (1f - tp) + tp * (offset.z - 0f * targetVel.magnitude));
    }
}
