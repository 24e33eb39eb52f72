// The game's plain stand-in: SoftReferenceableAssets.SoftReference, a reference to an asset loaded on demand (held at once here).
using UnityEngine;

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : Object
    {
        private readonly T m_asset;
        private int m_loadCount;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_loadCount = 0;
        }

        public bool IsValid => m_asset != null;

        public bool IsLoaded => m_loadCount > 0;

        public T Asset => m_asset;

        public string Name => m_asset != null ? m_asset.name : "";

        public void Load()
        {
            m_loadCount++;
        }

        public void Release()
        {
            if (m_loadCount > 0)
            {
                m_loadCount--;
            }
        }

        public void HoldReference()
        {
            m_loadCount++;
        }

        /// <summary>
        /// Returns at once, since the asset is held from construction; the game's version blocks
        /// until an on-demand load finishes.
        /// </summary>
        public void WaitForLoadToComplete()
        {
        }

        public override string ToString() => Name;
    }
}
