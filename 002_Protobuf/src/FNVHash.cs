using System;

/// <summary>
/// FNV Hash class to get a string hash. Meant to replace String.GetHashCode() as that is not deterministic
/// </summary>
public static class FNVHash
{
	/// <summary>
	/// Gets 32 Bit FNV Hash for a string
	/// </summary>
	/// <param name="value"></param>
	/// <returns></returns>
	public static int Hash32(string value)
	{
		//used constants described here https://primes.utm.edu/lists/2small/0bit.html
		const UInt32 fnv_prime = 16777619;
		const UInt32 offset_basis = 2166136261;

		UInt32 hash = offset_basis;

		// A null value throws at value.Length. An empty string returns the offset basis,
		// reinterpreted as int.
		for (int i = 0; i < value.Length; i++)
		{
			// XOR then multiply is the FNV-1a order. Each UTF-16 char is mixed in as one unit, so
			// non-ASCII text hashes differently from byte-wise FNV over UTF-8.
			hash = hash ^ value[i];
			hash *= fnv_prime;
		}

		// Keeps the bits unchanged, so hashes above int.MaxValue come back negative.
		return (int)hash;
	}

	/// <summary>
	/// Gets 64 Bit FNV Hash for a string
	/// </summary>
	/// <param name="value"></param>
	/// <returns></returns>
	public static long Hash64(string value)
	{
		//used constants described here https://primes.utm.edu/lists/small/100bit.html
		const UInt64 fnv_prime = 1099511628211;
		const UInt64 offset_basis = 14695981039346656037;

		UInt64 hash = offset_basis;
		for (int i = 0; i < value.Length; i++)
		{
			hash = hash ^ value[i];
			hash *= fnv_prime;
		}

		return (long)hash;
	}
}
