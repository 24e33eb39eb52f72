using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// One of these stands where the hoard's guards come from, and remembers when the post
    /// is resting.
    /// </summary>
    internal sealed class UnderwaterGuardPost : MonoBehaviour
    {
        // Every loaded post, so the ones near a place are one short walk rather than a world search.
        internal static readonly List<UnderwaterGuardPost> Live = new List<UnderwaterGuardPost>();

        private ZNetView _view;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Enable and disable keep the list to loaded posts only, which is what lets an unloaded
        /// post be ignored.
        /// </summary>
        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        /// <summary>
        /// What this post's guards are waiting for, in game-clock seconds. 0 (the default) means
        /// it is not resting.
        ///
        /// Any client may ask; writing takes ownership of the post first.
        /// </summary>
        internal long RestUntil()
        {
            return _view != null && _view.IsValid() ? _view.GetZDO().GetLong(UnderwaterGuardians.RestKey, 0) : 0L;
        }

        internal bool Resting()
        {
            // Without a network instance a post never counts as resting.
            return ZNet.instance != null && (long)ZNet.instance.GetTimeSeconds() < RestUntil();
        }

        internal bool Rest(long until)
        {
            if (_view == null || !_view.IsValid()) { return false; }
            // Ownership is claimed before writing so a client that kills a guard can still put the
            // post to rest.
            if (!_view.IsOwner()) { _view.ClaimOwnership(); }
            _view.GetZDO().Set(UnderwaterGuardians.RestKey, until);
            return true;
        }
    }
}
