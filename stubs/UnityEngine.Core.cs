// Stand-in for UnityEngine (the game engine): plain value types and the object model the mod calls,
// so that its code builds and runs outside the game. No rendering or scene runs here; physics is only a
// box overlap and a ray cast against box colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>
        /// Exact component comparison in this stub. Unity's Vector2 == treats vectors within a
        /// squared distance of 1e-10 as equal, so values that differ only by float rounding compare
        /// unequal here but equal in Unity.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public partial struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public void Set(float nx, float ny, float nz) { x = nx; y = ny; z = nz; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 MoveTowards(Vector3 c, Vector3 t, float d) { var v = t - c; var m = v.magnitude; return m <= d || m == 0 ? t : c + v / m * d; }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) { var s = n.sqrMagnitude; return s < 1e-12f ? v : v - n * (Dot(v, n) / s); }
        public static Vector3 Project(Vector3 v, Vector3 n) { var s = n.sqrMagnitude; return s < 1e-12f ? zero : n * (Dot(v, n) / s); }
        public static float Angle(Vector3 a, Vector3 b) { var d = (float)Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude); return d < 1e-15f ? 0 : (float)(Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1, 1)) * 180 / Math.PI); }
        public static float SignedAngle(Vector3 a, Vector3 b, Vector3 axis) { var u = Angle(a, b); return Dot(axis, Cross(a, b)) < 0 ? -u : u; }
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
        /// <summary>
        /// Straight linear interpolation in this stub. Unity's Vector3.Slerp moves along an arc,
        /// interpolating angle and magnitude, so midpoints between non-parallel inputs differ.
        /// </summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t) => Lerp(a, b, t);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
        public string ToString(string f) => $"({x.ToString(f)}, {y.ToString(f)}, {z.ToString(f)})";
    }

    public partial struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0, 0, 0, 0);
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public partial struct Vector3Int
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }

    public partial struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public partial struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            double r = Math.PI / 180, cx = Math.Cos(ex * r / 2), sx = Math.Sin(ex * r / 2), cy = Math.Cos(ey * r / 2), sy = Math.Sin(ey * r / 2), cz = Math.Cos(ez * r / 2), sz = Math.Sin(ez * r / 2);
            return new Quaternion((float)(sx * cy * cz + cx * sy * sz), (float)(cx * sy * cz - sx * cy * sz), (float)(cx * cy * sz - sx * sy * cz), (float)(cx * cy * cz + sx * sy * sz));
        }
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion AngleAxis(float angle, Vector3 axis) { var n = axis.normalized; double h = angle * Math.PI / 360; var s = (float)Math.Sin(h); return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h)); }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        /// <summary>
        /// The up argument is ignored here and roll is always zero. Unity's LookRotation uses up to
        /// orient the result about the forward axis.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up) { var f = forward.normalized; var yaw = (float)(Math.Atan2(f.x, f.z) * 180 / Math.PI); var pitch = (float)(-Math.Asin(Mathf.Clamp(f.y, -1, 1)) * 180 / Math.PI); return Euler(pitch, yaw, 0); }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        /// <summary>
        /// This is a normalized linear blend, not a spherical one as in Unity, so the angle
        /// advances unevenly as t goes from 0 to 1.
        /// </summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => Lerp(a, b, t);
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) { t = Mathf.Clamp01(t); var q = new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t); var m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w); return m == 0 ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m); }
        /// <summary>
        /// Returns the target at once and ignores maxDegrees. Unity turns by at most maxDegrees per
        /// call.
        /// </summary>
        public static Quaternion RotateTowards(Quaternion a, Quaternion b, float maxDegrees) => b;
        public static float Angle(Quaternion a, Quaternion b) { var d = Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f); return d > 0.999999f ? 0 : (float)(Math.Acos(d) * 2 * 180 / Math.PI); }
        public Vector3 eulerAngles
        {
            get
            {
                double sinp = 2 * (w * x - y * z);
                double pitch = Math.Abs(sinp) >= 1 ? Math.CopySign(Math.PI / 2, sinp) : Math.Asin(sinp);
                double yaw = Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y));
                double roll = Math.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z));
                float D(double v) { var d = (float)(v * 180 / Math.PI); return d < 0 ? d + 360 : d; }
                return new Vector3(D(pitch), D(yaw), D(roll));
            }
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z); var t = Vector3.Cross(u, v) * 2;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        /// <summary>
        /// Exact component comparison in this stub. Unity's Quaternion == compares by a dot product
        /// near 1, so it also counts q and -q, and nearly equal rotations, as equal.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && q == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public partial struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public static Color yellow => new Color(1, 0.92f, 0.016f, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1);
        public static Color grey => gray;
        public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(Color c, Color d) => new Color(c.r * d.r, c.g * d.g, c.b * d.b, c.a * d.a);
        public static Color operator +(Color c, Color d) => new Color(c.r + d.r, c.g + d.g, c.b + d.b, c.a + d.a);
        public static Color operator -(Color c, Color d) => new Color(c.r - d.r, c.g - d.g, c.b - d.b, c.a - d.a);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        /// <summary>
        /// Hue and saturation are ignored: this stub returns a gray of brightness v, while Unity
        /// converts the full HSV colour.
        /// </summary>
        public static Color HSVToRGB(float h, float s, float v) => new Color(v, v, v, 1);
        /// <summary>
        /// Returned unchanged in this stub, whereas Unity converts the colour from gamma to linear
        /// space.
        /// </summary>
        public Color linear => this;
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
    }

    public partial struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        /// <summary>
        /// Truncates where Unity rounds: 0.5 gives 127 here (127.5 cut down) but 128 in Unity.
        /// </summary>
        public static implicit operator Color32(Color c) => new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255), (byte)(Mathf.Clamp01(c.b) * 255), (byte)(Mathf.Clamp01(c.a) * 255));
    }

    public partial struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2; set => extents = value * 0.5f; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 mn, Vector3 mx) { extents = (mx - mn) * 0.5f; center = mn + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float a) => extents += new Vector3(a, a, a) * 0.5f;
        public void Expand(Vector3 a) => extents += a * 0.5f;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
        public Rect(Vector2 p, Vector2 s) { x = p.x; y = p.y; width = s.x; height = s.y; }
    }

    public partial struct Matrix4x4
    {
        public Vector3 t; public Quaternion q; public Vector3 s;
        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        public static Matrix4x4 TRS(Vector3 p, Quaternion r, Vector3 sc) => new Matrix4x4 { t = p, q = r, s = sc };
        public Vector3 MultiplyPoint3x4(Vector3 v) => t + q * Vector3.Scale(s, v);
        public Vector3 MultiplyPoint(Vector3 v) => MultiplyPoint3x4(v);
        public Vector3 MultiplyVector(Vector3 v) => q * Vector3.Scale(s, v);
        public Matrix4x4 inverse => new Matrix4x4 { t = Quaternion.Inverse(q) * -t, q = Quaternion.Inverse(q), s = new Vector3(1 / s.x, 1 / s.y, 1 / s.z) };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { t = a.MultiplyPoint3x4(b.t), q = a.q * b.q, s = Vector3.Scale(a.s, b.s) };
    }

    public static partial class Mathf
    {
        public const float PI = (float)Math.PI, Infinity = float.PositiveInfinity, Epsilon = float.Epsilon, Deg2Rad = (float)(Math.PI / 180), Rad2Deg = (float)(180 / Math.PI);
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a == b ? 0 : Clamp01((v - a) / (b - a));
        public static float SmoothStep(float a, float b, float t) { t = Clamp01(t); t = t * t * (3 - 2 * t); return a + (b - a) * t; }
        public static float MoveTowards(float c, float t, float d) => Math.Abs(t - c) <= d ? t : c + Math.Sign(t - c) * d;
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        /// <summary>
        /// On an empty array, LINQ's Min and Max throw InvalidOperationException, while Unity's
        /// Mathf.Min and Max return 0.
        /// </summary>
        public static float Min(params float[] v) => v.Min();
        public static float Max(params float[] v) => v.Max();
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Tan(float v) => (float)Math.Tan(v);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Atan(float v) => (float)Math.Atan(v);
        public static float Acos(float v) => (float)Math.Acos(v);
        public static float Asin(float v) => (float)Math.Asin(v);
        public static float Pow(float a, float b) => (float)Math.Pow(a, b);
        public static float Exp(float a) => (float)Math.Exp(a);
        public static float Log(float a) => (float)Math.Log(a);
        public static float Sign(float v) => v >= 0 ? 1 : -1;
        public static float Floor(float v) => (float)Math.Floor(v);
        public static float Ceil(float v) => (float)Math.Ceiling(v);
        public static float Round(float v) => (float)Math.Round(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float Repeat(float t, float l) => Clamp(t - Floor(t / l) * l, 0, l);
        public static float PingPong(float t, float l) { t = Repeat(t, l * 2); return l - Math.Abs(t - l); }
        /// <summary>
        /// The absolute floor here is 1e-5, where Unity uses eight times float.Epsilon. So 0 and
        /// 5e-6 count as equal here but not in Unity.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-5f);
        public static float DeltaAngle(float c, float t) { var d = Repeat(t - c, 360); return d > 180 ? d - 360 : d; }
        public static float MoveTowardsAngle(float c, float t, float d) { var da = DeltaAngle(c, t); return -d < da && da < d ? t : MoveTowards(c, c + da, d); }
        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);
        /// <summary>
        /// Not Perlin noise: a sine of a weighted sum, giving values from 0 to 1 without the smooth
        /// gradient lattice of Unity's PerlinNoise.
        /// </summary>
        public static float PerlinNoise(float x, float y) => (float)(0.5 + 0.5 * Math.Sin(x * 12.9898 + y * 78.233));
    }

    public static partial class Random
    {
        /// <summary>
        /// Fixed seed, so every run gives the same sequence. InitState below ignores its seed,
        /// unlike Unity, which reseeds the generator.
        /// </summary>
        static readonly System.Random Rng = new System.Random(1);
        public static float value => (float)Rng.NextDouble();
        public static float Range(float a, float b) => a + (b - a) * value;
        public static int Range(int a, int b) => b <= a ? a : Rng.Next(a, b);
        /// <summary>
        /// Each axis lies in -0.5 to 0.5, so points fill a cube of side 1 rather than Unity's
        /// sphere of radius 1. onUnitSphere below normalizes such a point, putting it on the sphere
        /// but not spread uniformly.
        /// </summary>
        public static Vector3 insideUnitSphere => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)) * 0.5f;
        public static Vector2 insideUnitCircle => new Vector2(Range(-1f, 1f), Range(-1f, 1f)) * 0.5f;
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static void InitState(int seed) { }
    }

    /// <summary>Time as a host would advance it: the example start and tests step it frame by frame.</summary>
    public static partial class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get => time; set => time = value; }
        public static float realtimeSinceStartup => time;
        public static float timeSinceLevelLoad => time;
        public static float deltaTime { get; set; } = 1f / 30f;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// timeScale is only stored here: deltaTime and time are not scaled by it, whereas Unity
        /// scales both.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
        /// <summary>Advances one frame.</summary>
        public static void Step(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }

    public static partial class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.WriteLine(m);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0) { }
    }

    public partial class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = a is null || a.destroyed, bn = b is null || b.destroyed; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u && u == this;
        public override int GetHashCode() => GetInstanceID();
        public override string ToString() => name;
        /// <summary>
        /// Destruction takes effect at once here, and only the object passed is marked. Unity
        /// defers Destroy to the end of the frame and destroys a GameObject's components and
        /// children with it; here those components still compare non-null.
        /// </summary>
        public static void Destroy(Object o) { if (o is null) return; o.destroyed = true; if (o is GameObject g) GameObject.All.Remove(g); }
        /// <summary>
        /// The delay is ignored, so the object is destroyed immediately, unlike Unity, which waits
        /// t seconds.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DestroyImmediate(Object o, bool allowAssets) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => original is GameObject g ? (T)(Object)g.Clone() : original is Component c ? (T)(Object)c.gameObject.Clone().GetComponent(c.GetType()) : (T)original.MemberwiseClone();
        public static T Instantiate<T>(T original, Transform parent) where T : Object { var r = Instantiate(original); (r as GameObject)?.transform.SetParent(parent, false); return r; }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { var r = Instantiate(original); (r as GameObject)?.transform.SetParent(parent, worldPositionStays); return r; }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { var r = Instantiate(original); if (r is GameObject g) { g.transform.position = position; g.transform.rotation = rotation; } return r; }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { var r = Instantiate(original, position, rotation); (r as GameObject)?.transform.SetParent(parent, true); return r; }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        /// <summary>
        /// Inactive objects are included, and the includeInactive and sort arguments of the
        /// overloads are ignored. Unity's default excludes inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => typeof(GameObject).IsAssignableFrom(typeof(T))
            ? GameObject.All.OfType<T>().ToArray()
            : GameObject.All.SelectMany(g => g.components).OfType<T>().Where(o => !o.destroyed).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; var t = new Transform(); Attach(t); All.Add(this); }
        public GameObject(string name, params Type[] types) : this(name) { foreach (var ty in types) AddComponent(ty); }
        internal void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool v) => _active = v;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool CompareTag(string t) => tag == t;
        public Component AddComponent(Type t) { var c = (Component)Activator.CreateInstance(t); Attach(c); (c as MonoBehaviour)?.Awake_(); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool inactive) => GetComponentInChildren<T>();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        /// <summary>
        /// Inactive children are included whatever the flag says, whereas Unity's parameterless
        /// form skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => transform.Walk().SelectMany(x => x.gameObject.GetComponents<T>()).ToArray();
        public T[] GetComponentsInChildren<T>(bool inactive) => GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public T GetComponentInParent<T>(bool inactive) => GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() { var r = new List<T>(); for (var t = transform; t != null; t = t.parent) r.AddRange(t.gameObject.GetComponents<T>()); return r.ToArray(); }
        /// <summary>
        /// Matches by plain name or by full slash path, and includes inactive objects. Unity's Find
        /// returns only active objects.
        /// </summary>
        public static GameObject Find(string n) => All.FirstOrDefault(g => g.name == n || PathOf(g) == n.TrimStart('/'));
        /// <summary>
        /// An undefined tag gives an empty result here (and null from FindWithTag below), unlike
        /// Unity, which throws; inactive objects are searched too.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string t) => All.Where(g => g.tag == t).ToArray();
        public static GameObject FindWithTag(string t) => All.FirstOrDefault(g => g.tag == t);
        /// <summary>
        /// Every primitive gets a BoxCollider here and no mesh, whereas Unity picks a collider
        /// shaped to the primitive, such as a SphereCollider for a sphere.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) { var g = new GameObject(type.ToString()); g.AddComponent<MeshFilter>(); g.AddComponent<MeshRenderer>(); g.AddComponent<BoxCollider>(); return g; }
        static string PathOf(GameObject g) => g.transform.parent == null ? g.name : PathOf(g.transform.parent.gameObject) + "/" + g.name;
        internal GameObject Clone()
        {
            var copy = new GameObject(name); copy._active = _active; copy.tag = tag; copy.layer = layer;
            copy.transform.localPosition = transform.localPosition; copy.transform.localRotation = transform.localRotation; copy.transform.localScale = transform.localScale;
            foreach (var c in components.Skip(1)) { var cc = (Component)c.MemberwiseCloneComponent(); copy.Attach(cc); }
            foreach (var child in transform.children.ToList()) child.gameObject.Clone().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal object MemberwiseCloneComponent() => MemberwiseClone();
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => gameObject.GetComponentInChildren<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool inactive) => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public bool CompareTag(string t) => gameObject.CompareTag(t);
    }

    public partial class Transform : Component, IEnumerable<Transform>
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public int GetSiblingIndex() => _parent?.children.IndexOf(this) ?? 0;
        /// <summary>
        /// Sibling order setters do nothing in this stub, while Unity reorders the parent's
        /// children.
        /// </summary>
        public void SetSiblingIndex(int i) { }
        public void SetAsFirstSibling() { }
        public void SetAsLastSibling() { }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var wp = position; var wr = rotation;
            _parent?.children.Remove(this); _parent = p; p?.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) { var s = lossyScale; var l = Quaternion.Inverse(rotation) * (p - position); return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 d) => rotation * Vector3.Scale(lossyScale, d);
        /// <summary>
        /// Scale is ignored here; Unity's InverseTransformVector also divides by the transform's
        /// scale.
        /// </summary>
        public Vector3 InverseTransformVector(Vector3 d) => InverseTransformDirection(d);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void LookAt(Vector3 p) => rotation = Quaternion.LookRotation(p - position);
        public void LookAt(Transform t) => LookAt(t.position);
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void Rotate(Vector3 e) => Rotate(e.x, e.y, e.z);
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void Translate(Vector3 d) => position += rotation * d;
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) { t = t?.children.FirstOrDefault(c => c.gameObject.name == part); if (t == null) return null; }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (var c in children.ToList()) c.SetParent(null); }
        internal IEnumerable<Transform> Walk() { yield return this; foreach (var c in children.ToList()) foreach (var d in c.Walk()) yield return d; }
        public IEnumerator<Transform> GetEnumerator() => children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        internal void Awake_() { GetType().GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.Invoke(this, null); }
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) { MelonLoader.MelonCoroutines.Start(routine); return new Coroutine(); }
        /// <summary>
        /// Stopping and Invoke are no-ops in this stub: coroutines started through MelonCoroutines
        /// keep running and Invoke never calls the method. Unity stops them and calls the method
        /// after the delay.
        /// </summary>
        public void StopCoroutine(Coroutine c) { }
        public void StopAllCoroutines() { }
        public void Invoke(string m, float t) { }
        public void CancelInvoke() { }
    }

    public partial class Coroutine { }
    public partial class YieldInstruction { }
    public partial class WaitForSeconds : YieldInstruction { public float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public partial class WaitForEndOfFrame : YieldInstruction { }
    public partial class WaitForFixedUpdate : YieldInstruction { }
    public partial class WaitUntil { public Func<bool> predicate; public WaitUntil(Func<bool> p) { predicate = p; } }
    public partial class WaitWhile { public Func<bool> predicate; public WaitWhile(Func<bool> p) { predicate = p; } }

    public partial class Renderer : Component { public bool enabled { get; set; } = true; }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class MeshFilter : Component { }
    public partial class Collider : Component { public bool enabled { get; set; } = true; public bool isTrigger { get; set; } }
    public partial class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
}

namespace UnityEngine
{
    public static partial class Application
    {
        public static string version { get; set; } = "0.4.8";
    }
}

namespace UnityEngine
{
    /// <summary>
    /// No physics world runs here: rays hit nothing; a box overlap finds the enabled box colliders
    /// whose axis-aligned box (at the object's position, unrotated) meets the query box.
    /// </summary>
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = default)
        {
            var area = new Bounds(center, halfExtents * 2f);
            // layerMask, orientation and the trigger setting are ignored. Every enabled box
            // collider on an active object counts, trigger or not, as an unrotated box.
            var hits = GameObject.All.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.GetComponents<BoxCollider>())
                .Where(c => c.enabled && area.Intersects(new Bounds(c.transform.position + c.center, Vector3.Scale(c.size, c.transform.lossyScale))));
            return new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(hits.ToArray<Collider>());
        }
        /// <summary>The nearest enabled box collider the ray enters within the distance (slab test on the unrotated box).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = default)
        {
            hit = default;
            var dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (var box in GameObject.All.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.GetComponents<BoxCollider>()).Where(c => c.enabled))
            {
                var bounds = new Bounds(box.transform.position + box.center, Vector3.Scale(box.size, box.transform.lossyScale));
                // near starts at 0, so a ray that begins inside a box hits it at distance 0 with a
                // zero normal. Unity's Raycast does not report colliders that contain the origin,
                // and it applies layerMask, which is ignored here.
                float near = 0f, far = best;
                Vector3 normal = Vector3.zero;
                bool missed = false;
                for (int axis = 0; axis < 3 && !missed; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z, d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                    float min = axis == 0 ? bounds.min.x : axis == 1 ? bounds.min.y : bounds.min.z, max = axis == 0 ? bounds.max.x : axis == 1 ? bounds.max.y : bounds.max.z;
                    if (Math.Abs(d) < 1e-8f) { missed = o < min || o > max; continue; }
                    float t1 = (min - o) / d, t2 = (max - o) / d;
                    float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                    if (enter > near) { near = enter; normal = axis == 0 ? new Vector3(-Math.Sign(d), 0, 0) : axis == 1 ? new Vector3(0, -Math.Sign(d), 0) : new Vector3(0, 0, -Math.Sign(d)); }
                    far = Math.Min(far, exit);
                    missed = near > far;
                }
                if (missed || near > best) continue;
                best = near;
                found = true;
                hit = new RaycastHit { point = origin + dir * near, normal = normal, distance = near, collider = box };
            }
            return found;
        }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = default) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, query);
        /// <summary>
        /// Always empty, and RaycastNonAlloc below always gives 0, even where Raycast above would
        /// hit a box. Unity returns every hit.
        /// </summary>
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = default)
            => new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(0);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = default) => 0;
        public static void SyncTransforms() { }
    }

    public partial struct Ray { public Vector3 origin, direction; public Ray(Vector3 o, Vector3 d) { origin = o; direction = d; } }

    /// <summary>No game assets are packed here: loads give null and searches give the live objects.</summary>
    public static partial class Resources
    {
        /// <summary>The game's own resources: avatar parts and equippables are there as blank placeholders.</summary>
        private static readonly string[] GameFolders = { "Avatar/", "equippables/" };
        private static readonly Dictionary<string, Object> Loaded = new();

        public static T Load<T>(string path) where T : Object
        {
            if (path == null || !GameFolders.Any(f => path.StartsWith(f, StringComparison.OrdinalIgnoreCase))) return null;
            if (!Loaded.TryGetValue(path, out var asset))
            {
                string name = path.Substring(path.LastIndexOf('/') + 1);
                // Placeholders are made once per exact path and then cached. A GameObject made
                // here also joins the scene list, so FindObjectsOfType and GameObject.Find return
                // it, unlike Unity's loaded prefab assets. Paths outside the two folders give
                // null, as a missing asset does in Unity.
                asset = typeof(T) == typeof(GameObject) ? new GameObject(name)
                    : typeof(Component).IsAssignableFrom(typeof(T)) ? new GameObject(name).AddComponent(typeof(T))
                    : (Object)Activator.CreateInstance(typeof(T));
                asset.name = name;
                Loaded[path] = asset;
            }
            return asset as T;
        }
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object
            => new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<T>(Object.FindObjectsOfType<T>());
        /// <summary>
        /// Returns null where Unity returns an AsyncOperation.
        /// </summary>
        public static object UnloadUnusedAssets() => null;
    }
}

namespace UnityEngine
{
    /// <summary>The project's layers by number: Unity's built-in ones and the game's own.</summary>
    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Terrain", "Player", "NPC", "Door", "Interaction", "Vehicle" };
        public static int NameToLayer(string layerName) => System.Array.IndexOf(Layers, layerName ?? "") is int i && i >= 0 && Layers[i] != "" ? i : -1;
        public static string LayerToName(int layer) => layer >= 0 && layer < Layers.Length ? Layers[layer] : "";
    }

    public partial class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Reports one particle while playing and none otherwise, whereas Unity counts live
        /// particles. Play's withChildren argument is ignored.
        /// </summary>
        public int particleCount => isPlaying ? 1 : 0;
        public void Play(bool withChildren) => isPlaying = true;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public partial class DecalProjector : Behaviour { public Material material { get; set; } }
}
