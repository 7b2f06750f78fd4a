/*
 * Extends LiteNetLib's NetDataWriter and NetDataReader with encoders for Unity vectors,
 * quaternions, colors and small unsigned integers. The reader sees only raw ints, floats, ushorts,
 * uints and bytes with no type tags, so Get calls must match the writer's calls in order and
 * encoding. Quantized values are fixed-point ints at 1024 steps per unit. Normalized values are
 * ushorts over [-1,1]. PutBits and GetBits form a variable-length integer code with 7 bits per
 * byte.
 */
using UnityEngine;
using LiteNetLib;
using LiteNetLib.Utils;

public static class NetworkUtils
{
    // quantize
    const int UnitsPerMeter = 1024;
    /// <summary>
    /// Rounds to the nearest 1/1024 by adding 0.5 before Floor. For example, 0.3 * 1024 = 307.2,
    /// plus 0.5 is 307.7, which floors to 307. Results fit an int only for |v| below about
    /// 2,097,152 units.
    /// </summary>
    public static int Quantize(float v)
    {
        return (int)System.Math.Floor(v * (float)UnitsPerMeter + 0.5f);
    }

    /// <summary>
    /// Divides by the same scale, so 307 gives 0.2998046875 and a round trip snaps a value to the
    /// 1/1024 grid.
    /// </summary>
    public static float UnQuantize(int v)
    {
        return v * 1f / (float)UnitsPerMeter;
    }

    /// <summary>
    /// Snaps components in place to the values GetQuantizedVector2 would read back after
    /// PutQuantized.
    /// </summary>
    public static void Quantize(ref this Vector2 vec)
    {
        vec.x = UnQuantize(Quantize(vec.x));
        vec.y = UnQuantize(Quantize(vec.y));
    }

    public static void Quantize(ref this Vector3 vec)
    {
        vec.x = UnQuantize(Quantize(vec.x));
        vec.y = UnQuantize(Quantize(vec.y));
        vec.z = UnQuantize(Quantize(vec.z));
    }


    /// <summary>
    /// Writes an int rather than a float, so the reader must use GetQuantizedFloat.
    /// </summary>
    public static void PutQuantized(this NetDataWriter writer, float v)
    {
        writer.Put(Quantize(v));
    }

    public static void PutQuantized(this NetDataWriter writer, Vector2 vector)
    {
        writer.Put(Quantize(vector.x));
        writer.Put(Quantize(vector.y));
    }

    /// <summary>
    /// Writes three ints in x, y, z order; the reader must take them in the same order.
    /// </summary>
    public static void PutQuantized(this NetDataWriter writer, Vector3 vector)
    {
        writer.Put(Quantize(vector.x));
        writer.Put(Quantize(vector.y));
        writer.Put(Quantize(vector.z));
    }

    /// <summary>
    /// Writes full-precision floats, read back by GetVector2, GetVector3 and GetQuaternion.
    /// </summary>
    public static void Put(this NetDataWriter writer, Vector2 vector)
    {
        writer.Put(vector.x);
        writer.Put(vector.y);
    }

    public static void Put(this NetDataWriter writer, Vector3 vector)
    {
        writer.Put(vector.x);
        writer.Put(vector.y);
        writer.Put(vector.z);
    }

    public static void Put(this NetDataWriter writer, Quaternion quaternion)
    {
        writer.Put(quaternion.x);
        writer.Put(quaternion.y);
        writer.Put(quaternion.z);
        writer.Put(quaternion.w);
    }

    /// <summary>
    /// Clamps to [-1,1], shifts to [0,2] and scales by 32767.5, and the ushort cast truncates. For
    /// example, 0.5 gives 1.5 * 32767.5 = 49151.25, which is stored as 49151.
    /// </summary>
    public static void PutNormalized(this NetDataWriter writer, float value) // convert [-1,1] to [0,65535]
    {
        value = Mathf.Min(Mathf.Max(value, -1.0f), 1.0f);
        writer.Put((ushort)((value + 1) * (65535f / 2f)));
    }

    public static void PutNormalized(this NetDataWriter writer, Vector2 vector)
    {
        PutNormalized(writer, vector.x);
        PutNormalized(writer, vector.y);
    }

    public static void PutNormalized(this NetDataWriter writer, Vector3 vector)
    {
        PutNormalized(writer, vector.x);
        PutNormalized(writer, vector.y);
        PutNormalized(writer, vector.z);
    }

    /// <summary>
    /// Takes 2 bytes per component, 8 in total, against 16 for Put(Quaternion).
    /// </summary>
    public static void PutNormalized(this NetDataWriter writer, Quaternion quaternion)
    {
        PutNormalized(writer, quaternion.x);
        PutNormalized(writer, quaternion.y);
        PutNormalized(writer, quaternion.z);
        PutNormalized(writer, quaternion.w);
    }

    /// <summary>
    /// Writes the length as a float, then the unit direction as three normalized ushorts, 10 bytes
    /// in all. For example, (3,0,4) writes 5, then 0.6, 0 and 0.8.
    /// </summary>
    public static void PutCompressed(this NetDataWriter writer, Vector3 vector)
    {
        float magn = vector.magnitude;
        writer.Put(magn);
        writer.PutNormalized(vector.x / magn);
        writer.PutNormalized(vector.y / magn);
        writer.PutNormalized(vector.z / magn);
    }

    /// <summary>
    /// Packs red into the low byte and alpha into the high byte. Each channel is scaled by 255,
    /// truncated and clamped to 0..255, so 1.2 becomes 255 and -0.1 becomes 0.
    /// </summary>
    public static void PutColor32(this NetDataWriter writer, Color c)
    {
        writer.Put(
            (uint)(
                (System.Math.Max(0, System.Math.Min((int)(c.r * 255f), 255)) & 0xff)
                | (System.Math.Max(0, System.Math.Min((int)(c.g * 255f), 255)) & 0xff) << 8
                | (System.Math.Max(0, System.Math.Min((int)(c.b * 255f), 255)) & 0xff) << 16
                | (System.Math.Max(0, System.Math.Min((int)(c.a * 255f), 255)) & 0xff) << 24));
    }

    public static float GetQuantizedFloat(this NetDataReader reader)
    {
        return UnQuantize(reader.GetInt());
    }

    /// <summary>
    /// C# evaluates arguments left to right, so x is read before y, matching PutQuantized(Vector2).
    /// </summary>
    public static Vector2 GetQuantizedVector2(this NetDataReader reader)
    {
        return new Vector2(UnQuantize(reader.GetInt()), UnQuantize(reader.GetInt()));
    }

    public static Vector2 GetVector2(this NetDataReader reader)
    {
        return new Vector2(reader.GetFloat(), reader.GetFloat());
    }

    public static Vector3 GetVector3(this NetDataReader reader)
    {
        return new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
    }

    public static Quaternion GetQuaternion(this NetDataReader reader)
    {
        return new Quaternion(reader.GetFloat(), reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
    }

    // denormalize is the reverse of PutNormalized
    public static float GetNormalizedFloat(this NetDataReader reader)
    {
        // Reverses the scaling: 0 maps to -1 and 65535 maps to 1. The stored 49151 gives 49151 /
        // 32767.5 - 1 ≈ 0.49999.
        var v = reader.GetUShort();
        return v / (65535f / 2f) - 1f;
    }

    public static Vector2 GetNormalizedVector2(this NetDataReader reader)
    {
        return new Vector2(reader.GetNormalizedFloat(), reader.GetNormalizedFloat());
    }

    public static Vector3 GetNormalizedVector3(this NetDataReader reader)
    {
        return new Vector3(reader.GetNormalizedFloat(), reader.GetNormalizedFloat(), reader.GetNormalizedFloat());
    }

    public static Quaternion GetNormalizedQuaternion(this NetDataReader reader)
    {
        return new Quaternion(reader.GetNormalizedFloat(), reader.GetNormalizedFloat(), reader.GetNormalizedFloat(), reader.GetNormalizedFloat());
    }

    public static Vector3 GetCompressedVector3(this NetDataReader reader)
    {
        // The magnitude comes first on the wire, then the direction, mirroring PutCompressed.
        var mag = reader.GetFloat();
        return reader.GetNormalizedVector3() * mag;
    }

    public static Color GetColor32(this NetDataReader reader)
    {
        uint i = reader.GetUInt();
        // Unpacks red, green, blue and alpha from the low byte upward, each divided by 255.
        return new Color((i & 0xff) / 255f, ((i >> 8) & 0xff) / 255f, ((i >> 16) & 0xff) / 255f, ((i >> 24) & 0xff) / 255f);
    }

    // utility for variable integer length encoding. optimized for small ints but will write large ints up to 21-bits too
    public static void PutBits(this NetDataWriter writer, uint bits)
    {
        // Each byte carries the next 7 low-order bits, and its high bit is set when another byte
        // follows. For example, 300 writes (300 & 127) | 128 = 172, then 300 >> 7 = 2.
        if (bits <= 127)                // 7 bits
            writer.Put((byte)bits);
        else if (bits <= 16383)         // 14 bits
        {
            writer.Put((byte)((bits & 127) | 128));
            writer.Put((byte)((bits >> 7) & 127));
        }
        else if (bits <= 2097151)       // 21 bits
        {
            writer.Put((byte)((bits & 127) | 128));
            writer.Put((byte)(((bits >> 7) & 127) | 128));
            writer.Put((byte)((bits >> 14) & 127));
        }
    }

    public static uint GetBits(this NetDataReader reader)
    {
        // Accumulates 7 bits per byte at shifts 0, 7 and 14 until a byte with a clear high bit
        // arrives. Reading 172 then 2 yields 44 | (2 << 7) = 300.
        uint bits = 0;
        int shift = 0;
        byte b;
        do
        {
            b = reader.GetByte();
            // Masking with ~128 drops the continuation flag before the payload is shifted into
            // place.
            bits |= (uint)(b & (~128)) << shift;
            shift += 7;
        }
        while ((b & 128) != 0);
        return bits;
    }

}
