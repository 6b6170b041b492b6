/*
 * Opens AssetBundle files from disk and pulls DLL bytes out of them, writing a log line at each
 * step. LoadAsync opens a bundle. ReadDllAsync then loads the "<dllName>.bytes" text asset from
 * that bundle and can check its size and SHA-256 against a manifest entry. Cancellation is checked
 * before and after each await, so a cancelled call throws instead of returning. AotAssemblyNames
 * is a fixed, read-only list of DLL file names.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace HotPatch
{
    public static class HotPatchBundleLoader
    {
        public static readonly IReadOnlyList<string> AotAssemblyNames = Array.AsReadOnly(new[]
        {
            "mscorlib.dll", "Newtonsoft.Json.dll", "System.Core.dll", "UniTask.dll"
        });

        public static async UniTask<AssetBundle> LoadAsync(string path, string kind, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            HotPatchLog.Info("bundle_load_start kind=" + kind + " path=" + path);
            var loaded = await AssetBundle.LoadFromFileAsync(path).ToUniTask();
            // The token may be cancelled while the load is running; the bundle is unloaded,
            // together with its loaded objects, before throwing so it is not left open.
            if (ct.IsCancellationRequested)
            {
                if (loaded != null) loaded.Unload(true);
                ct.ThrowIfCancellationRequested();
            }
            if (loaded == null) throw new InvalidDataException("Failed to load AssetBundle: " + path);
            HotPatchLog.Info("bundle_load_complete kind=" + kind + " name=" + loaded.name);
            return loaded;
        }

        public static async UniTask<byte[]> ReadDllAsync(AssetBundle bundle, string dllName, CancellationToken ct, HotPatchResource expected = null)
        {
            ct.ThrowIfCancellationRequested();
            var assetName = dllName + ".bytes";
            var asset = await bundle.LoadAssetAsync<TextAsset>(assetName).ToUniTask() as TextAsset;
            ct.ThrowIfCancellationRequested();
            if (asset == null) throw new InvalidDataException("DLL missing from bundle: " + assetName);
            var bytes = asset.bytes;
            // Size is compared first, which is cheap. The hash compare ignores case because
            // HotPatchHash.Of returns lowercase hex while the manifest may store either case.
            if (expected != null && (bytes.Length != expected.size || !string.Equals(HotPatchHash.Of(bytes), expected.sha256, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("DLL verification failed inside bundle: " + dllName);
            HotPatchLog.Info("bundle_dll_read name=" + dllName + " bytes=" + bytes.Length);
            return bytes;
        }
    }
}
