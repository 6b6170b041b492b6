// Stand-in for HybridCLR's RuntimeApi, the part of the IL2CPP runtime that takes AOT metadata:
// it accepts bytes that are an assembly image with metadata, as the runtime needs.
using System;
using System.Collections.Immutable;
using System.Reflection.PortableExecutable;

namespace HybridCLR
{
    public enum HomologousImageMode { Consistent, SuperSet }

    public enum LoadImageErrorCode { OK, BAD_IMAGE_FORMAT }

    public static class RuntimeApi
    {
        public static LoadImageErrorCode LoadMetadataForAOTAssembly(byte[] dllBytes, HomologousImageMode mode)
        {
            try
            {
                using (var reader = new PEReader(ImmutableArray.Create(dllBytes)))
                    return reader.HasMetadata ? LoadImageErrorCode.OK : LoadImageErrorCode.BAD_IMAGE_FORMAT;
            }
            catch (BadImageFormatException) { return LoadImageErrorCode.BAD_IMAGE_FORMAT; }
        }
    }
}
