/*
 * Reads the launcher's settings from appsettings.json under StreamingAssets into public fields,
 * with a null parse giving an empty instance, and insists on a game scene name before loading goes
 * on.
 */
using System;
using System.IO;
using UnityEngine;

namespace HotPatch
{
    [Serializable]
    public sealed class AppSettings
    {
        public string downloadUrl;
        public string gameSceneName;
        public string assemblyName;
        public bool localTest;

        /// <summary>
        /// Read on every call, so an edited appsettings.json takes effect without a cached copy.
        /// </summary>
        public static AppSettings Load() => JsonUtility.FromJson<AppSettings>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "appsettings.json"))) ?? new AppSettings();

        public static string RequireGameSceneName(AppSettings settings = null)
        {
            // Without an argument the file is read again; a null, empty or whitespace name such as
            // " " throws.
            var name = (settings ?? Load()).gameSceneName;
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Configure the gameSceneName in AppSettings.");
            return name;
        }
    }
}
