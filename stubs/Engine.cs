// Stand-in of the host game's engine (namespaces Engine and Engine.Input), not the real one: only
// what the mod and the host's part call.
namespace Engine
{
    public readonly struct Vector2
    {
        public readonly float X;
        public readonly float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    public readonly struct Vector3
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
    }

    public readonly struct Point2
    {
        public readonly int X;
        public readonly int Y;

        public Point2(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>Only the forward direction of a transform is kept.</summary>
    public readonly struct Matrix
    {
        public Matrix(Vector3 forward)
        {
            Forward = forward;
        }

        public Vector3 Forward { get; }
    }

    /// <summary>
    /// Holds no components in this stub, unlike the engine's Color, which stores red, green, blue
    /// and alpha.
    /// </summary>
    public readonly struct Color
    {
    }

    public readonly struct BoundingRectangle
    {
        public readonly Vector2 Min;
        public readonly Vector2 Max;

        public BoundingRectangle(Vector2 min, Vector2 max)
        {
            Min = min;
            Max = max;
        }
    }

    public static class MathUtils
    {
        public static float Clamp(float x, float min, float max) => Math.Min(Math.Max(x, min), max);
    }

    public static class Time
    {
        /// <summary>Set by the host at the start of each frame, in seconds.</summary>
        public static double FrameStartTime { get; internal set; }
    }

    public static class Log
    {
        public static void Warning(string message) => Console.WriteLine("WARNING: " + message);
    }
}

namespace Engine.Input
{
    /// <summary>
    /// Lists only these keys, while the engine's Key covers the whole keyboard.
    /// </summary>
    public enum Key
    {
        Shift,
        Control,
        Q,
        C,
        D1,
        D2,
        D3,
        D4,
        D5,
        D6,
        D7,
        D8,
        D9,
    }

    public enum MouseButton
    {
        Left,
        Right,
    }
}
