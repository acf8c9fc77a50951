// Stand-in for Unity's math types: Vector3, Quaternion, Random (a seeded xorshift generator whose state is
// four private ints, s0 to s3) and Hash128 (FNV-1a).
using System;

namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

    public void Normalize() => this = magnitude > 1e-5f ? this * (1 / magnitude) : zero;

    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public float x, y, z, w;

    public static Quaternion identity => new() { w = 1 };

    // Degrees, applied around z, then x, then y, as Unity does.
    public static Quaternion Euler(float x, float y, float z)
    {
        float Half(float degrees) => degrees * MathF.PI / 360f;
        float sx = MathF.Sin(Half(x)), cx = MathF.Cos(Half(x)), sy = MathF.Sin(Half(y)), cy = MathF.Cos(Half(y));
        float sz = MathF.Sin(Half(z)), cz = MathF.Cos(Half(z));
        return new Quaternion
        {
            x = cz * cy * sx + cx * sy * sz,
            y = cz * cx * sy - cy * sx * sz,
            z = cy * cx * sz - sy * sx * cz,
            w = cy * cx * cz + sy * sx * sz
        };
    }
}

public static class Random
{
    public struct State
    {
        private int s0, s1, s2, s3;

        internal State(int seed)
        {
            s0 = seed;
            s1 = s0 * 1812433253 + 1;
            s2 = s1 * 1812433253 + 1;
            s3 = s2 * 1812433253 + 1;
        }

        internal uint Next()
        {
            var t = (uint)s0 ^ ((uint)s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = (int)((uint)s3 ^ ((uint)s3 >> 19) ^ t ^ (t >> 8));
            return (uint)s3;
        }
    }

    private static State _state = new(Environment.TickCount);

    public static State state
    {
        get => _state;
        set => _state = value;
    }

    public static void InitState(int seed) => _state = new State(seed);

    // The maximum is excluded.
    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(_state.Next() % (uint)(maxExclusive - minInclusive));

    // Both ends are included.
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * (_state.Next() / (float)uint.MaxValue);
}

public struct Hash128
{
    private ulong _value;

    /// <summary>
    /// Folds the string's UTF-16 chars into one 64-bit FNV-1a value, so its hashes differ from
    /// Unity's, which are 128-bit SpookyHash values.
    /// </summary>
    public static Hash128 Compute(string data)
    {
        var hash = 14695981039346656037UL;
        foreach (var c in data) hash = (hash ^ c) * 1099511628211UL;
        return new Hash128 { _value = hash };
    }

    public override int GetHashCode() => _value.GetHashCode();
}
