/*
 * An in-game test suite for the CysaRa cape, registered with TestPilot under the key in S and run
 * as eight ordered checks against the local player. They cover the cape's data compared with the
 * deer hide cape, the one-time gift on spawn and across a save and load, no return after removal,
 * going to the bag when a cape is already worn, the skill boost and tooltip, and comparison
 * screenshots. Built stores the two settings' earlier values in static fields and Restore writes
 * them back, so Built must run before Restore. Strip resets the player's gear between checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotMpCape
    {
        private const string S = "mpcape";
        /// <summary>
        /// Chest and legs put on under the cape in Looks, so both sets of shots show the same body.
        /// </summary>
        private static readonly string[] Outfit = { "ArmorLeatherChest", "ArmorLeatherLegs" };
        /// <summary>
        /// Setting values from before Built changed them; -1 in _boostWas means the entry was
        /// missing or Built never ran, and Restore then leaves the boost alone.
        /// </summary>
        private static bool _wasOn;
        private static int _boostWas = -1;

        /// <summary>
        /// Assigning by key means a second call replaces the suite rather than adding another.
        /// </summary>
        internal static void Register() { TestPilot.Suites[S] = All; }

        /// <summary>
        /// Invariant culture with four decimals, so 1.05f always prints as "1.0500" with a dot,
        /// whatever the machine's locale.
        /// </summary>
        private static string F(float v) { return v.ToString("0.0000", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Null when the setting holder is null or its Entry is not a ConfigEntry&lt;bool&gt;;
        /// callers check for null before touching Value.
        /// </summary>
        private static ConfigEntry<bool> GiftEntry { get { return MidgardCape.GiveOnFirstLogin == null ? null : MidgardCape.GiveOnFirstLogin.Entry as ConfigEntry<bool>; } }
        private static ConfigEntry<int> BoostEntry { get { return MidgardCape.SkillBoost == null ? null : MidgardCape.SkillBoost.Entry as ConfigEntry<int>; } }

        /// <summary>
        /// Order matters: Relog and Gone rely on the given mark that Fresh leaves set, and Restore
        /// relies on the values Built captured.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            yield return t.Run(S, "the cape is built on the deer hide cape", c => Built(c), 30f);
            yield return t.Run(S, "a fresh character gets one cape, worn", c => Fresh(c), 60f);
            yield return t.Run(S, "a relog does not give a second", c => Relog(c), 60f);
            yield return t.Run(S, "dropped or sold, it does not come back", c => Gone(c), 60f);
            yield return t.Run(S, "a cape already on means the gift waits in the bag", c => Bagged(c), 60f);
            yield return t.Run(S, "wearing it raises skills a little faster", c => Boost(c), 60f);
            yield return t.Run(S, "worn at golden hour, back and side", c => Looks(c), 180f);
            yield return t.Run(S, "settings put back", c => Restore(c), 20f);
        }

        /// <summary>
        /// Removes this mod's capes and every shoulder-slot item, linen and deer hide included, but
        /// keeps other gear in the bag. Matches are collected first so the removal does not change
        /// the collection while it is being enumerated.
        /// </summary>
        private static void Strip(Player p)
        {
            p.UnequipAllItems();
            Inventory inv = p.GetInventory();
            var drop = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (MidgardCape.IsCape(it) || (it.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)) drop.Add(it);
            }
            foreach (ItemDrop.ItemData it in drop) inv.RemoveItem(it);
        }

        private static IEnumerator Built(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Recorded before any setting is touched, so the report shows the state the character
            // spawned in.
            c.Put("given_at_spawn", MidgardCape.Given(p));
            c.Put("capes_at_spawn", MidgardCape.Count(p));

            ConfigEntry<bool> gift = GiftEntry;
            _wasOn = gift != null && gift.Value;
            // Switched on only when off; _wasOn keeps the earlier value for Restore.
            if (gift != null && !gift.Value)
            {
                gift.Value = true;
                c.Note("switched Give the CysaRa cape on first login on for the run");
            }
            ConfigEntry<int> boost = BoostEntry;
            _boostWas = boost != null ? boost.Value : -1;
            // A boost of zero would make the Boost check compare equal gains, so it is raised for
            // the run and restored later.
            if (boost != null && boost.Value <= 0)
            {
                boost.Value = 5;
                c.Note("set CysaRa cape skill boost to 5 for the run, it starts at 0");
            }
            yield return new WaitForSeconds(0.5f);

            GameObject mine = ObjectDB.instance.GetItemPrefab("MP_CapeCysaRa");
            GameObject vanilla = ObjectDB.instance.GetItemPrefab("CapeDeerHide");
            // The second Expect is only evaluated if the first passes, and yield break ends the
            // check before the GetComponent calls below could hit a null prefab.
            if (!c.Expect(mine != null, "no MP_CapeCysaRa in ObjectDB") || !c.Expect(vanilla != null, "no CapeDeerHide")) yield break;
            ItemDrop.ItemData.SharedData s = mine.GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.ItemData.SharedData v = vanilla.GetComponent<ItemDrop>().m_itemData.m_shared;

            c.Put("name", Localization.instance.Localize(s.m_name));
            c.Put("vanilla_name", Localization.instance.Localize(v.m_name));
            c.Put("armour", s.m_armor);
            c.Put("vanilla_armour", v.m_armor);
            c.Put("max_quality", s.m_maxQuality);
            c.Put("painted", MidgardCape.Painted);
            // Falls back to "none" when the icon array is null, empty or has no first sprite.
            c.Put("icon", s.m_icons != null && s.m_icons.Length != 0 && s.m_icons[0] != null ? s.m_icons[0].name : "none");
            c.Put("gift_setting", MidgardCape.GiftOn);
            c.Put("boost_setting", MidgardCape.SkillBoost != null ? MidgardCape.SkillBoost.Value : -1);

            // Two references to one SharedData would mean any change to the cape also changes the
            // deer hide cape.
            c.Expect(!ReferenceEquals(s, v), "the cape shares its data with the game's deer hide cape");
            c.Expect(v.m_name == "$item_cape_deerhide", "the game's deer hide cape was renamed");
            c.Expect(Mathf.Approximately(s.m_armor, v.m_armor), "the armour differs from the deer hide cape");
            c.Expect(s.m_maxQuality == 1, "the cape can be upgraded");
            c.Expect(MidgardCape.Painted, "the cloth picture did not load");
            c.Expect(MidgardCape.Effect != null, "no learning boost effect");
            c.Expect(MidgardCape.GiftOn, "the gift setting is off");
        }

        private static IEnumerator Fresh(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            c.Put("swimming", p.IsSwimming() && !p.IsOnGround());
            c.Expect(!p.IsSwimming() || p.IsOnGround(), "the tester is swimming, and the game puts no gear on in the water");

            // Stripping and removing the mark make the character look like one that has never been
            // gifted, so the OnSpawned call below goes through the gift path.
            Strip(p);
            p.m_customData.Remove("mp_cape_given");
            yield return new WaitForSeconds(0.5f);
            c.Expect(!MidgardCape.Given(p), "the given mark is still there after clearing it");

            p.OnSpawned(false);
            yield return new WaitForSeconds(1.0f);

            int n = MidgardCape.Count(p);
            ItemDrop.ItemData worn = MidgardCape.Worn(p);
            c.Put("count", n);
            c.Put("worn", worn != null && MidgardCape.IsCape(worn));
            c.Put("marked", MidgardCape.Given(p));
            c.Expect(n == 1, "expected one cape, found " + n);
            c.Expect(worn != null && MidgardCape.IsCape(worn), "the cape was not put on an empty cape slot");
            c.Expect(MidgardCape.Given(p), "the character was not marked as given");

            // A second spawn without clearing the mark must leave the count at one.
            p.OnSpawned(false);
            yield return new WaitForSeconds(0.5f);
            c.Put("count_after_respawn", MidgardCape.Count(p));
            c.Expect(MidgardCape.Count(p) == 1, "a respawn gave another cape");
        }

        private static IEnumerator Relog(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // Writes the character into the profile and saves it, so the load below reads back
            // what was saved, including the given mark.
            profile.SavePlayerData(p);
            Game.instance.SavePlayerProfile(true, false);
            yield return new WaitForSeconds(1.5f);

            // The known-stations dictionary is reached through Traverse and emptied before the
            // load; a null field is left alone.
            Traverse t = Traverse.Create(p);
            Dictionary<string, int> stations = t.Field("m_knownStations").GetValue<Dictionary<string, int>>();
            if (stations != null) stations.Clear();

            profile.LoadPlayerData(p);
            yield return new WaitForSeconds(0.5f);
            c.Put("marked_after_load", MidgardCape.Given(p));
            c.Put("count_after_load", MidgardCape.Count(p));

            p.OnSpawned(false);
            yield return new WaitForSeconds(1.0f);

            int n = MidgardCape.Count(p);
            c.Put("count_after_spawn", n);
            c.Expect(MidgardCape.Given(p), "the given mark did not survive saving and loading the character");
            c.Expect(n == 1, "expected one cape after the relog, found " + n);
        }

        /// <summary>
        /// The mark from earlier checks is still set, so after stripping neither the spawn nor a
        /// direct Give should bring a cape back; Give must return 0 here.
        /// </summary>
        private static IEnumerator Gone(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Strip(p);
            yield return new WaitForSeconds(0.5f);

            p.OnSpawned(false);
            yield return new WaitForSeconds(1.0f);

            int gave = MidgardCape.Give(p);
            c.Put("count", MidgardCape.Count(p));
            c.Put("give_again", gave);
            c.Expect(MidgardCape.Count(p) == 0, "a cape came back after it was gone");
            c.Expect(gave == 0, "the gift ran a second time");
        }

        private static IEnumerator Bagged(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Strip(p);
            // Clearing the mark makes the gift due again while the linen cape holds the shoulder
            // slot.
            p.m_customData.Remove("mp_cape_given");

            ItemDrop.ItemData linen = PilotKit.Give("CapeLinen", 1, 1);
            // Equip is attempted only when the linen cape was actually given; Expect returns the
            // tested condition.
            if (c.Expect(linen != null, "could not give CapeLinen")) p.EquipItem(linen);
            yield return new WaitForSeconds(0.5f);

            // A result of 1 is what this check counts as the cape going to the bag instead of the
            // slot.
            int result = MidgardCape.Give(p);
            yield return new WaitForSeconds(0.5f);

            ItemDrop.ItemData worn = MidgardCape.Worn(p);
            c.Put("result", result);
            c.Put("worn", worn != null && worn.m_dropPrefab != null ? worn.m_dropPrefab.name : "none");
            c.Put("count", MidgardCape.Count(p));
            c.Expect(result == 1, "expected the cape to go to the bag, got " + result);
            c.Expect(worn == linen, "the cape already worn was swapped off");
            c.Expect(MidgardCape.Count(p) == 1, "expected one CysaRa cape in the bag");
        }

        /// <summary>
        /// Measures how much one 0.25 raise adds to the swords accumulator. Resetting the skill
        /// first puts both calls at the same level, so bare and worn results compare directly. The
        /// skill and its accumulator are reached by reflection through Traverse. If the cape cannot
        /// be given, nothing is equipped and the result equals a bare gain.
        /// </summary>
        private static float Gain(Player p, bool wearing)
        {
            Strip(p);
            if (wearing) { ItemDrop.ItemData it = PilotKit.Give("MP_CapeCysaRa", 1, 1); if (it != null) p.EquipItem(it); }
            Skills sk = p.GetSkills();
            sk.CheatResetSkill("swords");
            Skills.Skill sword = Traverse.Create(sk).Method("GetSkill", Skills.SkillType.Swords).GetValue() as Skills.Skill;
            Traverse acc = Traverse.Create(sword).Field("m_accumulator");
            float before = acc.GetValue<float>();
            p.RaiseSkill(Skills.SkillType.Swords, 0.25f);
            return acc.GetValue<float>() - before;
        }

        private static IEnumerator Boost(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            float bare = Gain(p, false);
            yield return new WaitForSeconds(0.3f);
            float worn = Gain(p, true);
            yield return new WaitForSeconds(0.3f);

            float mult = 1f;
            // Bows is used, not Swords, to show the multiplier reaches a skill that was not
            // raised. Starting at 1 leaves the multiplier itself in mult.
            p.GetSEMan().ModifyRaiseSkill(Skills.SkillType.Bows, ref mult);
            // The status effect is looked up by the stable hash of its name.
            bool inEffect = p.GetSEMan().HaveStatusEffect("MP_SE_CapeCysaRa".GetStableHashCode());
            ItemDrop.ItemData it = MidgardCape.Worn(p);
            string tip = it != null ? Localization.instance.Localize(it.GetTooltip()) : "";
            // With Boost at 0.05, want is 1.05; a bare gain of 0.2 and a worn gain of 0.21 give a
            // ratio of 1.05 and pass.
            float want = 1f + MidgardCape.Boost;

            c.Put("gain_bare", F(bare));
            c.Put("gain_worn", F(worn));
            c.Put("ratio", bare > 0f ? F(worn / bare) : "n/a");
            c.Put("multiplier_bows", F(mult));
            c.Put("effect_on", inEffect);
            c.Put("tooltip", tip.Replace("\n", " / "));

            c.Expect(inEffect, "the learning boost is not on while the cape is worn");
            c.Expect(Mathf.Abs(mult - want) < 0.001f, "every skill should rise x" + F(want) + ", got x" + F(mult));
            // A bare gain of zero would make the ratio a division by zero, so only the multiplier
            // check above counts then.
            if (bare > 0f) c.Expect(Mathf.Abs(worn / bare - want) < 0.01f, "swords rose x" + F(worn / bare) + " with the cape, expected x" + F(want));
            else c.Skip("swords did not rise at all here, so only the multiplier was checked");
            // Boost 0.05 becomes 5, so the tooltip must contain "5%".
            string pct = Mathf.RoundToInt(MidgardCape.Boost * 100f).ToString(CultureInfo.InvariantCulture) + "%";
            c.Expect(tip.Contains(pct), "the tooltip does not show " + pct);

            // With the cape off, the multiplier must fall back to exactly 1; swords is reset at
            // the end so later checks start clean.
            Strip(p);
            yield return new WaitForSeconds(0.3f);
            float after = 1f;
            p.GetSEMan().ModifyRaiseSkill(Skills.SkillType.Bows, ref after);
            c.Put("multiplier_after_taking_off", F(after));
            c.Expect(Mathf.Approximately(after, 1f), "the boost stayed after taking the cape off");
            p.GetSkills().CheatResetSkill("swords");
        }

        /// <summary>
        /// Leather pieces already in the bag are reused, since Strip keeps them, and only missing
        /// ones are given. After equipping the cape it waits 1.5 seconds, then polls every 0.5
        /// seconds for up to 10 seconds for a MagicaCloth component, then waits 3 more seconds. A
        /// cape without cloth just spends the full 10 seconds.
        /// </summary>
        private static IEnumerator Dress(Player p, string cape)
        {
            Strip(p);
            foreach (string name in Outfit)
            {
                bool have = false;
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                {
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name == name) { p.EquipItem(it); have = true; break; }
                }
                if (!have) { ItemDrop.ItemData worn = PilotKit.Give(name, 1, 1); if (worn != null) p.EquipItem(worn); }
            }
            ItemDrop.ItemData c = PilotKit.Give(cape, 1, 1);
            if (c != null) p.EquipItem(c);
            yield return new WaitForSeconds(1.5f);
            for (float w = 0f; w < 10f && p.GetComponentInChildren<MagicaCloth2.MagicaCloth>() == null; w += 0.5f) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(3.0f);
        }

        /// <summary>
        /// The camera rig is disabled so it does not move the camera while it is placed by hand,
        /// and the HUD is hidden; both are restored after the loop.
        /// </summary>
        private static IEnumerator Shots(string tag, TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            GameCamera cameraRig = GameCamera.instance;
            Camera eye = cameraRig != null ? cameraRig.GetComponent<Camera>() : Camera.main;
            if (cameraRig != null) cameraRig.enabled = false;
            if (Hud.instance != null && Hud.instance.gameObject != null) Hud.instance.gameObject.SetActive(false);

            Vector3 back = -p.transform.forward;
            Vector3 side = p.transform.right;
            // The quarter view mixes back and side at 0.8 weight before normalising.
            Vector3[] dirs = { back, side, (back + side * 0.8f).normalized };
            string[] names = { "back", "side", "quarter" };
            float[] reach = { 2.1f, 2.6f, 2.4f };

            for (int i = 0; i < dirs.Length; i++)
            {
                Vector3 d = dirs[i];
                // Dropping the vertical part keeps each view level even if the player is tilted;
                // the camera sits 0.35 above a point 1.15 above the feet and looks at it.
                d.y = 0f;
                d.Normalize();
                Vector3 centre = p.transform.position + Vector3.up * 1.15f;
                eye.transform.position = centre + d * reach[i] + Vector3.up * 0.35f;
                eye.transform.LookAt(centre);
                yield return new WaitForSeconds(0.8f);
                yield return PilotDev5.Shot(tag + "_" + names[i], c);
            }

            if (Hud.instance != null && Hud.instance.gameObject != null) Hud.instance.gameObject.SetActive(true);
            if (cameraRig != null) cameraRig.enabled = true;
        }

        private static IEnumerator Looks(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Fixes the time of day and the wind and stops movement, so both capes are shot under
            // the same light and cloth motion.
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.58f; }
            EnvMan.instance?.SetDebugWind(0f, 0.15f);
            p.SetMoveDir(Vector3.zero);
            yield return new WaitForSeconds(2.0f);

            yield return Dress(p, "MP_CapeCysaRa");
            ItemDrop.ItemData worn = MidgardCape.Worn(p);
            c.Put("worn", worn != null && worn.m_dropPrefab != null ? worn.m_dropPrefab.name : "none");
            c.Put("cloth", p.GetComponentInChildren<MagicaCloth2.MagicaCloth>() != null);
            c.Expect(worn != null && MidgardCape.IsCape(worn), "the CysaRa cape is not on");
            yield return Shots("mpcape_mp", c);

            // The deer hide cape follows in the same outfit and angles, giving a matching set for
            // side-by-side comparison.
            yield return Dress(p, "CapeDeerHide");
            yield return Shots("mpcape_vanilla", c);

            Strip(p);
        }

        /// <summary>
        /// Each setting is written only when it differs from the saved value; the boost is skipped
        /// when _boostWas is negative. The fixed time of day is turned off here as well.
        /// </summary>
        private static IEnumerator Restore(TestPilot.Check c)
        {
            ConfigEntry<bool> gift = GiftEntry;
            if (gift != null && gift.Value != _wasOn) gift.Value = _wasOn;
            ConfigEntry<int> boost = BoostEntry;
            if (boost != null && _boostWas >= 0 && boost.Value != _boostWas) boost.Value = _boostWas;
            c.Put("boost_setting", boost != null ? boost.Value : -1);
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
            c.Put("gift_setting", gift != null && gift.Value);
            yield return new WaitForSeconds(0.2f);
        }
    }
}
