// Stand-in for the game's soft asset references (SoftReferenceableAssets: AssetID, SoftReference<T>, LoadResult).
using System;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public enum LoadResult { Succeeded, Failed }

    public partial struct AssetID : IEquatable<AssetID>
    {
        public readonly int m_hash;

        public AssetID(string name) => m_hash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

        public bool IsValid => m_hash != 0;
        public bool Equals(AssetID other) => m_hash == other.m_hash;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => m_hash;
        public override string ToString() => m_hash.ToString("x8");
    }

    /// <summary>A reference to an asset that is held (loaded) only between Load and Release.</summary>
    public partial struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        private readonly T m_asset;
        private int m_holds;

        public SoftReference(AssetID assetID, T asset)
        {
            m_assetID = assetID;
            m_asset = asset;
            m_holds = 0;
        }

        public bool IsValid => m_assetID.IsValid;
        public bool IsLoaded => m_holds > 0 && m_asset != null;
        /// <summary>The asset while it is loaded, else null.</summary>
        public T Asset => IsLoaded ? m_asset : null;

        public LoadResult Load()
        {
            if (!IsValid || m_asset == null) return LoadResult.Failed;
            m_holds++;
            return LoadResult.Succeeded;
        }

        public void Release()
        {
            if (m_holds > 0) m_holds--;
        }
    }
}
