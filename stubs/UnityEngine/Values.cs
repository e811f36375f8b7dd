// Stand-in for Unity's small types and services (the engine is not served by any registry):
// vectors, colours, assets, the system language, preferences kept in memory, and time.
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// A point or scale in three dimensions.
    /// </summary>
    public struct Vector3 {
        public float x, y, z;

        public Vector3 (float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// A colour with alpha, each part from 0 to 1.
    /// </summary>
    public struct Color {
        public static readonly Color red = new Color (1, 0, 0, 1);
        public static readonly Color green = new Color (0, 1, 0, 1);
        public float r, g, b, a;

        public Color (float r, float g, float b, float a) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    /// <summary>
    /// An image asset.
    /// </summary>
    public class Sprite : Object {
    }

    /// <summary>
    /// A sound asset.
    /// </summary>
    public class AudioClip : Object {
    }

    public enum SystemLanguage {
        Unknown,
        English,
        Chinese,
        ChineseSimplified,
        ChineseTraditional
    }

    /// <summary>
    /// The running app; its system language can be set here.
    /// </summary>
    public static class Application {
        public static SystemLanguage systemLanguage = SystemLanguage.English;
    }

    /// <summary>
    /// Ints and strings kept under keys for the player, here in memory for the process's life.
    /// </summary>
    public static class PlayerPrefs {
        static readonly Dictionary<string, object> prefs = new Dictionary<string, object> ();

        public static bool HasKey (string key) {
            return prefs.ContainsKey (key);
        }

        public static void DeleteKey (string key) {
            prefs.Remove (key);
        }

        public static void DeleteAll () {
            prefs.Clear ();
        }

        /// <summary>
        /// Writes to disk on a device; memory is the store here.
        /// </summary>
        public static void Save () {
        }

        public static void SetInt (string key, int value) {
            prefs[key] = value;
        }

        public static void SetString (string key, string value) {
            prefs[key] = value;
        }

        public static int GetInt (string key, int defaultValue = 0) {
            object value;
            return prefs.TryGetValue (key, out value) && value is int ? (int)value : defaultValue;
        }

        public static string GetString (string key, string defaultValue = "") {
            object value;
            return prefs.TryGetValue (key, out value) && value is string ? (string)value : defaultValue;
        }
    }

    /// <summary>
    /// Game time: each frame played moves it on by deltaTime seconds.
    /// </summary>
    public static class Time {
        public static float deltaTime = 0.1f;
        public static float time;
    }

    /// <summary>
    /// Yielded by a coroutine to wait that many seconds of game time.
    /// </summary>
    public class WaitForSeconds {
        public readonly float seconds;

        public WaitForSeconds (float seconds) {
            this.seconds = seconds;
        }
    }
}
