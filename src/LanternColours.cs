using UnityEngine;

namespace CysaRa.Content {
    /// <summary>
    /// Registers the ring's shared pieces and each colour's content, and keeps
    /// the passive of the colour being burned on the wearer.
    /// </summary>
    internal static class LanternColours {
        internal static StatusEffect GreenPassive;

        private static bool _made;
        private static float _next;

        internal static void Register() {
            if (_made) return;
            _made = true;

            // Shared pieces first, before any colour registers its own.
            LanternKit.Register();
            // The pieces every colour builds on are registered before any colour's own.
            LanternPowers.Shared();

            GreenPassive = LanternKit.Status("MP_LanternRing_YggdrasilPassive",
                "lantern_se_yggdrasilpassive", 3f, se => {
                    se.m_addArmor = 12f;
                    se.m_staminaRegenMultiplier = 1.15f;
                });
            LanternHel.Register();
            LanternBerserk.Register();
            LanternAegir.Register();
            LanternFafnir.Register();
            LanternFreyja.Register();
            LanternValhalla.Register();
            LanternTeam.Register();

            // The slot index is the colour number `ColourOf` returns; the order must match it.
            Passives[0] = GreenPassive;
            Passives[1] = LanternHel.Passive;
            Passives[2] = LanternBerserk.Passive;
            Passives[3] = LanternAegir.Passive;
            Passives[4] = LanternFafnir.Passive;
            Passives[5] = LanternFreyja.Passive;
            Passives[6] = LanternValhalla.Passive;

            LanternPowers.AddTick(Tick);
        }

        // One colour takes on the body at a time and the rest leave it, so two
        // never stack and what is worn is always the colour being burned at the
        // time rather than an accumulation of every colour ever lit.
        private static readonly StatusEffect[] Passives = new StatusEffect[7];

        private static void Tick(Player player) {
            if (Time.time < _next) return;
            // Checked every 1.5 seconds, not every frame; the passives last three seconds, so they
            // are renewed in time.
            _next = Time.time + 1.5f;

            SEMan se = player.GetSEMan();
            if (se == null || player.IsDead()) return;

            // Only the burning colour's passive while the ring is awake and holds
            // charge; every other one is removed in the same pass.
            ItemDrop.ItemData ring = LanternRing.AwakeRing(player);
            // -1 matches no slot, so an empty or sleeping ring takes every passive off.
            int burning = ring != null && LanternCharge.Of(ring) > 0f
                ? LanternRing.ColourOf(ring) : -1;

            for (int i = 0; i < Passives.Length; i++) {
                StatusEffect p = Passives[i];
                // A colour that registered no passive is skipped.
                if (p == null) continue;
                // Added again on each pass while it burns.
                if (i == burning) { se.AddStatusEffect(p.NameHash(), true); continue; }
                if (se.HaveStatusEffect(p.NameHash())) se.RemoveStatusEffect(p.NameHash(), true);
            }
        }
    }
}
