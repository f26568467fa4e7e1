// Stand-in for the Unity engine's core statics (Debug, Mathf, Random, Time, Application) and the
// attributes the library uses: logs go to the console, paths come from the environment.
using System;
using System.Diagnostics;
using System.IO;
using System.Numerics;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    public static class Mathf
    {
        // Smallest power of two >= value (0 for value <= 0).
        public static int NextPowerOfTwo(int value)
        {
            if (value <= 0)
            {
                return 0;
            }
            return (int)BitOperations.RoundUpToPowerOf2((uint)value);
        }

        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }

        public static float Round(float f) { return (float)Math.Round(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Log(float f, float p) { return (float)Math.Log(f, p); }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        // Small 2D gradient noise, result in [0, 1]; continuous and deterministic, not Unity's table.
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x);
            int yi = (int)Math.Floor(y);
            float xf = x - xi;
            float yf = y - yi;
            float u = Fade(xf);
            float v = Fade(yf);

            float n00 = Grad(xi, yi, xf, yf);
            float n10 = Grad(xi + 1, yi, xf - 1f, yf);
            float n01 = Grad(xi, yi + 1, xf, yf - 1f);
            float n11 = Grad(xi + 1, yi + 1, xf - 1f, yf - 1f);

            float nx0 = n00 + u * (n10 - n00);
            float nx1 = n01 + u * (n11 - n01);
            float n = nx0 + v * (nx1 - nx0);

            // Gradients are unit length, so |n| <= sqrt(0.5).
            float result = 0.5f + n * 0.70710678f;
            return result < 0f ? 0f : (result > 1f ? 1f : result);
        }

        private static float Fade(float t)
        {
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        private static float Grad(int ix, int iy, float dx, float dy)
        {
            uint h = (uint)ix * 0x8DA6B343u ^ (uint)iy * 0xD8163841u;
            h ^= h >> 13;
            h *= 0x5BD1E995u;
            h ^= h >> 15;
            double angle = (h & 0xFFFF) * (2.0 * Math.PI / 65536.0);
            return (float)(Math.Cos(angle) * dx + Math.Sin(angle) * dy);
        }
    }

    public static class Random
    {
        private static readonly System.Random _rng = new System.Random();

        // In [0, 1], both ends included.
        public static float value
        {
            get
            {
                lock (_rng)
                {
                    return (float)(_rng.Next() / (double)(int.MaxValue - 1));
                }
            }
        }

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        // maxExclusive is never returned; if max <= min, min is returned.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            lock (_rng)
            {
                return (int)(minInclusive + _rng.NextInt64((long)maxExclusive - minInclusive));
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        // Counted from the first use here.
        public static float realtimeSinceStartup
        {
            get { return (float)_stopwatch.Elapsed.TotalSeconds; }
        }
    }

    public static class Application
    {
        private const string PERSISTENT_DATA_PATH_ENV = "BELVIFEN_PERSISTENT_DATA_PATH";
        private const string DATA_PATH_ENV = "BELVIFEN_DATA_PATH";

        // Full path, no trailing separator; the folder is not created here.
        public static string persistentDataPath
        {
            get { return PathFrom(PERSISTENT_DATA_PATH_ENV, "UnityData/persistent"); }
        }

        public static string dataPath
        {
            get { return PathFrom(DATA_PATH_ENV, "UnityData/data"); }
        }

        public static bool isEditor
        {
            // Always false in this stub, unlike Unity, where it is true when the game runs inside
            // the Editor.
            get { return false; }
        }

        private static string PathFrom(string envVar, string fallback)
        {
            string path = Environment.GetEnvironmentVariable(envVar);
            if (string.IsNullOrEmpty(path))
            {
                // With the variable unset or empty, the fallback is a relative path, so
                // GetFullPath resolves it against the process's current directory. Unity instead
                // gives a fixed per-platform folder for persistentDataPath and the game's data
                // folder for dataPath.
                path = fallback;
            }
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class SpaceAttribute : Attribute
    {
    }

    public enum RuntimeInitializeLoadType
    {
        /// <summary>
        /// Only this member exists here, while Unity's enum also has later load stages such as
        /// BeforeSceneLoad and AfterSceneLoad.
        /// </summary>
        SubsystemRegistration
    }

    // Outside Unity nothing calls the marked method; the host must call it itself.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }
}
