// Stand-in for the Unity engine (UnityEngine), which can't run here: only the members that
// HotPatch calls. A stand-in AssetBundle is a zip archive whose entries are its assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; internal set; }
    }

    public sealed class AssetBundleCreateRequest
    {
        internal Task<AssetBundle> Operation;
    }

    public sealed class AssetBundleRequest
    {
        internal Task<Object> Operation;
    }

    public sealed class AssetBundle : Object
    {
        Dictionary<string, byte[]> assets;

        /// <summary>
        /// Opening the same file twice gives two bundles here; Unity gives null while another
        /// loaded bundle holds the same files.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest { Operation = Task.Run(() => Load(path)) };

        static AssetBundle Load(string path)
        {
            try
            {
                using (var archive = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
                {
                    var assets = new Dictionary<string, byte[]>();
                    foreach (var entry in archive.Entries)
                    {
                        using (var content = new MemoryStream())
                        {
                            using (var stream = entry.Open()) stream.CopyTo(content);
                            assets[entry.FullName] = content.ToArray();
                        }
                    }
                    return new AssetBundle { name = Path.GetFileName(path), assets = assets };
                }
            }
            // Unity answers a missing or unreadable bundle with null rather than an exception.
            catch (Exception error) when (error is IOException || error is InvalidDataException) { return null; }
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            var key = assets?.Keys.FirstOrDefault(k => k == name || Path.GetFileName(k) == name);
            var found = key == null ? null : new TextAsset { name = Path.GetFileNameWithoutExtension(key), bytes = assets[key] };
            return new AssetBundleRequest { Operation = Task.FromResult<Object>(found) };
        }

        /// <summary>
        /// Only the bundle's own entries are dropped; TextAssets already loaded keep their bytes,
        /// whereas Unity's Unload(true) destroys them too.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => assets = null;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer }

    public static class Application
    {
        // As in the editor, the project folder is the current directory.
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
        /// <summary>
        /// Only player values exist here; in Unity's editor this property gives WindowsEditor,
        /// OSXEditor or LinuxEditor.
        /// </summary>
        public static RuntimePlatform platform => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }

    public static class JsonUtility
    {
        // Unity serializes public fields only, never properties.
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        foreach (var property in info.Properties.Where(p => p.AttributeProvider is PropertyInfo).ToList()) info.Properties.Remove(property);
                    }
                }
            }
        };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            try { return JsonSerializer.Deserialize<T>(json, Options); }
            catch (JsonException error) { throw new ArgumentException("JSON parse error: " + error.Message, error); }
        }

        public static string ToJson(object obj, bool prettyPrint = false) =>
            JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions(Options) { WriteIndented = prettyPrint });
    }
}
