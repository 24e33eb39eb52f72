using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The Hjadningavig. when a foe dies carrying enough wounds a field opens where it fell. every foe that dies inside it feeds the field,
    // keeps it open a little longer, and rises to strike the nearest foe, harder with each one fed. when it closes it tells how many it took.
    internal sealed class Hjadningavig
    {
        internal int Wounds = 3;
        internal float Radius = 12f;
        internal float Lasts = 8f;
        internal float Feed = 1.5f;
        internal float Most = 18f;
        internal float Share = 0.6f;
        internal float Gain = 0.12f;
        internal float Reach = 7f;
        internal float Push = 30f;
        internal float Stagger = 2f;
        internal float Cooldown = 25f;
        internal string Open = "vfx_corpse_destruction_large";
        internal string Rise = "vfx_DraugrSpawn";
        internal string Strike = "vfx_FallenWarrior_hit";
        internal string Sound = "sfx_Bonemass_spawn_draugr_start";
        internal string Fall = "sfx_fallenwarrior_death";

        float _readyAt;
        float _openedAt;
        float _until;
        int _fed;
        Vector3 _centre;
        DainnField _field;

        /// <summary>
        /// Running needs both a live field and time left. Once _until passes it reads false even
        /// before Tick drops the field.
        /// </summary>
        internal bool Running => _field != null && Time.time < _until;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            _until = 0f;
            return ", and a foe that dies carrying " + Wounds.ToString(CultureInfo.InvariantCulture) +
                " wounds starts the battle that never ends across " + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m";
        }

        internal void Forget()
        {
            if (_field != null) UnityEngine.Object.Destroy(_field.gameObject);
            _field = null;
            _until = 0f;
            _fed = 0;
        }

        internal bool Inside(Vector3 at)
        {
            if (!Running) return false;
            var d = at - _centre;
            // The field is a flat disc. Height is ignored, so foes above or below the centre still
            // count if they stand within Radius across the ground.
            d.y = 0f;
            return d.sqrMagnitude <= Radius * Radius;
        }

        internal void Died(Player player, ItemDrop.ItemData item, Legend legend, Character who, Vector3 at, int stacks)
        {
            if (player == null || item == null || player.IsDead() || who == null) return;
            // joining in needs no merit of its own. what ended the fight earned it.
            if (Running)
            {
                if (Inside(at)) Stand(player, item, legend, who, at);
                return;
            }
            // A field opens only on a kill with at least Wounds stacks (never fewer than one),
            // once the cooldown has run, and within 40 m of the wielder (1600 is 40 squared).
            if (stacks < Mathf.Max(1, Wounds) || Time.time < _readyAt || (at - player.transform.position).sqrMagnitude > 1600f) return;
            _centre = LegendKit.Ground(at);
            _openedAt = Time.time;
            _until = Time.time + Mathf.Max(1f, Lasts);
            // The cooldown counts from the opening, not the closing. A field that lasts longer
            // than Cooldown can be followed at once by another.
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);
            _fed = 0;
            // A closed field is already dropped in Tick, so this only clears one still held when
            // the time ran out but Tick had not yet come round.
            if (_field != null) UnityEngine.Object.Destroy(_field.gameObject);
            _field = DainsleifLooks.Field(_centre, Radius, legend.HaloColour);
            Dainsleif.Show(Open, _centre + Vector3.up * 0.3f, LegendFx.Big(0.9f, 1.3f));
            Dainsleif.Show(Sound, _centre);
            LegendKit.Shout(player, "legend_dainsleif_field");
            Stand(player, item, legend, who, at);
        }

        // what stands with the blade. each one fed keeps the field open longer, up to its limit, and rises to strike the nearest foe.
        // without a shade to carry it the strike lands on its own a moment later.
        void Stand(Player player, ItemDrop.ItemData item, Legend legend, Character who, Vector3 at)
        {
            _fed++;
            // Each fed foe adds Feed seconds, but the field never outlives its opening by more
            // than the larger of Lasts and Most. With Lasts 8, Most 18 and Feed 1.5 it can be fed
            // from 8 s up to at most 18 s after it opened, however many fall inside.
            _until = Mathf.Min(_until + Mathf.Max(0f, Feed), _openedAt + Mathf.Max(Lasts, Most));
            _field?.Fed();
            var at2 = at + Vector3.up * 0.8f;
            // The dying foe is left out, so the shade never turns on the body it rose from.
            var prey = LegendKit.Nearest(player, at2, Reach * LegendGrowth.Reach(item), new HashSet<Character> { who });
            // The strike grows linearly with how many the field has fed, and the first one fed
            // gets the bare Share. With Share 0.6 and Gain 0.12 the first strikes at 0.6, the
            // third at 0.6 × 1.24 = 0.744, the tenth at 0.6 × 2.08 = 1.248.
            var might = Share * (1f + Mathf.Max(0f, Gain) * (_fed - 1));
            DainsleifLooks.Shade(who, legend.HaloColour, out var shade);
            Dainsleif.Show(Rise, at, 0.8f);
            if (shade != null)
            {
                shade.Prey = prey;
                // The shade carries the strike and lands it from wherever it stands when it
                // swings, with the prey chosen now. A prey that dies in between is passed over in
                // Swing.
                shade.Struck = risen => Swing(player, item, prey, risen.transform.position, might);
                return;
            }
            // Without a shade the same strike still lands after a short wait, from the place the
            // foe fell.
            Supporters.Run(Unseen(player, item, prey, at, might));
        }

        IEnumerator Unseen(Player player, ItemDrop.ItemData item, Character prey, Vector3 at, float might)
        {
            yield return new WaitForSeconds(0.6f);
            Swing(player, item, prey, at, might);
        }

        void Swing(Player player, ItemDrop.ItemData item, Character prey, Vector3 from, float might)
        {
            if (player == null || item == null || player.IsDead()) return;
            Dainsleif.Show(Fall, from);
            if (prey == null || prey.IsDead()) return;
            var hit = LegendKit.Roll(player, item, might);
            JarlPowers.Strike(player, item, prey, Dainsleif.Bite(hit), Push, Stagger, prey.transform.position - from);
            Dainsleif.Show(Strike, prey.GetCenterPoint());
            Dainsleif.Wound(player, prey, 1);
        }

        internal void Tick(Player player)
        {
            if (_field == null) return;
            if (Time.time < _until) return;
            _field.Close();
            _field = null;
            // the ground closes behind it, and what it gained with it is noted if anyone is there to note it
            if (player != null && !player.IsDead()) LegendKit.Say(player, "legend_dainsleif_field_done", _fed);
        }

        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_dainsleif_field",
            Mathf.Max(1, Wounds).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture));
    }

    // The Hogni's Oath. sworn on one foe, it draws the wielder in toward it. while it holds, hits on the sworn one count for more and hits
    // on anyone else for less, and each hit on the sworn one cuts deeper.
    internal sealed class HognisOath
    {
        internal float Reach = 9f;
        internal float Pull = 7f;
        internal float Lasts = 6f;
        internal float Gain = 0.45f;
        internal float Cut = 0.5f;
        internal float Share = 0.9f;
        internal int Wounds = 1;
        internal float Push = 40f;
        internal float Stagger = 2.5f;
        internal float Stamina = 12f;
        internal float Cooldown = 10f;
        internal string Bind = "vfx_BloodHit";
        internal string Look = "vfx_FallenWarrior_hit";
        internal string Sound = "sfx_frozenking_attackmelee_single_chainback";
        internal string Kept = "sfx_weapons_blood_enable";

        float _readyAt;
        float _until;
        Character _sworn;
        DainnOath _thread;

        internal Character Sworn => Running ? _sworn : null;
        internal bool Running => _sworn != null && !_sworn.IsDead() && Time.time < _until;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            Forget();
            return ", a secondary that swears on one foe and draws the wielder in";
        }

        internal void Forget()
        {
            if (_thread != null) UnityEngine.Object.Destroy(_thread.gameObject);
            _thread = null;
            _sworn = null;
            _until = 0f;
        }

        // how much a hit on this one counts while the oath holds. more on the sworn foe, less on anyone else.
        internal float Weight(Character who)
        {
            if (!Running || who == null) return 1f;
            // Cut is clamped to 0..1, so hits on others never go negative or grow. With Gain 0.45
            // and Cut 0.5 the sworn foe takes 1.45 and anyone else 0.5. Outside the oath
            // everything counts 1.
            return who == _sworn ? 1f + Mathf.Max(0f, Gain) : Mathf.Clamp01(1f - Cut);
        }

        internal void Swear(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // A running oath cannot be resworn or moved to another foe until it is kept or lapses.
            if (player == null || item == null || player.IsDead() || Running) return;
            if (Time.time < _readyAt) { LegendKit.Say(player, "legend_dainsleif_oath_cooling", Mathf.CeilToInt(_readyAt - Time.time)); return; }
            var reach = Reach * LegendGrowth.Reach(item);
            var foe = Pick(player, reach);
            if (foe == null) { LegendKit.Say(player, "legend_dainsleif_oath_none"); return; }
            if (!player.HaveStamina(Stamina)) { LegendKit.Say(player, "legend_dainsleif_oath_tired"); return; }
            // Stamina is spent and the cooldown begins only once a foe is found and the wielder
            // can pay. A miss or a tired wielder costs nothing.
            player.UseStamina(Stamina);
            _readyAt = Time.time + Mathf.Max(0f, Cooldown);
            _sworn = foe;
            _until = Time.time + Mathf.Max(1f, Lasts);
            if (_thread != null) UnityEngine.Object.Destroy(_thread.gameObject);
            _thread = DainsleifLooks.Oath(player, foe, legend.HaloColour, Mathf.Max(1f, Lasts));
            Dainsleif.Show(Sound, player.GetCenterPoint());
            Dainsleif.Show(Bind, foe.GetCenterPoint());
            LegendKit.Shout(player, "legend_dainsleif_oath");
            Draw(player, foe);
        }

        // the foe aimed at if there is one, otherwise the closest one ahead, nearer the line of sight counting for more.
        static Character Pick(Player player, float wide)
        {
            LegendKit.Aimed(player, wide, out var aimed);
            if (aimed != null && !aimed.IsDead()) return aimed;
            var near = new List<Character>(12);
            OdinsTwinBlades.Around(player, player.transform.position + Vector3.up * 0.8f, wide, near);
            var ahead = OdinsRavens.Flat(player.transform.forward);
            Character best = null;
            var score = float.MaxValue;
            foreach (var c in near)
            {
                var bearing = OdinsRavens.Flat(c.transform.position - player.transform.position);
                var off = Vector3.Angle(ahead, bearing);
                // Only foes within 70° of the facing count. The score is the distance, made up to
                // twice as large at the 70° edge. A foe 4 m away at 35° scores 6, so it loses to
                // one 5 m straight ahead.
                if (off > 70f) continue;
                var s = (c.transform.position - player.transform.position).magnitude * (1f + off / 70f);
                if (s < score) { score = s; best = c; }
            }
            return best;
        }

        void Draw(Player player, Character foe)
        {
            var me = player.transform.position;
            var d = foe.transform.position - me;
            d.y = 0f;
            var dist = d.magnitude;
            if (dist < 0.5f) return;
            d /= dist;
            // The pull stops short of the foe's body by at least 1.2 m, or one metre past its
            // radius, whichever is more.
            var keep = Mathf.Max(1.2f, foe.GetRadius() + 1f);
            // The pull covers the gap less that stand-off, capped at Pull. A foe 12 m off with
            // radius 0.5 and Pull 7 pulls 7 m. At 3 m it pulls 1.5 m.
            var amount = Mathf.Clamp(dist - keep, 0f, Mathf.Max(0f, Pull));
            if (amount < 0.6f) return;
            // If the full pull is blocked it tries half a metre shorter each time, down to 0.6 m,
            // and stays put if none of them has room.
            for (var back = amount; back >= 0.6f; back -= 0.5f)
            {
                if (!OdinsSwiftBlades.Room(me, me + d * back, 0.42f, out var spot)) continue;
                CreatureMover.Move(player, spot, Quaternion.LookRotation(d, Vector3.up));
                Dainsleif.Show(Bind, spot + Vector3.up * 0.9f, 0.7f);
                return;
            }
        }

        // what the other hand does whenever the pair of them are pushed together, whichever way it was swung.
        internal void Arrive(Player player, ItemDrop.ItemData item, Legend legend)
        {
            var foe = Sworn;
            if (player == null || item == null || foe == null) return;
            var gap = (foe.transform.position - player.transform.position).sqrMagnitude;
            // The other hand lands only when the sworn foe is within 4 m (16 is 4 squared).
            if (gap > 16f) return;
            var hit = LegendKit.Roll(player, item, Share);
            JarlPowers.Strike(player, item, foe, Dainsleif.Bite(hit), Push, Stagger, foe.transform.position - player.transform.position);
            Dainsleif.Show(Look, foe.GetCenterPoint());
            Dainsleif.Wound(player, foe, 1);
            DainsleifLooks.Spray(foe.GetCenterPoint(), foe.transform.position - player.transform.position, legend.HaloColour, 18, 1f);
            _thread?.Pulse();
        }

        // how many extra wounds a hit on this one opens. only the sworn foe gets any.
        internal int Deeper(Character who)
        {
            if (who == null || who != Sworn) return 0;
            _thread?.Pulse();
            return Mathf.Max(0, Wounds);
        }

        internal void Tick(Player player)
        {
            // Tick must run each frame for the oath to end, since the death and the lapse are
            // noticed only here.
            if (_sworn == null) return;
            if (_sworn.IsDead())
            {
                // the sworn foe fell, so the oath is kept
                Dainsleif.Show(Kept, player.GetCenterPoint());
                LegendKit.Say(player, "legend_dainsleif_oath_kept");
                Forget();
                return;
            }
            if (Time.time >= _until)
            {
                // the time is up and the oath lapses
                LegendKit.Say(player, "legend_dainsleif_oath_lapsed");
                Forget();
            }
        }

        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_dainsleif_oath",
            Mathf.RoundToInt(Gain * 100f).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Cut * 100f).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture));
    }

    // The Wound Ledger. every wound the blade opens stays open, up to a limit on each body, and keeps the flesh from mending. when the
    // wounds are paid out they all land at once.
    internal sealed class WoundLedger
    {
        internal int Most = 10;
        internal float Cut = 0.08f;
        internal float Share = 0.3f;
        internal float Push = 60f;
        internal float Stagger = 4f;
        internal string Look = "vfx_BloodDeath";
        internal string Sound = "sfx_backstab";
        internal string Full = "sfx_weapons_blood_enable";

        internal string Forge(Legend legend)
        {
            // The cut is written into a static on DainnWound, so it is shared by every wound
            // whichever blade opened it.
            DainnWound.CutEach = Cut;
            DainnWound.Register();
            return ", and every wound it opens stays open, " + Most.ToString(CultureInfo.InvariantCulture) + " to a body, stopping the flesh from mending";
        }

        internal void Forget() { }

        internal void Filled(Player player, Character who)
        {
            Dainsleif.Show(Full, who.GetCenterPoint());
            LegendKit.Say(player, "legend_dainsleif_ledger_full");
        }

        // the fall. everything that is open on the bleeding one is paid out at once.
        internal void Pay(Player player, ItemDrop.ItemData item, Legend legend, Character who, int stacks)
        {
            if (player == null || item == null || who == null || who.IsDead() || stacks <= 0) return;
            // The payout scales with the stacks. With Share 0.3 and ten stacks the roll is at 3
            // times a normal hit.
            var hit = LegendKit.Roll(player, item, Share * stacks);
            // The wounds are spent before the strike lands. If the strike kills, the death then
            // sees no stacks left to carry into the field.
            Dainsleif.Spend(who);
            JarlPowers.Strike(player, item, who, Dainsleif.Bite(hit), Push, Stagger, who.transform.position - player.transform.position);
            Dainsleif.Show(Look, who.GetCenterPoint());
            Dainsleif.Show(Sound, who.GetCenterPoint());
            DainsleifLooks.Spray(who.GetCenterPoint(), who.transform.position - player.transform.position + Vector3.up, legend.HaloColour, 40, 1.4f);
            DainsleifLooks.Slit(who.GetCenterPoint(), who.transform.position - player.transform.position, legend.HaloColour, Mathf.Clamp(who.GetRadius() * 1.8f, 1f, 4f));
            LegendKit.Say(player, "legend_dainsleif_ledger_paid", stacks);
        }

        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_dainsleif_ledger",
            Mathf.Max(1, Most).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Cut * 100f).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * Share * Mathf.Max(1, Most)).ToString(CultureInfo.InvariantCulture));
    }

    // The Dains Arv. held and let go, it bursts over the ground around the wielder. every body with wounds in it pays them out and bleeds
    // on for a while, and every body close by is sealed against healing for a stretch.
    internal sealed class DainsLegacy
    {
        internal float Hold = 1.2f;
        internal float Radius = 20f;
        internal float Share = 0.35f;
        internal float Bleed = 4f;
        internal int Ticks = 8;
        internal float Seal = 12f;
        internal float Stamina = 25f;
        internal float Cooldown = 30f;
        internal string Charge = "fx_TickBloodHit";
        internal string Burst = "vfx_BloodDeath";
        internal string Sound = "sfx_weapons_blood_impact";
        internal string Sealing = "sfx_staffthunderblood_cast";

        float _readyAt;
        float _hummed;

        internal bool Ready => Time.time >= _readyAt;

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            return ", and held it lets the dwarf's curse out over " + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) +
                " m, bursting every wound and closing every body to healing";
        }

        internal void Forget() { }

        internal void Hum(Player player, float held)
        {
            if (player == null || held < 0.2f) return;
            // The charge effect is shown at most once every 0.3 s, and only after 0.2 s of
            // holding.
            if (Time.time - _hummed < 0.3f) return;
            _hummed = Time.time;
            Dainsleif.Hand(Charge, DainsleifLooks.Hand(player));
        }

        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead() || !Ready) return false;
            if (!player.HaveStamina(Stamina)) { LegendKit.Say(player, "legend_dainsleif_legacy_tired"); return false; }
            player.UseStamina(Stamina);
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);
            var reach = Radius * LegendGrowth.Reach(item);
            var at = player.transform.position;
            var near = new List<Character>(32);
            OdinsTwinBlades.Around(player, at + Vector3.up * 0.8f, reach, near);
            LegendKit.Shout(player, "legend_dainsleif_legacy");
            Dainsleif.Show(Sealing, at);
            DainsleifLooks.Ring(at, reach, legend.HaloColour, 0.6f);
            LegendFlourish.Land(at, reach * 0.5f, legend.HaloColour, 0.6f);
            Dainsleif.Show(Burst, at + Vector3.up * 0.8f, 2f);
            var bled = 0; var sealed_ = 0;
            foreach (var c in near)
            {
                if (c == null || c.IsDead()) continue;
                var stacks = Dainsleif.Stacks(c);
                if (stacks > 0)
                {
                    bled += stacks;
                    // The burst reaches farther bodies later, up to 0.35 s at the edge of the
                    // reach, so it spreads outward from the wielder.
                    Supporters.Run(Open(player, item, legend, c, stacks, (c.transform.position - at).magnitude / Mathf.Max(1f, reach) * 0.35f));
                }
                // Every living body in reach is sealed against healing, wounded or not, and
                // counted.
                Dainsleif.Seal(c, Seal);
                sealed_++;
            }
            LegendKit.Say(player, "legend_dainsleif_legacy_done", bled, sealed_);
            return true;
        }

        IEnumerator Open(Player player, ItemDrop.ItemData item, Legend legend, Character who, int stacks, float late)
        {
            if (late > 0f) yield return new WaitForSeconds(late);
            if (player == null || item == null || who == null || who.IsDead()) yield break;
            var total = LegendKit.Roll(player, item, Share * stacks);
            Dainsleif.Spend(who);
            var away = who.transform.position - player.transform.position;
            JarlPowers.Strike(player, item, who, Dainsleif.Bite(total), 10f, 1.5f, away);
            Dainsleif.Show(Burst, who.GetCenterPoint(), Mathf.Clamp(who.GetRadius(), 0.6f, 2f));
            Dainsleif.Show(Sound, who.GetCenterPoint());
            DainsleifLooks.Spray(who.GetCenterPoint(), Vector3.up + away.normalized * 0.4f, legend.HaloColour, 24 + stacks * 4, 1.2f);
            // a chain from the wielder down into the body, so the opening reads as the blade's hand rather than the ground's
            LegendChain.Link(null, DainsleifLooks.Hand(player), who, who.GetCenterPoint(), 0.45f, legend.HaloColour, 0.03f);
            var ticks = Mathf.Max(1, Ticks);
            // The rolled payout is struck once as the burst, and then the same total again in even
            // ticks. With Ticks 8 and Bleed 4 that is one eighth of it every 0.5 s.
            var each = total / ticks;
            // The gap between ticks is kept to at least 0.05 s, so a very short Bleed or many
            // Ticks still yields between them.
            var gap = Mathf.Max(0.05f, Bleed / ticks);
            for (var i = 0; i < ticks; i++)
            {
                yield return new WaitForSeconds(gap);
                // The bleeding stops at once if the body dies or the wielder or item is gone.
                if (player == null || item == null || who == null || who.IsDead()) yield break;
                // the bleeding carries no push. that came once, with the burst.
                JarlPowers.Strike(player, item, who, Dainsleif.Bite(each), 0f, 0f, away);
                if (i % 2 == 0) DainsleifLooks.Spray(who.GetCenterPoint(), Vector3.down + UnityEngine.Random.insideUnitSphere * 0.4f, legend.HaloColour, 6, 0.4f);
            }
        }

        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_dainsleif_legacy",
            Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share * 2f).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Seal).ToString(CultureInfo.InvariantCulture));
    }
}
