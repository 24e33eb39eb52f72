/*
 * Three weapon powers, each a class of tunable fields plus a Forge that resets its own timers,
 * copies clamped settings into static fields on Naudfjotrar and returns a sentence fragment, and a
 * Describe that fills a localized tooltip. DulledEdges.Burst gates on cooldown, stamina and nearby
 * foes, then strikes and holds the nearest ones. VolvasWeight.Landed counts punches inside a time
 * window and, on every Chain-th one, marks a foe and reports its weaknesses.
 * ForsetisJudgment.Loose picks one target, binds it and hands the delayed blow to the Sentence
 * coroutine through Supporters.Run. Values copied in Forge reach Naudfjotrar only when Forge runs
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The Dulling: a held secondary lashes and holds the nearest foes around the wielder.
    internal sealed class DulledEdges
    {
        internal float Hold = 0.6f;
        internal float Radius = 14f;
        internal int Most = 12;
        internal float Share = 0.45f;
        internal float Lasts = 8f;
        internal float BossLasts = 3f;
        /// <summary>
        /// Forge clamps this to 0..0.8 before handing it on, while Describe shows it as a rounded
        /// percent, so 0.35 reads as 35.
        /// </summary>
        internal float Dull = 0.35f;
        internal float Push = 40f;
        internal float Stamina = 30f;
        internal float Cooldown = 20f;

        // Stock effects.
        internal string Whirl = "fx_frozenking_chainwhirl";
        internal string Ring = "fx_DvergerMage_Nova_ring";
        internal string Mark = "fx_Immobilize";
        internal string Sound = "sfx_frozenking_chainflurry_chain";

        /// <summary>
        /// Time.time after which Burst may fire; 0 means ready at once.
        /// </summary>
        private float _readyAt;

        internal bool Ready => Time.time >= _readyAt;
        /// <summary>
        /// Floored at 0.1 so the rest message, which rounds up, never shows 0 seconds: 0.03 s left
        /// becomes 0.1 and then 1.
        /// </summary>
        internal float Wait => Mathf.Max(0.1f, _readyAt - Time.time);

        // Empties the ready stamp so a freshly forged blade can fire at once.
        internal string Forge()
        {
            _readyAt = 0f;
            Naudfjotrar.Dull = Mathf.Clamp(Dull, 0f, 0.8f);
            return ", and a held secondary lashes the sealing chains " +
                   Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m around";
        }

        internal bool Burst(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead()) { return false; }
            // Checks run as cooldown, then stamina, then targets, and any failure returns false
            // before stamina is spent or the cooldown starts.
            if (!Ready) { LegendKit.Say(player, "legend_naudfjotrar_seal_rest", Mathf.CeilToInt(Wait)); return false; }
            if (!player.HaveStamina(Stamina)) { LegendKit.Say(player, "legend_naudfjotrar_tired", Mathf.RoundToInt(Stamina)); return false; }

            // Radius grows with the item, so a factor of 1.5 turns 14 m into 21 m.
            float reach = Radius * LegendGrowth.Reach(item);
            List<Character> foes = new List<Character>(24);
            OdinsTwinBlades.Around(player, player.GetCenterPoint(), reach, foes);
            if (foes.Count == 0) { LegendKit.Say(player, "legend_naudfjotrar_seal_empty"); return false; }
            Vector3 me = player.transform.position;
            // Sorting by squared distance from the wielder's feet puts the nearest first without
            // square roots, so the Most cap below keeps the closest foes.
            foes.Sort((Character a, Character b) =>
                (a.transform.position - me).sqrMagnitude.CompareTo((b.transform.position - me).sqrMagnitude));

            // Stamina and cooldown are taken only once at least one foe was found, so an empty
            // cast costs nothing.
            player.UseStamina(Stamina);
            _readyAt = Time.time + Cooldown;
            Vector3 hand = OdinsTwinBlades.HandOf(player, false);
            NaudLooks.Hand(Whirl, hand, NaudLooks.SealTone);
            NaudLooks.Ground(Ring, me, LegendFx.Big(1.4f, 2.2f), NaudLooks.SealTone);
            NaudLooks.Show(Sound, hand, 1f, NaudLooks.SealTone);

            int held = 0;
            foreach (Character foe in foes)
            {
                // Most is clamped to 1..24 on each pass; with 30 foes in reach and Most at 12,
                // only the 12 nearest are struck, and held is the count announced.
                if (held >= Mathf.Clamp(Most, 1, 24)) { break; }
                held++;
                // Each foe gets its own roll of the share.
                float share = LegendKit.Roll(player, item, Share);
                Vector3 push = JarlPowers.Flat(foe.transform.position - me, player.transform.forward);
                Naudfjotrar.Quietly(player, item, foe, Naudfjotrar.Lash(share), Push, 1f, push);
                // Bosses are held for BossLasts, 3 s by default, instead of 8.
                float lasts = foe.IsBoss() ? BossLasts : Lasts;
                Naudfjotrar.Send(foe, 2, lasts);
                Naudfjotrar.Tether(player, foe, 3, 0.9f);
                NaudLooks.Show(Mark, foe.GetCenterPoint(), 0.8f, NaudLooks.SealTone);
            }
            LegendKit.Shout(player, "legend_naudfjotrar_seal", held);
            Plugin.Detail("Supporter legendaries: the Dulling sealed " + held.ToString() +
                          " within " + Mathf.RoundToInt(reach).ToString() + " m.");
            return true;
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_naudfjotrar_seal",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Dull * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }

    // Volva's Weight. Every fourth punch inside a three-second window marks a foe and
    // names its weaknesses.
    internal sealed class VolvasWeight
    {
        internal int Chain = 4;
        internal float Window = 3f;
        internal float Radius = 20f;
        internal float Life = 8f;
        internal float Crit = 1f;
        internal string Swing = "vfx_HitSparks";
        internal string Found = "fx_lightningstaff_charge";
        internal string Give = "fx_frozenking_chain_ground_impact_1";
        internal string Sound = "sfx_backstab";

        /// <summary>
        /// Punches in the current chain and the time of the last one; Forget zeroes both.
        /// </summary>
        private int _count;
        private float _lastAt;

        internal int Count => _count;

        // Resets the chain and hands the crit and effects over.
        internal string Forge()
        {
            // Forgetting first makes a re-forged blade start its chain at zero.
            Forget();
            Naudfjotrar.Crit = Mathf.Clamp(Crit, 0f, 3f);
            Naudfjotrar.GiveLook = Give;
            Naudfjotrar.GiveSound = Sound;
            return ", and every " + Chain.ToString(CultureInfo.InvariantCulture) +
                   "th punch in a chain swings the plumb over a foe's weak point";
        }

        internal void Forget()
        {
            _count = 0;
            _lastAt = 0f;
        }

        // Called for every landed punch.
        internal void Landed(Player player, ItemDrop.ItemData item, Character struck)
        {
            if (player == null || item == null) { return; }
            // A gap longer than Window restarts the chain before this punch counts: punches at 0,
            // 1 and 2 s then one at 5.5 s leave the last one as the first of a new chain.
            if (Time.time - _lastAt > Window) { _count = 0; }
            _lastAt = Time.time;
            _count++;
            NaudLooks.Hand(Swing, OdinsTwinBlades.HandOf(player, false), NaudLooks.WeakTone);
            // Chain is clamped to 2..12; at 4, punches one to three return here and the fourth
            // goes on and resets the count.
            if (_count < Mathf.Clamp(Chain, 2, 12)) { return; }
            _count = 0;

            // The chained punch names the weakness: the struck one if it still stands,
            // else the nearest foe.
            Character host = struck != null && !struck.IsDead()
                ? struck
                : LegendKit.Nearest(player, player.transform.position, Radius * LegendGrowth.Reach(item), null);
            // The count is already reset, so a missing target, a dead one or one that is not a foe
            // ends this chain with no effect.
            if (host == null || host.IsDead() || !LegendPowers.Foe(player, host)) { return; }
            Naudfjotrar.Send(host, 3, Life);
            NaudLooks.Show(Found,
                host.GetCenterPoint() + Vector3.up * (host.GetHeight() * 0.5f), 0.9f,
                NaudLooks.WeakTone);
            string names = Naudfjotrar.Weaknesses(host);
            // An empty list of weaknesses switches to the message saying none were found.
            if (names.Length > 0)
            {
                LegendKit.Say(player, "legend_naudfjotrar_weak", host.GetHoverName(), names);
            }
            else { LegendKit.Say(player, "legend_naudfjotrar_weak_none", host.GetHoverName()); }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_naudfjotrar_weight",
                Mathf.Clamp(Chain, 2, 12).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Crit * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }

    // Forseti's Judgment. A full charge spends itself on one great foe: a bind, and the
    // blow landing after a pause, part of it drawn from the foe's own health.
    internal sealed class ForsetisJudgment
    {
        internal float Hold = 1.2f;
        internal float Range = 35f;
        internal float Near = 20f;
        internal float Share = 2f;
        internal float Weight = 0.06f;
        internal float Most = 6f;
        internal float Bind = 2.5f;
        internal float BossBind = 1.2f;
        internal float Delay = 0.8f;
        internal int Anchors = 6;
        internal float Push = 120f;
        internal float Stagger = 6f;
        internal float Stamina = 30f;
        internal float Cooldown = 25f;

        internal string Pin = "Immobilized";
        internal string Charge = "fx_lightningstaff_charge";
        internal string Launch = "fx_frozenking_chain_rush";
        internal string Strike = "fx_frozenking_chain_ground_impact_1";
        internal string Blast = "fx_DvergerMage_Nova_ring";
        internal string Sound = "sfx_frozenking_attackmelee_single_chainback";

        private float _readyAt;
        /// <summary>
        /// Time of the last charge-light pulse, used by Hum to space them out.
        /// </summary>
        private float _hummed;

        internal bool Ready => Time.time >= _readyAt;

        // A freshly forged blade judges its first cast at once.
        internal string Forge()
        {
            _readyAt = 0f;
            _hummed = 0f;
            // The anchor count handed on is kept within 0..12.
            Naudfjotrar.AnchorCount = Mathf.Clamp(Anchors, 0, 12);
            return ", and a full bar held on the shape key passes Forseti's judgment on one great foe";
        }

        // One hum of the charge light, at most about three times a second.
        internal void Hum(Player player, float held)
        {
            // Holds shorter than 0.2 s show nothing, and pulses are at least 0.35 s apart.
            if (player == null || held < 0.2f || Time.time - _hummed < 0.35f) { return; }
            _hummed = Time.time;
            NaudLooks.Hand(Charge, OdinsTwinBlades.HandOf(player, false), NaudLooks.JudgeTone);
        }

        // The accused: whatever the wielder aims at within the long range, else the
        // toughest foe within the near one.
        private Character Accused(Player player, ItemDrop.ItemData item)
        {
            float range = Range * LegendGrowth.Reach(item);
            // The out value is used whatever Aimed returns; a null falls through to the nearby
            // search.
            LegendKit.Aimed(player, range, out Character found);
            if (found != null) { return found; }
            List<Character> near = new List<Character>(24);
            OdinsTwinBlades.Around(player, player.GetCenterPoint(), Near * LegendGrowth.Reach(item), near);
            Character worst = null;
            float most = 0f;
            foreach (Character foe in near)
            {
                // Bosses count four times their max health, so a 500-health boss (2000) outranks a
                // 1500-health foe; since most starts at 0, an empty list returns null.
                float health = foe.GetMaxHealth() * (foe.IsBoss() ? 4f : 1f);
                if (health > most) { most = health; worst = foe; }
            }
            return worst;
        }

        // True when an accused stood up and the cast began.
        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Unlike Burst, a cooldown here fails silently with no message.
            if (player == null || item == null || player.IsDead() || !Ready) { return false; }
            Character foe = Accused(player, item);
            if (foe == null) { LegendKit.Say(player, "legend_naudfjotrar_judge_empty"); return false; }
            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_naudfjotrar_judge_tired", Mathf.RoundToInt(Stamina));
                return false;
            }

            player.UseStamina(Stamina);
            // The cooldown is never under 1 s, even if Cooldown is set lower.
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);
            float pinned = foe.IsBoss() ? BossBind : Bind;
            Naudfjotrar.Send(foe, 1, pinned);
            // The tether lasts Delay plus 0.7 s, so it outlives the moment the blow lands.
            Naudfjotrar.Tether(player, foe, 4, Delay + 0.7f);
            Vector3 hand = OdinsTwinBlades.HandOf(player, false);
            NaudLooks.Hand(Launch, hand, NaudLooks.JudgeTone);
            NaudLooks.Show(Sound, foe.GetCenterPoint(), 1f, NaudLooks.JudgeTone);
            LegendKit.Shout(player, "legend_naudfjotrar_judge");
            // Loose returns true at once; damage comes later from Sentence, so a caller cannot
            // tell whether the blow landed.
            Supporters.Run(Sentence(player, item, foe));
            return true;
        }

        private System.Collections.IEnumerator Sentence(Player player, ItemDrop.ItemData item, Character foe)
        {
            // Delay is clamped to 0.1..3 s.
            yield return new UnityEngine.WaitForSeconds(Mathf.Clamp(Delay, 0.1f, 3f));
            // Everything is checked again after the wait, since the foe may have died or the
            // objects been destroyed meanwhile.
            if (player == null || item == null || foe == null || foe.IsDead()) { yield break; }
            float share = LegendKit.Roll(player, item, Share);
            // A share of the foe's own health adds to the roll, capped at Most times the roll.
            float theirs = foe.GetMaxHealth() * Mathf.Clamp(Weight, 0f, 0.5f);
            // Example: a roll of 50 and a foe with 1000 max health at Weight 0.06 give theirs 60
            // and min(110, 300) = 110; a roll of 10 against 10000 health is capped at min(610, 60)
            // = 60; a roll of 0 or less leaves only theirs.
            float part = share > 0f ? Mathf.Min(share + theirs, share * Mathf.Max(1f, Most)) : theirs;
            Vector3 at = foe.GetCenterPoint();
            Vector3 push = JarlPowers.Flat(foe.transform.position - player.transform.position, player.transform.forward);
            HitData.DamageTypes types;
            // Defaulting zeroes every damage type, so only blunt and spirit carry the blow.
            types = default;
            // Split 60/40 with each part rounded, so 110 becomes 66 blunt and 44 spirit; rounding
            // can make the sum differ from part by one.
            types.m_blunt = Mathf.Round(part * 0.6f);
            types.m_spirit = Mathf.Round(part * 0.4f);
            Naudfjotrar.Quietly(player, item, foe, types, Push, Stagger, push);

            NaudLooks.Show(Strike, at, LegendFx.Big(1.1f, 1.6f), NaudLooks.JudgeTone);
            NaudLooks.Ground(Blast, foe.transform.position, LegendFx.Big(1.2f, 1.8f), NaudLooks.JudgeTone);
            NaudLooks.Show(Sound, at, 1f, NaudLooks.JudgeTone);
            // The message reports part rounded, not the summed damage types.
            LegendKit.Say(player, "legend_naudfjotrar_judge_struck", foe.GetHoverName(), Mathf.RoundToInt(part));
            Plugin.Detail("Supporter legendaries: Forseti's judgment fell on " + foe.GetHoverName() +
                          " for " + Mathf.RoundToInt(part).ToString() +
                          ", " + Mathf.RoundToInt(theirs).ToString() +
                          " of it from its own strength.");
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_naudfjotrar_judge",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Weight * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
