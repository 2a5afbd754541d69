// Stand-in for Jotunn's utilities (network compatibility declaration, PNG loading into textures).
using System;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Patch
    }

    /// <summary>Declares which peers must run the plug-in and how closely versions must match.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }

    public static partial class AssetUtils
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>A texture of the PNG's size (from its header), or null when the data is no PNG.</summary>
        public static Texture2D LoadImage(byte[] data)
        {
            var texture = new Texture2D(2, 2);
            if (LoadImage(texture, data)) return texture;
            UnityEngine.Object.DestroyImmediate(texture);
            return null;
        }

        /// <summary>Resizes the texture to the PNG's width and height; false when the data is no PNG.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (!ReadPngSize(data, out int width, out int height)) return false;
            return texture.Reinitialize(width, height);
        }

        /// <summary>The IHDR chunk follows the signature: length, "IHDR", then big-endian width and height.</summary>
        private static bool ReadPngSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return width > 0 && height > 0;
        }
    }
}
