using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // ------------------------------------------------------------------
    // THE STONE, THE HORN, THE CIRCLE, THE BODY, THE SLEEP AND THE GUARD
    //
    // The game patches around Thogn: where his cairn may stand, the two ways of using
    // the stone, what happens when he falls, his body in death, the silence that keeps
    // powers from answering, and what his ward does to a blow.
    //
    // ------------------------------------------------------------------
    [HarmonyPatch]
    internal static class ThognPatches
    {
        // ---------- the horn -----------------------------------------------------------

        // The horn asks for Thogn with a routed message, which is registered once the
        // game has started.
        [HarmonyPostfix, HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterSummon()
        {
            // ZRoutedRpc may not exist yet when Game.Start runs, and in that case the summon
            // message is simply never registered this session.
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            // A failed registration is logged and swallowed, so the rest of the add-on still
            // starts and only the horn stays silent.
            try
            {
                rpc.Register<ZPackage>("CysaRa_ThognSummon", ThognAltar.OnSummon);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set up the CysaRa_ThognSummon message, so "
                    + "Thogn will not answer a horn this session. The rest of CysaRa is set "
                    + "up. " + ex.Message);
            }
        }

        // An item used on the cairn is offered to Thogn. When the offer is taken, the
        // game's own handling of the stone is skipped.
        [HarmonyPrefix, HarmonyPatch(typeof(RuneStone), nameof(RuneStone.UseItem))]
        private static bool SoundTheHornAtTheCairn(RuneStone __instance, Humanoid user,
            ItemDrop.ItemData item, ref bool __result)
        {
            var player = user as Player;
            // Only the local player's own use is handled here; other characters and remote players
            // fall through to the game's own stone handling.
            if (player == null || player != Player.m_localPlayer) return true;

            if (ThognAltar.Offer(player, __instance, item))
            {
                // Setting the result and returning false skips the original UseItem, so the
                // stone's normal reaction never runs on top of the offer.
                __result = true;
                return false;
            }
            return true;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        private static bool SoundTheHornWithTheUseKey(RuneStone __instance, Humanoid character,
            bool hold, bool alt, ref bool __result)
        {
            // Held or alternate presses go on to the game unchanged, and only a plain press of the
            // use key is treated as sounding the horn.
            if (hold || alt) return true;

            var player = character as Player;
            if (player == null || player != Player.m_localPlayer) return true;

            // A null item means the horn is sounded with no item offered.
            if (ThognAltar.Offer(player, __instance, null))
            {
                __result = true;
                return false;
            }
            return true;
        }

        // A line about the horn is added under the game's own hover text.
        [HarmonyPostfix, HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
        private static void TellAboutTheHorn(RuneStone __instance, ref string __result)
        {
            // An empty hover text is left empty, so no horn line appears where the game itself
            // shows nothing.
            if (string.IsNullOrEmpty(__result)) return;

            string line = ThognAltar.HoverLine(__instance);
            // HoverLine returning an empty string means no line, and then the text is left as it
            // was.
            if (line.Length > 0) __result = __result + "\n" + line;
        }

        // ---------- Thogn, when he falls ------------------------------------------------

        // Just before Thogn dies, his powers are told that he fell.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void ThognTakesThemWithHim(Character __instance)
        {
            // Players and everything that is not Thogn return at once, so these patches only touch
            // his own death.
            if (__instance == null || __instance.IsPlayer()) return;
            if (!Thogn.Is(__instance)) return;

            // This runs as a prefix, so his powers are told of the fall before the game's own
            // death handling runs.
            ThognPowers powers = __instance.GetComponent<ThognPowers>();
            if (powers != null) powers.Fell();
        }

        /// <summary>
        /// The fall is told only after OnDeath has finished.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void ThognFell(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            if (!Thogn.Is(__instance)) return;

            BossTales.Tell("thogn_fall");
        }

        // ---------- Thogn, in death ------------------------------------------------------

        // When Thogn dies, his ragdoll is dressed in his own model.
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnRagdollCreated))]
        private static void ThognKeepsHisBody(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null) return;
            if (!Thogn.Is(__instance)) return;

            // Only the owner of the ragdoll dresses it.
            ZNetView view = ragdoll.GetComponent<ZNetView>();
            // A view that is missing or not yet valid does not stop the dressing. Only a valid
            // view owned by another client does.
            if (view != null && view.IsValid() && !view.IsOwner()) return;

            Dress(ragdoll);
        }

        // Without a model, the ragdoll's own parts are only hidden.
        private static void Dress(Ragdoll ragdoll)
        {
            // A ragdoll that already wears ThognBody is not dressed a second time.
            if (ragdoll.transform.Find("ThognBody") != null) return;

            GameObject model = Thogn.Model();
            if (model == null)
            {
                int hidden = Cover(ragdoll, null);
                Plugin.Log.LogWarning("Thogn has no model to lay out in death, so his body was "
                    + "hidden instead (" + hidden + " part(s)). A Dverger mage is never left behind.");
                return;
            }

            GameObject worn = UnityEngine.Object.Instantiate(model, ragdoll.transform);
            worn.name = "ThognBody";
            worn.transform.localPosition = Vector3.zero;
            worn.transform.localRotation = Quaternion.identity;
            worn.transform.localScale = Vector3.one;

            // The ragdoll is scaled to Thogn's size, and its bones are set to the Dverger
            // mage's pose while the model is bound to them, then put back.
            ragdoll.transform.localScale = Vector3.one * Thogn.BodyScale;
            // how stays empty when Retarget throws before it is set. The exception text takes its
            // place in the log.
            string how = "";
            bool bound = false;
            // The bones must be posed before Retarget runs and put back after it, even when it
            // throws, which is why the restore loop sits outside the try.
            List<Held> held = Stand(ragdoll.transform, worn.transform);
            try
            {
                bound = ThognBind.Retarget(ragdoll.gameObject, worn, out how);
            }
            catch (Exception ex)
            {
                how = ex.GetType().Name + " " + ex.Message;
            }
            foreach (Held p in held)
            {
                if (p.Bone != null)
                {
                    p.Bone.localPosition = p.At;
                    p.Bone.localRotation = p.Turn;
                }
            }

            // Every part of the ragdoll that is not Thogn's model is hidden.
            int hid = Cover(ragdoll, worn.transform);
            if (bound)
            {
                Plugin.Log.LogInfo("Thogn keeps his own body in death: " + how + ", and " + hid
                    + " of the Dverger mage's own part(s) were hidden.");
            }
            else
            {
                UnityEngine.Object.Destroy(worn);
                Plugin.Log.LogWarning("Thogn could not wear his own body in death (" + how
                    + "), so the Dverger mage's was hidden instead (" + hid + " part(s)). A "
                    + "Dverger mage is never left behind.");
            }
        }

        private struct Held
        {
            public Transform Bone;
            public Vector3 At;
            public Quaternion Turn;
        }

        // Each bone of the ragdoll that has a namesake in the Dverger mage prefab is set to
        // that bone's pose, and what it was before is returned so it can be put back. Parts
        // of Thogn's own model are left alone.
        private static List<Held> Stand(Transform ragdoll, Transform ours)
        {
            // An empty list means no bone was changed and there is nothing to put back.
            List<Held> changed = new List<Held>();

            GameObject mage = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Host) : null;
            if (mage == null) return changed;

            // Where several parts of the prefab share a name, only the first one found is used as
            // the pose to copy.
            Dictionary<string, Transform> mark = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (Transform part in mage.GetComponentsInChildren<Transform>(true))
            {
                if (part == mage.transform) continue;
                if (!mark.ContainsKey(part.name)) mark[part.name] = part;
            }

            foreach (Transform part in ragdoll.GetComponentsInChildren<Transform>(true))
            {
                if (part == ragdoll) continue;
                // Bones inside Thogn's own model are skipped, so only the mage's skeleton is
                // posed.
                if (part.IsChildOf(ours)) continue;

                Transform match;
                if (!mark.TryGetValue(part.name, out match)) continue;

                changed.Add(new Held { Bone = part, At = part.localPosition, Turn = part.localRotation });
                part.localPosition = match.localPosition;
                part.localRotation = match.localRotation;
            }
            return changed;
        }

        private static int Cover(Ragdoll ragdoll, Transform ours)
        {
            int n = 0;
            foreach (Renderer r in ragdoll.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are already off are not counted again, so the returned number
                // counts only parts this call has hidden.
                if (r == null || r.forceRenderingOff) continue;
                // A null ours hides every renderer not tagged as Thogn's, which is how the
                // no-model path hides the whole body.
                if (ours != null && r.transform.IsChildOf(ours)) continue;
                // Parts tagged as Thogn's own are left as they are.
                if (r.gameObject.name.StartsWith(ThognBind.Tag, StringComparison.Ordinal)) continue;

                r.forceRenderingOff = true;
                ++n;
            }
            return n;
        }

        // ---------- the silence ----------------------------------------------------------

        // While Thogn silences the player, the guardian power is refused with a message.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
        private static bool NoPowerAnswersInTheSilence(Player __instance, ref bool __result)
        {
            // Only the local player is checked, and having no guardian power leaves the game's own
            // handling in place.
            if (__instance == null || __instance != Player.m_localPlayer) return true;
            if (string.IsNullOrEmpty(__instance.GetGuardianPowerName())) return true;
            if (!ThognPowers.Silenced(__instance)) return true;

            // The message is shown and the power refused without running the game's own
            // StartGuardianPower.
            __instance.Message(MessageHud.MessageType.Center, Loc.T("thogn_silence_power"));
            __result = false;
            return false;
        }

        // ---------- the ward -------------------------------------------------------------

        // A blow dealt to a boss is scaled by his ward factor.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void TheWardTurnsBlows(Character __instance, HitData hit)
        {
            // This applies to any character flagged as a boss, and each one is scaled by whatever
            // WardFactor returns for it.
            if (hit == null || __instance == null) return;
            if (!__instance.m_boss || __instance.IsPlayer()) return;

            float factor = ThognPowers.WardFactor(__instance);
            // Factors of 0.999 and above leave the blow untouched. For example, a factor of 0.6
            // turns a 100-point blow into 60.
            if (factor < 0.999f) hit.ApplyModifier(factor);
        }

        // ---------- his yard -------------------------------------------------------------

        // With Thogn switched off, his cairn is not placed.
        [HarmonyPrefix, HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        private static bool NoCairnWhenOff(ZoneSystem __instance, Vector2s zoneID)
        {
            ZoneSystem.LocationInstance loc;
            // Zones with no location instance, or with one that is already placed, are left to the
            // game.
            if (!__instance.m_locationInstances.TryGetValue(zoneID, out loc)) return true;
            if (loc.m_placed || loc.m_location == null) return true;
            if (!ThognPlace.Is(loc.m_location.m_prefabName)) return true;

            // Returning false skips PlaceLocations for the whole zone while Thogn is off, and the
            // instance stays unplaced.
            return Thogn.On;
        }

        // The cairn is not registered within the clearance of the Queen's door.
        [HarmonyPrefix, HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RegisterLocation))]
        private static bool KeepClearOfTheQueen(ZoneSystem __instance,
            ZoneSystem.ZoneLocation location, Vector3 pos, bool generated)
        {
            // Instances that are already generated are always registered, so saved cairns are
            // never dropped by this check.
            if (generated || location == null) return true;
            if (!ThognPlace.Is(location.m_prefabName)) return true;

            foreach (ZoneSystem.LocationInstance have in __instance.m_locationInstances.Values)
            {
                // A location instance with no location is compared as an empty name, so it never
                // matches the Queen's door.
                if ((have.m_location != null ? have.m_location.m_prefabName : "") != ThognPatches.QueenDoor)
                    continue;

                // Distance is measured across the ground only. A spot 299 m from the door,
                // whatever its height, is passed over.
                if (Utils.DistanceXZ(have.m_position, pos) < ThognPatches.QueenClearance)
                {
                    Plugin.Detail("A place for the Quiet Cairn at " + pos.ToString("F0")
                        + " was passed over because the Queen's door stands within "
                        + Mathf.RoundToInt(ThognPatches.QueenClearance) + " m of it.");
                    return false;
                }
            }
            return true;
        }

        private const float QueenClearance = 300f;
        private const string QueenDoor = "Mistlands_DvergrBossEntrance1";
        private const string Host = "DvergerMage";
    }
}
