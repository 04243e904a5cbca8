/*
 * Small shared types: a 2D map vector, stable hashing and seeded random streams. A stream is
 * named, so the same seed and name always give the same draws whatever else the campaign did.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TabsBannerlord.Core.Common
{
    /// <summary>A point or direction on the campaign map.</summary>
    public struct Vec2 : IEquatable<Vec2>
    {
        public double X, Y;
        public Vec2(double x, double y) { X = x; Y = y; }
        public static readonly Vec2 Zero = new Vec2(0, 0);
        public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
        /// <summary>The unit vector; zero stays zero.</summary>
        public Vec2 Normalized { get { double l = Length; return l > 1e-12 ? new Vec2(X / l, Y / l) : Zero; } }
        public static double Distance(Vec2 a, Vec2 b) { return (a - b).Length; }
        public static double Dot(Vec2 a, Vec2 b) { return a.X * b.X + a.Y * b.Y; }
        public static Vec2 Lerp(Vec2 a, Vec2 b, double t) { return new Vec2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t); }
        public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.X + b.X, a.Y + b.Y); }
        public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.X - b.X, a.Y - b.Y); }
        public static Vec2 operator -(Vec2 a) { return new Vec2(-a.X, -a.Y); }
        public static Vec2 operator *(Vec2 a, double k) { return new Vec2(a.X * k, a.Y * k); }
        public static Vec2 operator *(double k, Vec2 a) { return new Vec2(a.X * k, a.Y * k); }
        public static Vec2 operator /(Vec2 a, double k) { return new Vec2(a.X / k, a.Y / k); }
        public static bool operator ==(Vec2 a, Vec2 b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Vec2 a, Vec2 b) { return !(a == b); }
        public bool Equals(Vec2 o) { return this == o; }
        public override bool Equals(object o) { return o is Vec2 && this == (Vec2)o; }
        public override int GetHashCode() { return X.GetHashCode() * 31 + Y.GetHashCode(); }
        public override string ToString() { return "(" + X.ToString("0.##", CultureInfo.InvariantCulture) + ", " + Y.ToString("0.##", CultureInfo.InvariantCulture) + ")"; }
    }

    /// <summary>Hashes that stay the same across runs and platforms, unlike string.GetHashCode.</summary>
    public static class StableHash
    {
        public static ulong Fnv1a64(string text)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in text ?? "") { h ^= c; h *= 1099511628211UL; }
            return h;
        }

        public static ulong Combine(ulong a, ulong b)
        {
            ulong h = a ^ (b + 0x9E3779B97F4A7C15UL + (a << 6) + (a >> 2));
            return Mix(h);
        }

        internal static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }

    /// <summary>A seeded generator (splitmix64) named by a key, so each use draws its own sequence.</summary>
    public sealed class RandomStream
    {
        public ulong State;
        public RandomStream() { }
        public RandomStream(string key, ulong seed) { State = StableHash.Combine(seed, StableHash.Fnv1a64(key)); }

        public ulong NextULong() { State += 0x9E3779B97F4A7C15UL; return StableHash.Mix(State); }
        /// <summary>In [0, 1).</summary>
        public double NextDouble() { return (NextULong() >> 11) * (1.0 / 9007199254740992.0); }
        /// <summary>In [0, max); 0 when max is not positive.</summary>
        public int Next(int max) { return max <= 0 ? 0 : (int)(NextULong() % (ulong)max); }
        /// <summary>In [min, maxExclusive); min when the range is empty.</summary>
        public int Range(int min, int maxExclusive) { return maxExclusive <= min ? min : min + (int)(NextULong() % (ulong)(maxExclusive - min)); }
        public double Range(double min, double max) { return min + (max - min) * NextDouble(); }
        public bool Chance(double p) { return NextDouble() < p; }
        /// <summary>An index drawn in proportion to the weights; -1 when none is positive.</summary>
        public int PickWeighted(IList<double> weights)
        {
            double total = 0;
            foreach (double w in weights) if (w > 0) total += w;
            if (total <= 0) return -1;
            double r = NextDouble() * total;
            for (int i = 0; i < weights.Count; i++)
            {
                if (weights[i] <= 0) continue;
                if (r < weights[i]) return i;
                r -= weights[i];
            }
            for (int i = weights.Count - 1; i >= 0; i--) if (weights[i] > 0) return i;
            return -1;
        }
    }
}
