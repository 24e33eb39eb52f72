/*
 * Registers a test-pilot suite that dresses the local player in a four-piece kit and in the
 * vanilla flametal set, photographs each in clear golden light, then equips the two legend items
 * and drives their powers against tough spawned greydwarfs. Suite runs four checks in a fixed
 * order through TestPilot.Run. Each check begins with Ready, which prepares the player and the
 * ground, and then Wear, which puts the kit on. Each check stores its results with Put, such as
 * blows landed, bolts seen and changes in LegendHold.LoosedCount. After the last check the suite
 * strips the player, empties the bag and turns off the debug time-of-day flag.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// The dawn kit at full glory, beside the vanilla flametal set, with
    /// Solgeirr and Rodull held and their powers fired, at golden hour.
    internal static class PilotMeykonungrKit
    {
        /// <summary>
        /// Kit and Vanilla list the same four slots in the same order (helm, chest, legs, cape), so
        /// the two Turnaround passes in Worn compare like with like.
        /// </summary>
        private static readonly string[] Kit = { "MP_Vault_Helm10", "MP_Vault_Chest10", "MP_Vault_Legs10", "MP_Vault_Cape10" };
        private static readonly string[] Vanilla = { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh" };
        /// <summary>
        /// Register stores Suite in TestPilot.Suites under this key, and every Run call in Suite
        /// uses it as its first argument.
        /// </summary>
        private const string S = "meykonungrkit";
        private const string Spear = "MP_Legend_Slot10", Shield = "MP_Legend_Slot11";

        /// <summary>
        /// Assigning by index means registering twice replaces the earlier entry instead of
        /// throwing.
        /// </summary>
        internal static void Register() => TestPilot.Suites[S] = Suite;

        private static IEnumerator Suite(TestPilot t)
        {
            if (Plugin.DetailedLog != null) Plugin.DetailedLog.Value = true;
            // The last argument of Run is a time budget in seconds. Worn gets the largest budget
            // because it takes seventeen Vista shots across three dressings.
            yield return t.Run(S, "the dawn kit and the vanilla flametal set on one character at golden hour",
                c => Worn(c), 300f);
            yield return t.Run(S, "Solgeirr and Rodull held", c => Held(c), 120f);
            yield return t.Run(S, "Solgeirr powers fire", c => Powers(c), 200f);
            yield return t.Run(S, "Rodull powers fire", c => ShieldPowers(c), 150f);
            // This cleanup runs only after all four checks have been yielded. Between checks,
            // Wear's own unequip and bag clearing keeps one check's gear from reaching the next.
            PilotKit.Me.UnequipAllItems(); PilotKit.ClearBag();
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Waiting for OnLand first ensures the player is on the ground before god mode,
            // clearing and lighting are applied around its position.
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            // Objects are cleared within 30 units of the player, with the player passed in as the
            // one to keep; growth is cleared within a smaller 20-unit radius.
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            PilotSoak.Golden();
            // The three-second pause gives the forced weather and golden light time to settle
            // before any picture is taken.
            yield return new WaitForSeconds(3f);
        }

        /// <summary>
        /// Unequipping everything and emptying the bag first means only the named pieces end up
        /// worn. A name that cannot be given records a failed expectation and is skipped, while the
        /// remaining pieces are still equipped. Growth is set to 1 before each equip, and the final
        /// two seconds let the models load in.
        /// </summary>
        private static IEnumerator Wear(TestPilot.Check c, Player p, string[] pieces)
        {
            p.UnequipAllItems();
            PilotKit.ClearBag();
            foreach (var name in pieces)
            {
                ItemDrop.ItemData it = PilotKit.Give(name, 1, 1);
                if (!c.Expect(it != null, "could not give " + name)) continue;
                LegendGrowth.Set(it, 1f);
                p.EquipItem(it, true);
            }
            yield return new WaitForSeconds(2f);
        }

        /// Walk the body around so a viewer sees every face of it.
        private static IEnumerator Turnaround(TestPilot.Check c, Player p, string tag)
        {
            // The tag becomes part of each shot name, so the "new" and "vanilla" passes produce
            // separate pictures. The third argument steps through 0, 40, 90 and 180 over the first
            // four shots.
            yield return PilotSoak.Vista("mey_" + tag + "_front", Vector3.zero, 0f, 2.1f, 0.15f, c, p.transform, 1f);
            yield return PilotSoak.Vista("mey_" + tag + "_three", Vector3.zero, 40f, 2.1f, 0.15f, c, p.transform, 1f);
            yield return PilotSoak.Vista("mey_" + tag + "_side", Vector3.zero, 90f, 2.1f, 0.15f, c, p.transform, 1f);
            yield return PilotSoak.Vista("mey_" + tag + "_back", Vector3.zero, 180f, 2.1f, 0.15f, c, p.transform, 1f);
            yield return PilotSoak.Vista("mey_" + tag + "_head", Vector3.zero, 25f, 1.0f, 0.05f, c, p.transform, 1.6f);
            yield return PilotSoak.Vista("mey_" + tag + "_torso", Vector3.zero, 30f, 1.3f, 0.05f, c, p.transform, 1.3f);
            // For 1.4 seconds, forward movement with the tenth control flag set is fed again on
            // every frame, so the character is in motion when the moving shot is taken.
            float until = Time.time + 1.4f;
            while (Time.time < until) { p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false); yield return null; }
            yield return PilotSoak.Vista("mey_" + tag + "_moving", Vector3.zero, 35f, 2.6f, 0.3f, c, p.transform, 1.05f);
            // A zero direction with every flag false stops the walk before the closing pause.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            yield return new WaitForSeconds(0.8f);
        }

        private static IEnumerator Worn(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            yield return Wear(c, p, Kit);
            c.Put("kit_armour", p.GetBodyArmor());
            var names = new List<string>();
            // Passing false leaves inactive renderers out, and the type test skips anything that
            // is not a mesh renderer. Each entry has the form "renderer=texture width", or
            // "renderer=-" when there is no material, no _MainTex property or no texture.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                Material m = r.sharedMaterial;
                Texture tex = m != null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                names.Add(r.name + "=" + (tex != null ? tex.name + " " + tex.width : "-"));
            }
            // Distinct removes repeated entries and Take(40) caps the list, so a deep hierarchy
            // cannot flood the result.
            c.Put("kit_renderers", string.Join("; ", names.Distinct().Take(40).ToArray()));
            c.Put("kit_lod_groups", p.GetComponentsInChildren<LODGroup>(false).Length);
            yield return Turnaround(c, p, "new");
            yield return Wear(c, p, Vanilla);
            yield return Turnaround(c, p, "vanilla");
            // And once as the other character: the kit is written for both.
            int was = p.GetPlayerModel();
            p.SetPlayerModel(1);
            yield return Wear(c, p, Kit);
            c.Put("female", p.GetPlayerModel() == 1);
            yield return PilotSoak.Vista("mey_female_front", Vector3.zero, 20f, 2.1f, 0.15f, c, p.transform, 1f);
            yield return PilotSoak.Vista("mey_female_back", Vector3.zero, 160f, 2.1f, 0.15f, c, p.transform, 1f);
            yield return PilotSoak.Vista("mey_female_torso", Vector3.zero, 30f, 1.3f, 0.05f, c, p.transform, 1.3f);
            p.SetPlayerModel(was);
            yield return new WaitForSeconds(1f);
        }

        private static IEnumerator Held(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            yield return Wear(c, p, Kit);
            // Each item is woken, then grown to 1, then equipped, the same order Powers uses for
            // the spear.
            foreach (string id in new[] { Spear, Shield })
            {
                ItemDrop.ItemData it = PilotKit.Give(id, 1, 1);
                if (!c.Expect(it != null, "could not give " + id)) continue;
                LegendWaking.Wake(p, it);
                LegendGrowth.Set(it, 1f);
                p.EquipItem(it, true);
            }
            yield return new WaitForSeconds(1.5f);
            yield return PilotSoak.Vista("mey_held_front", Vector3.zero, 35f, 2.0f, 0.1f, c, p.transform, 1.15f);
            yield return PilotSoak.Vista("mey_held_close", Vector3.zero, 50f, 1.1f, 0.05f, c, p.transform, 1.2f);
            yield return PilotSoak.Vista("mey_held_shield", Vector3.zero, -40f, 1.4f, 0.05f, c, p.transform, 1.15f);
        }

        /// <summary>
        /// Counts live projectiles whose lowercased name contains "splitner", skipping null
        /// entries. Powers keeps the largest count across its samples, because a bolt seen at one
        /// sample may be gone by the next.
        /// </summary>
        private static int Bolts()
        {
            Projectile[] all = UnityEngine.Object.FindObjectsOfType<Projectile>();
            return all.Count(x => x != null && x.name.ToLowerInvariant().Contains("splitner"));
        }

        private static IEnumerator Powers(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            yield return Wear(c, p, Kit);
            ItemDrop.ItemData it = PilotKit.Give(Spear, 1, 1);
            if (!c.Expect(it != null, "could not give " + Spear)) yield break;
            LegendWaking.Wake(p, it);
            LegendGrowth.Set(it, 1f);
            p.EquipItem(it, true);
            // A null legend fails the check and ends it before any foe is spawned.
            Legend legend = SupporterLegendaries.Of(it);
            if (!c.Expect(legend != null, Spear + " is not a legend")) yield break;
            c.Put("classes", string.Join(",", legend.Classes.Keys.ToArray()));
            yield return new WaitForSeconds(1f);

            // The target is given 1,000,000 health, so it survives every blow and the damage taken
            // can be read as 1,000,000 minus its remaining health.
            Character foe = PilotDev5.Foe("Greydwarf_Elite", 2.6f, 0f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            foe.SetMaxHealth(1000000f); foe.SetHealth(1000000f);
            // Other greydwarfs for the sunbeams, which answer a nearer target.
            var others = new List<Character>();
            // Three plain greydwarfs with 100,000 health each. The one with offset 0 is placed at
            // 6 and the two with offsets of ±2.5 at 4, giving the sunbeams targets nearer than or
            // beside the elite.
            foreach (float off in new[] { -2.5f, 2.5f, 0f })
            {
                Character o = PilotDev5.Foe("Greydwarf", off == 0f ? 6f : 4f, off);
                if (o != null) { o.SetMaxHealth(100000f); o.SetHealth(100000f); others.Add(o); }
            }
            // A swing counts as landed when the foe's health falls by more than 0.5 from the
            // previous sample. last is updated after every sample, so each drop is counted only
            // once.
            int landed = 0; float last = foe.GetHealth();
            yield return new WaitForSeconds(0.8f);
            int bolts = 0;
            // Eight swings, each with stamina refilled and the look direction reset onto the foe.
            // Each swing takes about 1.25 seconds, plus one sunbeam picture after the fourth.
            for (int i = 0; i < 8; i++)
            {
                p.AddStamina(999f);
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                p.StartAttack(foe, false);
                yield return new WaitForSeconds(0.35f);
                bolts = Mathf.Max(bolts, Bolts());
                if (foe.GetHealth() < last - 0.5f) landed++;
                last = foe.GetHealth();
                if (i == 3) yield return PilotSoak.Vista("mey_power_sunbeams", Vector3.zero, 60f, 5f, 1.5f, c, p.transform, 1.1f);
                yield return new WaitForSeconds(0.9f);
            }
            c.Put("dagskot_bolts_seen", bolts);
            c.Put("blows_landed", landed);
            // Damage to each surviving extra foe is rounded and comma-joined. For example, a
            // greydwarf left at 99,880 health contributes "120".
            c.Put("others_hurt", string.Join(",", others.Where(o => o != null)
                .Select(o => Mathf.RoundToInt(100000f - o.GetHealth()).ToString()).ToArray()));
            c.Put("foe_hurt", 1000000f - foe.GetHealth());
            // And Dagskot alone, for the clean picture of the bolts.
            yield return PilotSoak.Vista("mey_power_dagskot", Vector3.zero, 60f, 5f, 1.5f, c, p.transform, 1.1f);
            LegendCharge.Fill(p, legend, 999); p.AddStamina(999f);
            yield return new WaitForSeconds(0.5f);

            // Now the turn: aimed at the foe, the key held as a player holds it.
            int before = LegendHold.LoosedCount;
            Vector3 from = p.transform.position;
            c.Put("bar_ready", LegendCharge.Ready);
            // With no TurnKey configured the turn is skipped. solreid_loosed and solreid_moved are
            // still recorded and show what happened without it.
            if (LegendForms.TurnKey != null)
            {
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                // TestHeld stands in for the key being held for 1.5 seconds, and setting it to
                // KeyCode.None releases it.
                Shortcuts.TestHeld = LegendForms.TurnKey.Value.MainKey;
                yield return new WaitForSeconds(1.5f);
                Shortcuts.TestHeld = KeyCode.None;
                yield return new WaitForSeconds(0.25f);
                yield return PilotSoak.Vista("mey_power_solreid", Vector3.zero, 60f, 7f, 2f, c, p.transform, 1.1f);
                yield return new WaitForSeconds(2f);
            }
            c.Put("solreid_loosed", LegendHold.LoosedCount - before);
            c.Put("solreid_moved", (p.transform.position - from).magnitude);

            // The spawned foes are killed and the spear is unequipped, so the next check does not
            // start with them still around.
            PilotDev5.Kill(foe, p);
            foreach (Character o in others) if (o != null) PilotDev5.Kill(o, p);
            yield return new WaitForSeconds(1f);
            p.UnequipItem(it, true);
        }

        private static IEnumerator ShieldPowers(TestPilot.Check c)
        {
            yield return Ready(c);
            Player p = PilotKit.Me;
            yield return Wear(c, p, Kit);
            // Both items are equipped, but only the shield is woken, and only the shield's legend
            // is checked.
            ItemDrop.ItemData spear = PilotKit.Give(Spear, 1, 1);
            ItemDrop.ItemData shield = PilotKit.Give(Shield, 1, 1);
            if (!c.Expect(spear != null && shield != null, "could not give the pair")) yield break;
            LegendGrowth.Set(spear, 1f);
            LegendWaking.Wake(p, shield);
            LegendGrowth.Set(shield, 1f);
            p.EquipItem(spear, true);
            p.EquipItem(shield, true);
            Legend legend = SupporterLegendaries.Of(shield);
            if (!c.Expect(legend != null, Shield + " is not a legend")) yield break;
            c.Put("shield_classes", string.Join(",", legend.Classes.Keys.ToArray()));
            Character foe = PilotDev5.Foe("Greydwarf_Elite", 2.6f, 0f);
            // The second greydwarf is not checked for null here; it is only guarded when it is
            // killed at the end.
            Character two = PilotDev5.Foe("Greydwarf", 5f, 2f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            foe.SetMaxHealth(1000000f); foe.SetHealth(1000000f);
            yield return new WaitForSeconds(0.8f);
            // The passive: blocks taken. The hit is dealt to the player
            // directly, with the block held.
            int before = LegendHold.LoosedCount;
            // Nine hits, each preceded by raising the block. The hold before the hit alternates
            // between 0.08 seconds on even rounds and 0.5 seconds on odd rounds.
            for (int i = 0; i < 9; i++)
            {
                p.AddStamina(999f);
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                PilotLegendControls.BlockHold = true;
                yield return new WaitForSeconds(i % 2 == 0 ? 0.08f : 0.5f);
                var hit = new HitData();
                // A 5-point blunt hit that can be blocked and dodged, aimed from the foe toward
                // the player. The foe is set as the attacker, so the player takes it as an enemy
                // blow from that foe.
                hit.m_damage.m_blunt = 5f; hit.m_blockable = true; hit.m_dodgeable = true;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.m_point = p.GetCenterPoint();
                hit.m_dir = (p.GetCenterPoint() - foe.GetCenterPoint()).normalized;
                hit.SetAttacker(foe);
                p.Damage(hit);
                yield return new WaitForSeconds(0.3f);
                // The feathers picture is taken only after the first hit, while the block is still
                // held.
                if (i == 0) yield return PilotSoak.Vista("mey_power_feathers", Vector3.zero, 60f, 5f, 1.5f, c, p.transform, 1.1f);
                PilotLegendControls.BlockHold = false;
                yield return new WaitForSeconds(0.4f);
            }
            c.Put("block_loosed", LegendHold.LoosedCount - before);
            // A swing with the block held.
            PilotLegendControls.BlockHold = true;
            yield return new WaitForSeconds(0.4f);
            p.StartAttack(foe, false);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista("mey_power_wingbeat", Vector3.zero, 60f, 6f, 1.5f, c, p.transform, 1.1f);
            PilotLegendControls.BlockHold = false;
            yield return new WaitForSeconds(1f);
            // The turn: Thunderclap beside the passives.
            StormwingPowers.FillForTest(legend); LegendCharge.Fill(p, legend, 999);
            yield return new WaitForSeconds(0.3f);
            before = LegendHold.LoosedCount;
            // A blocked hit with the charge full.
            PilotLegendControls.BlockHold = true;
            yield return new WaitForSeconds(0.5f);
            // Unlike the passive hits, this hit leaves the dodgeable flag unset.
            var block = new HitData();
            block.m_damage.m_blunt = 5f; block.m_blockable = true;
            block.m_hitType = HitData.HitType.EnemyHit;
            block.m_point = p.GetCenterPoint();
            block.m_dir = (p.GetCenterPoint() - foe.GetCenterPoint()).normalized;
            block.SetAttacker(foe);
            p.Damage(block);
            yield return new WaitForSeconds(0.4f);
            yield return PilotSoak.Vista("mey_power_thunderclap", Vector3.zero, 60f, 7f, 2f, c, p.transform, 1.1f);
            PilotLegendControls.BlockHold = false;
            c.Put("full_loosed", LegendHold.LoosedCount - before);
            // The same key as in Powers, but recorded under this check, so the two values do not
            // collide.
            c.Put("foe_hurt", 1000000f - foe.GetHealth());
            PilotDev5.Kill(foe, p);
            if (two != null) PilotDev5.Kill(two, p);
            yield return new WaitForSeconds(1f);
        }
    }
}
