/*
 * Tests for HotPatchResourceStore that run against a real local HTTP server. Each test gets its
 * own temporary app folder, cache folder and TestCdn, and Dispose deletes all three. The app
 * folder holds a bundled build at version 1.0.0, and Publish writes newer or older builds into the
 * CDN root. Sync goes through the same entry point every time and records each progress stage. The
 * tests check results by counting requests under /files/ and by reading the cached manifest.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace HotPatch.Tests
{
    public sealed class StoreTests : IDisposable
    {
        /// <summary>
        /// Stands for the packaged StreamingAssets content that SynchronizeAsync reads through
        /// ManifestUriFromStreamingPath.
        /// </summary>
        readonly string app = Directory.CreateTempSubdirectory("hotpatch-app").FullName;
        readonly string cache = Directory.CreateTempSubdirectory("hotpatch-cache").FullName;
        readonly TestCdn cdn = new TestCdn();
        /// <summary>
        /// Collects every progress stage reported by Sync, so a test can check the last stage or
        /// whether a stage appeared at all.
        /// </summary>
        readonly List<string> stages = new List<string>();

        public StoreTests() => BundleBuild.Write(app, "build-1", "1.0.0", "HotUpdate", "Game");

        public void Dispose()
        {
            Directory.Delete(app, true);
            Directory.Delete(cache, true);
            cdn.Dispose();
        }

        /// <summary>
        /// Writes a build into the served folder, which replaces any build published earlier in the
        /// same test, and returns its manifest for later checks.
        /// </summary>
        HotPatchManifest Publish(string version, string playerBuildId = "build-1") => BundleBuild.Write(cdn.Root, playerBuildId, version, "HotUpdate", "Game");

        UniTask<HotPatchLocalResources> Sync() => HotPatchResourceStore.SynchronizeAsync(HotPatchResourceStore.ManifestUriFromStreamingPath(app), new Uri(cdn.Url),
            cache, "HotUpdate", Application.platform.ToString(), progress => stages.Add(progress.Stage), default, "Game");

        /// <summary>
        /// Counts only content downloads; manifest fetches fall outside /files/ and are not
        /// counted.
        /// </summary>
        int FileRequests => cdn.Requests.Count(path => path.StartsWith("/files/"));

        [Fact]
        public async Task SecondSyncTransfersNothing()
        {
            Publish("1.0.1");
            Assert.Equal("1.0.1", (await Sync()).Manifest.version);
            // Publishing 1.0.1 should need exactly one file download.
            Assert.Equal(1, FileRequests);
            // The repeat sync should check the cache and download nothing.
            await Sync();
            Assert.Equal(1, FileRequests);
            Assert.Equal("Resources are up to date", stages.Last());
        }

        [Fact]
        public async Task DamagedFileIsRepairedAndObsoleteOneRemoved()
        {
            var remote = Publish("1.0.1");
            var local = await Sync();
            var damaged = local.GetPath(remote.AssemblyResource);
            File.WriteAllText(damaged, "damaged");
            // The name is a 64-character hash-like name that no manifest lists, so a sync should
            // treat it as obsolete.
            var obsolete = Path.Combine(local.RootPath, "files", new string('a', 64) + ".bundle");
            File.WriteAllText(obsolete, "old");
            await Sync();
            Assert.True(HotPatchResourceStore.IsVerified(damaged, remote.AssemblyResource));
            Assert.False(File.Exists(obsolete));
            // One download from the first sync plus one to repair the damaged file.
            Assert.Equal(2, FileRequests);
        }

        [Fact]
        public async Task ContentRevertedToTheShippedOneIsCopiedFromThePackage()
        {
            Publish("1.0.1");
            await Sync();
            // Republishing the shipped version makes the remote content match what is bundled in
            // the app folder.
            var shipped = Publish("1.0.0");
            var local = await Sync();
            Assert.Equal("1.0.0", local.Manifest.version);
            Assert.True(HotPatchResourceStore.IsVerified(local.GetPath(shipped.AssemblyResource), shipped.AssemblyResource));
            // The count stays at the single download from the first sync, so the 1.0.0 file must
            // have come from the package and not the CDN.
            Assert.Equal(1, FileRequests);
            Assert.Contains("Repairing local resources", stages);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task IncompatibleOrCorruptUpdateIsRefusedAndTheCacheKept(bool anotherPlayerBuild)
        {
            Publish("1.0.1");
            var local = await Sync();
            var next = Publish("1.0.2", anotherPlayerBuild ? "build-2" : "build-1");
            // Zero bytes of the declared size keep the size check passing, so only content
            // verification can reject the file.
            if (!anotherPlayerBuild) File.WriteAllBytes(Path.Combine(cdn.Root, next.AssemblyResource.RelativePath), new byte[next.AssemblyResource.size]);
            await Assert.ThrowsAsync<InvalidDataException>(async () => await Sync());
            // A refused update must leave the previously cached 1.0.1 manifest in place.
            Assert.Equal("1.0.1", HotPatchResourceStore.Parse(File.ReadAllText(Path.Combine(local.RootPath, "manifest.json"))).version);
        }

        [Fact]
        public async Task BundledManifestWithoutTheFourAotRecordsIsRefused()
        {
            var path = Path.Combine(app, "manifest.json");
            var manifest = HotPatchResourceStore.Parse(File.ReadAllText(path));
            // Dropping the first record leaves one fewer AOT entry than the four the loader
            // requires.
            manifest.aotMetadata = manifest.aotMetadata.Skip(1).ToArray();
            File.WriteAllText(path, JsonUtility.ToJson(manifest));
            var error = await Assert.ThrowsAsync<InvalidDataException>(async () => await HotPatchResourceStore.LoadBundledAsync(
                HotPatchResourceStore.ManifestUriFromStreamingPath(app), cache, "HotUpdate", Application.platform.ToString(), null, default, "Game"));
            Assert.Contains("four AOT DLLs", error.Message);
        }
    }
}
