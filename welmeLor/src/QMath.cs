using System;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace welmeLor {
    /// <summary>
    /// Small float math helpers shared by the engine, and one random generator for the whole game.
    /// </summary>
    public static class QMath {
        private static readonly CultureInfo NumberCulture = new CultureInfo("en-US");

        public static Random Random { get; private set; } = new Random();

        /// <summary>
        /// Starts a fresh random sequence.
        /// </summary>
        public static void Init() {
            Random = new Random();
        }

        public static uint RotateLeft(uint value, int count) {
            count &= 31;
            return (value << count) | (value >> (32 - count));
        }

        public static float Saturate(float value) {
            return Clamp(value, 0.0f, 1.0f);
        }

        public static float Clamp(float value, float min, float max) {
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// Reads a number written in en-US format, so "0.5" means one half whatever the user's locale is.
        /// </summary>
        public static float Float(string text) {
            return float.Parse(text, NumberStyles.Float, NumberCulture);
        }

        /// <summary>
        /// Fractional part towards minus infinity: Frac(2.25) is 0.25 and Frac(-0.25) is 0.75.
        /// </summary>
        public static float Frac(float value) {
            return value - Floor(value);
        }

        public static float Floor(float value) {
            return (float)Math.Floor(value);
        }

        public static float Ceiling(float value) {
            return (float)Math.Ceiling(value);
        }

        public static int Round(float value) {
            return (int)Math.Round(value);
        }

        public static float Abs(float value) {
            return Math.Abs(value);
        }

        public static float Sqr(float value) {
            return value * value;
        }

        public static float Sin(float angle) {
            return (float)Math.Sin(angle);
        }

        public static float Cos(float angle) {
            return (float)Math.Cos(angle);
        }

        public static float Atan2(float y, float x) {
            return (float)Math.Atan2(y, x);
        }

        public static float Lerp(float from, float to, float amount) {
            return from + (to - from) * amount;
        }

        public static void Swap<T>(ref T first, ref T second) {
            T temp = first;
            first = second;
            second = temp;
        }

        /// <summary>
        /// Unit vector pointing at the angle, in radians from the X axis.
        /// </summary>
        public static Vector2 PolarToVector(float angle) {
            return new Vector2(Cos(angle), Sin(angle));
        }

        public static float Point2PointDist(Vector3 first, Vector3 second) {
            return Vector3.Distance(first, second);
        }

        /// <summary>
        /// Squared distance from the point to the nearest point of the box; 0 inside it.
        /// </summary>
        public static float Point2BoxQuadDist(Vector3 point, BoundingBox box) {
            Vector3 nearest = Vector3.Clamp(point, box.Min, box.Max);
            return Vector3.DistanceSquared(point, nearest);
        }

        /// <summary>
        /// Smallest angle between two directions, from 0 to Pi, whatever turns either one holds.
        /// </summary>
        public static float AngleDistance(float first, float second) {
            float distance = Frac((first - second) / MathHelper.TwoPi) * MathHelper.TwoPi;
            return distance > MathHelper.Pi ? MathHelper.TwoPi - distance : distance;
        }
    }
}
