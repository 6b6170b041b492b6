/*
 * Loads a hot update once per process. It reads the settings and gets a manifest and local bundle
 * paths, either from StreamingAssets alone when localTest is set or by synchronizing with the
 * remote manifest. It then feeds the AOT metadata DLLs to HybridCLR, loads the hot-update assembly
 * and keeps the scene bundle open. Static properties hold what was loaded for the launcher to
 * read. A later call still synchronizes but loads nothing new, and a different manifest version
 * only sets RequiresRestart.
 */
using Cysharp.Threading.Tasks;
using HybridCLR;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace HotPatch
{
    public static class HotPatchService
    {
        // The launcher opens the game scene from this bundle, so it stays loaded.
        static AssetBundle sceneBundle;

        public static Assembly LoadedAssembly { get; private set; }
        public static string LoadedVersion { get; private set; }
        public static string LoadedScenePath { get; private set; }
        public static bool RequiresRestart { get; private set; }

        public static async UniTask LoadAndInitializeAsync(Action<HotPatchProgress> progress, CancellationToken ct)
        {
            var settings = AppSettings.Load();
            var cacheDirectory = Path.Combine(Application.persistentDataPath, "HotPatch");
            var platform = Application.platform.ToString();
            var bundled = HotPatchResourceStore.StreamingManifestUri();
            // Checked before any fetch, so a blank scene name fails without touching the network
            // or the cache.
            var sceneName = AppSettings.RequireGameSceneName(settings);
            var local = settings.localTest
                ? await HotPatchResourceStore.LoadBundledAsync(bundled, cacheDirectory, settings.assemblyName, platform, progress, ct, sceneName)
                : await HotPatchResourceStore.SynchronizeAsync(bundled, HotPatchResourceStore.RemoteManifestUri(settings.downloadUrl), cacheDirectory, settings.assemblyName, platform, progress, ct, sceneName);
            var manifest = local.Manifest;
            if (LoadedAssembly != null)
            {
                // Loaded code can't be replaced inside a running process.
                if (manifest.version != LoadedVersion)
                {
                    // Nothing here clears it. For example, with 1.0.1 loaded, a localTest run that
                    // finds 1.0.0 in StreamingAssets leaves the flag true for the rest of the
                    // process.
                    RequiresRestart = true;
                    HotPatchLog.Warning($"restart_required loaded={LoadedVersion} synchronized={manifest.version}");
                }
                progress?.Invoke(new HotPatchProgress("Ready", 1));
                return;
            }

            var aot = await HotPatchBundleLoader.LoadAsync(local.GetPath(manifest.aotBundle), "aot", ct);
            try
            {
                foreach (var record in manifest.aotMetadata)
                {
                    // Each DLL is read with its record, so its bytes are checked against it. Any
                    // code other than OK stops the load before the hot-update assembly is touched,
                    // and the finally still unloads the AOT bundle.
                    var code = RuntimeApi.LoadMetadataForAOTAssembly(await HotPatchBundleLoader.ReadDllAsync(aot, record.name, ct, record), HomologousImageMode.SuperSet);
                    if (code != LoadImageErrorCode.OK) throw new InvalidDataException($"Failed to load AOT metadata: {record.name} ({code})");
                }
            }
            finally { aot.Unload(true); }
            progress?.Invoke(new HotPatchProgress("Loading hot update", 0.9f));

            var hotUpdate = await HotPatchBundleLoader.LoadAsync(local.GetPath(manifest.AssemblyResource), "assembly", ct);
            Assembly assembly;
            try { assembly = Assembly.Load(await HotPatchBundleLoader.ReadDllAsync(hotUpdate, settings.assemblyName + ".dll", ct)); }
            finally { hotUpdate.Unload(true); }
            // The properties are set only after every load has succeeded, so a throw up to here
            // leaves LoadedAssembly null and the next call starts again from the AOT metadata.
            sceneBundle = await HotPatchBundleLoader.LoadAsync(local.GetPath(manifest.SceneResource), "scene", ct);
            LoadedAssembly = assembly;
            LoadedVersion = manifest.version;
            LoadedScenePath = manifest.gameScenePath;
            HotPatchLog.Info($"load_complete version={LoadedVersion} scene={LoadedScenePath}");
            progress?.Invoke(new HotPatchProgress("Ready", 1));
        }

        public static void MarkEntryFailed()
        {
            HotPatchLog.Warning("entry_failed loaded=" + (LoadedVersion ?? "none"));
            // The failed code stays in the process, so only a restart gives a clean retry.
            if (LoadedAssembly != null) RequiresRestart = true;
        }
    }
}
