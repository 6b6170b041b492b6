/*
 * Checks the manifest rules against a set built into a temporary folder for each test. Every case
 * starts from a copy made by serializing the built manifest and parsing it back, so edits never
 * reach the original. One theory applies a single named defect to a manifest that first passes
 * Validate and expects InvalidDataException. Another refuses an update that changes the player
 * build or the AOT baseline. Further tests cover how the remote manifest URI is formed and how a
 * DLL read from the AOT bundle is checked against its record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace HotPatch.Tests
{
    public sealed class ManifestTests : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory("hotpatch-manifest").FullName;
        readonly HotPatchManifest built;

        public ManifestTests() => built = BundleBuild.Write(folder, "build-1", "1.0.0", "HotUpdate", "Game");

        public void Dispose() => Directory.Delete(folder, true);

        HotPatchManifest Copy() => HotPatchResourceStore.Parse(JsonUtility.ToJson(built));

        /// <summary>
        /// Each entry breaks exactly one rule. resources[0] is the assembly bundle and resources[1]
        /// the scene bundle, in the order that BundleBuild writes them.
        /// </summary>
        static readonly Dictionary<string, Action<HotPatchManifest>> Defects = new Dictionary<string, Action<HotPatchManifest>>
        {
            ["schema"] = m => m.schemaVersion = 3,
            ["platform"] = m => m.platform = "Android",
            ["scene path"] = m => m.gameScenePath = "Assets/../Game.unity",
            ["unsafe name"] = m => m.resources[0].name = "../hotupdate.hotupdate.bundle",
            ["bad hash"] = m => m.resources[1].sha256 = "abc",
            ["unknown kind"] = m => m.resources[1].kind = "script",
            ["wrong bundle name"] = m => m.resources[0].name = "hotupdate.other.bundle",
            ["no scene bundle"] = m => m.resources = new[] { m.resources[0] },
            ["aot bundle"] = m => m.aotBundle.name = "other.bundle",
            ["aot record"] = m => m.aotMetadata[0].name = "mscorlib.exe",
        };

        [Theory]
        [InlineData("schema"), InlineData("platform"), InlineData("scene path"), InlineData("unsafe name"), InlineData("bad hash")]
        [InlineData("unknown kind"), InlineData("wrong bundle name"), InlineData("no scene bundle"), InlineData("aot bundle"), InlineData("aot record")]
        public void InvalidManifestIsRefused(string defect)
        {
            var manifest = Copy();
            // Validating the untouched copy first shows that the exception below comes from the
            // defect alone.
            manifest.Validate("HotUpdate", built.platform, "Game");
            Defects[defect](manifest);
            Assert.Throws<InvalidDataException>(() => manifest.Validate("HotUpdate", built.platform, "Game"));
        }

        [Theory]
        [InlineData("player build"), InlineData("aot bundle"), InlineData("aot record")]
        public void UpdateThatReplacesTheInstalledBaselineIsRefused(string change)
        {
            var update = Copy();
            update.version = "1.0.1";
            // A newer version with the same player build and AOT hashes passes, so the later
            // failure is due to the one change.
            update.ValidateAgainst(built);
            if (change == "player build") update.playerBuildId = "build-2";
            else if (change == "aot bundle") update.aotBundle.sha256 = new string('0', 64);
            else update.aotMetadata[0].sha256 = new string('0', 64);
            Assert.Throws<InvalidDataException>(() => update.ValidateAgainst(built));
        }

        [Fact]
        public void RemoteManifestUriNeedsAnHttpUrl()
        {
            // The file name is added to a URL that ends in a slash, with the query kept and the
            // fragment dropped. A URL that names a file is used as it is.
            Assert.Equal("https://cdn.test/game/manifest.json?token=1", HotPatchResourceStore.RemoteManifestUri("https://cdn.test/game/?token=1#top").AbsoluteUri);
            Assert.Equal("https://cdn.test/v2.json", HotPatchResourceStore.RemoteManifestUri("https://cdn.test/v2.json").AbsoluteUri);
            Assert.Throws<InvalidDataException>(() => HotPatchResourceStore.RemoteManifestUri("ftp://cdn.test/game/"));
            Assert.Throws<InvalidOperationException>(() => HotPatchResourceStore.RemoteManifestUri(" "));
        }

        [Fact]
        public async Task DllThatDoesNotMatchItsRecordIsRefused()
        {
            var bundle = await HotPatchBundleLoader.LoadAsync(Path.Combine(folder, "aot.bundle"), "aot", default);
            var record = built.aotMetadata[0];
            Assert.Equal(record.size, (await HotPatchBundleLoader.ReadDllAsync(bundle, record.name, default, record)).Length);
            // Reading the first record's DLL while checking it against the second record's size
            // and hash fails verification. A name that is not in the bundle throws as well.
            var error = await Assert.ThrowsAsync<InvalidDataException>(async () => await HotPatchBundleLoader.ReadDllAsync(bundle, record.name, default, built.aotMetadata[1]));
            Assert.Contains("verification failed", error.Message);
            await Assert.ThrowsAsync<InvalidDataException>(async () => await HotPatchBundleLoader.ReadDllAsync(bundle, "Missing.dll", default));
        }
    }
}
