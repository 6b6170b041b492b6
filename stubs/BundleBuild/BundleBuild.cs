// Stand-in for the Unity editor's bundle build: writes a StreamingAssets-style set (manifest.json,
// aot.bundle and files/<sha256>.bundle) whose bundles are zip archives of their assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace HotPatch
{
    public static class BundleBuild
    {
        static readonly DateTimeOffset FixedTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: BundleBuild <output folder> <playerBuildId> <version> <assemblyName> <gameSceneName>");
                return 2;
            }
            var manifest = Write(args[0], args[1], args[2], args[3], args[4]);
            Console.WriteLine($"Wrote {manifest.version} ({manifest.playerBuildId}) to {Path.GetFullPath(args[0])}");
            return 0;
        }

        public static HotPatchManifest Write(string folder, string playerBuildId, string version, string assemblyName, string sceneName)
        {
            // The platform is that of the machine running this stub, so its output fits only a
            // launcher on the same OS; Unity's bundle build writes for the BuildTarget it is
            // given.
            var manifest = new HotPatchManifest
            {
                platform = Application.platform.ToString(), playerBuildId = playerBuildId, version = version, assemblyName = assemblyName,
                gameSceneName = sceneName, gameScenePath = $"Assets/Scenes/{sceneName}.unity",
            };
            var aotDlls = HotPatchBundleLoader.AotAssemblyNames.ToDictionary(name => name, name => Image(Path.GetFileNameWithoutExtension(name), "1.0.0"));
            manifest.aotMetadata = aotDlls.Select(dll => Record(dll.Key, "aot", dll.Value)).ToArray();
            manifest.aotBundle = WriteBundle(folder, "aot.bundle", "aot-bundle", aotDlls.ToDictionary(dll => dll.Key + ".bytes", dll => dll.Value));
            manifest.resources = new[]
            {
                WriteBundle(folder, HotPatchResource.AssemblyBundleName(assemblyName), "assembly-bundle", new Dictionary<string, byte[]> { [assemblyName + ".dll.bytes"] = Image(assemblyName, version) }),
                // Scenes are not written: a blank placeholder stands at the scene path.
                WriteBundle(folder, HotPatchResource.SceneBundleName(sceneName), "scene-bundle", new Dictionary<string, byte[]> { [manifest.gameScenePath] = Array.Empty<byte>() }),
            };
            File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonUtility.ToJson(manifest, true));
            return manifest;
        }

        static HotPatchResource Record(string name, string kind, byte[] bytes) => new HotPatchResource { name = name, kind = kind, size = bytes.Length, sha256 = HotPatchHash.Of(bytes) };

        static HotPatchResource WriteBundle(string folder, string name, string kind, Dictionary<string, byte[]> assets)
        {
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var asset in assets)
                {
                    // A fixed entry time makes the same input give the same bundle bytes.
                    var entry = archive.CreateEntry(asset.Key);
                    entry.LastWriteTime = FixedTime;
                    using var stream = entry.Open();
                    stream.Write(asset.Value);
                }
            var bytes = zip.ToArray();
            var resource = Record(name, kind, bytes);
            var path = Path.Combine(folder, resource.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return resource;
        }

        // A minimal assembly image that carries its version, with the same bytes for the same input.
        static byte[] Image(string name, string version)
        {
            var metadata = new MetadataBuilder();
            var mvid = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(name + "/" + version)).AsSpan(0, 16));
            metadata.AddModule(0, metadata.GetOrAddString(name + ".dll"), metadata.GetOrAddGuid(mvid), default, default);
            metadata.AddAssembly(metadata.GetOrAddString(name), Version.Parse(version), default, default, 0, AssemblyHashAlgorithm.None);
            metadata.AddTypeDefinition(default, default, metadata.GetOrAddString("<Module>"), default, MetadataTokens.FieldDefinitionHandle(1), MetadataTokens.MethodDefinitionHandle(1));
            var image = new BlobBuilder();
            new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(metadata), new BlobBuilder(), deterministicIdProvider: _ => default).Serialize(image);
            return image.ToArray();
        }
    }
}
