/*
 * Spawns a burst of UI particles for a resource reward and steers each particle from the spawn
 * point to the matching header counter. CreateObject instantiates the resource's particle prefab,
 * SetResourceAmount chooses the target, texture and particle count and starts the coin loop sound,
 * and LateUpdate rewrites the particle positions every frame along xCurve and yCurve. When no
 * particles remain, the loop sound fades out after one second.
 */
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class ResourceParticles : MonoBehaviour
{
    public GameObject target;
    public AnimationCurve xCurve;
    public AnimationCurve yCurve;
    private ParticleSystem ps;
    private ParticleSystem.Particle[] particles;
    public float m_Drift = 0.01f;
    private bool sfxRunning;

    /// <summary>
    /// Returns null and spawns nothing when resourceAmount is null; otherwise it needs a Canvas
    /// object with a ParticlesRoot child.
    /// </summary>
    public static GameObject CreateObject(Vector3 sourcePos, ResourceAmount resourceAmount)
    {
        if (resourceAmount != null)
        {
            GameObject canvasRoot = GameObject.Find("Canvas");
            Transform particlesRoot = canvasRoot.transform.Find("ParticlesRoot");
            GameObject particlesObj = Instantiate<GameObject>(resourceAmount.Definition.particles,
                particlesRoot);
            particlesObj.transform.position = sourcePos;
            particlesObj.GetComponent<ResourceParticles>().SetResourceAmount(resourceAmount, canvasRoot);
            particlesObj.GetComponentInChildren<ParticleSystem>().Play();

            return particlesObj;
        }

        return null;
    }

    private void SetResourceAmount(ResourceAmount resourceAmount, GameObject canvasRoot)
    {
        InitializeIfNeeded();
        UISfx.StartCoinLoop();
        sfxRunning = true;

        // Set target position
        if (resourceAmount.Definition.type == Resource.ResourceType.COINS)
        {
            target = canvasRoot.transform.Find("Header/Right/Panel/Coins").gameObject;
        }
        else if (resourceAmount.Definition.type == Resource.ResourceType.PART)
        {
            target = canvasRoot.transform.Find("Header/Right/Panel/Parts").gameObject;
        }
        else if (resourceAmount.Definition.type == Resource.ResourceType.RANK)
        {
            target = canvasRoot.transform.Find("Header/Left/Panel/Rank").gameObject;
        }
        else
        {
            // Types without a header counter target the emitter itself, so their particles stay at
            // the spawn point in x and y.
            target = this.gameObject;
        }

        // Set sprite texture
        var rd = GetComponent<ParticleSystemRenderer>();
        rd.material.mainTexture = resourceAmount.Definition.particleTexture;

        // Set rate
        var em = ps.emission;
        // Note: The rateOverTime needs to be 1.5f here for some reason to update the UI...
        em.rateOverTime = 1.5f * Mathf.Min(10, resourceAmount.Amount);

        // Set number of particles split gradually.
        var main = ps.main;
        // Both the rate and the count are capped at ten, so 250 coins give 10 particles at 15 per
        // second and 3 parts give 3 particles at 4.5 per second.
        main.maxParticles = Mathf.Min(10, resourceAmount.Amount);
    }

    void LateUpdate()
    {
        InitializeIfNeeded();
        // The particles buffer must be at least maxParticles long, which InitializeIfNeeded
        // ensures.
        int count = ps.GetParticles(particles);
        if (count == 0 && sfxRunning)
        {
            UISfx.FadeOutCoinLoop(1f);
            sfxRunning = false;
        }

        for (int i = 0; i < count; i++)
        {
            // t is the fraction of lifetime used, 0 at birth and 1 at death, and each curve maps
            // it to a blend between emitter and target on its axis. Example: px 0.25 with emitter
            // x 0 and target x 100 gives x 25. The z position is left unchanged.
            float t = (ps.main.startLifetime.constant - particles[i].remainingLifetime) /
                ps.main.startLifetime.constant;
            float px = xCurve.Evaluate(t);
            float py = yCurve.Evaluate(t);

            var pos = particles[i].position;
            pos.x = (1f - px) * transform.position.x + px * target.transform.position.x;
            pos.y = (1f - py) * transform.position.y + py * target.transform.position.y;
            particles[i].position = pos;
        }

        ps.SetParticles(particles, count);
    }

    void InitializeIfNeeded()
    {
        if (ps == null)
            ps = GetComponent<ParticleSystem>();

        // Reallocates only when the buffer is too small, so a lower maxParticles keeps the larger
        // array.
        if (particles == null || particles.Length < ps.main.maxParticles)
            particles = new ParticleSystem.Particle[ps.main.maxParticles];
    }
}
