/*
 * Provides SHA-256 helpers that give lowercase hex without separators, the same form IsValid
 * accepts, a check that a URL is an absolute HTTP(S) address, and a holder that resolves manifest
 * resources to paths under a root directory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace HotPatch
{
    public static class HotPatchHash
    {
        /// <summary>
        /// A valid hash is exactly 64 hex digits, in either case, which is the 32-byte SHA-256
        /// digest.
        /// </summary>
        public static bool IsValid(string value) => value != null && Regex.IsMatch(value, @"\A[0-9a-fA-F]{64}\z");

        public static string Of(byte[] bytes)
        {
            // BitConverter gives "AB-CD-..." form; the dashes are removed and the result is
            // lowercased.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        public static string OfFile(string path)
        {
            // The file is hashed as a stream instead of being read fully into memory.
            using (var file = File.OpenRead(path))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
        public static void RequireHttp(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || (uri.Scheme != "https" && uri.Scheme != "http"))
                throw new InvalidDataException("The hot patch URL must be an absolute HTTP(S) URL.");
        }
    }

    public sealed class HotPatchLocalResources
    {
        public string RootPath { get; }
        public HotPatchManifest Manifest { get; }
        public HotPatchManifest BundledManifest { get; }
        public HotPatchLocalResources(string rootPath, HotPatchManifest manifest, HotPatchManifest bundledManifest) { RootPath = rootPath; Manifest = manifest; BundledManifest = bundledManifest; }
        /// <summary>
        /// RelativePath throws InvalidDataException for a bad hash or AOT name, so this call can
        /// throw too.
        /// </summary>
        public string GetPath(HotPatchResource resource) => Path.Combine(RootPath, resource.RelativePath);
    }
}
