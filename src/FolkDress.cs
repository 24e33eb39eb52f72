using System;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Dresses a spawned villager or Sea King.
    ///
    /// Runs on the owner only, once, trying for up to ten frames
    /// until the character is ready.
    /// </summary>
    internal sealed class FolkDress : MonoBehaviour
    {
        internal const int Villager = 1;
        internal const int SeaKing = 2;

        /// <summary>
        /// Remembers the kit was put on, so a saved King is not made
        /// new clothes every time it loads.
        /// </summary>
        internal const string KitKey = "MP_SeaKingKitted";

        public int Kind;

        private int _tries;

        private void Start() { Try(); }

        private void Update()
        {
            // Gives up after ten attempts; Start counts as the first.
            if (_tries >= 10) { enabled = false; return; }
            Try();
        }

        private void Try()
        {
            _tries++;

            ZNetView nv = GetComponent<ZNetView>();
            Character ch = GetComponent<Character>();
            if (nv == null || ch == null || !nv.IsValid()) return;
            // Only the owner dresses the character, so others never write to its world data.
            if (!nv.IsOwner()) { enabled = false; return; }

            // Disabled before dressing so a throw does not make it dress again next frame.
            enabled = false;

            try
            {
                if (Kind == Villager)
                    Village.DressNow(ch);
                else if (Kind == SeaKing)
                    KitKing(nv.GetZDO());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A villager or Sea King could not dress itself on spawn, so it waits for the next check: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives an empty-handed Sea King a kit from the pool of its tier.
        /// </summary>
        private void KitKing(ZDO zdo)
        {
            Humanoid humanoid = GetComponent<Humanoid>();
            Inventory inv = humanoid != null ? humanoid.GetInventory() : null;
            if (zdo == null || inv == null) return;

            // The saved flag stops a loaded King from being given a second kit.
            bool kitted = zdo.GetBool(KitKey);
            if (inv.NrOfItems() > 0)
            {
                // A King already holding items is marked as kitted without being changed.
                if (!kitted) zdo.Set(KitKey, true);
                return;
            }

            int tier = zdo.GetInt("MP_lw_tier");
            int pool;
            switch (tier)
            {
                // Tier 1 picks pool 0 or 1, tier 2 pool 2, higher tiers pool 3 or 4; tier 0 or
                // below uses pool 2.
                case 1: pool = UnityEngine.Random.Range(0, 2); break;
                case 2: pool = 2; break;
                default: pool = tier > 0 ? UnityEngine.Random.Range(3, 5) : 2; break;
            }

            // The last argument is true only for a King never kitted before.
            Factions.KitOut(gameObject, pool, !kitted);
            zdo.Set(KitKey, true);
        }
    }
}
