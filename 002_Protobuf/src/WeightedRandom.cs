using UnityEngine;

/// <summary>
/// Utility for getting a weighted random index from an array. As an example, see the following array, [25, 30, 40, 5]. The indices weights would be {0: 25, 1: 30, 2: 40, 3: 5}. The likelihood of getting each index would be the index weight divided by the total. So index 0 would have a 25% chance of being returned, index 1 would have a 30% chance, index 2 a 40% chance and index 3 a 5% chance. The arrays do not have to add up to 100, but do not manage the weights separately. 
/// </summary>
public static class WeightedRandom
{
    /// <summary>
    /// Gets a random index based on the value of the passed in weights.
    /// </summary>
    /// <param name="weights">The array of weights, weights values should not be negative.</param>
    /// <returns>A random index bound by the size of the array.</returns>
    public static int GetRandomWeightedIndex(float[] weights)
    {
        // Null or empty input returns 0, which is not a valid index for an empty array.
        if (weights == null || weights.Length == 0) return 0;

        float w;
        float t = 0;
        int i;

        for (i = 0; i < weights.Length; i++)
        {
            w = weights[i];

            // The first +infinity weight wins outright. Negative and NaN weights are left out of
            // the total.
            if (float.IsPositiveInfinity(w)) return i;
            else if (w >= 0f && !float.IsNaN(w)) t += weights[i];
        }

        // Random.value can be exactly 1, which the fallback below handles.
        float r = Random.value;
        float s = 0f;
        int last = 0;

        for (i = 0; i < weights.Length; i++)
        {
            w = weights[i];
            if (float.IsNaN(w) || w <= 0f) continue;

            last = i;
            // Running share of the total. For [25, 30, 40, 5] with r = 0.6, s goes 0.25, 0.55,
            // 0.95, so index 2 is returned.
            s += w / t;
            if (s >= r) return i;
        }

        // Rounding can leave s just below r = 1, so the last positive weight wins. If every weight
        // is zero or invalid, the result is 0.
        return last;
    }
}
