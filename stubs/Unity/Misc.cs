// Stand-in for Unity's Debug, Application, Screen, Cursor, Resources, JsonUtility, LayerMask and serialization attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's logging, application, screen, cursor, resource, JSON and layer APIs with
    /// in-memory state and console output. Debug calls print to the console and then raise
    /// Application.logMessageReceived, Resources serves only registered assets, and JsonUtility
    /// maps Unity's field rules onto Newtonsoft.Json.
    /// </summary>
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        private static void Emit(LogType type, string message, string stackTrace)
        {
            Console.WriteLine("[" + type + "] " + message + (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace));
            Application.Raise(message, stackTrace ?? "", type);
        }
        public static void Log(object message) => Emit(LogType.Log, message?.ToString() ?? "Null", null);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Emit(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Emit(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Emit(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Emit(LogType.Assert, message?.ToString(), null); }
    }


    public static class Application
    {
        private static string persistentPath;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>A setting: the stand-in reads UNITY_PERSISTENT_DATA_PATH, else a folder under the temp path, unless set here.</summary>
        public static string persistentDataPath
        {
            get => persistentPath ?? Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH")
                ?? Path.Combine(Path.GetTempPath(), "unity-persistent");
            set => persistentPath = value;
        }
        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false in the Editor outside Play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string version { get; set; } = "1.0";
        internal static void Raise(string message, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(message, stackTrace, type);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 and settable here, unlike Unity, where both are read-only and
        /// report the real screen size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        private static readonly Dictionary<(Type, string), Object> builtins = new Dictionary<(Type, string), Object>();
        /// <summary>Stand-in only: puts an asset where Resources.Load finds it.</summary>
        public static void Register(string path, Object asset) => assets[path] = asset;
        internal static void Clear() { assets.Clear(); builtins.Clear(); }
        public static Object Load(string path) => assets.TryGetValue(path, out Object o) && o != null ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static Object Load(string path, Type systemTypeInstance) => systemTypeInstance.IsInstanceOfType(Load(path)) ? Load(path) : null;
        public static T[] LoadAll<T>(string path) where T : Object
            => assets.Where(a => (a.Key == path || a.Key.StartsWith(path.TrimEnd('/') + "/") || path == "") && a.Value is T).Select(a => (T)a.Value).ToArray();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Makes and caches an empty instance per type and path, named after the file name,
            // instead of loading an asset shipped with Unity.
            if (!builtins.TryGetValue((typeof(T), path), out Object o) || o == null)
            {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = Path.GetFileNameWithoutExtension(path);
                builtins[(typeof(T), path)] = o;
            }
            return (T)o;
        }
    }

    public static class JsonUtility
    {
        private sealed class UnityContract : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                List<MemberInfo> members = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    members.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Serializable(f.FieldType)));
                return members;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract c = base.CreateObjectContract(objectType);
                if (c.DefaultCreator == null && !objectType.IsAbstract) c.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                return c;
            }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.Namespace == "UnityEngine" && t.IsValueType) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Object).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType && !typeof(System.Collections.IEnumerable).IsAssignableFrom(t);
        }

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContract(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            StringWriter w = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (JsonTextWriter jw = new JsonTextWriter(w) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(settings).Serialize(jw, obj);
            return w.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            object target = Activator.CreateInstance(type, true);
            JsonConvert.PopulateObject(json, target, settings);
            return target;
        }
    }

    public struct LayerMask
    {
        private int mask;
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
        };
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
        /// <summary>
        /// Only these built-in layers resolve here, so a project-defined layer name gives -1,
        /// unlike Unity, which returns its configured index.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName != null && layers.TryGetValue(layerName, out int l) ? l : -1;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
}
