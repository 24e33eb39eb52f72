using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Cold High Seat, seen from Valheim's own code: Harmony patches on the game start,
    /// the Rune stone, the gear drawn on a body, monster attacks, damage and death.
    /// </summary>
    [HarmonyPatch]
    internal static class HraevengrPatches
    {
        private const string Host = "Charred_Mage";

        // ------------------------------------------------------------------
        // The approach: one message to everyone else, and routes for both ends.

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void HraevengrIsHeard()
        {
            // Powers state from an earlier session is cleared on every game start, before the
            // routes are registered.
            HraevengrPowers.Forget();

            ZRoutedRpc routes = ZRoutedRpc.instance;
            // With no routed RPC instance, neither message is registered, and summoning and calls
            // have no route this session.
            if (routes == null) return;
            try
            {
                routes.Register<ZPackage>("CysaRa_HraevengrSummon", HraevengrAltar.OnSummon);
                routes.Register<ZPackage>("CysaRa_HraevengrCall", HraevengrPowers.Heard);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not set up Hraevengr's messages, so the Cold High Seat will not answer this session. The rest of CysaRa is set up. " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // The ring: laid on the seat (use it) in place of the ring kept.

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.UseItem))]
        private static bool LayTheRingOnTheSeat(RuneStone __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = user as Player;
            // Only the local player's own use is handled; other characters and remote players fall
            // through to the normal RuneStone behaviour.
            if (player == null || player != Player.m_localPlayer) return true;
            // Setting __result and returning false counts the use as handled and skips the rune
            // stone's own UseItem.
            if (HraevengrAltar.Offer(player, __instance, item)) { __result = true; return false; }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        private static bool LayTheRingWithTheUseKey(RuneStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Held or alternate use is left to the game; only a plain press can offer the ring.
            if (hold || alt) return true;
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            // With a null item, Offer decides from the player alone which ring, if any, is laid.
            if (HraevengrAltar.Offer(player, __instance, null)) { __result = true; return false; }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
        private static void TellAboutTheRing(RuneStone __instance, ref string __result)
        {
            // The line is added only when the rune stone already shows hover text, so an empty
            // hover never gains one.
            if (__result == null || __result == "") return;
            string line = HraevengrAltar.HoverLine(__instance);
            if (line.Length > 0) __result += "\n" + line;
        }

        // ------------------------------------------------------------------
        // "Invisible on this client only".
        //
        // Gear attached to a body that carries Hraevengr's life or death component
        // (VisEquipment.AttachArmor / AttachItem) is kept but never drawn and casts no light.

        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))]
        private static void NoBorrowedArmour(VisEquipment __instance, List<GameObject> __result)
        {
            if (__result == null || __instance == null) return;
            if (!Borrowed(__instance)) return;

            foreach (GameObject one in __result) Unseen(one);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
        private static void NoBorrowedGear(VisEquipment __instance, GameObject __result)
        {
            if (__result == null || __instance == null) return;
            if (!Borrowed(__instance)) return;

            Unseen(__result);
        }

        private static bool Borrowed(VisEquipment shown)
        {
            // Either component is enough, so gear stays hidden on the living boss and on his
            // corpse alike.
            return shown.GetComponent<HraevengrLife>() != null || shown.GetComponent<HraevengrDeath>() != null;
        }

        /// <summary>
        /// Nothing of it is drawn and it casts no light — but the OBJECT stays.
        /// </summary>
        private static void Unseen(GameObject one)
        {
            if (one == null) return;
            // forceRenderingOff hides a renderer without disabling or destroying it, so the gear
            // object and its components stay in place.
            foreach (Renderer drawn in one.GetComponentsInChildren<Renderer>(true)) drawn.forceRenderingOff = true;
            // Children that start inactive are included, so their lights stay off even if they are
            // switched on later.
            foreach (Light lit in one.GetComponentsInChildren<Light>(true)) lit.enabled = false;
        }

        // ------------------------------------------------------------------
        // Held still, he cannot swing; spent, he takes more damage.

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.DoAttack))]
        private static bool SpentCannotSwing(MonsterAI __instance, ref bool __result)
        {
            Character self = __instance != null ? __instance.GetComponent<Character>() : null;
            if (!HraevengrPowers.Still(self)) return true;

            // Returning false from the prefix skips DoAttack entirely, and the game sees the
            // answer it gets when no attack starts.
            __result = false;          // exactly what Valheim would answer
            return false;              // so nothing is raised, and nothing is swung
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static void SpentTakesMore(Character __instance, HitData hit)
        {
            if (hit == null || !HraevengrPowers.Spent(__instance)) return;
            // The multiplier is applied before RPC_Damage runs, so a hit of 40 lands as 60.
            hit.ApplyModifier(1.5f);
        }

        // ------------------------------------------------------------------
        // The line when he goes.

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void HraevengrFell(Character __instance)
        {
            // Players are ruled out first, so a player can never trigger the line even if
            // Hraevengr.Is were true for one.
            if (__instance == null || __instance.IsPlayer() || !Hraevengr.Is(__instance)) return;
            BossTales.Tell("hraevengr_fall");
        }

        // ------------------------------------------------------------------
        // His own body in death.

        /// <summary>
        /// Lays the human form Hraevengr wore, with his wings, on the Charred's ragdoll.
        ///
        /// If anything goes wrong, the Charred's own parts are hidden instead.
        /// </summary>
        internal static void Lay(Ragdoll ragdoll)
        {
            if (ragdoll == null) return;

            try { Dress(ragdoll); }
            catch (Exception e)
            {
                // With null for his own body, every renderer not already off, not a particle
                // renderer and not under a tagged name is hidden, so a half-dressed ragdoll shows
                // no Charred parts.
                int same = Cover(ragdoll, null);
                Plugin.Log.LogWarning("Hraevengr could not be laid out in death (" + e.Message + "), so the body was hidden instead (" + same + " part(s)). A Charred is never left behind.");
            }
        }

        private static void Dress(Ragdoll ragdoll)
        {
            // A child named "HraevengrBody" marks a ragdoll already dressed; without this check a
            // second call would lay a second body and a second pair of wings.
            if (ragdoll.transform.Find("HraevengrBody") != null) return;    // laid once, ever

            Darken(ragdoll.transform);

            GameObject model = Hraevengr.Model();
            if (model == null)
            {
                int same = Cover(ragdoll, null);
                Plugin.Log.LogWarning("Hraevengr has no model to lay out in death, so his body was hidden instead (" + same + " part(s)). A Charred is never left behind.");
                return;
            }

            GameObject ours = UnityEngine.Object.Instantiate(model, ragdoll.transform);
            ours.name = "HraevengrBody";
            ours.transform.localPosition = Vector3.zero;
            ours.transform.localRotation = Quaternion.identity;
            ours.transform.localScale = Vector3.one;
            // Only the ragdoll root is scaled; the copy stays at unit scale under it, so it takes
            // BodyScale once and not twice.
            ragdoll.transform.localScale = Vector3.one * Hraevengr.BodyScale;

            string trouble = "";
            bool kept = false;
            // Stand must run before Retarget: binding reads the ragdoll's bones in the Charred
            // prefab's pose, not in whatever pose the fall left them.
            List<Held> stood = Stand(ragdoll.transform, ours.transform);
            try
            {
                kept = HraevengrBind.Retarget(ragdoll.gameObject, ours, out trouble);
                if (kept) Wings(ragdoll.transform, ours.transform);
            }
            catch (Exception e) { trouble = e.GetType().Name + " " + e.Message; }

            // The ragdoll's bones are put back after binding whether or not the rig took, so a
            // failed or thrown Retarget never leaves the body stuck in the prefab's pose.
            foreach (Held part in stood) { if (part.Bone != null) { part.Bone.localPosition = part.At; part.Bone.localRotation = part.Turn; } }

            // Cover runs on both outcomes. When the rig took, his copy and anything tagged with
            // HraevengrBind.Tag are spared; when it failed, the copy is still a child here, so
            // only the Charred's parts go dark before the copy is destroyed.
            int covered = Cover(ragdoll, ours.transform);
            if (kept)
            {
                Plugin.Log.LogInfo("Hraevengr keeps his own body in death: " + trouble + ", and " + covered + " of the Charred's own part(s) were hidden.");
            }
            else
            {
                // A ragdoll that would not take his rig: the copy is thrown away.
                UnityEngine.Object.Destroy(ours);
                Plugin.Log.LogWarning("Hraevengr could not wear his own body in death (" + trouble + "), so the Charred's was hidden instead (" + covered + " part(s)). A Charred is never left behind.");
            }
        }

        /// <summary>
        /// Both wings, tied at the chest and hanging from the living model's anchors.
        /// </summary>
        private static void Wings(Transform ragdoll, Transform ours)
        {
            Transform chest = HraevengrLife.Bone(ragdoll, "Spine2", ours);
            GameObject left = Hraevengr.Asset("MP_HraevengrWingL");
            GameObject right = Hraevengr.Asset("MP_HraevengrWingR");
            if (chest == null || left == null || right == null) return;

            // The bool is true for the right wing; it picks both the name suffix and the anchor.
            foreach (KeyValuePair<GameObject, bool> pair in new[] { new KeyValuePair<GameObject, bool>(left, false), new KeyValuePair<GameObject, bool>(right, true) })
            {
                GameObject one = UnityEngine.Object.Instantiate(pair.Key);
                // The Tag prefix is what lets Cover recognise the wings as his and leave them
                // drawn.
                one.name = HraevengrBind.Tag + (pair.Value ? "WingR" : "WingL");
                // Colliders are removed from each wing so the wings never push against the ragdoll
                // or the world.
                foreach (Collider stop in one.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(stop);

                // The right wing gets WingAnchorRight and the left WingAnchorLeft; both use the
                // same value, 70.
                HraevengrLife.Hang(ragdoll, chest, one.transform, pair.Value ? HraevengrLife.WingAnchorRight : HraevengrLife.WingAnchorLeft, 70f, pair.Value);
            }
        }

        /// <summary>What is lit is the living form's own fire — none of it belongs in death.</summary>
        private static void Darken(Transform ragdoll)
        {
            foreach (ParticleSystem there in ragdoll.GetComponentsInChildren<ParticleSystem>(true)) if (there != null) there.gameObject.SetActive(false);
            foreach (Light lit in ragdoll.GetComponentsInChildren<Light>(true)) if (lit != null) lit.enabled = false;
        }

        private struct Held { public Transform Bone; public Vector3 At; public Quaternion Turn; }

        /// <summary>
        /// Puts the ragdoll's own bones, while his rig is bound, in the pose of the Charred's
        /// own prefab, and returns where they were so they can be put back.
        /// </summary>
        private static List<Held> Stand(Transform ragdoll, Transform ours)
        {
            List<Held> stood = new List<Held>();
            GameObject host = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Host) : null;
            if (host == null) return stood;

            Dictionary<string, Transform> his = new Dictionary<string, Transform>(StringComparer.Ordinal);
            // The first bone of a given name wins; later duplicates in the prefab are ignored, and
            // the prefab root itself is never matched.
            foreach (Transform bone in host.GetComponentsInChildren<Transform>(true)) if (bone != host.transform && !his.ContainsKey(bone.name)) his[bone.name] = bone;

            foreach (Transform bone in ragdoll.GetComponentsInChildren<Transform>(true))
            {
                // Bones of the copy are skipped, so only the ragdoll's own bones are posed and
                // recorded.
                if (bone == ragdoll || bone.IsChildOf(ours)) continue;
                Transform theirs;
                if (!his.TryGetValue(bone.name, out theirs)) continue;

                stood.Add(new Held { Bone = bone, At = bone.localPosition, Turn = bone.localRotation });
                bone.localPosition = theirs.localPosition;
                bone.localRotation = theirs.localRotation;
            }
            return stood;
        }

        /// <summary>
        /// Hides what the game draws over the body — armour, gear, hair — and nothing of his own.
        /// </summary>
        private static int Cover(Ragdoll ragdoll, Transform ours)
        {
            int hidden = 0;
            foreach (Renderer there in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already forced off are not counted again, and particle renderers are
                // left to Darken, which switches off their whole objects.
                if (there == null || there.forceRenderingOff || there is ParticleSystemRenderer) continue;
                if (ours != null && there.transform.IsChildOf(ours)) continue;
                bool mine = false;
                // The walk stops at the ragdoll root, so only names between the renderer and the
                // ragdoll decide whether it is spared.
                for (Transform at = there.transform; at != null && at != ragdoll.transform; at = at.parent)
                {
                    if (at.name.StartsWith(HraevengrBind.Tag, StringComparison.Ordinal)) { mine = true; break; }
                }
                if (mine) continue;
                there.forceRenderingOff = true;
                hidden++;
            }
            return hidden;
        }
    }
}
