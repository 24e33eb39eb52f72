/*
 * Lays a growth-scaled circle on the ground at the wielder's feet for a set time and marks the
 * dead named inside it with a weakness. Open checks for death, the cooldown, stamina and eitr,
 * spends both, starts the cooldown, and passes the circle, its end time and this instance to
 * Draugadrottinn.OpenCircle. Speak takes a body's name, spot, weak damage type and kin. On a first
 * call it shows the ghost effect, the weakness text and a message, and on every call it marks each
 * of the kin. Forge and Forget clear the cooldown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class HangedMansWords
    {
        // seconds the staff is held before the words are answered: a casting, not
        // a tap
        internal float Hold = 0.6f;
        internal float Radius = 16f;
        internal float Lasts = 14f;
        internal int Peel = 1;
        internal float Life = 12f;
        internal float Stamina = 20f;
        internal float Eitr = 30f;
        internal float Cooldown = 18f;
        internal string Ring = "vfx_ghost_spawn";
        internal string Voice = "fx_deadspeak_vo";
        internal string Sound = "sfx_wraith_idle";
        internal string Ghost = "vfx_ghost_death";

        private float _readyAt;

        internal string Forge()
        {
            Forget();
            return ", and a held secondary lays a " + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) +
                " m circle where the dead are made to speak";
        }

        internal void Forget()
        {
            _readyAt = 0f;
        }

        internal bool Open(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || player.IsDead()) {
                return false;
            }
            if (Time.time < _readyAt) {
                LegendKit.Say(player, "legend_draugadrottinn_words_rest", Mathf.CeilToInt(_readyAt - Time.time));
                return false;
            }
            // This reads as: short on stamina, or eitr has a cost and the player is short of it.
            // The message names both costs either way.
            if (!player.HaveStamina(Stamina) || Eitr > 0f && !player.HaveEitr(Eitr)) {
                LegendKit.Say(player, "legend_draugadrottinn_words_tired", Mathf.RoundToInt(Stamina), Mathf.RoundToInt(Eitr));
                return false;
            }
            player.UseStamina(Stamina);
            if (Eitr > 0f) {
                player.UseEitr(Eitr);
            }
            _readyAt = Time.time + Cooldown;
            Vector3 center = LegendKit.Ground(player.transform.position);
            // A Radius of 16 with a reach factor of 1.5 gives a 24 m circle.
            float reach = Radius * LegendGrowth.Reach(item);
            // The end is passed as Time.time + Lasts, an absolute time rather than a span.
            Draugadrottinn.OpenCircle(center, reach, Time.time + Lasts, this);
            DraugaLooks.Share(DraugaLook.Circle, center, reach, Lasts, Ring, Sound);
            LegendKit.Shout(player, "legend_draugadrottinn_words_open", Mathf.RoundToInt(reach), Mathf.RoundToInt(Lasts));
            return true;
        }

        internal void Speak(Player player, string name, Vector3 at, HitData.DamageType weak, bool first, List<Character> kin)
        {
            if (player == null) {
                return;
            }
            if (first) {
                string font = Draugadrottinn.TypeName(weak);
                DraugaLooks.Share(DraugaLook.Speak, at, 1.6f, 1.2f, Ghost, Voice);
                if (DamageText.instance != null) {
                    DamageText.instance.ShowText(DamageText.TextType.Weak, at + Vector3.up * 1.4f, font, false);
                }
                // kin is counted here and walked below, so it must not be null.
                LegendKit.Say(player, "legend_draugadrottinn_words_spoke", name, font, kin.Count);
            }
            // Peel is kept to 1–3 whatever the field holds: 0 becomes 1, and 5 becomes 3.
            int peel = Mathf.Clamp(Peel, 1, 3);
            foreach (Character mate in kin) {
                Draugadrottinn.Mark(mate, weak, peel, Life);
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_draugadrottinn_words",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture));
        }
    }
}
