/*
 * Registers an in-game test suite for the "Spears thrust forward" combat setting. All reads the
 * current values of that setting and of "Two handed weapons in one hand", runs five checks in a
 * fixed order through TestPilot.Run, then writes the saved values back, using false for any that
 * could not be read. The checks share the live config, the local player's equipment and
 * SpearsForward's static state, so the order matters. Data switches the setting on, InHand relies
 * on it still being on, WithTwoHands expects the spears to stay turned, and OffAgain switches it
 * off, on and off again.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotSpears1116
    {
        private const string S = "spears1116";
        private const string Combat = "4 - Combat";
        private const string TwoHands = "Two handed weapons in one hand";
        /// <summary>
        /// Point on SpearsForward.ThrustTime at which InHand counts the thrust as having landed.
        /// The first frame that reaches it fixes the hit time.
        /// </summary>
        private const float HitAt = 0.6100000135f;
        /// <summary>
        /// May be null, so Hold checks it before calling through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        /// <summary>
        /// One list reused by every ClipNames call. Each call clears it first, so it only ever
        /// holds the clips from the latest call.
        /// </summary>
        private static readonly List<AnimatorClipInfo> Clips = new System.Collections.Generic.List<UnityEngine.AnimatorClipInfo>();
        internal static void Register()
        {
            // Keyed by the suite name, so registering again replaces the earlier entry rather than
            // adding a second one.
            TestPilot.Suites[S] = All;
        }
        private static IEnumerator All(TestPilot t)
        {
            // Both values are read before any check changes them so the last lines can restore
            // them. A null read is restored as false.
            object spears = PilotKit.CfgGet(Combat, "Spears thrust forward");
            object twoHands = PilotKit.CfgGet(Combat, TwoHands);
            yield return t.Run(S, "the setting starts off and spears keep the game's overhead stab", (c) => StartsOff(c, spears), 30f);
            yield return t.Run(S, "on, spears thrust ahead at atgeir reach and the harpoon stays as it is", (c) => Data(c), 30f);
            yield return t.Run(S, "a spear in the hand points ahead, thrusts, and turns back for the throw", (c) => InHand(c), 60f);
            yield return t.Run(S, "atgeirs in one hand still copy the game's spear stab", (c) => WithTwoHands(c), 30f);
            yield return t.Run(S, "off again, spears and the hand are the game's own", (c) => OffAgain(c), 30f);
            PilotKit.Cfg(Combat, TwoHands, twoHands ?? false);
            PilotKit.Cfg(Combat, "Spears thrust forward", spears ?? false);
        }
        private static ItemDrop.ItemData.SharedData Shared(string prefab)
        {
            GameObject obj = PilotKit.Prefab(prefab);
            // Uses Unity's overloaded null test, which also treats a destroyed object as missing.
            if (!((Object)obj != (Object)null))
            {
                return null;
            }
            // Gives null when the prefab has no ItemDrop or its item data is absent, so callers
            // only need one null check.
            return obj.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        }
        private static IEnumerator Set(bool on)
        {
            PilotKit.Cfg(Combat, "Spears thrust forward", on);
            // Polls every 0.25 seconds until SpearsForward.On matches the request, for at most 20
            // polls (about 5 seconds). A timeout is not reported here; the checks that follow
            // catch it. The extra half second runs in every case.
            for (float waited = 0f; waited < 5f && SpearsForward.On != on; waited += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(0.5f);
        }
        private static SpearHold Hold(Player p)
        {
            VisEquipment visEquipment = ((Component)p).GetComponent<VisEquipment>();
            // Null when the player has no VisEquipment or the field reference could not be made.
            GameObject gameObject = ((!((Object)visEquipment != (Object)null) || RightInstance == null) ? ((GameObject)null) : RightInstance(visEquipment));
            if (!((Object)gameObject != (Object)null))
            {
                return null;
            }
            return gameObject.GetComponent<SpearHold>();
        }
        /// <summary>
        /// Joins the names of the clips playing on animator layer 0 with "+", for example two clips
        /// during a blend. Gives an empty string when the animator is null or nothing is playing.
        /// </summary>
        private static string ClipNames(Animator animator)
        {
            Clips.Clear();
            if ((Object)animator != (Object)null)
            {
                animator.GetCurrentAnimatorClipInfo(0, Clips);
            }
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            foreach (AnimatorClipInfo clip in Clips)
            {
                if ((Object)clip.clip != (Object)null)
                {
                    list.Add(((Object)clip.clip).name);
                }
            }
            return string.Join("+", list.ToArray());
        }
        private static IEnumerator StartsOff(TestPilot.Check c, object start)
        {
            c.Put("setting_now", start);
            // Passes only for a real bool false; a null or non-bool value fails.
            c.Expect(start is bool && !(bool)start, "Spears thrust forward did not start off");
            // The setting is forced off even if it started on, so the rest of this check has a
            // known state.
            yield return Set(false);
            ItemDrop.ItemData.SharedData sharedData = Shared("SpearBronze");
            c.Expect(sharedData != null && sharedData.m_attack.m_attackAnimation == "spear_poke", "the bronze spear lost the game's stab with the setting off: " + ((sharedData != null) ? sharedData.m_attack?.m_attackAnimation : null));
            c.Put("changed_off", SpearsForward.Count);
            // A count of zero shows the setting-off path left every spear alone.
            c.Expect(SpearsForward.Count == 0, "spears were changed with the setting off");
        }
        private static IEnumerator Data(TestPilot.Check c)
        {
            yield return Set(true);
            c.Put("changed_on", SpearsForward.Count);
            c.Expect(SpearsForward.Count >= 5, "fewer than five spears were turned");
            string[] array = new string[5] { "SpearFlint", "SpearBronze", "SpearElderbark", "SpearWolfFang", "SpearCarapace" };
            // A prefab that cannot be found is recorded as "missing" and its checks are skipped
            // rather than failed.
            foreach (string text in array)
            {
                ItemDrop.ItemData.SharedData sharedData = Shared(text);
                if (sharedData == null)
                {
                    c.Put(text, "missing");
                    continue;
                }
                Attack attack = sharedData.m_attack;
                c.Put(text, attack.m_attackAnimation + " reach " + PilotKit.F(attack.m_attackRange) + " height " + PilotKit.F(attack.m_attackHeight));
                // Approximately allows for float rounding in the stored reach of 3.2.
                c.Expect(attack.m_attackAnimation == "sword_secondary" && Mathf.Approximately(attack.m_attackRange, 3.2f), text + " does not thrust ahead");
                // The stab kept by SpearsForward.Original must still be the game's own, so that
                // turning the setting off can restore it.
                c.Expect(SpearsForward.Original(sharedData).m_attackAnimation == "spear_poke", text + " lost its original stab");
                c.Expect(sharedData.m_secondaryAttack != null && sharedData.m_secondaryAttack.m_attackAnimation != "sword_secondary", text + " lost its throw");
            }
            ItemDrop.ItemData.SharedData sharedData2 = Shared("SpearChitin");
            // The chitin spear is checked only when its prefab exists, and it must keep its own
            // animation.
            if (sharedData2 != null)
            {
                c.Put("SpearChitin", sharedData2.m_attack.m_attackAnimation);
                c.Expect(sharedData2.m_attack.m_attackAnimation != "sword_secondary", "the harpoon was turned");
            }
        }
        private static IEnumerator InHand(TestPilot.Check c)
        {
            Player player = PilotKit.Me;
            ItemDrop.ItemData itemData = PilotKit.Give("SpearBronze", 1, 1);
            c.Expect(itemData != null && ((Humanoid)player).EquipItem(itemData, true), "could not equip the bronze spear");
            yield return new WaitForSeconds(1f);
            SpearHold spearHold = Hold(player);
            c.Expect((Object)spearHold != (Object)null, "the spear in the hand has no forward hold");
            c.Put("ahead_idle", (Object)spearHold != (Object)null && spearHold.Ahead);
            c.Expect((Object)spearHold != (Object)null && spearHold.Ahead, "the spear does not point ahead while idle");
            if ((Object)spearHold != (Object)null)
            {
                c.Put("local_rotation", ((Component)spearHold).transform.localEulerAngles.ToString());
            }
            Animator animator = ((Component)player).GetComponentInChildren<Animator>();
            yield return new WaitForSeconds(0.5f);
            // Timing starts just before the attack request, so hit and free are measured from the
            // moment of the request.
            float started = Time.time;
            ((Character)player).StartAttack(null, secondaryAttack: false);
            bool thrust = false;
            float hit = -1f;
            float free = -1f;
            float windUp = 0f;
            HashSet<string> seen = new HashSet<string>();
            float w = 0f;
            // w adds each frame's delta after the yield, so sampling covers about two seconds of
            // frames.
            while (w < 2f)
            {
                string text = ClipNames(animator);
                seen.Add(text);
                if (text.Contains("Sword-Attack-R4"))
                {
                    thrust = true;
                }
                float thrustTime = SpearsForward.ThrustTime(animator);
                // Only the highest animator speed seen early in the thrust is kept. It is recorded
                // but not checked.
                if (thrustTime >= 0f && thrustTime < 0.3f && (Object)animator != (Object)null)
                {
                    windUp = Mathf.Max(windUp, animator.speed);
                }
                // Set once. For example, a thrust time reaching 0.61 at 0.55 seconds gives hit =
                // 0.55, inside the 0.4 to 0.75 window checked below.
                if (hit < 0f && thrustTime >= HitAt)
                {
                    hit = Time.time - started;
                }
                // Free is only looked for after the hit, so an InAttack that is false before the
                // attack begins cannot count.
                if (hit >= 0f && free < 0f && !((Character)player).InAttack())
                {
                    free = Time.time - started;
                }
                yield return null;
                w += Time.deltaTime;
            }
            c.Put("primary_clips", string.Join(", ", new List<string>(seen).ToArray()));
            c.Expect(thrust, "the primary attack did not play the thrust");
            c.Put("wind_up_speed", PilotKit.F(windUp));
            c.Put("hit_seconds", PilotKit.F(hit));
            c.Put("free_seconds", PilotKit.F(free));
            c.Put("spear_lift", PilotKit.F(SpearsForward.Lift(player)));
            // A hit of -1, meaning the hit point was never reached, fails here.
            c.Expect(hit > 0.4f && hit < 0.75f, "the thrust did not land between 0.4 and 0.75 seconds, it took " + PilotKit.F(hit));
            c.Expect(free > 0f && free < 1.6f, "the thrust held the player longer than 1.6 seconds, " + PilotKit.F(free));
            // The pause lets the primary attack finish before the throw is started.
            yield return new WaitForSeconds(1f);
            bool throwing = false;
            bool turnedBack = false;
            seen.Clear();
            ((Character)player).StartAttack(null, secondaryAttack: true);
            w = 0f;
            while (w < 2f)
            {
                string text2 = ClipNames(animator);
                seen.Add(text2);
                // Read again each frame because the right-hand instance can be replaced during the
                // throw.
                SpearHold spearHold2 = Hold(player);
                if (text2.Contains("throw_spear"))
                {
                    throwing = true;
                    // Counts only frames that are playing the throw clip while a hold exists and
                    // is not pointing ahead. A missing hold does not count.
                    if ((Object)spearHold2 != (Object)null && !spearHold2.Ahead)
                    {
                        turnedBack = true;
                    }
                }
                yield return null;
                w += Time.deltaTime;
            }
            c.Put("secondary_clips", string.Join(", ", new List<string>(seen).ToArray()));
            c.Expect(throwing, "the secondary attack did not throw");
            c.Expect(turnedBack, "the spear did not turn back for the throw");
            yield return new WaitForSeconds(1f);
            // Unequips only when the current weapon uses the spear skill, so a different weapon is
            // left in the hand.
            if (((Humanoid)player).GetCurrentWeapon() != null && ((Humanoid)player).GetCurrentWeapon().m_shared.m_skillType == Skills.SkillType.Spears)
            {
                ((Humanoid)player).UnequipItem(((Humanoid)player).GetCurrentWeapon(), true);
            }
        }
        /// <summary>
        /// Switches the two-handed option on, expects the bronze atgeir to keep the game's
        /// spear_poke and the spear count to stay at five or more, then switches it back off. All
        /// restores the player's own value at the end.
        /// </summary>
        private static IEnumerator WithTwoHands(TestPilot.Check c)
        {
            PilotKit.Cfg(Combat, TwoHands, true);
            yield return new WaitForSeconds(1f);
            ItemDrop.ItemData.SharedData sharedData = Shared("AtgeirBronze");
            c.Put("atgeir", (sharedData != null) ? sharedData.m_attack?.m_attackAnimation : null);
            c.Expect(sharedData != null && sharedData.m_attack.m_attackAnimation == "spear_poke", "a one handed atgeir took the thrust instead of the spear stab");
            c.Expect(SpearsForward.Count >= 5, "spears lost the thrust when Two handed weapons in one hand changed");
            PilotKit.Cfg(Combat, TwoHands, false);
            yield return new WaitForSeconds(1f);
        }
        /// <summary>
        /// After switching off, the bronze spear must have its stab back and a freshly equipped
        /// flint spear must not point ahead. Switching on again must turn that same held spear
        /// without equipping it again.
        /// </summary>
        private static IEnumerator OffAgain(TestPilot.Check c)
        {
            yield return Set(false);
            ItemDrop.ItemData.SharedData sharedData = Shared("SpearBronze");
            c.Put("bronze_off", (sharedData != null) ? sharedData.m_attack?.m_attackAnimation : null);
            c.Expect(sharedData != null && sharedData.m_attack.m_attackAnimation == "spear_poke", "the bronze spear did not get the game's stab back");
            Player player = PilotKit.Me;
            ItemDrop.ItemData itemData = PilotKit.Give("SpearFlint", 1, 1);
            c.Expect(itemData != null && ((Humanoid)player).EquipItem(itemData, true), "could not equip the flint spear");
            yield return new WaitForSeconds(1f);
            SpearHold spearHold = Hold(player);
            c.Put("ahead_off", (Object)spearHold != (Object)null && spearHold.Ahead);
            // A hand with no SpearHold at all also counts as not pointing ahead.
            c.Expect((Object)spearHold == (Object)null || !spearHold.Ahead, "the spear still points ahead with the setting off");
            yield return Set(true);
            spearHold = Hold(player);
            c.Put("ahead_back_on", (Object)spearHold != (Object)null && spearHold.Ahead);
            c.Expect((Object)spearHold != (Object)null && spearHold.Ahead, "turning it on again did not turn the held spear");
            // The setting is left off before the flint spear is unequipped and removed from the
            // inventory.
            yield return Set(false);
            ((Humanoid)player).UnequipItem(itemData, true);
            ((Humanoid)player).GetInventory().RemoveItem(itemData);
        }
    }
}
