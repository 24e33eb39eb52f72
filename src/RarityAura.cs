// The wisp a player's worn gear gives off: a small light beside them while they wear a piece of a rarity tier, a legendary or a vault piece, unless that piece is set to show no wisp.
using UnityEngine;

namespace CysaRa.Content
{
    internal static class RarityAura
    {
        internal const string WispName = "MP_RarityWornWisp";
        private static readonly Vector3 WispAt = new Vector3(0.45f, 1.6f, -0.25f);
        private const float WispRange = 3f;

        private static GameObject _wisp;
        private static Player _owner;

        /// <summary>Whether a wisp is up.</summary>
        internal static bool Busy => _wisp != null;

        /// <summary>Takes the wisp down.</summary>
        internal static void Clear()
        {
            if (_wisp != null) Object.Destroy(_wisp);
            _wisp = null;
            _owner = null;
        }

        /// <summary>
        /// Looks over what the player wears (the hands are HeldLooks' part): the brightest worn piece decides the
        /// wisp's colour and strength; with none that glows, the wisp goes.
        /// </summary>
        internal static void Worn(Player player, VisEquipment vis)
        {
            if (player == null || vis == null || player.GetInventory() == null)
            {
                Clear();
                return;
            }
            int bestTier = 0;
            Color tint = Color.white;
            bool any = false;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                if (item == null || item == player.RightItem || item == player.LeftItem) continue;
                Legend legend = SupporterLegendaries.Of(item);
                Gear gear = VaultGear.GearOf(item);
                if ((legend != null && legend.NoWisp) || (gear != null && gear.NoWisp)) continue;
                int tier = LootRarity.On ? LootRarity.TierOf(item) : 0;
                // A legendary or vault piece glows like the best tier.
                if (legend != null || gear != null) tier = 4;
                if (tier <= 0 || (any && tier <= bestTier)) continue;
                any = true;
                bestTier = tier;
                tint = legend != null && legend.Tints != null && legend.Tints.Length > 0
                    ? legend.Tints[0]
                    : RarityGlow.TintOf(LootRarity.KindOf(item));
            }
            if (!any)
            {
                Clear();
                return;
            }
            if (_wisp == null || _owner != player)
            {
                Clear();
                _owner = player;
                _wisp = new GameObject(WispName);
                _wisp.transform.SetParent(player.transform, false);
                _wisp.transform.localPosition = WispAt;
                Light light = _wisp.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = WispRange;
                light.shadows = LightShadows.None;
            }
            Light lamp = _wisp.GetComponent<Light>();
            if (lamp != null)
            {
                lamp.color = tint;
                lamp.intensity = RarityGlow.Step(bestTier);
            }
            _wisp.SetActive(true);
        }
    }
}
