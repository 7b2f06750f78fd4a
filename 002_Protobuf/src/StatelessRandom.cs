using Random = UnityEngine.Random;

/// <summary>
/// A stateless wrapper around UnityEngine.Random. Rather than call Random.value, call StatelessRandom.Range(min, max, seed)
/// The random state is initialized based on a seed, then the value is generated. 
/// This means that a seed will always return the same value.
/// </summary>
public static class StatelessRandom
{
	// floating point values
    public static float Range(float min, float max, int seed)
    {
        // Reseeds the shared UnityEngine.Random state, so any later Random call elsewhere
        // continues from this seed.
        Random.InitState(seed);
        return Random.Range(min, max);
    }

    // integer values
    public static int Range(int min, int max, int seed)
    {
        // The int overload excludes max, while the float overload can return max.
        Random.InitState(seed);
        return Random.Range(min, max);
    }
}
