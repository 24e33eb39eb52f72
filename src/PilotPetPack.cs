// Pilot suite "petpack": a tamed wolf is fitted with a pack carrier and takes a pack; a wild one does not.
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotPetPack
    {
        const string S = "petpack";

        /// <summary>
        /// Puts the suite under the key "petpack" in TestPilot.Suites, so a later registration
        /// under the same key replaces it.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Holds every wolf that Wolf spawns, across both tests, so Suite can remove them all at
        /// the end; a wolf is added here even when its test stops early.
        /// </summary>
        static readonly List<GameObject> Made = new List<GameObject>();

        static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "a tamed wolf takes a pack", c => Tamed(c), 30f);
            yield return t.Run(S, "a wild wolf takes no pack", c => Wild(c), 30f);

            // Removal waits until both tests have run, so the first wolf is still standing while
            // the second test runs.
            foreach (GameObject go in Made) PilotKit.Remove(go);
            Made.Clear();
            PilotKit.ClearBag();
        }

        /// <summary>
        /// A level 1 wolf a few metres ahead, with its AI off so it stays where the pack is put
        /// on. Tamed through the game's own Tame when asked, skipping the feeding.
        /// </summary>
        static Tameable Wolf(float side, bool tamed)
        {
            // Spawns the wolf 4 m ahead and shifted sideways by side, which is -1.5 for the tamed
            // wolf and 1.5 for the wild one, so the two stand apart.
            GameObject go = PilotKit.Spawn("Wolf", PilotKit.Ahead(4f, side), 1);
            // A failed spawn returns null, which each test reports as "no wolf".
            if (go == null) return null;
            Made.Add(go);
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            Tameable tame = go.GetComponent<Tameable>();
            // Calls Tameable's Tame by name through Harmony's Traverse, which reaches the method
            // whatever its access; a wild wolf comes back with no Tame call.
            if (tame != null && tamed) Traverse.Create(tame).Method("Tame").GetValue();
            return tame;
        }

        static IEnumerator Tamed(TestPilot.Check c)
        {
            Tameable tame = Wolf(-1.5f, true);
            // The wolf is only read after five frames, and the null check also waits until then.
            yield return PilotKit.Frames(5);
            if (!c.Expect(tame != null, "no wolf")) yield break;

            PetPack pack = PetPacks.Of(tame);
            c.Put("fitted", pack != null);
            c.Put("tamed", tame.IsTamed());
            if (!c.Expect(pack != null, "the tamed wolf was not fitted for a pack")) yield break;
            c.Put("slots", pack.Slots());
            // Eight slots is the 4 by 2 named in the message; the actual count is recorded under
            // "slots" first, so a wrong size still shows its number.
            c.Expect(pack.Slots() == 8, "a wolf's pack holds " + pack.Slots() + " slots, want 4 by 2");
            c.Expect(!pack.Worn(), "the wolf wears a pack before it was given one");

            // Fitting and slot count are checked even with the feature off; only the wearing part
            // is skipped.
            if (!PetPacks.On)
            {
                c.Skip("pet packs are switched off in this world");
                yield break;
            }

            ItemDrop.ItemData item = PilotKit.Give(PetPacks.Name, 1, 1);
            if (!c.Expect(item != null, "could not give " + PetPacks.Name)) yield break;
            // Wear's answer is only recorded; the test passes or fails on the worn flag and the
            // bag.
            bool took = PetPacks.Wear(tame, PilotKit.Me, item);
            // The worn flag goes through the owner's RPC, so it is read a moment later.
            yield return new WaitForSeconds(1f);

            c.Put("wear_answered", took);
            c.Put("worn", pack.Worn());
            c.Put("pack_left_in_bag", PilotKit.Bag.ContainsItem(item));
            c.Expect(pack.Worn(), "the tamed wolf did not put the pack on");
            c.Expect(!PilotKit.Bag.ContainsItem(item), "the pack stayed in the bag after it was put on");
            // An empty pack goes through any portal.
            c.Expect(!PetPacks.HeldAtPortal(tame, 0, false), "an empty pack is held at the portal");
        }

        static IEnumerator Wild(TestPilot.Check c)
        {
            Tameable tame = Wolf(1.5f, false);
            yield return PilotKit.Frames(5);
            if (!c.Expect(tame != null, "no wolf")) yield break;

            PetPack pack = PetPacks.Of(tame);
            if (!c.Expect(pack != null, "the wild wolf was not fitted for a pack")) yield break;

            ItemDrop.ItemData item = PilotKit.Give(PetPacks.Name, 1, 1);
            if (!c.Expect(item != null, "could not give " + PetPacks.Name)) yield break;
            // Wear's answer is ignored here; the wild case is judged only by the flag and the bag.
            PetPacks.Wear(tame, PilotKit.Me, item);
            yield return new WaitForSeconds(1f);

            c.Put("tamed", tame.IsTamed());
            c.Put("worn", pack.Worn());
            c.Put("pack_left_in_bag", PilotKit.Bag.ContainsItem(item));
            c.Expect(!pack.Worn(), "a wild wolf put the pack on");
            c.Expect(PilotKit.Bag.ContainsItem(item), "the pack left the bag on a wild wolf");
            // Reads the portal hold from the wolf's network object directly, unlike the tamed
            // case, which asks HeldAtPortal with a count of 0.
            c.Expect(!PetPacks.PackHeld(pack.View.GetZDO()), "a wolf with no pack is held at the portal");
        }
    }
}
