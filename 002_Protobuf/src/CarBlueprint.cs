/*
 * Turns a seed and level into a configured car. It instantiates a prefab, writes stats from
 * upgrade effects into the car controller, then swaps, removes, moves, scales and recolours named
 * parts. Every random choice comes from StatelessRandom, keyed by the seed mixed with FNV hashes
 * of fixed names rather than by shared random state. Part values are linked to effects by id in
 * OnEnable before any generation reads them. Crafting and upgrade costs grow linearly and
 * exponentially with level and are rounded to one or two significant digits.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

/// <summary>
/// One named slot on the car; bones whose name equals name are the ones swapped, removed, moved,
/// scaled or recoloured.
/// </summary>
[Serializable]
public class CarPart
{
    public string name;

    public BlueprintFloatVar size;
    public BlueprintFloatVar positionX;
    public BlueprintFloatVar positionY;
    public GameObject[] variants;
    public bool randomizeColor;

    /// <summary>
    /// The part survives when a seeded draw between 0 and 0.99 is below this value.
    /// </summary>
    public float chanceToEnable = 1f;
}

/// <summary>
/// A part parameter that follows a linked upgrade effect or, with none linked, is a seeded random
/// value between baseValue and maxValue.
/// </summary>
[Serializable]
public class BlueprintFloatVar
{
    /// <summary>
    /// Filled at load by the blueprint's OnEnable, which matches upgradeEffect against effect ids;
    /// not saved with the asset.
    /// </summary>
    [NonSerialized]
    public BlueprintUpgradeEffect effect;

    public string upgradeEffect;
    public float baseValue;
    public float maxValue;

    public float upgradeEffectScale = 1f;


    /// <summary>
    /// With an effect, its output is scaled by (maxValue - baseValue) * upgradeEffectScale and
    /// offset by baseValue, e.g. base 1, max 3, scale 1 and effect output 0.5 give 2; partSeed only
    /// drives the fallback draw.
    /// </summary>
    public float GetValue(int partSeed, int upgradeSeed, float level, float distribution)
    {
        if (effect != null)
            return effect.GetValue(upgradeSeed, level, distribution, baseValue, (maxValue - baseValue) * upgradeEffectScale);
        else
            return StatelessRandom.Range(baseValue, maxValue, partSeed);
    }
}

/// <summary>
/// A stat curve over normalized level, plus a per-car variance band; type selects the controller
/// field that receives the value.
/// </summary>
[Serializable]
public class BlueprintUpgradeEffect
{
    public string name;

    public string id;

    public enum EffectType
    {
        Generic,
        MaxMotorTorque,
        MaxBrakeTorque,
        MaxSpeed,
        MaxAirSpeed,
        MaxAirControlTorque,
        WheelDrive,
        Grip,
        Boost,
        Stability,
        Emissions,
    }

    public EffectType type;

    public float baseValue;
    public float maxValue;

    /// <summary>
    /// Half-width of the variance band as a percent of maxValue - baseValue; it does not change
    /// with level.
    /// </summary>
    [Range(0f, 100f)]
    public float craftingVariance;

    public AnimationCurve curve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    /// <summary>
    /// Value at level 0 with distribution -1, and at level 1 with distribution 1.
    /// </summary>
    public float minCraftingValue => GetBaseValue(0f) - GetVariance(0f);
    public float maxCraftingValue => GetBaseValue(1f) + GetVariance(1f);

    /// <summary>
    /// The curve maps level to a blend factor; Mathf.Lerp clamps it, so curve values outside 0..1
    /// stop at baseValue or maxValue.
    /// </summary>
    public float GetBaseValue(float level)
    {
        return Mathf.Lerp(baseValue, maxValue, curve.Evaluate(level));
    }

    public float GetVariance(float level)
    {
        return (maxValue - baseValue) * craftingVariance * 0.01f;
    }

    /// <summary>
    /// Example: base 10, max 20, variance 10, linear curve, level 0.5 and distribution -0.5 give 15
    /// + 1 * -0.5 = 14.5. The seed is not used.
    /// </summary>
    public float GetValue(int seed, float level, float distribution)
    {
        return GetBaseValue(level) + GetVariance(level) * distribution;
    }
    /// <summary>
    /// The same value, multiplied by scaling and shifted by offset; BlueprintFloatVar uses this to
    /// map it onto a part's own range.
    /// </summary>
    public float GetValue(int seed, float level, float distribution, float offset, float scaling)
    {
        return offset + (GetBaseValue(level) + GetVariance(level) * distribution) * scaling;
    }
}

public class BlueprintUpgrade
{
    public string name;
    public float valuePercentage;
}

[Serializable]
[CreateAssetMenu(menuName="Game/Blueprint")]
public class CarBlueprint : ScriptableObject
{
    public string id;
    public string name;

    public GameObject prefab;

    public BlueprintUpgradeEffect[] upgradeEffects;

    public CarPart[] parts;

    /// <summary>
    /// Cost of one resource at level 1; each level adds linearIncrease and compounds by
    /// expIncrease.
    /// </summary>
    [Serializable]
    public class UpgradeCost
    {
        public ResourceAmount resource;
        public float linearIncrease;
        public float expIncrease;
    }

    public UpgradeCost[] upgradeCost;
    public UpgradeCost[] craftingCost;

    public int maxLevel = 20;

    /// <summary>
    /// Per-property salts mixed into the part seed, so each property of a part draws its own random
    /// number.
    /// </summary>
    private static readonly int seedPositionX = FNVHash.Hash32("positionX");
    private static readonly int seedPositionY = FNVHash.Hash32("positionY");
    private static readonly int seedSize = FNVHash.Hash32("size");
    private static readonly int seedVariant = FNVHash.Hash32("variant");
    private static readonly int seedHue = FNVHash.Hash32("hue");
    private static readonly int seedEnable = FNVHash.Hash32("enable");

    /// <summary>
    /// Rounds to one significant digit below 100 and to two from 100 up, by scaling into 0.1..1
    /// with the next power of ten: 47.3 becomes 50 and 1234 becomes 1200.
    /// </summary>
    private int RoundPrice(double amount)
    {
        int numDecimals = (amount < 100.0 ? 1 : 2);
        double powvalue = System.Math.Pow(10.0, System.Math.Floor(System.Math.Log10(amount)) + 1.0);
        return (int)(powvalue * System.Math.Round(amount / powvalue, numDecimals));
    }

    /// <summary>
    /// Price is (amount + (level - 1) * linearIncrease) * (1 + expIncrease)^(level - 1), then
    /// rounded. E.g. amount 40, linear 10 and exp 0.1 at level 3 give 60 * 1.21 = 72.6, which
    /// rounds to 70. Entries that round to zero or less are left out.
    /// </summary>
    public List<ResourceAmount> GetCraftingCosts(int currentLevel)
    {
        List<ResourceAmount> ra = new List<ResourceAmount>();

        foreach (UpgradeCost cost in craftingCost)
        {
            int r = RoundPrice((cost.resource.Amount + (currentLevel - 1) * cost.linearIncrease) * Mathf.Pow(1.0f + cost.expIncrease, currentLevel - 1));

            if (r <= 0)
                continue;

            ra.Add(new ResourceAmount()
            {
                Amount = r,
                Definition = cost.resource.Definition,
            });
        }

        return ra;
    }

    /// <summary>
    /// Same formula as GetCraftingCosts, applied to upgradeCost.
    /// </summary>
    public List<ResourceAmount> GetUpgradeCosts(int currentLevel)
    {
        List<ResourceAmount> ra = new List<ResourceAmount>();

        foreach (UpgradeCost cost in upgradeCost)
        {
            int r = RoundPrice((cost.resource.Amount + (currentLevel - 1) * cost.linearIncrease) * Mathf.Pow(1.0f + cost.expIncrease, currentLevel - 1));

            if (r <= 0)
                continue;

            ra.Add(new ResourceAmount()
                {
                    Amount = r,
                    Definition = cost.resource.Definition,
                });
        }

        return ra;
    }

    /// <summary>
    /// Each effect gets a seeded draw in 0..1, and the requested effect's share of the sum maps
    /// linearly onto -1..1. E.g. draws 0.6 and 0.2 give 0.5 and -0.5. A null effect gives 1, and an
    /// effect missing from the list gives -1.
    /// </summary>
    public float GetUpgradeDistribution(BlueprintUpgradeEffect upgrade, int seed)
    {
        if (upgrade == null)
            return 1f;

        float normalizer = 0f;
        float value = 0;

        foreach (BlueprintUpgradeEffect u in upgradeEffects)
        {
            float v = StatelessRandom.Range(0, 1f, seed ^ FNVHash.Hash32(u.id));
            normalizer += v;
            if (upgrade == u)
                value = v;
        }

        return -1f + 2f * value / normalizer;
    }

    /// <summary>
    /// An empty name means no link; ids must match exactly, the first match wins, and null means
    /// none was found.
    /// </summary>
    private BlueprintUpgradeEffect FindEffect(string upgradeName)
    {
        if (upgradeName.Length == 0)
            return null;

        foreach (BlueprintUpgradeEffect u in upgradeEffects)
        {
            if (u.id == upgradeName)
                return u;
        }

        return null;
    }

    /// <summary>
    /// Links each part's three values to their effects when the asset loads, because the effect
    /// field is not serialized.
    /// </summary>
    private void OnEnable()
    {
        foreach (CarPart p in parts)
        {
            p.size.effect = FindEffect(p.size.upgradeEffect);
            p.positionX.effect = FindEffect(p.positionX.upgradeEffect);
            p.positionY.effect = FindEffect(p.positionY.upgradeEffect);
        }
    }

    /// <summary>
    /// These overloads differ only in where the prefab instance is placed; each hands the new
    /// object to the GameObject overload.
    /// </summary>
    public GameObject GenerateCar(int seed, int level, Vector3 position, Quaternion rotation, Transform parent)
    {
        GameObject car = Instantiate(prefab.gameObject, position, rotation, parent);
        GenerateCar(seed, level, car);
        return car;
    }

    public GameObject GenerateCar(int seed, int level, Vector3 position, Quaternion rotation)
    {
        GameObject car = Instantiate(prefab.gameObject, position, rotation);
        GenerateCar(seed, level, car);
        return car;
    }

    public GameObject GenerateCar(int seed, int level)
    {
        GameObject car = Instantiate(prefab.gameObject);
        GenerateCar(seed, level, car);
        return car;
    }

    public void GenerateCar(int seed, int level, GameObject car)
    {
        // Level is normalized by maxLevel, so level 10 of 20 evaluates the curves at 0.5.
        float l = (float)level / maxLevel;

        CarController cc = car.GetComponent<CarController>();

        if (cc != null)
        {
            // Writes absolute stat values; effect types with no case here are ignored.
            foreach (BlueprintUpgradeEffect e in upgradeEffects)
            {
                float d = GetUpgradeDistribution(e, seed);

                switch (e.type)
                {
                    case BlueprintUpgradeEffect.EffectType.MaxMotorTorque:
                        cc.maxMotorTorque = e.GetValue(seed, l, d);
                        break;

                    case BlueprintUpgradeEffect.EffectType.MaxBrakeTorque:
                        cc.maxBrakeTorque = e.GetValue(seed, l, d);
                        break;

                    case BlueprintUpgradeEffect.EffectType.MaxSpeed:
                        cc.maxSpeed = e.GetValue(seed, l, d);
                        break;

                    case BlueprintUpgradeEffect.EffectType.MaxAirSpeed:
                        cc.maxAirSpeed = e.GetValue(seed, l, d);
                        break;

                    case BlueprintUpgradeEffect.EffectType.MaxAirControlTorque:
                        cc.maxAirControlTorque = e.GetValue(seed, l, d);
                        break;

                    case BlueprintUpgradeEffect.EffectType.WheelDrive:
                        cc.wheelDrive = e.GetValue(seed, l, d);
                        break;

                    case BlueprintUpgradeEffect.EffectType.Grip:
                        cc.grip = e.GetValue(seed, l, d);
                        break;
                }
            }
        }

        CarController3D cc3d = car.GetComponent<CarController3D>();

        if (cc3d != null)
        {
            cc3d.UpdatePose();

            // For the 3D controller, MaxMotorTorque and Boost multiply the existing values, while
            // Stability and Emissions overwrite them.
            foreach (BlueprintUpgradeEffect e in upgradeEffects)
            {
                float d = GetUpgradeDistribution(e, seed);
                float v = e.GetValue(seed, l, d);

                switch (e.type)
                {
                    case BlueprintUpgradeEffect.EffectType.MaxMotorTorque:
                        cc3d.acceleration *= v;
                        break;
                    case BlueprintUpgradeEffect.EffectType.Boost:
                        cc3d.boostForceGround *= v;
                        cc3d.boostForceAir *= v;
                        break;
                    case BlueprintUpgradeEffect.EffectType.Stability:
                        cc3d.massMultiplier = v;
                        break;
                    case BlueprintUpgradeEffect.EffectType.Emissions:
                        cc3d.emissions = v;
                        break;
                    default:
                        break;
                }
            }
        }

        // Bones and joints are collected once, then refreshed after each part's removals, because
        // swapped or destroyed objects would otherwise remain in the arrays.
        Transform[] bones = car.GetComponentsInChildren<Transform>();

        AnchoredJoint2D[] joints = car.GetComponentsInChildren<AnchoredJoint2D>();
        List<GameObject> toDestroy = new List<GameObject>();

        foreach (CarPart p in parts)
        {
            // The part seed combines the car seed with the part name hash; each property then XORs
            // in its own salt.
            int ps = seed + FNVHash.Hash32(p.name);

            float px = p.positionX.GetValue(ps ^ seedPositionX, seed, l, GetUpgradeDistribution(p.positionX.effect, seed));
            float py = p.positionY.GetValue(ps ^ seedPositionY, seed, l, GetUpgradeDistribution(p.positionY.effect, seed));
            float s = p.size.GetValue(ps ^ seedSize, seed, l, GetUpgradeDistribution(p.size.effect, seed));
            // A draw of 0 keeps the prefab's own part, and a draw of k replaces it with variants[k
            // - 1].
            int variant = StatelessRandom.Range(0, p.variants.Length + 1, ps ^ seedVariant);

            // Random colour channels; the power 0.3 pushes green and blue toward the top of their
            // range, e.g. 0.5 becomes about 0.81.
            float rx = Mathf.Pow(StatelessRandom.Range(0f, 1.5f, ps ^ (seedHue * 2)), 0.3f);
            float ry = Mathf.Pow(StatelessRandom.Range(0f, 1.5f, ps ^ (seedHue * seedHue)), 0.3f);
            float rz = StatelessRandom.Range(0f, 1f, ps ^ seedHue);
            Color rc = new Color(rz, ry, rx);

            bool enable = StatelessRandom.Range(0f, 0.99f, ps + seedEnable) < p.chanceToEnable;

            foreach (Transform t in bones)
            {
                if (t.name == p.name)
                {
                    if (!enable)
                    {
                        toDestroy.Add(t.gameObject);
                    }
                    else if (variant > 0)
                    {
                        // The replacement takes the old bone's sibling slot, scale and name, so
                        // the name-based pass below finds it. Joints connected to the old body are
                        // moved to the new one.
                        GameObject np = Instantiate(p.variants[variant - 1], t.position, t.rotation, t.parent);
                        np.transform.SetSiblingIndex(t.GetSiblingIndex());
                        np.transform.localScale = t.localScale;
                        np.name = p.name;
                        Rigidbody2D oldBody = t.GetComponent<Rigidbody2D>();
                        foreach (AnchoredJoint2D j in joints)
                            if (oldBody != null && j.connectedBody == oldBody) j.connectedBody = np.GetComponent<Rigidbody2D>();
                        toDestroy.Add(t.gameObject);
                    }
                }
            }

            // Destroyed immediately so the refreshed lists below no longer hold them. toDestroy is
            // never cleared, so the null check skips objects already destroyed for earlier parts.
            foreach (GameObject a in toDestroy)
            {
                if (a != null) DestroyImmediate(a);
            }

            bones = car.GetComponentsInChildren<Transform>();
            joints = car.GetComponentsInChildren<AnchoredJoint2D>();

            foreach (Transform t in bones)
            {
                if (t.name == p.name)
                {
                    // Offsets push the bone away from the origin along each axis's sign, on y and
                    // z for the 3D car and x and y for the 2D car, e.g. local x -1.2 with px 0.3
                    // becomes -1.5.
                    if (cc3d != null)
                        t.transform.localPosition = new Vector3(t.transform.localPosition.x, t.transform.localPosition.y + py * Mathf.Sign(t.transform.localPosition.y), t.transform.localPosition.z + px * Mathf.Sign(t.transform.localPosition.z));
                    else
                        t.transform.localPosition = new Vector3(t.transform.localPosition.x + px * Mathf.Sign(t.transform.localPosition.x), t.transform.localPosition.y + py * Mathf.Sign(t.transform.localPosition.y), t.transform.localPosition.z);
                    t.transform.localScale = t.transform.localScale * s;

                    Rigidbody2D rb2d = t.GetComponent<Rigidbody2D>();
                    if (rb2d != null)
                    {
                        foreach (AnchoredJoint2D j in joints)
                        {
                            if (j.connectedBody == rb2d)
                            {
                                // Joints connected to this body get their anchor set to its new
                                // local position.
                                j.anchor = t.transform.localPosition;
                            }
                        }
                    }

                    if (p.randomizeColor)
                    {
                        foreach (MeshRenderer mr in t.GetComponentsInChildren<MeshRenderer>())
                        {
                            // Reading material gives each renderer its own material instance, so
                            // the colour does not change the shared material.
                            mr.material.color = rc;
                        }
                    }
                }
            }
        }
    }
}
