// Plain stand-in for the Unity engine (UnityEngine): Debug, Application, Time, PlayerPrefs, Screen, JsonUtility
// and the attributes that src/ uses. JsonUtility hands on to Newtonsoft.Json with Unity's serialization rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// The header and tooltip texts are dropped, unlike Unity, which keeps them in a readonly field
    /// of the attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum RuntimePlatform { LinuxPlayer = 13 }

    public static class Debug
    {
        private static readonly object gate = new object();

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);

        private static void Write(LogType type, object message, string stackTrace = null)
        {
            string text = message?.ToString() ?? "Null";
            // Only errors and exceptions get a stack trace, so logs and warnings hand an empty one
            // to logMessageReceived, unlike Unity, which by default sends a script stack trace for
            // every log type.
            if (type == LogType.Error || type == LogType.Exception) stackTrace ??= new System.Diagnostics.StackTrace(2, true).ToString();
            lock (gate)
            {
                Console.WriteLine(type == LogType.Log ? text : type.ToString().ToUpperInvariant() + ": " + text);
                Application.RaiseLog(text, stackTrace ?? "", type);
            }
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        private static string dataPath = Environment.GetEnvironmentVariable("SUMMON3D_DATA_PATH") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Summon3D");

        /// <summary>A folder of this machine; the SUMMON3D_DATA_PATH variable or a test may point it elsewhere.</summary>
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(dataPath); return dataPath; }
            set => dataPath = value;
        }

        /// <summary>
        /// A fixed string, not an engine version number as Unity gives.
        /// </summary>
        public static string unityVersion => "stand-in";

        /// <summary>
        /// Always LinuxPlayer, whatever system the code runs on, unlike Unity, which reports the
        /// running platform.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Only sets Engine.QuitRequested, where Unity closes the player.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// The machine's network name, unlike Unity, which gives the device's hardware model.
        /// </summary>
        public static string deviceModel => Environment.MachineName;
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>Kept in PlayerPrefs.json under Application.persistentDataPath, written at each change.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, JToken> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, JToken> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(loadedFrom)
                        ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(loadedFrom))
                        : new Dictionary<string, JToken>();
                }
                return values;
            }
        }

        private static T Get<T>(string key, T defaultValue, JTokenType type) =>
            Values.TryGetValue(key, out JToken v) && v.Type == type ? v.ToObject<T>() : defaultValue;

        private static void Set(string key, JToken value)
        {
            Values[key] = value;
            // Each change rewrites the whole file at once, unlike Unity, which keeps changes in
            // memory until Save or quit.
            Save();
        }

        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue, JTokenType.String);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue, JTokenType.Integer);
        public static void SetString(string key, string value) => Set(key, new JValue(value ?? ""));
        public static void SetInt(string key, int value) => Set(key, new JValue(value));
        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) Save();
        }

        /// <summary>A new run reads the saved file again.</summary>
        internal static void Forget() => values = null;

        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    /// <summary>The display: a fixed list of resolutions; the chosen one and the full-screen flag are held here.</summary>
    public static class Screen
    {
        private static readonly Resolution[] modes =
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
            new Resolution { width = 2560, height = 1440 },
        };

        public static Resolution[] resolutions => (Resolution[])modes.Clone();
        /// <summary>The display's resolution, as in Unity; width and height follow SetResolution.</summary>
        public static Resolution currentResolution => modes[2];
        public static int width { get; private set; } = modes[2].width;
        public static int height { get; private set; } = modes[2].height;
        public static bool fullScreen { get; set; } = true;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // The new size shows at once, unlike Unity, which applies a resolution change when the
            // current frame ends.
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    /// <summary>Unity's JsonUtility rules: public and [SerializeField] fields of [Serializable] types only,
    /// unknown keys ignored, a value of the wrong shape left at its default.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            Error = (sender, args) => args.ErrorContext.Handled = true,
        });

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var writer = new StringWriter();
            serializer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
            serializer.Serialize(writer, obj);
            return writer.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            JToken token;
            try
            {
                token = JToken.Parse(json);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            if (token.Type != JTokenType.Object) throw new ArgumentException("JSON must represent an object type.");
            object result = Activator.CreateInstance(type, true);
            using (JsonReader reader = token.CreateReader()) serializer.Populate(reader, result);
            return result;
        }

        internal static bool IsSerializedField(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField)));

        private static bool IsSerializableType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElementType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsElementType(t.GetGenericArguments()[0]);
            return IsElementType(t);
        }

        private static bool IsElementType(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) ||
            (t.Namespace == "UnityEngine" && t.IsValueType) ||
            (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !typeof(Object).IsAssignableFrom(t) &&
             !typeof(IEnumerable).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly);

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var fields = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                {
                    fields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => IsSerializedField(f) && IsSerializableType(f.FieldType)));
                }
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }
        }
    }
}
