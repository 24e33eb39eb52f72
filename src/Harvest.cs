/*
 * Lets the local player harvest a whole area at once and replant what they pick. On an alternate
 * interaction with a pickable plant or a beehive, BeforeInteract sweeps a sphere around it and
 * picks everything ready, either of the same kind or of any kind, up to a cap per press. For
 * replanting, BeforePick records the sapling and spot before the game picks a plant, and AfterPick
 * plants that sapling again, paying from the inventory or from the seed that dropped. When the
 * seed isn't there yet, the record waits in a list that Tick works through on each call. Tick also
 * turns a pause on replanting on and off with its key, and all of this state is static and shared
 * between the calls.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class Harvest
    {
        /// <summary>
        /// Bulk, Radius and Replant are read through Value as the setting in force, and
        /// Bulk.LocalValue as the player's own choice. Picks chooses between the two names below.
        /// </summary>
        internal static Synced<bool> Bulk;
        internal static Synced<float> Radius;
        internal static PlayerOption<string> Picks;
        internal static Synced<bool> Replant;
        internal static ConfigEntry<KeyboardShortcut> ReplantKey;

        /// <summary>
        /// Picks is only compared with Everything, ignoring case, so any other value, SameKind
        /// included, limits a sweep to the clicked kind.
        /// </summary>
        internal const string SameKind = "Same kind";
        internal const string Everything = "Everything ripe";

        // How many to take with one press, at the most.
        private const int MostPerPress = 300;

        /// <summary>
        /// A setting that is not there yet counts as off. ReplantOn is also false while the key has
        /// paused replanting.
        /// </summary>
        internal static bool BulkOn => Bulk != null && Bulk.Value;
        internal static bool ReplantOn => Replant != null && Replant.Value && !_replantPaused;

        /// <summary>
        /// Radius is kept to 1–20 m, with 5 m when unset, before FarmingSkill.ReachBonus gets it. A
        /// setting of 30 goes in as 20.
        /// </summary>
        internal static float Reach()
            => FarmingSkill.ReachBonus(Radius != null ? Mathf.Clamp(Radius.Value, 1f, 20f) : 5f);

        /// <summary>
        /// Found is one buffer shared by Around and TakeDropped, so a sphere touching more than 512
        /// colliders only sees the first 512. Seen holds instance IDs for the current sweep, and
        /// _busy stops BeforeInteract from starting a second sweep while one runs.
        /// </summary>
        private static int _mask;
        private static readonly Collider[] Found = new Collider[512];
        private static readonly HashSet<int> Seen = new HashSet<int>();
        private static bool _busy;
        private static bool _replantPaused;
        private static bool _toldBulk;
        private static bool _toldServerOff;

        /// <summary>
        /// Kinds NothingMore has already logged. MostWaiting caps the list of replants waiting for
        /// seed. WaitForSeed is both how long one waits, in seconds, and the least gap between two
        /// no-seed messages.
        /// </summary>
        private static readonly HashSet<string> ToldNothing = new HashSet<string>(StringComparer.Ordinal);
        private const int MostWaiting = 64;
        private const float WaitForSeed = 3f;

        internal static void Tick(Player player)
        {
            // Runs before the early returns, so waiting replants are served even when the key
            // can't be read this time.
            KeepWaiting(player);
            if (player == null || ReplantKey == null || Replant == null || !Replant.Value || Ui.Busy() || KeyActions.Typing()) return;
            KeyboardShortcut key = ReplantKey.Value;
            // A shortcut with no main key never toggles the pause.
            if (key.MainKey == KeyCode.None || !Shortcuts.Down(key)) return;
            // Pausing makes ReplantOn false, so the next KeepWaiting clears everything still
            // waiting for seed.
            _replantPaused = !_replantPaused;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(_replantPaused ? "plant_replant_paused" : "plant_replant_back"));
        }

        internal static void BeforeInteract(Player player, GameObject go, bool hold, bool alt)
        {
            // Said once, when the own setting is on but the server has it off.
            if (!BulkOn && !hold && alt && !_toldServerOff && Bulk != null && Bulk.LocalValue && go != null
                && player != null && player == Player.m_localPlayer && go.GetComponentInParent<Pickable>() != null)
            {
                _toldServerOff = true;
                player.Message(MessageHud.MessageType.Center, Loc.T("plant_bulk_server_off"));
                Plugin.Log.LogInfo("Bulk harvest is on in your own settings, but the server you are on has it off, so only the one you picked comes up.");
            }
            // Bulk picking only answers the local player's alternate, non-held interaction, and
            // not while attacking, dodging or placing.
            if (!BulkOn || hold || !alt || _busy || go == null || player == null || player != Player.m_localPlayer
                || player.InAttack() || player.InDodge() || player.InPlaceMode()) return;
            // The Interactable found first may be neither kind, so each kind is then also looked
            // up directly in the parents.
            Interactable interactable = go.GetComponentInParent<Interactable>();
            Component target = interactable as Pickable;
            if (target == null) target = interactable as Beehive;
            if (target == null) target = go.GetComponentInParent<Pickable>();
            if (target == null) target = go.GetComponentInParent<Beehive>();
            if (target == null || Plans.IsPlan(target)) return;
            // A null kind lets Around take anything ripe. Otherwise only objects with the clicked
            // target's prefab name count.
            string onlyKind = Picks != null && string.Equals(Picks.Value, Everything, StringComparison.OrdinalIgnoreCase)
                ? null
                : Utils.GetPrefabName(target.gameObject);
            _busy = true;
            try
            {
                // The clicked target goes in as skip, so the sweep leaves it for the interaction
                // this runs before.
                int picked = Around(player, target.transform.position, Reach(), onlyKind, target);
                // The log line comes only after the first sweep that picks anything. A sweep that
                // picks nothing goes to NothingMore instead.
                if (picked > 0 && !_toldBulk)
                {
                    _toldBulk = true;
                    Plugin.Log.LogInfo("Bulk harvest picked " + picked.ToString() + " more around " + Utils.GetPrefabName(target.gameObject)
                        + " within " + Reach().ToString("0.#") + " m.");
                    return;
                }
                if (picked == 0) NothingMore(target);
            }
            finally
            {
                // Cleared in finally, so an exception thrown out of the sweep cannot leave bulk
                // picking blocked for the rest of the run.
                _busy = false;
            }
        }

        /// <summary>
        /// True only while replanting is paused and this plant would otherwise be replanted. It
        /// reads Replant.Value because ReplantOn is false during the pause, and it skips the
        /// local-player check that BeforePick makes.
        /// </summary>
        internal static bool PausedHere(Pickable pickable)
        {
            if (!_replantPaused || Replant == null || !Replant.Value || pickable == null || Picked == null || PickedLocal == null) return false;
            // A plant already picked, one that grows back on a timer, or one with a part hidden on
            // pick is never a replant case.
            if (Picked(pickable) || PickedLocal(pickable) || pickable.m_respawnTimeMinutes > 0f) return false;
            if (pickable.m_hideWhenPicked != null) return false;
            if (Plans.IsPlan(pickable)) return false;
            return Planting.SaplingFor(pickable.gameObject) != null;
        }

        /// <summary>
        /// The record returned here is what AfterPick needs. A null result means no replant for
        /// this pick.
        /// </summary>
        internal static Replanting BeforePick(Pickable pickable, Humanoid character)
        {
            // Not when somebody else picks it, because a server of people would
            // then each be planting once for everyone else's harvest. Also nothing
            // that grows back on its own and nothing that can only be picked once.
            if (!ReplantOn || pickable == null || character == null || character != Player.m_localPlayer) return null;
            // If the picked fields could not be reached, replanting does nothing at all.
            if (Picked == null || PickedLocal == null) return null;
            if (Picked(pickable) || PickedLocal(pickable) || pickable.m_respawnTimeMinutes > 0f) return null;
            if (pickable.m_hideWhenPicked != null) return null;
            if (Plans.IsPlan(pickable)) return null;
            GameObject sapling = Planting.SaplingFor(pickable.gameObject);
            if (sapling == null) return null;
            // Turn keeps only the yaw, so the sapling stands upright: a rotation of (10, 90, 5)
            // becomes (0, 90, 0).
            return new Replanting
            {
                Sapling = sapling,
                Spot = pickable.transform.position,
                Turn = Quaternion.Euler(0f, pickable.transform.rotation.eulerAngles.y, 0f)
            };
        }

        internal sealed class Replanting
        {
            public GameObject Sapling;
            public Vector3 Spot;
            public Quaternion Turn;
            /// <summary>
            /// Set only when the record goes on the waiting list.
            /// </summary>
            public float Until;
        }

        internal static void AfterPick(Pickable pickable, Replanting replanting)
        {
            // Acts only once this client's own pick has gone through.
            if (replanting == null || pickable == null || PickedLocal == null || !PickedLocal(pickable)) return;
            Player player = Player.m_localPlayer;
            Piece piece = replanting.Sapling.GetComponent<Piece>();
            if (player == null || piece == null) return;
            // With the full cost in the inventory, or the no-cost cheat on, it plants at once and
            // pays.
            if (player.NoCostCheat() || player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                PlantAgain(player, piece, replanting.Spot, replanting.Turn, true);
                return;
            }
            // The seed only drops off the plant a moment after the pick, so it is
            // taken from the ground if it is there already, or waited for.
            if (OwnSeed(pickable, piece, out string seed, out int amount))
            {
                if (TakeDropped(replanting.Spot, seed, amount))
                {
                    // pay is false because TakeDropped has already used up the seed.
                    PlantAgain(player, piece, replanting.Spot, replanting.Turn, false);
                    return;
                }
                // At most 64 records wait at once. Past that, or with no seed of its own, the
                // player is told there is none.
                if (Waiting.Count < MostWaiting)
                {
                    replanting.Until = Time.time + WaitForSeed;
                    Waiting.Add(replanting);
                    return;
                }
            }
            NoSeed(player, piece);
        }

        // Said once rather than for every plant picked, because a bed can hold a
        // hundred.
        private static float _toldNoSeedsAt = -100f;

        private static void NoSeed(Player player, Piece piece)
        {
            // Messages come at least WaitForSeed apart. Calls at 10 s, 12 s and 13.5 s show the
            // first and the third, since 13.5 − 10 = 3.5 is more than 3.
            if (Time.time - _toldNoSeedsAt <= WaitForSeed) return;
            _toldNoSeedsAt = Time.time;
            // Falls back to the raw piece name when there is no Localization instance.
            string need = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("plant_replant_noseed", need));
        }

        private static readonly List<Replanting> Waiting = new List<Replanting>();

        private static void PlantAgain(Player player, Piece piece, Vector3 spot, Quaternion turn, bool pay)
        {
            player.PlacePiece(piece, spot, turn, false, false);
            // Resources are taken only when paying is asked for, the cheat is off, and the world
            // has no free-build key for this piece.
            if (pay && !player.NoCostCheat() && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
                player.ConsumeResources(piece.m_resources, 0, -1, 1);
            // Each replant raises Farming by 1, whether it was paid or not.
            player.RaiseSkill(Skills.SkillType.Farming, 1f);
        }

        private static void KeepWaiting(Player player)
        {
            if (Waiting.Count == 0) return;
            // Gone, dead or switched off (paused included), so nothing is left waiting.
            if (player == null || player.IsDead() || !ReplantOn)
            {
                // Gone, dead or switched off, so nothing is left waiting.
                Waiting.Clear();
                return;
            }
            // Walks backward so that RemoveAt does not skip the next record.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                Replanting waiting = Waiting[i];
                Piece piece = waiting.Sapling != null ? waiting.Sapling.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    Waiting.RemoveAt(i);
                    continue;
                }
                // Planted and paid from the inventory as soon as the requirements are there, and
                // before its time runs out.
                if (player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                {
                    Waiting.RemoveAt(i);
                    PlantAgain(player, piece, waiting.Spot, waiting.Turn, true);
                    continue;
                }
                // Once its time is up without the requirements, the record is dropped and the
                // player is told.
                if (Time.time > waiting.Until)
                {
                    Waiting.RemoveAt(i);
                    NoSeed(player, piece);
                }
            }
        }

        // The seed, and how many come off the plant, reading the drops the game
        // itself says belong to it first and only the name after.
        internal static bool OwnSeed(Pickable pickable, Piece piece, out string seed, out int amount)
        {
            seed = null;
            amount = 1;
            // Only a piece with exactly one requirement counts. On false, seed stays null and
            // amount stays 1.
            if (pickable == null || piece == null || piece.m_resources == null || piece.m_resources.Length != 1) return false;
            Piece.Requirement need = piece.m_resources[0];
            string name = need?.m_resItem?.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(name)) return false;
            ItemDrop drop = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            // The plant's main item is compared by shared name first, and its extra drops only
            // when that does not match.
            bool same = drop?.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_name == name;
            if (!same && pickable.m_extraDrops?.m_drops != null)
            {
                foreach (DropTable.DropData extra in pickable.m_extraDrops.m_drops)
                {
                    ItemDrop itemDrop = extra.m_item != null ? extra.m_item.GetComponent<ItemDrop>() : null;
                    if (itemDrop?.m_itemData?.m_shared != null && itemDrop.m_itemData.m_shared.m_name == name)
                    {
                        same = true;
                        break;
                    }
                }
            }
            if (!same) return false;
            seed = name;
            // An amount of 0 is raised to 1.
            amount = Mathf.Max(1, need.m_amount);
            return true;
        }

        /// <summary>
        /// Checked against null before use. When it is null, Around skips beehives.
        /// </summary>
        private static readonly Func<Beehive, int> HoneyLevel = SafeAccess.Call<Func<Beehive, int>>(typeof(Beehive), "GetHoneyLevel");

        /// <summary>
        /// When either of these is null, PausedHere, BeforePick and AfterPick do nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, bool> Picked = SafeAccess.FieldRef<Pickable, bool>("m_picked");
        private static readonly AccessTools.FieldRef<Pickable, bool> PickedLocal = SafeAccess.FieldRef<Pickable, bool>("m_pickedLocal");

        // A seed comes off a plant a moment after the pick itself, so it is taken
        // from what lies on the ground near the spot.
        internal static bool TakeDropped(Vector3 spot, string seed, int amount)
        {
            // All or nothing: nothing is destroyed unless drops within 2.5 m together hold enough
            // seed.
            if (string.IsNullOrEmpty(seed) || amount <= 0 || ZNetScene.instance == null) return false;
            if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
            int count = Physics.OverlapSphereNonAlloc(spot, 2.5f, Found, _itemMask);
            List<ItemDrop> taken = new List<ItemDrop>();
            int gathered = 0;
            for (int i = 0; i < count && gathered < amount; i++)
            {
                ItemDrop drop = Found[i] != null ? Found[i].GetComponentInParent<ItemDrop>() : null;
                ZNetView zNet = drop != null ? drop.GetComponent<ZNetView>() : null;
                // Only valid drops this client owns count. taken.Contains keeps a drop with
                // several colliders from being counted twice.
                if (zNet == null || !zNet.IsValid() || !zNet.IsOwner() || taken.Contains(drop)) continue;
                if (drop.m_itemData?.m_shared == null || drop.m_itemData.m_shared.m_name != seed) continue;
                taken.Add(drop);
                gathered += drop.m_itemData.m_stack;
            }
            if (gathered < amount) return false;
            // For an amount of 3 from stacks of 2 and 2, the first is destroyed and the second is
            // set to 1.
            int left = amount;
            foreach (ItemDrop drop in taken)
            {
                if (left <= 0) break;
                int stack = drop.m_itemData.m_stack;
                int used = Mathf.Min(left, stack);
                left -= used;
                if (used >= stack)
                    ZNetScene.instance.Destroy(drop.gameObject);
                else
                    drop.SetStack(stack - used);
            }
            return true;
        }

        private static int _itemMask;

        // Pooled rather than allocated, so one press makes no garbage.
        internal static int Around(Humanoid picker, Vector3 centre, float radius, string onlyKind, Component skip = null)
        {
            if (picker == null) return 0;
            // Built once, on the first sweep.
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "piece_nonsolid", "item", "terrain", "vehicle");
            // The radius is held to 0.5–40 m here, whatever the caller passes.
            int count = Physics.OverlapSphereNonAlloc(centre, Mathf.Clamp(radius, 0.5f, 40f), Found, _mask);
            Seen.Clear();
            // The skipped object counts as already seen, so it is never picked here.
            if (skip != null) Seen.Add(skip.gameObject.GetInstanceID());
            int picked = 0;
            // Stops after 300 picks even if more colliders are left.
            for (int i = 0; i < count && picked < MostPerPress; i++)
            {
                Collider hit = Found[i];
                if (hit == null) continue;
                // Looked up from the collider, because it may sit on a child of
                // the object that holds the script, and one object with several
                // colliders is seen more than once by OverlapSphere.
                Pickable asPickable = hit.GetComponentInParent<Pickable>();
                // An object with a Pickable in its parents is treated as a plant, never as a
                // beehive.
                Beehive asBeehive = asPickable == null ? hit.GetComponentInParent<Beehive>() : null;
                Component asHarvestable = asPickable != null ? (Component)asPickable : asBeehive;
                if (asHarvestable == null) continue;
                if (!Seen.Add(asHarvestable.gameObject.GetInstanceID())) continue;
                if (Plans.IsPlan(asHarvestable)) continue;
                if (onlyKind != null && Utils.GetPrefabName(asHarvestable.gameObject) != onlyKind) continue;
                try
                {
                    if (asPickable != null)
                    {
                        // Not ready yet, so skipped without counting.
                        if (!asPickable.CanBePicked()) continue;
                        asPickable.Interact(picker, false, false);
                        picked++;
                    }
                    else if (HoneyLevel != null && HoneyLevel(asBeehive) > 0)
                    {
                        // A beehive has no honey to hold ready, so there is nothing
                        // to check beyond that there is any.
                        asBeehive.Interact(picker, false, false);
                        picked++;
                    }
                }
                catch (Exception e)
                {
                    // An error on one object is logged and the sweep carries on with the rest.
                    Plugin.Detail("Bulk harvest skipped " + asHarvestable.gameObject.name + ": " + e.Message);
                }
            }
            // Cleared again, so no IDs are held between presses.
            Seen.Clear();
            return picked;
        }

        // Said once per kind per run, with the layer its collider sits on, so
        // somebody can see why nothing more around it was picked.
        private static void NothingMore(Component hit)
        {
            string kind = Utils.GetPrefabName(hit.gameObject);
            // Logs only the first time for each kind, and for at most 32 kinds.
            if (ToldNothing.Count >= 32 || !ToldNothing.Add(kind)) return;
            Collider collider = hit.GetComponentInChildren<Collider>();
            // "none" stands in for the layer when the object has no collider.
            string layer = collider != null ? LayerMask.LayerToName(collider.gameObject.layer) : "none";
            Plugin.Log.LogInfo("Bulk harvest found nothing more to pick around " + kind + " within "
                + Reach().ToString("0.#") + " m. Its collider sits on layer "
                + layer + " and it picks as " + hit.GetType().Name + ".");
        }
    }
}
