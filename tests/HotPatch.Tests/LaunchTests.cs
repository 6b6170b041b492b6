/*
 * Runs HotPatchLaunchResources end to end in a temporary project folder. The constructor builds a
 * 1.0.0 set into StreamingAssets and a 1.0.1 set into the test CDN's folder, and each test writes
 * appsettings.json before calling LoadAsync. One test checks that a blank scene name or download
 * URL is refused before any request is made. The other follows one process through a first remote
 * load, a repeat load that reuses the assembly, and a local-only load whose older version asks for
 * a restart. Dispose restores the working directory before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace HotPatch.Tests
{
    // HotPatchService keeps one loaded assembly per process and the project folder is the
    // process-wide current directory, so these run apart from the other tests.
    [CollectionDefinition("Launch", DisableParallelization = true)]
    public sealed class LaunchCollection { }

    [Collection("Launch")]
    public sealed class LaunchTests : IDisposable
    {
        readonly string previous = Directory.GetCurrentDirectory();
        readonly string project = Directory.CreateTempSubdirectory("hotpatch-launch").FullName;
        readonly TestCdn cdn = new TestCdn();
        readonly ILaunchResources resources = new HotPatchLaunchResources();
        readonly HotPatchManifest remote;

        public LaunchTests()
        {
            // This must come before the builds: Application paths are derived from the current
            // directory, so StreamingAssets resolves inside the temporary project.
            Directory.SetCurrentDirectory(project);
            BundleBuild.Write(Application.streamingAssetsPath, "build-1", "1.0.0", "HotUpdate", "Game");
            remote = BundleBuild.Write(cdn.Root, "build-1", "1.0.1", "HotUpdate", "Game");
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(project, true);
            cdn.Dispose();
        }

        void Configure(string downloadUrl, string gameSceneName, bool localTest = false) =>
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "appsettings.json"),
                JsonUtility.ToJson(new AppSettings { downloadUrl = downloadUrl, gameSceneName = gameSceneName, assemblyName = "HotUpdate", localTest = localTest }));

        [Fact]
        public async Task BlankSettingsAreRefused()
        {
            Configure(cdn.Url, " ");
            var error = await Assert.ThrowsAsync<InvalidOperationException>(async () => await resources.LoadAsync(null, default));
            Assert.Contains("gameSceneName", error.Message);
            Configure("", "Game");
            error = await Assert.ThrowsAsync<InvalidOperationException>(async () => await resources.LoadAsync(null, default));
            Assert.Contains("DownloadUrl", error.Message);
            Assert.Empty(cdn.Requests);
        }

        [Fact]
        public async Task LoadsTheRemoteUpdateThenAsksForRestartWhenTheVersionChanges()
        {
            // Before any load there is no failed code to restart away from.
            resources.MarkEntryFailed();
            Assert.False(resources.RequiresRestart);

            Configure(cdn.Url, "Game");
            var progress = new List<float>();
            await resources.LoadAsync((stage, value) => progress.Add(value), default);
            // Only the manifest and the assembly bundle are requested. The AOT and scene bundles
            // do not depend on the version, so the 1.0.0 and 1.0.1 sets hold them with the same
            // bytes.
            Assert.Equal(new[] { "/manifest.json", "/" + remote.AssemblyResource.RelativePath }, cdn.Requests);
            Assert.Equal("1.0.1", HotPatchService.LoadedAssembly.GetName().Version.ToString(3));
            Assert.Equal("1.0.1", resources.LoadedVersion);
            Assert.Equal("Assets/Scenes/Game.unity", resources.LoadedScenePath);
            Assert.True(resources.HasLoadedAssembly);
            Assert.Equal(0f, progress.First());
            Assert.Equal(1f, progress.Last());

            var loaded = HotPatchService.LoadedAssembly;
            // The remote version equals the loaded one, so the service returns early, keeping the
            // same Assembly and not asking for a restart.
            await resources.LoadAsync(null, default);
            Assert.Same(loaded, HotPatchService.LoadedAssembly);
            Assert.False(resources.RequiresRestart);

            var requests = cdn.Requests.Count;
            // localTest reads only StreamingAssets, which holds 1.0.0, so no request is made. Its
            // mismatch with the loaded 1.0.1 sets RequiresRestart while LoadedVersion stays 1.0.1.
            Configure(cdn.Url, "Game", localTest: true);
            await resources.LoadAsync(null, default);
            Assert.Equal(requests, cdn.Requests.Count);
            Assert.Equal("1.0.1", resources.LoadedVersion);
            Assert.True(resources.RequiresRestart);
        }
    }
}
