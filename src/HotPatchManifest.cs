/*
 * Defines the serialized manifest of patch resources and the checks it must pass. Validate checks
 * a manifest on its own: schema 4, the expected assembly, platform and scene, exactly one assembly
 * bundle and one scene bundle with names derived from those names, at most one AOT bundle, and
 * well-formed AOT metadata entries. ValidateAgainst runs Validate with an original manifest's
 * values and also requires the same build id and development flag, with no change to AOT content.
 * SameVersion compares two manifests field by field and treats resource lists as unordered.
 * HotPatchResource maps each entry to a relative file path, and HotPatchProgress carries a clamped
 * progress value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HotPatch
{
    [Serializable]
    public sealed class HotPatchManifest
    {
        public int schemaVersion = 4;
        public string platform;
        public string playerBuildId;
        public string version;
        public string assemblyName;
        public string gameSceneName;
        public string gameScenePath;
        public bool developmentBuild;
        public HotPatchResource[] resources = Array.Empty<HotPatchResource>();
        public HotPatchResource[] aotBundles = Array.Empty<HotPatchResource>();
        public HotPatchResource[] aotMetadata = Array.Empty<HotPatchResource>();
        public HotPatchResource aotBundle
        {
            // A null array counts as empty. SingleOrDefault throws if there is more than one
            // entry, which is why Validate rejects that case before reading this property.
            get => (aotBundles ?? Array.Empty<HotPatchResource>()).SingleOrDefault();
            // The setter replaces the whole array, and null stores an empty array.
            set => aotBundles = value == null ? Array.Empty<HotPatchResource>() : new[] { value };
        }

        public void Validate(string expectedAssembly, string expectedPlatform, string expectedScene = null)
        {
            // All the top-level checks give one error. For example, gameSceneName "Main" needs a
            // path such as "Assets/Scenes/Main.unity", and resources must have at least one entry.
            if (schemaVersion != 4 || (aotBundles?.Length ?? 0) > 1 || assemblyName != expectedAssembly || platform != expectedPlatform
                || string.IsNullOrWhiteSpace(gameSceneName) || (expectedScene != null && gameSceneName != expectedScene)
                || !IsScenePath(gameScenePath, gameSceneName) || string.IsNullOrWhiteSpace(playerBuildId) || string.IsNullOrWhiteSpace(version) || resources == null || resources.Length == 0)
                throw new InvalidDataException("Invalid resource manifest version, platform, assembly, or scene. Use schemaVersion 4 bundle resources.");
            // Duplicate names are caught case-insensitively, so "A.bundle" and "a.bundle" clash;
            // the same set is used again for the AOT metadata names.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int assemblyBundleCount = 0, sceneBundleCount = 0;
            foreach (var item in resources)
            {
                if (item == null || !HotPatchResource.IsBundleName(item.name) || !names.Add(item.name) || item.size <= 0 || !HotPatchHash.IsValid(item.sha256))
                    throw new InvalidDataException("Resource names are duplicate or unsafe, or a valid size / SHA-256 is missing.");
                if (item.kind == "assembly-bundle")
                {
                    // This is an ordinal, case-sensitive match with the lowercased derived name.
                    // For example, assemblyName "Game.Logic" requires
                    // "hotupdate.game.logic.bundle".
                    if (item.name != HotPatchResource.AssemblyBundleName(assemblyName)) throw new InvalidDataException("Invalid hot-update bundle name in the manifest.");
                    assemblyBundleCount++;
                }
                else if (item.kind == "scene-bundle")
                {
                    // For example, gameSceneName "Main" requires "scene.main.bundle".
                    if (item.name != HotPatchResource.SceneBundleName(gameSceneName)) throw new InvalidDataException("Invalid scene bundle name in the manifest.");
                    sceneBundleCount++;
                }
                else throw new InvalidDataException("Update resources can contain only hot-update assembly and scene bundles: " + item.kind);
            }
            // Any kind other than the two bundle kinds has already thrown, so these counts cover
            // all entries.
            if (assemblyBundleCount != 1 || sceneBundleCount != 1) throw new InvalidDataException("The resource manifest must contain one hot-update assembly bundle and one scene bundle.");
            // The AOT bundle has a fixed name and kind. It is not added to the duplicate-name set.
            if (aotBundle != null && (aotBundle.name != "aot.bundle" || aotBundle.kind != "aot-bundle" || aotBundle.size <= 0 || !HotPatchHash.IsValid(aotBundle.sha256)))
                throw new InvalidDataException("Invalid AOT bundle manifest.");
            // AOT metadata entries need kind "aot" and a ".dll" name, not a ".bundle" name.
            foreach (var item in aotMetadata ?? Array.Empty<HotPatchResource>())
                if (item == null || item.kind != "aot" || !HotPatchResource.IsValidName(item.name) || !names.Add(item.name) || item.size <= 0 || !HotPatchHash.IsValid(item.sha256))
                    throw new InvalidDataException("Invalid installed AOT metadata manifest.");
        }

        public void ValidateAgainst(HotPatchManifest original)
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            // The original's scene name is passed as expectedScene, so the candidate cannot switch
            // scenes.
            Validate(original.assemblyName, original.platform, original.gameSceneName);
            if (playerBuildId != original.playerBuildId || developmentBuild != original.developmentBuild)
                throw new InvalidDataException("Update resources are incompatible with the installed AOT baseline. Update the application package.");
            // A missing candidate AOT bundle passes. A present one must match the original
            // exactly, and if the original has none, SameContent(null) is false, so it is
            // rejected.
            if (aotBundle != null && !aotBundle.SameContent(original.aotBundle))
                throw new InvalidDataException("The AOT bundle cannot be replaced by a remote update.");
            var candidateAot = aotMetadata ?? Array.Empty<HotPatchResource>();
            var bundledAot = original.aotMetadata ?? Array.Empty<HotPatchResource>();
            // Empty candidate metadata is accepted. Otherwise the counts must match and each
            // candidate entry must equal some original entry; for example, 2 candidate entries
            // against 3 original entries are rejected.
            if (candidateAot.Length != 0 && (candidateAot.Length != bundledAot.Length || candidateAot.Any(r => !bundledAot.Any(r.SameContent))))
                throw new InvalidDataException("AOT metadata must be extracted from the application package and cannot be replaced by a remote update.");
        }

        /// <summary>
        /// The AOT bundle matches if both are null or their content is equal, and the resource
        /// arrays are compared without regard to order.
        /// </summary>
        public bool SameVersion(HotPatchManifest other) =>
            other != null && schemaVersion == other.schemaVersion && assemblyName == other.assemblyName && platform == other.platform && playerBuildId == other.playerBuildId
            && gameSceneName == other.gameSceneName && gameScenePath == other.gameScenePath
            && ((aotBundle == null && other.aotBundle == null) || (aotBundle != null && aotBundle.SameContent(other.aotBundle)))
            && developmentBuild == other.developmentBuild && version == other.version && SameResources(resources, other.resources) && SameResources(aotMetadata, other.aotMetadata);

        static bool SameResources(HotPatchResource[] first, HotPatchResource[] second)
        {
            first = first ?? Array.Empty<HotPatchResource>(); second = second ?? Array.Empty<HotPatchResource>();
            // The length check plus the fact that every entry of first is found in second give an
            // order-independent comparison.
            return first.Length == second.Length && first.All(r => second.Any(r.SameContent));
        }

        /// <summary>
        /// Single throws unless exactly one entry has this kind; a manifest that passed Validate
        /// meets that.
        /// </summary>
        public HotPatchResource AssemblyResource => resources.Single(r => r.kind == "assembly-bundle");
        public HotPatchResource SceneResource => resources.Single(r => r.kind == "scene-bundle");
        /// <summary>
        /// Examples: "Assets/Scenes/Main.unity" with scene "Main" is true, "Assets\Main.unity" is
        /// false, and "Assets/../Main.unity" is false. The extension check ignores case; the file
        /// name check does not.
        /// </summary>
        public static bool IsScenePath(string path, string scene) => !string.IsNullOrEmpty(path) && path.StartsWith("Assets/", StringComparison.Ordinal) && !path.Contains("..") && !path.Contains('\\') && path.EndsWith(".unity", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(path) == scene;
    }

    [Serializable]
    public sealed class HotPatchResource
    {
        public string name, kind, sha256; public long size;
        public string RelativePath
        {
            // The hash is checked for every kind, even where it is not part of the path. Files
            // other than AOT are stored by lowercase hash under "files/", so identical content
            // resolves to one path.
            get
            {
                if (!HotPatchHash.IsValid(sha256)) throw new InvalidDataException("Invalid resource SHA-256.");
                if (kind == "aot-bundle") return "aot.bundle";
                if (kind == "aot") { if (!IsValidName(name)) throw new InvalidDataException("Invalid AOT file name."); return name + ".bytes"; }
                return "files/" + sha256.ToLowerInvariant() + ".bundle";
            }
        }
        /// <summary>
        /// Name and kind are compared by ordinal equality; the hash comparison ignores case.
        /// </summary>
        public bool SameContent(HotPatchResource other) => other != null && name == other.name && kind == other.kind && size == other.size && string.Equals(sha256, other.sha256, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The name allows letters, digits, "_", "." and "-" and must end in ".dll"; "\z" allows no
        /// trailing newline, and ".." is rejected separately. IsBundleName also allows spaces.
        /// </summary>
        public static bool IsValidName(string value) => value != null && Regex.IsMatch(value, @"\A[\p{L}\p{N}_.-]+\.dll\z") && !value.Contains("..");
        public static bool IsBundleName(string value) => value != null && Regex.IsMatch(value, @"\A[\p{L}\p{N}_. -]+\.bundle\z") && !value.Contains("..");
        public static string AssemblyBundleName(string name) => "hotupdate." + name.ToLowerInvariant() + ".bundle";
        public static string SceneBundleName(string name) => "scene." + name.ToLowerInvariant() + ".bundle";
    }

    public readonly struct HotPatchProgress
    {
        public readonly string Stage;
        public readonly float Value;
        public readonly ulong DownloadedBytes;
        public readonly long TotalBytes;
        /// <summary>
        /// Value is clamped to [0,1], so 1.5 becomes 1; the byte counts default to 0.
        /// </summary>
        public HotPatchProgress(string stage, float value, ulong downloaded = 0, long total = 0) { Stage = stage; Value = Mathf.Clamp01(value); DownloadedBytes = downloaded; TotalBytes = total; }
    }
}
