/*
 * Raises, all at once and for a fixed time, the dead recorded within a growth-scaled radius of the
 * wielder over a recent window, up to a capped number. While the key is held, Hum plays a charge
 * effect at the staff head. Loose then gathers the graves, checks and spends stamina and eitr,
 * starts the cooldown, and hands the list to a coroutine that raises them one by one. _readyAt
 * gates Loose through Ready, _hummed spaces the charge effect, and Forget clears both.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class ValfodrsMuster
    {
        // seconds the staff is held before the rising happens: a casting, not a tap
        internal float Hold = 1.2f;
        internal float Radius = 40f;     // around the wielder, wider than the circle
        internal float Window = 90f;
        internal int Most = 16;          // so a wide field, not a whole forest of mounds
        internal float Lasts = 25f;
        internal float Gap = 0.06f;      // seconds between one body and the next rising
        internal float Stamina = 30f;    // held once per muster, not per man raised
        internal float Eitr = 60f;
        internal float Cooldown = 45f;
        internal string Charge = "fx_summon_start";
        internal string Rise = "vfx_DraugrSpawn";     // per man raised
        internal string Sound = "sfx_Bonemass_spawn_draugr_start";
        internal string Ring = "vfx_odin_despawn";    // the sweep out across the reach

        private float _readyAt;
        private float _hummed;

        internal bool Ready => Time.time >= _readyAt;

        internal string Forge()
        {
            Forget();
            return ", and a full bar held on the legend key stands up every body you have made in " +
                Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m at once";
        }

        internal void Forget()
        {
            _readyAt = 0f;
            _hummed = 0f;
        }

        // taken up while it is held, not every frame
        internal void Hum(Player player, float held)
        {
            // Nothing shows until the key has been held for 0.2 s, and after that at most once
            // every 0.35 s.
            if (player == null || held < 0.2f || Time.time - _hummed < 0.35f) {
                return;
            }
            _hummed = Time.time;
            DraugaLooks.Hand(Charge, DraugaLooks.StaffHead(player));
        }

        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // A call made before the cooldown ends fails with no message.
            if (player == null || item == null || player.IsDead() || !Ready) {
                return false;
            }
            float reach = Radius * LegendGrowth.Reach(item);
            List<Grave> dead = Draugadrottinn.Mustered(player.transform.position, reach, Window, Most);
            if (dead.Count == 0) {
                // An empty field costs nothing, but it still blocks another try for 2 s.
                _readyAt = Time.time + 2f;
                LegendKit.Shout(player, "legend_draugadrottinn_muster_none");
                return false;
            }
            // Costs are checked only once there is something to raise.
            if (!player.HaveStamina(Stamina) || Eitr > 0f && !player.HaveEitr(Eitr)) {
                LegendKit.Say(player, "legend_draugadrottinn_muster_tired", Mathf.RoundToInt(Stamina), Mathf.RoundToInt(Eitr));
                return false;
            }
            player.UseStamina(Stamina);
            if (Eitr > 0f) {
                player.UseEitr(Eitr);
            }
            _readyAt = Time.time + Cooldown;

            // One until is fixed here and passed to every Raise, so bodies raised later in the
            // coroutine get the same end as the first.
            double until = Draugadrottinn.Now() + Lasts;
            float might = Draugadrottinn.Might(LegendGrowth.Grown(item));
            DraugaLooks.Share(DraugaLook.Muster, LegendKit.Ground(player.transform.position), reach, 1.8f, Ring, Sound);
            DraugaLooks.Web(Lasts);
            // Loose returns true as soon as the coroutine starts, before every body is up.
            Supporters.Run(Rising(player, dead, until, might));
            LegendKit.Shout(player, "legend_draugadrottinn_muster", dead.Count, Mathf.RoundToInt(Lasts));
            Plugin.Detail("Supporter legendaries: Valfodr's muster stood up " + dead.Count + " of the dead.");
            return true;
        }

        private IEnumerator Rising(Player player, List<Grave> dead, double until, float might)
        {
            // Bodies rise Gap apart, so the full 16 at 0.06 s span 15 gaps, or 0.9 s from first to
            // last. The raising stops partway if the wielder dies or is gone.
            foreach (Grave kept in dead) {
                if (player == null || player.IsDead()) {
                    yield break;
                }
                Draugadrottinn.Raise(player, kept, until, might, Rise);
                if (Gap > 0f) {
                    yield return new WaitForSeconds(Gap);
                }
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_draugadrottinn_muster",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Window).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture));
        }
    }
}
