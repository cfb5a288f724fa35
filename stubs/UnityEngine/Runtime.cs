// Unity engine stand-in: scenes, yield instructions, time, input, the log, application and screen
// settings, PlayerPrefs kept in a file, and Resources read from the folder beside the build.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly int Handle;
        internal Scene(int handle) { Handle = handle; }
        public bool IsValid() => Engine.IsLoaded(Handle);
        public bool isLoaded => IsValid();
        public string name => Handle == Engine.DontDestroyHandle ? "DontDestroyOnLoad" : IsValid() ? Engine.CurrentSceneName : null;
        public string path => IsValid() ? Engine.CurrentScenePath : null;
    }

    public static class SceneManager
    {
        /// <summary>The player registers each scene it builds, by name and by path.</summary>
        internal static void Register(string name, string path, Action build) => Engine.Scenes[name] = (path, build);
        public static Scene GetActiveScene() => new Scene(Engine.CurrentHandle);
        public static void LoadScene(string sceneName) => Engine.RequestScene(sceneName);
        public static AsyncOperation LoadSceneAsync(string sceneName) => Engine.RequestScene(sceneName);
    }
}

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<System.Collections.IEnumerator> Stack = new();
        internal object Waiting;
        internal float ResumeAt;
        internal int StepFrame;
        internal bool Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Only 0 or 1 here, unlike Unity, which reports fractional progress while a load runs and
        /// holds at 0.9 while allowSceneActivation is false.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// This is the sum of the frame deltas passed to Advance, so it does not change within a
        /// frame; in Unity it reads the real clock at each call.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float delta)
        {
            unscaledDeltaTime = delta;
            // No maximumDeltaTime cap is applied here, unlike Unity, which limits deltaTime after
            // a long frame.
            deltaTime = delta * timeScale;
            unscaledTime += delta;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftShift, RightShift, LeftControl, RightControl, Mouse0, Mouse1
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new(), Up = new();
        private static readonly Dictionary<KeyCode, float> Held = new();
        private static readonly List<(KeyCode Key, float Seconds)> Queued = new();

        public static Vector3 mousePosition { get; internal set; }
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetKey(KeyCode key) => Held.ContainsKey(key);

        /// <summary>Raw axes from the arrow keys and WASD, each -1, 0 or 1.</summary>
        public static float GetAxis(string axisName) => axisName switch
        {
            "Horizontal" => Axis(KeyCode.RightArrow, KeyCode.D) - Axis(KeyCode.LeftArrow, KeyCode.A),
            "Vertical" => Axis(KeyCode.UpArrow, KeyCode.W) - Axis(KeyCode.DownArrow, KeyCode.S),
            _ => throw new ArgumentException($"Input Axis {axisName} is not setup.")
        };

        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        private static float Axis(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;

        /// <summary>The player's `key` command: pressed at the next frame, held for the given seconds.</summary>
        internal static void Press(KeyCode key, float seconds)
        {
            lock (Queued) Queued.Add((key, seconds));
        }

        internal static void BeginFrame()
        {
            lock (Queued)
            {
                foreach (var (key, seconds) in Queued)
                {
                    Down.Add(key);
                    Held[key] = Time.unscaledTime + seconds;
                }
                Queued.Clear();
            }
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            foreach (var key in Held.Where(h => h.Value <= Time.unscaledTime).Select(h => h.Key).ToList())
            {
                Held.Remove(key);
                Up.Add(key);
            }
        }

        internal static void Clear()
        {
            Down.Clear();
            Up.Clear();
            Held.Clear();
            lock (Queued) Queued.Clear();
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Every message, as the console shows it; tests and the player may listen.</summary>
        internal static event Action<LogType, string> Logged;

        private static void Write(LogType type, string message)
        {
            lock (typeof(Debug))
                Console.WriteLine(type == LogType.Log ? message : $"[{type}] {message}");
            Logged?.Invoke(type, message);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString());
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
    }

    public static class Application
    {
        /// <summary>The build's version, which the player sets from its own.</summary>
        public static string version { get; internal set; } = "1.0";
        /// <summary>
        /// Always true here; in Unity it is false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// The build's own folder here, not the per-user data folder Unity gives.
        /// </summary>
        public static string persistentDataPath => AppContext.BaseDirectory;
        internal static string LastOpenedUrl { get; private set; }

        /// <summary>No browser here: the URL is printed and kept.</summary>
        public static void OpenURL(string url)
        {
            LastOpenedUrl = url;
            Debug.Log($"[OpenURL] {url}");
        }

        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        /// <summary>
        /// Fixed at 1920 by 1080 here even after SetResolution, whereas Unity reports the display's
        /// current mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };

        /// <summary>
        /// Takes effect at once here; Unity applies a resolution change when the current frame
        /// ends.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
            fullScreen = fullscreen;
        }
    }

    public static class PlayerPrefs
    {
        /// <summary>The file that keeps the values between runs; the player or a test may point it elsewhere.</summary>
        internal static string FilePath = Environment.GetEnvironmentVariable("PLAYERPREFS_FILE") ??
                                          Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");
        private static Dictionary<string, string> _values;
        private static string _loadedFrom;

        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null && _loadedFrom == FilePath) return _values;
                _loadedFrom = FilePath;
                _values = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                    : new Dictionary<string, string>();
                return _values;
            }
        }

        /// <summary>
        /// Every set writes the whole file at once, unlike Unity, which writes preferences on Save
        /// or on quit.
        /// </summary>
        private static void Set(string key, string value)
        {
            Values[key] = value;
            Save();
        }

        private static string Get(string key, char type) =>
            Values.TryGetValue(key, out var v) && v.Length > 1 && v[0] == type ? v.Substring(2) : null;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { Values.Remove(key); Save(); }
        public static void DeleteAll() { Values.Clear(); Save(); }
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        public static void SetInt(string key, int value) => Set(key, "i:" + value);
        public static void SetFloat(string key, float value) => Set(key, "f:" + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "s:" + value);
        public static int GetInt(string key, int defaultValue = 0) => int.TryParse(Get(key, 'i'), out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            float.TryParse(Get(key, 'f'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key, 's') ?? defaultValue;
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        /// <summary>
        /// This is the UTF-8 encoding of text, not the file's raw bytes as in Unity, so binary
        /// content does not come back unchanged.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Reads the size from a PNG's header; the pixels are not kept, since nothing is drawn.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only the PNG signature is accepted, so JPEG data returns false and leaves the size
            // as it was, whereas Unity decodes JPEG too.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect => new Rect(0, 0, texture.width, texture.height);
        public float pixelsPerUnit => 100f;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(texture.width / pixelsPerUnit, texture.height / pixelsPerUnit, 0));

        /// <summary>
        /// The rect and pivot arguments are ignored here: rect always covers the whole texture,
        /// pixels per unit stays 100 and bounds stay centred on the origin whatever the pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, name = texture.name };
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> Loaded = new();

        /// <summary>The player registers each prefab it builds under the name the scripts load.</summary>
        internal static void RegisterPrefab(string path, GameObject prefab)
        {
            prefab.name = Path.GetFileName(path);
            Engine.Prefabs[path] = prefab;
        }

        internal static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type type)
        {
            if (Engine.Prefabs.TryGetValue(path, out var prefab))
                return type.IsAssignableFrom(typeof(GameObject)) ? prefab : prefab.GetComponent(type);
            if (Loaded.TryGetValue((path, type), out var cached)) return cached;

            var dir = Path.GetDirectoryName(Path.Combine(Folder, path));
            var file = Directory.Exists(dir)
                ? Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(path))
                : null;
            if (file == null) return null;

            var ext = Path.GetExtension(file).ToLowerInvariant();
            Object asset = null;
            if (ext is ".png" or ".jpg")
            {
                var texture = new Texture2D(0, 0) { name = Path.GetFileName(path) };
                texture.LoadImage(File.ReadAllBytes(file));
                asset = type == typeof(Sprite) ? Sprite.Create(texture, default, default) : texture;
            }
            else if (ext is ".wav" or ".ogg" or ".mp3")
            {
                var bytes = File.ReadAllBytes(file);
                var byteRate = bytes.Length >= 44 ? BitConverter.ToInt32(bytes, 28) : 0;
                asset = new AudioClip { length = byteRate > 0 ? (bytes.Length - 44f) / byteRate : 0f };
            }
            else
            {
                asset = new TextAsset(File.ReadAllText(file));
            }

            asset.name = Path.GetFileName(path);
            if (!type.IsInstanceOfType(asset)) return null;
            Loaded[(path, type)] = asset;
            Engine.Assets.Add(asset);
            return asset;
        }

        /// <summary>Every object of the type, inactive ones, prefabs and loaded assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var prefabObjects = Engine.Prefabs.Values.SelectMany(p => Engine.Tree(p, true));
            var objects = Engine.SceneObjects(true).Concat(prefabObjects).ToList();
            return objects.Cast<Object>().Concat(objects.SelectMany(g => g.Components)).Concat(Engine.Assets).OfType<T>().ToArray();
        }
    }
}
