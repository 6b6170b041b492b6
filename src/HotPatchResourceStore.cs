/*
 * Keeps a local cache of hot-patch resources in step with a manifest bundled in StreamingAssets
 * and a manifest fetched over HTTP. LoadBundledAsync copies only the bundled set into a folder
 * named after the manifest text's hash. SynchronizeAsync first restores a per-build cache from the
 * bundled copy, then fetches the remote manifest and obtains each file that is not yet verified on
 * disk, taking it from the bundled copy when the content matches. It then commits the new manifest
 * and prunes stale files. DownloadFileAsync writes every file to a temp file, checks its size and
 * SHA-256, and only then commits it through CommitFile. Manifests are written the same
 * temp-then-replace way, and reported progress stays between 0 and 0.8.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace HotPatch
{
    public static class HotPatchResourceStore
    {
        /// <summary>
        /// Loads the complete bundled resource set without contacting or comparing the CDN.
        /// </summary>
        public static async UniTask<HotPatchLocalResources> LoadBundledAsync(Uri bundledManifestUri, string cacheDirectory, string assemblyName, string platform, Action<HotPatchProgress> progress, CancellationToken ct, string sceneName = null)
        {
            progress?.Invoke(new HotPatchProgress("Checking version", 0, 0, 0));
            var manifestJson = await ReadTextAsync(bundledManifestUri, ct);
            var manifest = Parse(manifestJson);
            ValidateBundledManifest(manifest, assemblyName, platform, sceneName);

            // The folder is named after the hash of the exact manifest text, so any edit to the
            // bundled manifest gives a fresh folder apart from the synchronized cache.
            var root = Path.Combine(cacheDirectory, "LocalTest", HotPatchHash.Of(System.Text.Encoding.UTF8.GetBytes(manifestJson)));
            // The AOT bundle is placed first, so it is fetched before the other resources and
            // counted in the progress.
            var resources = new[] { manifest.aotBundle }.Concat(manifest.resources).ToArray();
            HotPatchLog.Info($"local_test_cache path={root} version={manifest.version}");
            for (var i = 0; i < resources.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var resource = resources[i];
                var destination = Path.Combine(root, resource.RelativePath);
                if (IsVerified(destination, resource)) continue;
                // Progress is 0.8 × (index + fraction of the current file) / count. With 4 files,
                // halfway through the second one it is 0.8 × 1.5 / 4 = 0.3.
                await DownloadFileAsync(new Uri(bundledManifestUri, resource.RelativePath), destination, resource, bytes => progress?.Invoke(new HotPatchProgress("Checking version", 0.8f * (i + (float)bytes / resource.size) / resources.Length, 0, 0)), ct);
            }

            ct.ThrowIfCancellationRequested();
            // The manifest is written only after every file has been verified, so its presence
            // marks a complete set.
            SaveManifest(Path.Combine(root, "manifest.json"), manifest);
            HotPatchLog.Info($"local_test_ready version={manifest.version} remote_requests=0");
            progress?.Invoke(new HotPatchProgress("Loading resources", 0.8f, 0, 0));
            // The bundled manifest serves as both the current and the original manifest, because
            // nothing remote is involved.
            return new HotPatchLocalResources(root, manifest, manifest);
        }

        private static void ValidateBundledManifest(HotPatchManifest manifest, string assemblyName, string platform, string sceneName)
        {
            manifest.Validate(assemblyName, platform, sceneName);
            // Names are sorted before SequenceEqual, so order does not matter, but a missing,
            // extra or duplicated AOT metadata entry fails validation.
            if (manifest.aotBundle == null || manifest.aotMetadata == null || !manifest.aotMetadata.Select(r => r.name).OrderBy(n => n).SequenceEqual(HotPatchBundleLoader.AotAssemblyNames.OrderBy(n => n))) throw new InvalidDataException("Original resources must include an AOT bundle and verification records for all four AOT DLLs.");
        }

        public static async UniTask<HotPatchLocalResources> SynchronizeAsync(Uri bundledManifestUri, Uri remoteManifestUri, string cacheDirectory, string assemblyName, string platform, Action<HotPatchProgress> progress, CancellationToken ct, string sceneName = null)
        {
            // This throws InvalidOperationException when the configured URL is null, blank or not
            // absolute.
            remoteManifestUri = RemoteManifestUri(remoteManifestUri?.AbsoluteUri);
            var elapsed = Stopwatch.StartNew();
            HotPatchLog.Info($"sync_start assembly={assemblyName} platform={platform} bundled={HotPatchLog.SafeUrl(bundledManifestUri)} remote={HotPatchLog.SafeUrl(remoteManifestUri)}");
            progress?.Invoke(new HotPatchProgress("Checking version", 0, 0, 0));
            var bundledJson = await ReadTextAsync(bundledManifestUri, ct);
            var original = Parse(bundledJson);
            HotPatchLog.Info($"bundled_manifest platform={original.platform} build={original.playerBuildId} version={original.version}");
            ValidateBundledManifest(original, assemblyName, platform, sceneName);
            // The cache is keyed by the player build id, so a new build starts from an empty
            // folder while patches for the same build reuse it.
            var root = Path.Combine(cacheDirectory, HotPatchHash.Of(System.Text.Encoding.UTF8.GetBytes(original.playerBuildId)));
            Directory.CreateDirectory(root);
            HotPatchLog.Info($"cache_path path={root}");
            var manifestPath = Path.Combine(root, "manifest.json");
            var aotMetadata = original.aotMetadata ?? Array.Empty<HotPatchResource>();
            var aotPath = Path.Combine(root, original.aotBundle.RelativePath);
            // The AOT bundle always comes from the bundled source and fills the 0 to 0.1 progress
            // band.
            if (!IsVerified(aotPath, original.aotBundle)) await DownloadFileAsync(new Uri(bundledManifestUri, original.aotBundle.RelativePath), aotPath, original.aotBundle, bytes => progress?.Invoke(new HotPatchProgress("Checking version", 0.1f * bytes / original.aotBundle.size, 0, 0)), ct);
            var local = TryReadLocal(manifestPath, original);
            // The cached manifest is kept if at least one of its files still verifies. Any other
            // broken files are caught by the verification filter during the remote comparison
            // below.
            if (local != null && !local.resources.Any(r => IsVerified(Path.Combine(root, r.RelativePath), r))) local = null;
            if (local == null)
            {
                HotPatchLog.Info("cache_restore source=StreamingAssets reason=missing_or_invalid");
                for (var i = 0; i < original.resources.Length; i++)
                {
                    var resource = original.resources[i];
                    var destination = Path.Combine(root, resource.RelativePath);
                    if (!IsVerified(destination, resource)) await DownloadFileAsync(new Uri(bundledManifestUri, resource.RelativePath), destination, resource, bytes => progress?.Invoke(new HotPatchProgress("Checking version", 0.1f + 0.1f * (i + (float)bytes / resource.size) / original.resources.Length, 0, 0)), ct);
                    ct.ThrowIfCancellationRequested();
                }

                // A JSON round trip gives the cache its own manifest object, separate from the
                // original one.
                local = Parse(JsonUtility.ToJson(original));
                SaveManifest(manifestPath, local);
            }
            else HotPatchLog.Info($"cache_reuse version={local.version}");

            progress?.Invoke(new HotPatchProgress("Checking version", 0.2f, 0, 0));
            var builder = new UriBuilder(remoteManifestUri);
            // A tick-based query value makes each request URL unique so intermediaries do not
            // serve a stale manifest. For example, "?a=1" becomes "a=1&hotpatch=<ticks>".
            builder.Query = builder.Query.TrimStart('?') + (builder.Query.Length > 0 ? "&" : "") + "hotpatch=" + DateTime.UtcNow.Ticks;
            var remote = Parse(await ReadTextAsync(builder.Uri, ct, noCache: true));
            HotPatchLog.Info($"remote_manifest platform={remote.platform} build={remote.playerBuildId} version={remote.version}");
            // The remote manifest must be consistent with the bundled original before any of its
            // files are fetched.
            remote.ValidateAgainst(original);
            // Names are matched case-insensitively. Two local entries whose names differ only by
            // case make ToDictionary throw ArgumentException.
            var previous = local.resources.ToDictionary(r => r.name, StringComparer.OrdinalIgnoreCase);
            var changed = remote.resources.Where(resource => !previous.TryGetValue(resource.name, out var old) || !resource.SameContent(old) || !IsVerified(Path.Combine(root, resource.RelativePath), resource)).ToArray();
            // After this filter only files that fail verification on disk remain, so a file whose
            // content changed but which already sits verified is not fetched again.
            changed = changed.Where(r => !IsVerified(Path.Combine(root, r.RelativePath), r)).ToArray();
            var total = changed.Sum(r => r.size);
            long completed = 0;
            HotPatchLog.Info($"version_compare local={local.version} remote={remote.version} changedFiles={changed.Length} transferBytes={total}");
            foreach (var resource in changed)
            {
                ct.ThrowIfCancellationRequested();
                // Matching content means the file can be copied from StreamingAssets instead of
                // downloaded, and the progress text reports this as a repair.
                var bundled = original.resources.FirstOrDefault(r => r.SameContent(resource));
                var source = new Uri(bundled != null ? bundledManifestUri : remoteManifestUri, resource.RelativePath);
                // Progress is 0.2 + 0.6 × bytes done / total bytes. With total 1000, 400 already
                // completed and 100 of the current file, it is 0.2 + 0.6 × 0.5 = 0.5. Math.Max
                // keeps the divisor at least 1 when total is 0.
                await DownloadFileAsync(source, Path.Combine(root, resource.RelativePath), resource, bytes => progress?.Invoke(new HotPatchProgress(bundled != null ? "Repairing local resources" : "Downloading updates", 0.2f + 0.6f * (float)(((double)completed + bytes) / Math.Max(1L, total)), (ulong)completed + bytes, total)), ct);
                completed += resource.size;
            }

            ct.ThrowIfCancellationRequested();
            // The remote manifest takes over the AOT entries from the original, so the saved
            // manifest still describes the AOT bundle.
            remote.aotMetadata = aotMetadata;
            remote.aotBundle = original.aotBundle;
            // The manifest file is rewritten only when the version differs, which leaves an
            // up-to-date cache untouched.
            var unchanged = local.SameVersion(remote);
            if (!unchanged) SaveManifest(manifestPath, remote);
            HotPatchLog.Info($"manifest_{(unchanged ? "unchanged" : "committed")} path={manifestPath}");
            // Pruning runs after the commit, so files the new manifest no longer names are removed
            // only once the new manifest is on disk.
            RemoveObsoleteFiles(root, remote);
            HotPatchLog.Info($"sync_complete version={remote.version} changedFiles={changed.Length} transferBytes={total} elapsedMs={elapsed.ElapsedMilliseconds}");
            progress?.Invoke(new HotPatchProgress(unchanged && changed.Length == 0 ? "Resources are up to date" : "Local resources updated", 0.8f, (ulong)total, total));
            return new HotPatchLocalResources(root, remote, original);
        }

        private static HotPatchManifest TryReadLocal(string path, HotPatchManifest original)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var manifest = Parse(File.ReadAllText(path));
                manifest.ValidateAgainst(original);
                return manifest;
            }
            catch (Exception error) when (error is IOException || error is ArgumentException || error is InvalidOperationException)
            {
                HotPatchLog.Warning($"cache_manifest_invalid path={path} reason={error.Message}");
                return null;
            }
        }

        /// <summary>
        /// A null result from JsonUtility becomes InvalidDataException, so callers never receive a
        /// null manifest.
        /// </summary>
        public static HotPatchManifest Parse(string json) => JsonUtility.FromJson<HotPatchManifest>(json) ?? throw new InvalidDataException("The resource manifest is empty.");
        /// <summary>
        /// The cheap existence and length checks come first, so a file of the wrong size is never
        /// hashed. The hex hash comparison ignores case.
        /// </summary>
        public static bool IsVerified(string path, HotPatchResource resource) => File.Exists(path) && new FileInfo(path).Length == resource.size && string.Equals(HotPatchHash.OfFile(path), resource.sha256, StringComparison.OrdinalIgnoreCase);

        private static void SaveManifest(string path, HotPatchManifest manifest)
        {
            // The temp file sits beside the target with a unique name, so the replace or move
            // happens inside one directory.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The manifest is written pretty-printed and as UTF-8 without a byte order mark.
                File.WriteAllText(temp, JsonUtility.ToJson(manifest, true), new System.Text.UTF8Encoding(false));
                CommitFile(temp, path);
            }
            finally
            {
                // If the commit failed, the temp file is still present and is removed here.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        private static void RemoveObsoleteFiles(string root, HotPatchManifest manifest)
        {
            // Only file names in the "files" subfolder are compared; resource paths elsewhere are
            // never pruned.
            var expected = new HashSet<string>(manifest.resources.Select(r => Path.GetFileName(r.RelativePath)), StringComparer.OrdinalIgnoreCase);
            var files = Path.Combine(root, "files");
            if (!Directory.Exists(files)) return;
            foreach (var path in Directory.GetFiles(files))
            {
                var name = Path.GetFileName(path);
                // A file is deleted only if it is unlisted and its name looks generated: 64
                // lowercase hex characters with .bundle, .bytes, .dll.bytes or .bundle.bytes, or
                // an abandoned download-<32 hex>.tmp file. Any other file is left in place.
                if (!expected.Contains(name) && Regex.IsMatch(name, @"\A(?:[0-9a-f]{64}(?:\.bundle|(?:\.dll|\.bundle)?\.bytes)|download-[0-9a-f]{32}\.tmp)\z")) File.Delete(path);
            }
        }

        public static Uri StreamingManifestUri()
        {
            return ManifestUriFromStreamingPath(Application.streamingAssetsPath);
        }

        public static Uri RemoteManifestUri(string downloadUrl)
        {
            if (!Uri.TryCreate(downloadUrl?.Trim(), UriKind.Absolute, out var uri)) throw new InvalidOperationException("Configure a valid hot patch DownloadUrl in AppSettings.");
            HotPatchHash.RequireHttp(uri);
            var builder = new UriBuilder(uri) { Fragment = string.Empty };
            if (!builder.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) builder.Path = builder.Path.TrimEnd('/') + "/manifest.json";
            return builder.Uri;
        }

        public static Uri ManifestUriFromStreamingPath(string streamingAssetsPath)
        {
            var raw = streamingAssetsPath.TrimEnd('/', '\\') + "/manifest.json";
            // A path that already has a scheme, as on platforms where StreamingAssets is not a
            // plain folder, is used as it is. Otherwise it is made absolute and turned into a file
            // URI.
            return new Uri(raw.Contains("://") ? raw : Path.GetFullPath(raw));
        }

        static async UniTask<string> ReadTextAsync(Uri uri, CancellationToken ct, bool noCache = false)
        {
            var elapsed = Stopwatch.StartNew();
            HotPatchLog.Info($"manifest_request url={HotPatchLog.SafeUrl(uri)}");
            try
            {
                using (var request = UnityWebRequest.Get(uri.AbsoluteUri))
                {
                    request.timeout = 30;
                    if (noCache) request.SetRequestHeader("Cache-Control", "no-cache, no-store");
                    var operation = request.SendWebRequest();
                    // The request is polled once per frame. On cancellation it is aborted before
                    // OperationCanceledException is thrown, so it does not keep running.
                    while (!operation.isDone)
                    {
                        if (ct.IsCancellationRequested) { request.Abort(); ct.ThrowIfCancellationRequested(); }
                        await UniTask.Yield(ct);
                    }

                    ct.ThrowIfCancellationRequested();
                    if (request.result != UnityWebRequest.Result.Success) throw RequestFailure("Failed to read resource manifest", uri, request);
                    HotPatchLog.Info($"manifest_response url={HotPatchLog.SafeUrl(uri)} status={request.responseCode} bytes={request.downloadedBytes} elapsedMs={elapsed.ElapsedMilliseconds}");
                    // A leading byte order mark is stripped so the JSON parser receives plain
                    // text.
                    return System.Text.Encoding.UTF8.GetString(request.downloadHandler.data).TrimStart('\uFEFF');
                }
            }
            catch (Exception error)
            {
                HotPatchLog.Warning($"manifest_failed url={HotPatchLog.SafeUrl(uri)} elapsedMs={elapsed.ElapsedMilliseconds} type={error.GetType().Name} reason={error.Message}");
                throw;
            }
        }

        private static IOException RequestFailure(string message, Uri uri, UnityWebRequest request) => new IOException($"{message}: HTTP {request.responseCode} / {HotPatchLog.SafeUrl(uri)} / {request.error}");

        public static async UniTask DownloadFileAsync(Uri uri, string destination, HotPatchResource resource, Action<ulong> progress, CancellationToken ct)
        {
            var elapsed = Stopwatch.StartNew();
            // Requests over http or https are logged as downloads and any other scheme, such as a
            // file URI, as extracts. Both take the same path.
            var remote = uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
            var action = remote ? "download" : "extract";
            HotPatchLog.Info($"{action}_start name={resource.name} bytes={resource.size} sha256={resource.sha256} url={HotPatchLog.SafeUrl(uri)} destination={destination}");
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The temp name has the download-<32 hex>.tmp form that RemoveObsoleteFiles
            // recognises, so a leftover from a crash is pruned later.
            var temp = Path.Combine(Path.GetDirectoryName(destination), "download-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                var nextProgressMs = 1000L;
                using (var request = UnityWebRequest.Get(uri.AbsoluteUri))
                {
                    request.timeout = 30;
                    // The default buffer handler is disposed and replaced, so the body streams to
                    // the temp file instead of memory.
                    request.downloadHandler.Dispose();
                    request.downloadHandler = new DownloadHandlerFile(temp) { removeFileOnAbort = true };
                    var operation = request.SendWebRequest();
                    while (!operation.isDone)
                    {
                        if (ct.IsCancellationRequested) { request.Abort(); ct.ThrowIfCancellationRequested(); }
                        // The transfer is stopped as soon as it passes the declared size, instead
                        // of reading an oversized body in full.
                        if (request.downloadedBytes > (ulong)resource.size) { request.Abort(); throw new InvalidDataException("The resource exceeds the size declared in the manifest: " + resource.name); }
                        progress?.Invoke(request.downloadedBytes);
                        // Progress is logged at most about once per second, while the callback
                        // runs every frame.
                        if (elapsed.ElapsedMilliseconds >= nextProgressMs)
                        {
                            HotPatchLog.Info($"{action}_progress name={resource.name} bytes={request.downloadedBytes}/{resource.size} percent={Math.Min(100d, request.downloadedBytes * 100d / resource.size):F0}");
                            nextProgressMs = elapsed.ElapsedMilliseconds + 1000;
                        }
                        await UniTask.Yield(ct);
                    }

                    ct.ThrowIfCancellationRequested();
                    if (request.result != UnityWebRequest.Result.Success) throw RequestFailure("Failed to read resource: " + resource.name, uri, request);
                    HotPatchLog.Info($"{action}_response name={resource.name} status={request.responseCode} bytes={request.downloadedBytes}");
                }

                // Verification happens on the temp file, so the destination is only ever replaced
                // with bytes whose size and hash match the manifest.
                if (!IsVerified(temp, resource)) throw new InvalidDataException("Resource size or SHA-256 verification failed: " + resource.name);
                CommitFile(temp, destination);
                HotPatchLog.Info($"{action}_complete name={resource.name} bytes={resource.size} percent=100 sha256=verified elapsedMs={elapsed.ElapsedMilliseconds} destination={destination}");
                // A last callback reports the full declared size, so the caller's progress reaches
                // the end of this file.
                progress?.Invoke((ulong)resource.size);
            }
            catch (Exception error)
            {
                HotPatchLog.Warning($"{action}_failed name={resource.name} url={HotPatchLog.SafeUrl(uri)} elapsedMs={elapsed.ElapsedMilliseconds} type={error.GetType().Name} reason={error.Message}");
                throw;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        private static void CommitFile(string temp, string destination)
        {
            // File.Replace swaps an existing file without keeping a backup; a new destination is
            // simply moved into place.
            if (File.Exists(destination)) File.Replace(temp, destination, null);
            else File.Move(temp, destination);
        }

    }
}
