/*
 * Registers a test suite that drives the local player through four checks run one after another:
 * wearing the armour set and then a vanilla set at golden hour, holding the spear and shield, and
 * firing the powers of each at spawned enemies. Each check starts by calling Ready to land, clear
 * the area and set the light, then Wear to equip a set at full growth. Results go into the check
 * through Put, and framed shots through PilotSoak.Vista. The powers checks read the shared
 * LegendHold.LoosedCount before and after scripted swings and blocks. After the last check the
 * suite unequips everything, empties the bag and switches off the debug time of day.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Test suite for the Meykonungr dawn kit and its pair, Solgeirr and Rodull: the whole kit
    /// at golden hour with the vanilla flametal set as a contrast, both items held, and the
    /// powers of each fired at spawned foes.
    /// </summary>
    internal static class PilotMeykonungrKit
    {
        /// <summary>
        /// Key the suite is stored under in TestPilot.Suites, and the group name passed to every
        /// Run call.
        /// </summary>
        private const string S = "meykonungrkit";
        /// <summary>
        /// Item ids handed to PilotKit.Give; Held, Powers and ShieldPowers all use them.
        /// </summary>
        private const string Spear = "MP_Legend_Slot10";
        private const string Shield = "MP_Legend_Slot11";

        internal static void Register()
        {
            // Only stores the coroutine and runs nothing; because it assigns by key, a second call
            // replaces the entry instead of adding another.
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// The checks share one player and run in sequence, each waiting for the previous Run to
        /// finish, so every check calls Ready and Wear again instead of relying on what the last
        /// one left equipped.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            // The null check covers the case where the config entry was never bound.
            if (Plugin.DetailedLog != null) Plugin.DetailedLog.Value = true;

            yield return t.Run(S, "the dawn kit and the vanilla flametal set on one character at golden hour", c => Worn(c), 300f);
            yield return t.Run(S, "Solgeirr and Rodull held", c => Held(c), 120f);
            yield return t.Run(S, "Solgeirr powers fire", c => Powers(c), 200f);
            yield return t.Run(S, "Rodull powers fire", c => ShieldPowers(c), 150f);

            // This cleanup runs only once all four Run calls have returned.
            PilotKit.Me.UnequipAllItems();
            PilotKit.ClearBag();
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Shared setup for every check: waits until the player is on land, gives god mode,
            // clears 30 units around the player and growth within 20, then forces clear weather
            // and golden light.
            yield return PilotDev5.OnLand(c);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            PilotSoak.Golden();
            yield return new WaitForSeconds(3f);   // both grows and the armour swaps settle
        }

        /// <summary>
        /// Helm, chest, legs and cape in the same order as Vanilla, so the two turnarounds compare
        /// piece for piece.
        /// </summary>
        private static readonly string[] Kit = { "MP_Vault_Helm10", "MP_Vault_Chest10", "MP_Vault_Legs10", "MP_Vault_Cape10" };
        private static readonly string[] Vanilla = { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh" };

        private static IEnumerator Wear(TestPilot.Check c, Player p, string[] pieces)
        {
            // Unequipping and emptying the bag first means pieces from the previous set cannot
            // stay worn or count twice.
            p.UnequipAllItems();
            PilotKit.ClearBag();
            foreach (var id in pieces)
            {
                var it = PilotKit.Give(id);
                // Expect returns false on failure, so a missing item is logged and skipped while
                // the rest of the set is still worn.
                if (!c.Expect(it != null, "could not give " + id)) continue;
                // Growth is set to full before equipping, so the worn model shows the fully grown
                // state.
                LegendGrowth.Set(it, 1f);
                p.EquipItem(it, true);
            }
            yield return new WaitForSeconds(2f);
        }

        /// <summary>Front, three-quarter, side, back and detail framings of one outfit.
        /// Closes with a shot while walking, because a worn cape should read while moving.</summary>
        private static IEnumerator Turnaround(TestPilot.Check c, Player p, string tag)
        {
            // The four body framings differ only in the third argument, 0, 40, 90 and 180, which
            // match the front, three-quarter, side and back tags; head and torso add a closer
            // distance and a last argument.
            yield return PilotSoak.Vista("mey_" + tag + "_front", Vector3.zero, 0f, 2.1f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("mey_" + tag + "_three", Vector3.zero, 40f, 2.1f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("mey_" + tag + "_side", Vector3.zero, 90f, 2.1f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("mey_" + tag + "_back", Vector3.zero, 180f, 2.1f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("mey_" + tag + "_head", Vector3.zero, 25f, 1.0f, 0.05f, c, p.transform, 1.6f);
            yield return PilotSoak.Vista("mey_" + tag + "_torso", Vector3.zero, 30f, 1.3f, 0.05f, c, p.transform, 1.3f);
            // Controls are set again every frame until 1.4 seconds have passed, so forward
            // movement continues across frames.
            float until = Time.time + 1.4f;
            while (Time.time < until)
            {
                p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                yield return null;
            }
            yield return PilotSoak.Vista("mey_" + tag + "_moving", Vector3.zero, 35f, 2.6f, 0.3f, c, p.transform, 1.05f);
            // Zeroed controls stop the walk before the closing pause.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            yield return new WaitForSeconds(0.8f);
        }

        // ---------------------------------------------------------------- 1: worn

        private static IEnumerator Worn(TestPilot.Check c)
        {
            yield return Ready(c);
            var p = PilotKit.Me;
            yield return Wear(c, p, Kit);

            // Records the armour value of the kit alone, before the vanilla set replaces it.
            c.Put("kit_armour", p.GetBodyArmor());
            // every renderer's material and texture, so a missing map shows up in the log
            var mats = new List<string>();
            // The false argument leaves out inactive children, so only renderers currently shown
            // are listed.
            foreach (var rr in p.GetComponentsInChildren<Renderer>(false))
            {
                // Skips every renderer type other than skinned and plain meshes, such as particle
                // renderers.
                if (!(rr is SkinnedMeshRenderer) && !(rr is MeshRenderer)) continue;
                Material m = rr.sharedMaterial;
                // A null material or one without _MainTex logs "-" instead of a texture, for
                // example "Helmet=-".
                Texture tex = m != null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                mats.Add(rr.name + "=" + (tex != null ? tex.name + " " + tex.width : "-"));
            }
            // Distinct drops repeated entries and Take caps the list at 40 so the logged value
            // stays bounded.
            c.Put("kit_renderers", string.Join("; ", mats.Distinct().Take(40).ToArray()));
            c.Put("kit_lod_groups", p.GetComponentsInChildren<LODGroup>(false).Length);
            yield return Turnaround(c, p, "new");

            // Wear unequips the kit first, so this turnaround shows the vanilla pieces alone.
            yield return Wear(c, p, Vanilla);
            yield return Turnaround(c, p, "vanilla");

            // female body, then the original model back
            int was = p.GetPlayerModel();
            p.SetPlayerModel(1);
            yield return Wear(c, p, Kit);
            // Confirms the model switch took effect before the shots are taken.
            c.Put("female", p.GetPlayerModel() == 1);
            yield return PilotSoak.Vista("mey_female_front", Vector3.zero, 20f, 2.1f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("mey_female_back", Vector3.zero, 160f, 2.1f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("mey_female_torso", Vector3.zero, 30f, 1.3f, 0.05f, c, p.transform, 1.3f);
            p.SetPlayerModel(was);
            yield return new WaitForSeconds(1f);
        }

        // ---------------------------------------------------------------- 2: held

        private static IEnumerator Held(TestPilot.Check c)
        {
            yield return Ready(c);
            var p = PilotKit.Me;
            yield return Wear(c, p, Kit);

            // Each held item is woken before growth and equip; the armour pieces in Wear are never
            // passed to Wake.
            foreach (var id in new[] { Spear, Shield })
            {
                var it = PilotKit.Give(id);
                if (!c.Expect(it != null, "could not give " + id)) continue;
                LegendWaking.Wake(p, it);
                LegendGrowth.Set(it, 1f);
                p.EquipItem(it, true);
            }
            yield return new WaitForSeconds(1.5f);
            yield return PilotSoak.Vista("mey_held_front", Vector3.zero, 35f, 2.0f, 0.1f, c, p.transform, 1.15f);
            yield return PilotSoak.Vista("mey_held_close", Vector3.zero, 50f, 1.1f, 0.05f, c, p.transform, 1.20f);
            // shield showcase
            yield return PilotSoak.Vista("mey_held_shield", Vector3.zero, -40f, 1.4f, 0.05f, c, p.transform, 1.15f);
        }

        // ---------------------------------------------------------------- 3: Solgeirr powers fire

        private static int Bolts()
        {
            // Counts every Projectile in the scene whose name contains "splitner" in any case,
            // whatever fired it; the caller keeps the peak over several samples.
            return UnityEngine.Object.FindObjectsOfType<Projectile>().Count(x =>
                x != null && x.name.ToLowerInvariant().Contains("splitner"));
        }

        private static IEnumerator Powers(TestPilot.Check c)
        {
            yield return Ready(c);
            var p = PilotKit.Me;
            yield return Wear(c, p, Kit);

            var it = PilotKit.Give(Spear);
            // yield break ends this check early, so nothing after depends on a missing spear.
            if (!c.Expect(it != null, "could not give " + Spear)) yield break;
            LegendWaking.Wake(p, it);
            LegendGrowth.Set(it, 1f);
            p.EquipItem(it, true);
            // Of returns null for an item that is not a legend, and the check stops there.
            var legend = SupporterLegendaries.Of(it);
            if (!c.Expect(legend != null, Spear + " is not a legend")) yield break;
            c.Put("classes", string.Join(",", legend.Classes.Keys.ToArray()));
            yield return new WaitForSeconds(1f);   // grow to full

            // Health is raised to 1,000,000 so the foe survives all eight swings and damage can be
            // read as the drop from that figure.
            var foe = PilotDev5.Foe("Greydwarf_Elite", 2.6f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            foe.SetMaxHealth(1000000f);
            foe.SetHealth(1000000f);

            // the others let us see the bolts pass and which way
            var others = new List<Character>();
            // The middle one, dx 0, is spawned at 6 instead of 4, so it stands behind the two
            // flanking ones.
            foreach (var dx in new[] { -2.5f, 2.5f, 0f })
            {
                var o = PilotDev5.Foe("Greydwarf", dx == 0f ? 6f : 4f, dx);
                if (o != null) { o.SetMaxHealth(100000f); o.SetHealth(100000f); others.Add(o); }
            }

            int landed = 0;
            float last = foe.GetHealth();
            yield return new WaitForSeconds(0.8f);

            int bolts = 0;
            // Eight swings; each refills stamina, faces the foe, attacks and samples 0.35 seconds
            // later.
            for (int i = 0; i < 8; i++)
            {
                p.AddStamina(999f);
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                p.StartAttack(foe, false);
                yield return new WaitForSeconds(0.35f);
                // Mathf.Max keeps the largest count seen, because bolts can be gone by a later
                // sample.
                bolts = Mathf.Max(bolts, Bolts());
                // A swing counts as landed when health fell more than 0.5 since the previous
                // sample, for example 1,000,000 to 999,990; last is then updated so each swing is
                // judged alone.
                if (foe.GetHealth() < last - 0.5f) landed++;
                last = foe.GetHealth();
                // Only the fourth swing, i equal to 3, takes the mid-sequence shot.
                if (i == 3) yield return PilotSoak.Vista("mey_power_sunbeams",
                    Vector3.zero, 60f, 5f, 1.5f, c, p.transform, 1.1f);
                yield return new WaitForSeconds(0.9f);
            }

            c.Put("dagskot_bolts_seen", bolts);
            c.Put("blows_landed", landed);
            // Damage to each other foe is 100,000 minus its health, rounded; destroyed ones fail
            // the Unity null check and are left out.
            c.Put("others_hurt", string.Join(",", others.Where(o => o != null)
                .Select(o => Mathf.RoundToInt(100000f - o.GetHealth()).ToString()).ToArray()));
            c.Put("foe_hurt", 1000000f - foe.GetHealth());
            yield return PilotSoak.Vista("mey_power_dagskot", Vector3.zero, 60f, 5f, 1.5f, c, p.transform, 1.1f);

            // the form power, with the charge bar filled
            LegendCharge.Fill(p, legend, 999);
            p.AddStamina(999f);
            yield return new WaitForSeconds(0.5f);
            // The loosed count is read before the key press so only powers loosed during it are
            // recorded.
            int before = LegendHold.LoosedCount;
            var from = p.transform.position;
            c.Put("bar_ready", LegendCharge.Ready);
            // the turn key is held through the test flag
            if (LegendForms.TurnKey != null)
            {
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                // The key stays held for 1.5 seconds and is then reset to None; when TurnKey is
                // null this block is skipped and the two values below record what happened without
                // the key.
                Shortcuts.TestHeld = LegendForms.TurnKey.Value.MainKey;
                yield return new WaitForSeconds(1.5f);
                Shortcuts.TestHeld = KeyCode.None;
                yield return new WaitForSeconds(0.25f);
                yield return PilotSoak.Vista("mey_power_solreid", Vector3.zero, 60f, 7f, 2f, c, p.transform, 1.1f);
                yield return new WaitForSeconds(2f);
            }
            c.Put("solreid_loosed", LegendHold.LoosedCount - before);
            // Straight-line distance from where the player stood before the form power.
            c.Put("solreid_moved", (p.transform.position - from).magnitude);

            PilotDev5.Kill(foe, p);
            foreach (var o in others) if (o != null) PilotDev5.Kill(o, p);
            yield return new WaitForSeconds(1f);
            // Unequips the spear once the check is done.
            p.UnequipItem(it, true);
        }

        // ---------------------------------------------------------------- 4: Rodull powers fire

        private static IEnumerator ShieldPowers(TestPilot.Check c)
        {
            yield return Ready(c);
            var p = PilotKit.Me;
            yield return Wear(c, p, Kit);

            var spear = PilotKit.Give(Spear);
            var shield = PilotKit.Give(Shield);
            if (!c.Expect(spear != null && shield != null, "could not give the pair")) yield break;
            LegendGrowth.Set(spear, 1f);
            // Only the shield is passed to Wake; the spear is just grown and equipped.
            LegendWaking.Wake(p, shield);
            LegendGrowth.Set(shield, 1f);
            p.EquipItem(spear, true);
            p.EquipItem(shield, true);
            var legend = SupporterLegendaries.Of(shield);
            if (!c.Expect(legend != null, Shield + " is not a legend")) yield break;
            c.Put("shield_classes", string.Join(",", legend.Classes.Keys.ToArray()));

            var foe = PilotDev5.Foe("Greydwarf_Elite", 2.6f);
            var two = PilotDev5.Foe("Greydwarf", 5f, 2f);
            // Only the main foe is checked; the second one is null-checked before it is killed.
            if (!c.Expect(foe != null, "no foe")) yield break;
            foe.SetMaxHealth(1000000f);
            foe.SetHealth(1000000f);
            yield return new WaitForSeconds(0.8f);

            // blocked hits, alternating a quick and a late raise of the shield
            int before = LegendHold.LoosedCount;
            // Nine blocked hits; even i raises the block 0.08 seconds before the hit and odd i
            // 0.5, so i 0 is quick and i 1 is late.
            for (int i = 0; i < 9; i++)
            {
                p.AddStamina(999f);
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                PilotLegendControls.BlockHold = true;
                yield return new WaitForSeconds(i % 2 == 0 ? 0.08f : 0.5f);
                // The hit is built by hand, 5 blunt from the foe toward the player, and marked
                // blockable so the held block decides it.
                var hit = new HitData();
                hit.m_damage.m_blunt = 5f;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.m_point = p.GetCenterPoint();
                hit.m_dir = (p.GetCenterPoint() - foe.GetCenterPoint()).normalized;
                hit.SetAttacker(foe);
                p.Damage(hit);
                yield return new WaitForSeconds(0.3f);
                // The feathers shot is taken only after the first hit.
                if (i == 0) yield return PilotSoak.Vista("mey_power_feathers", Vector3.zero, 60f, 5f, 1.5f, c, p.transform, 1.1f);
                // Releasing the block and waiting 0.4 seconds means every hit meets a fresh raise.
                PilotLegendControls.BlockHold = false;
                yield return new WaitForSeconds(0.4f);
            }
            c.Put("block_loosed", LegendHold.LoosedCount - before);

            // an attack while the block is held
            PilotLegendControls.BlockHold = true;
            yield return new WaitForSeconds(0.4f);
            // The attack starts while the block is still held, which is the case this step
            // records.
            p.StartAttack(foe, false);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista("mey_power_wingbeat", Vector3.zero, 60f, 6f, 1.5f, c, p.transform, 1.1f);
            PilotLegendControls.BlockHold = false;
            yield return new WaitForSeconds(1f);

            // a blocked hit with the charge filled
            StormwingPowers.FillForTest(legend);
            LegendCharge.Fill(p, legend, 999);
            yield return new WaitForSeconds(0.3f);
            before = LegendHold.LoosedCount;
            PilotLegendControls.BlockHold = true;
            yield return new WaitForSeconds(0.5f);
            // Same hit as in the loop, except that m_dodgeable is left unset here.
            var hit2 = new HitData();
            hit2.m_damage.m_blunt = 5f;
            hit2.m_blockable = true;
            hit2.m_hitType = HitData.HitType.EnemyHit;
            hit2.m_point = p.GetCenterPoint();
            hit2.m_dir = (p.GetCenterPoint() - foe.GetCenterPoint()).normalized;
            hit2.SetAttacker(foe);
            p.Damage(hit2);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista("mey_power_thunderclap", Vector3.zero, 60f, 7f, 2f, c, p.transform, 1.1f);
            PilotLegendControls.BlockHold = false;
            c.Put("full_loosed", LegendHold.LoosedCount - before);
            // Measured from 1,000,000, so this total also includes damage from the attack made
            // with the block held.
            c.Put("foe_hurt", 1000000f - foe.GetHealth());

            PilotDev5.Kill(foe, p);
            // The second foe may not have spawned, so it is killed only when present.
            if (two != null) PilotDev5.Kill(two, p);
            yield return new WaitForSeconds(1f);
        }
    }
}
