// Stand-in for the Unity engine's math types (UnityEngine.CoreModule), which no registry serves:
// the members the mod and its host call, with Unity's names and conventions.
using System;
using System.Runtime.InteropServices;
using Numerics = System.Numerics;

namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => Mathf.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
    { var sq = normal.sqrMagnitude; return sq < 1e-15f ? v : v - normal * (Dot(v, normal) / sq); }
    internal Numerics.Vector3 N => new(x, y, z);
    internal static Vector3 From(Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    internal Numerics.Quaternion N => new(x, y, z, w);
    static Quaternion From(Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.N * b.N);
    public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(Numerics.Vector3.Transform(v.N, q.N));
    public static Quaternion Inverse(Quaternion q) => From(Numerics.Quaternion.Inverse(q.N));
    public static Quaternion AngleAxis(float angle, Vector3 axis) => From(Numerics.Quaternion.CreateFromAxisAngle(axis.normalized.N, angle * Mathf.Deg2Rad));
    /// <summary>
    /// Unity returns exactly zero once the dot product is within a tiny epsilon of one; this has no
    /// such cut-off, so rotations that are nearly the same give a small angle that is not zero.
    /// </summary>
    public static float Angle(Quaternion a, Quaternion b) => (float)Math.Acos(Math.Min(Math.Abs(Numerics.Quaternion.Dot(a.N, b.N)), 1)) * 2 * Mathf.Rad2Deg;
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => From(Numerics.Quaternion.Slerp(a.N, b.N, Mathf.Clamp01(t)));
    /// <summary>
    /// Unity returns the target when the angle is zero and slerps unclamped by at most one step.
    /// This has no zero check and divides by the angle, and a negative step is clamped to no turn
    /// rather than turning away.
    /// </summary>
    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta) => Slerp(from, to, maxDegreesDelta / Angle(from, to));
    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        var a = fromDirection.normalized; var b = toDirection.normalized; var dot = Vector3.Dot(a, b);
        // Opposite directions turn half a circle about any axis across them.
        if (dot < -.999999f) return AngleAxis(180, Math.Abs(a.x) < .9f ? Vector3.Cross(Vector3.right, a) : Vector3.Cross(Vector3.up, a));
        var c = Vector3.Cross(a, b);
        return From(Numerics.Quaternion.Normalize(new Numerics.Quaternion(c.x, c.y, c.z, 1 + dot)));
    }
}

// Column vectors, as in Unity; stored as the transposed System.Numerics matrix, whose row-major
// memory is Unity's column-major index.
public struct Matrix4x4
{
    Numerics.Matrix4x4 n;
    public static Matrix4x4 zero => default;
    public static Matrix4x4 identity => new() { n = Numerics.Matrix4x4.Identity };
    public float this[int index]
    {
        get => MemoryMarshal.CreateSpan(ref n.M11, 16)[index];
        set => MemoryMarshal.CreateSpan(ref n.M11, 16)[index] = value;
    }
    public float determinant => n.GetDeterminant();
    public Matrix4x4 inverse { get { Numerics.Matrix4x4.Invert(n, out var r); return new() { n = r }; } }
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { n = b.n * a.n };
    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        => new() { n = Numerics.Matrix4x4.CreateScale(s.N) * Numerics.Matrix4x4.CreateFromQuaternion(q.N) * Numerics.Matrix4x4.CreateTranslation(pos.N) };
    public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(Numerics.Vector3.Transform(point.N, n));
    public Vector3 MultiplyVector(Vector3 vector) => Vector3.From(Numerics.Vector3.TransformNormal(vector.N, n));
}

public static class Mathf
{
    public const float Deg2Rad = (float)Math.PI / 180, Rad2Deg = 180 / (float)Math.PI;
    public static float Abs(float f) => Math.Abs(f);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Exp(float power) => (float)Math.Exp(power);
    public static float Clamp01(float value) => Math.Max(0, Math.Min(1, value));
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0;
    public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3 - 2 * t); return to * t + from * (1 - t); }
}

public struct BoneWeight
{
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}
