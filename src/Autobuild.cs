using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Builds a saved schematic in one go. A scroll carries a schematic from one character to
    /// another, reading it learns it, and the schematic book starts a ghost of it that follows
    /// the crosshair until you decide.
    ///
    /// Left click builds it there and then, after checking it would not crowd anything already
    /// standing, not sit in a ward you have no access to or a place that allows no building, and
    /// not be sunk into the ground.
    /// Rotate the schematic with the scroll wheel; on the Alt-place button it lifts or lowers
    /// instead. Block or remove backs out.
    ///
    /// Materials come out of the pack and, when crafting from nearby chests is on, the chests
    /// around it.
    /// </summary>
    [HarmonyPatch]
    internal static class Autobuild
    {
        internal static Synced<bool> Enabled;

        /// <summary>How many parts a schematic may have before it is refused. Synced from the
        /// server.</summary>
        internal static Synced<int> PartLimitSetting;

        /// <summary>How many of one player's vessels may be running at once. Synced from the server.</summary>
        internal static Synced<int> RunningCap;

        /// <summary>Opens the schematic book. Rebindable; does nothing while unbound.</summary>
        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// Whether materials are charged even with the no-cost mode on or for a local admin.
        /// </summary>
        internal static bool PilotPays;

        private const string ScrollLook = "LeatherScraps";
        private const string IconPiece = "piece_dvergr_lantern_pole";

        private static readonly Color GoodTint = new Color(0.45f, 0.95f, 0.85f, 0.55f);
        private static readonly Color BadTint = new Color(1.0f, 0.35f, 0.30f, 0.55f);
        private static readonly Dictionary<Material, Material> Good = new Dictionary<Material, Material>();
        private static readonly Dictionary<Material, Material> Bad = new Dictionary<Material, Material>();
        private static readonly List<Renderer> GhostLooks = new List<Renderer>();
        private static readonly List<Material[]> GhostGood = new List<Material[]>();
        private static readonly List<Material[]> GhostBad = new List<Material[]>();
        private static bool _shownValid = true;
        private static readonly List<Transform> GhostParts = new List<Transform>();
        private static readonly List<Bounds> GhostBounds = new List<Bounds>();
        private static readonly Collider[] Touching = new Collider[16];
        private static readonly int TickTiming = Timing.Part("Autobuild after Player.Update");

        private static bool _registered;
        private static bool _broken;

        /// <summary>The last thing said to the player.</summary>
        internal static string LastSaid = "";
        /// <summary>What the last blocked check said it touched.</summary>
        internal static string LastBlocker = "";

        // Where the ghost is, and what it is.
        private static int _mask;
        private static GameObject _ghost;
        private static string _placing;
        private static float _turn;
        private static float _lift;
        private static float _lowest;
        private static float _footprint;
        private static bool _valid;
        private static string _why;
        private static float _readyAt;
        private static float _nextCheck;

        /// <summary>How far a ghost is raised at most to clear the ground under its parts.</summary>
        private const float MaxRise = 3.0f;

        internal static bool On
        {
            get { return Contraptions.On && Enabled != null && Enabled.Value; }
        }

        internal static int PartLimit
        {
            get { return AutobuildMath.PartLimit(On, PartLimitSetting != null ? PartLimitSetting.Value : 64); }
        }

        /// <summary>
        /// The size limit a schematic is held to, as worked out from whether autobuild is on.
        /// </summary>
        internal static float SizeLimit
        {
            get { return AutobuildMath.SizeLimit(On); }
        }

        /// <summary>How many of one pilot's vessels may be running at once; three until the
        /// setting is there.</summary>
        internal static int RunCapSetting
        {
            get { return RunningCap != null ? RunningCap.Value : 3; }
        }

        /// <summary>Whether a schematic is being held in place for you to confirm or refuse.</summary>
        internal static bool Placing
        {
            get { return _ghost != null; }
        }

        /// <summary>Whether the schematic held in place can be built where it stands.</summary>
        internal static bool GhostValid
        {
            get { return _valid; }
        }

        /// <summary>Why the held schematic cannot be built where it stands, in the words the chat
        /// line uses; empty when it can.</summary>
        internal static string GhostWhy
        {
            get { return _why; }
        }

        /// <summary>The schematic held in place for confirmation, or null.</summary>
        internal static GameObject Ghost
        {
            get { return _ghost; }
        }

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            var scroll = PrefabManager.Instance.CreateClonedPrefab("MP_ConstructScroll", ScrollLook);
            if (scroll == null)
            {
                Plugin.Log.LogWarning("Could not make the construct scroll, so Autobuild hands out no scrolls this session.");
                return;
            }

            var item = scroll.GetComponent<ItemDrop>();
            var shared = item != null && item.m_itemData != null ? item.m_itemData.m_shared : null;
            if (shared != null)
            {
                shared.m_name = Loc.Token("ab_scroll_name");
                shared.m_description = Loc.Token("ab_scroll_desc");
                shared.m_maxStackSize = 1;
                shared.m_weight = 0.1f;
                shared.m_teleportable = true;
                shared.m_value = 0;

                var lantern = PrefabManager.Instance.GetPrefab(IconPiece);
                var piece = lantern != null ? lantern.GetComponent<Piece>() : null;
                if (piece != null && piece.m_icon != null)
                {
                    shared.m_icons = new[] { piece.m_icon };
                }
            }

            var custom = new Jotunn.Entities.CustomItem(scroll, false);
            if (ItemManager.Instance.AddItem(custom))
            {
                Plugin.Log.LogInfo("Registered the construct scroll for Autobuild.");
            }
        }

        /// <summary>The layers a ghost is aimed at and checked against: the ground and everything built.</summary>
        private static int Mask()
        {
            // Zero doubles as "not yet worked out"; the mask is looked up once and reused.
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character");
            }
            return _mask;
        }

        /// <summary>
        /// What a schematic is not allowed to sit on top of. The ground is excluded here, unlike
        /// the aiming mask; the sunk-in check below is what stops a raft being buried in a bank
        /// instead.
        /// </summary>
        private static int _clearMask;

        private static int ClearMask()
        {
            // Built once from the aiming mask minus terrain. A zero result is treated as not yet
            // built, so it is worked out again on each call in that case.
            return _clearMask == 0 ? _clearMask = Mask() & ~LayerMask.GetMask("terrain") : _clearMask;
        }

        internal static void Say(Player player, string text)
        {
            LastSaid = text;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
        }

        // ---- The character's own schematics ----------------------------------------------

        /// <summary>What every schematic this character knows is called, the character's own first,
        /// then whatever only sits in a file in the Books folder and has not been read, so it is
        /// not left unreachable. Sorted by name.</summary>
        internal static List<string> Names(Player player)
        {
            var knownNames = new List<string>();
            if (player != null && player.m_customData != null)
            {
                foreach (var key in player.m_customData.Keys)
                {
                    var name = AutobuildMath.NameOf(key);
                    if (name != null)
                    {
                        knownNames.Add(name);
                    }
                }
            }

            try
            {
                // Failing to read Books still returns the names from the character, which were
                // gathered first.
                foreach (string name in Contraptions.SavedNames())
                {
                    // Files are compared ignoring case, so a file whose name matches one on the
                    // character only in casing is not listed twice.
                    if (!knownNames.Exists(delegate (string existing)
                    {
                        return string.Equals(existing, name, StringComparison.OrdinalIgnoreCase);
                    }))
                    {
                        knownNames.Add(name);
                    }
                }
            }
            catch (Exception failure)
            {
                Plugin.Log.LogWarning("Autobuild could not read the saved contraption files: " + failure.Message);
            }

            knownNames.Sort(StringComparer.OrdinalIgnoreCase);
            return knownNames;
        }

        /// <summary>The profile key this schematic is stored under, by its name however it was
        /// written, or null if the character does not know it.</summary>
        private static string ProfileKey(Player player, string name)
        {
            if (player == null || player.m_customData == null || string.IsNullOrEmpty(name)) return null;

            string key = AutobuildMath.KeyOf(name);
            // Fast path for an exact key; the loop below catches names stored with different
            // casing.
            if (player.m_customData.ContainsKey(key)) return key;

            foreach (var existing in player.m_customData.Keys)
            {
                string written = AutobuildMath.NameOf(existing);
                if (written != null && string.Equals(written, name, StringComparison.OrdinalIgnoreCase))
                {
                    return existing;
                }
            }
            return null;
        }

        /// <summary>A schematic from the character's own data, or null if they have none under that
        /// name.</summary>
        internal static List<ContraptionMath.Spec> FromProfile(Player player, string name)
        {
            string key = ProfileKey(player, name);
            if (key == null) return null;

            string text;
            if (!player.m_customData.TryGetValue(key, out text)) return null;

            var parts = ContraptionMath.Decode(text);
            // Partial or failed decodes are treated as not known rather than building a part of
            // the schematic.
            return ContraptionMath.Whole(parts.Count) ? parts : null;
        }

        /// <summary>Every way this client knows to produce a schematic by name: the character first,
        /// then the file in Books.</summary>
        internal static List<ContraptionMath.Spec> Find(Player player, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            var inProfile = FromProfile(player, name);
            if (inProfile != null) return inProfile;

            try
            {
                // Only reads the file when it exists; an error while reading is logged and treated
                // as not found.
                if (File.Exists(Contraptions.FileOf(name)))
                {
                    return Contraptions.Load(name);
                }
            }
            catch (Exception failure)
            {
                Plugin.Log.LogWarning("Autobuild could not read the schematic " + name + ": " + failure.Message);
            }
            return null;
        }

        /// <summary>How many schematics are stored on the character.</summary>
        private static int Stored(Player player)
        {
            int count = 0;
            if (player == null || player.m_customData == null) return 0;

            foreach (var key in player.m_customData.Keys)
            {
                if (AutobuildMath.NameOf(key) != null) count++;
            }
            return count;
        }

        /// <summary>
        /// Keeps a schematic against the character, and returns the name it was kept under, which is
        /// not always the one asked for: unless replacing, a name already taken is kept under an
        /// unused one rather than overwriting. Null if the list is full.
        /// </summary>
        internal static string Keep(Player player, string name, List<ContraptionMath.Spec> parts, bool replace)
        {
            if (player == null || string.IsNullOrEmpty(name) || parts == null) return null;
            if (!ContraptionMath.Whole(parts.Count)) return null;

            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }

            var existing = ProfileKey(player, name);
            var used = name;
            // Replacing only applies when the name is already there; otherwise it falls through
            // and is stored as new, still under the thirty limit.
            if (existing != null && replace)
            {
                used = AutobuildMath.NameOf(existing);
            }
            else
            {
                // Unused is given every known name, both on the character and in Books, so a new
                // entry never collides with a file that has not been read.
                if (!replace)
                {
                    used = AutobuildMath.Unused(name, Names(player));
                }
                if (used == null) return null;
                // Thirty entries on the character at most; replacing an existing one bypasses
                // this, because it does not add to the count.
                if (Stored(player) >= 30) return null;
            }

            // Writes under the key of the name actually used, so replacing keeps the casing
            // already stored, while a new entry uses Unused's result.
            player.m_customData[AutobuildMath.KeyOf(used)] = ContraptionMath.Encode(parts);
            return used;
        }

        /// <summary>Writes a schematic to Books too, so it survives the character rather than
        /// living only inside them.</summary>
        private static void WriteFile(string name, string creator, List<ContraptionMath.Spec> parts)
        {
            try
            {
                Directory.CreateDirectory(Blueprints.Folder);
                File.WriteAllText(Contraptions.FileOf(name), ContraptionMath.Json(name, creator, parts));
            }
            catch (Exception failure)
            {
                Plugin.Log.LogWarning("Autobuild kept " + name + " on the character but could not write its file: " + failure.Message);
            }
        }

        /// <summary>
        /// Captures a contraption and keeps it as a schematic on both the character and in Books. Null
        /// with <paramref name="why"/> set otherwise.
        /// </summary>
        internal static string SaveBody(Player player, string rawName, Contraption body, out string why)
        {
            why = null;
            if (!On)
            {
                why = Loc.T("ab_off");
                return null;
            }

            string name = ContraptionMath.CleanName(rawName);
            if (name == null)
            {
                why = Loc.T("ab_bad_name");
                return null;
            }
            if (body == null || !ContraptionMath.Whole(body.Count))
            {
                why = Loc.T("ct_none_near");
                return null;
            }
            // Refuses any name that already exists on the character or in Books, so the save never
            // overwrites either.
            if (Find(player, name) != null)
            {
                why = Loc.T("ab_exists", name);
                return null;
            }

            // Copied so the list given to Keep, the file and the scroll does not change if the
            // body changes later.
            var parts = new List<ContraptionMath.Spec>(body.Parts);
            var kept = Keep(player, name, parts, false);
            if (kept == null)
            {
                why = Loc.T("ab_list_full", 30);
                return null;
            }

            // Written under the name that was kept, which can differ from the one asked for.
            WriteFile(kept, player.GetPlayerName(), parts);

            // The scroll is what makes the schematic travel. It goes in their pack, and only to
            // the ground when there is no room for it.
            bool dropped;
            GiveScroll(player, kept, parts, out dropped);

            Say(player, Loc.T(dropped ? "ab_saved_dropped" : "ab_saved", kept, parts.Count));
            ZeldaTutorial.Mark(32);
            Plugin.Log.LogInfo("Autobuild saved " + kept + " with " + parts.Count + " parts.");
            return kept;
        }

        internal static string Rename(Player player, string from, string rawName)
        {
            string to = ContraptionMath.CleanName(rawName);
            if (to == null) return Loc.T("ab_bad_name");

            var parts = Find(player, from);
            if (parts == null) return Loc.T("ct_not_found", from);
            // A rename that only changes casing is let through even though the old name still
            // resolves.
            if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase) && Find(player, to) != null)
            {
                return Loc.T("ab_exists", to);
            }

            var old = ProfileKey(player, from);
            // Removing the old key first means a case-only rename does not leave two entries
            // behind.
            if (old != null) player.m_customData.Remove(old);
            // Only null after ProfileKey found nothing, since ProfileKey returns null when there
            // is no custom data.
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            player.m_customData[AutobuildMath.KeyOf(to)] = ContraptionMath.Encode(parts);

            try
            {
                // The old file goes even when the schematic only came from it; the new one is
                // written from the parts already read.
                var gone = Contraptions.FileOf(from);
                if (File.Exists(gone)) File.Delete(gone);
            }
            catch (Exception failure)
            {
                Plugin.Log.LogWarning("Autobuild could not tidy the old file of " + from + ": " + failure.Message);
            }
            WriteFile(to, player.GetPlayerName(), parts);

            return Loc.T("ab_renamed", to);
        }

        internal static string Delete(Player player, string name)
        {
            var key = ProfileKey(player, name);
            // Both the character's entry and the file are removed; the confirmation text is
            // returned even when neither existed.
            if (key != null) player.m_customData.Remove(key);

            try
            {
                var path = Contraptions.FileOf(name);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception failure)
            {
                Plugin.Log.LogWarning("Autobuild could not delete the file of " + name + ": " + failure.Message);
            }
            return Loc.T("ab_deleted", name);
        }

        // ---- The scroll: holding it and using it ------------------------------------------

        internal static bool IsScroll(ItemDrop.ItemData item)
        {
            return item != null
                && item.m_dropPrefab != null
                && item.m_dropPrefab.name == "MP_ConstructScroll";
        }

        /// <summary>
        /// Gives a scroll carrying this schematic. The name and the parts go into the item's own
        /// custom data, which is the bit that makes the scroll portable: it travels with the item
        /// rather than being looked up against whoever is holding it. Returns the item, and says
        /// whether it had to be dropped because there was no room.
        /// </summary>
        internal static ItemDrop.ItemData GiveScroll(Player player, string name, List<ContraptionMath.Spec> parts, out bool dropped)
        {
            dropped = false;

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MP_ConstructScroll") : null;
            if (player == null || prefab == null) return null;

            // The schematic goes into the item's custom data after AddItem returns it. A full pack
            // returns null, so a copy is built by hand and dropped in front of the player instead.
            var added = player.GetInventory().AddItem("MP_ConstructScroll", 1, 1, 0, player.GetPlayerID(), player.GetPlayerName(), false, false);
            if (added == null)
            {
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) return null;

                // Cloned from the prefab's item data so the dropped scroll carries the same shared
                // data as one made through the inventory.
                added = drop.m_itemData.Clone();
                added.m_dropPrefab = prefab;
                added.m_stack = 1;
                added.m_crafterID = player.GetPlayerID();
                added.m_crafterName = player.GetPlayerName();
                Stamp(added, name, parts);

                ItemDrop.DropItem(added, 1,
                    player.transform.position + player.transform.forward * 0.8f + Vector3.up,
                    Quaternion.identity);
                dropped = true;
                return added;
            }

            Stamp(added, name, parts);
            return added;
        }

        private static void Stamp(ItemDrop.ItemData item, string name, List<ContraptionMath.Spec> parts)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData["MP_ab_name"] = name;
            item.m_customData["MP_ab_parts"] = ContraptionMath.Encode(parts);
        }

        internal static string ScrollName(ItemDrop.ItemData item)
        {
            // The stamped name is cleaned again on reading, since a scroll's data can come from
            // another client.
            if (!IsScroll(item) || item.m_customData == null) return null;

            string stamped;
            return item.m_customData.TryGetValue("MP_ab_name", out stamped)
                ? ContraptionMath.CleanName(stamped)
                : null;
        }

        /// <summary>
        /// What using a scroll does: reads the schematic it carries into the character, like a
        /// recipe scroll. Reading one changes nothing in the world and does not use the scroll up.
        /// </summary>
        internal static string Read(Player player, ItemDrop.ItemData item)
        {
            if (!On) return Loc.T("ab_off");

            string name = ScrollName(item);
            List<ContraptionMath.Spec> parts = null;
            string text;
            if (name != null && item.m_customData.TryGetValue("MP_ab_parts", out text))
            {
                parts = ContraptionMath.Decode(text);
            }
            if (name == null || parts == null || !ContraptionMath.Whole(parts.Count))
            {
                return Loc.T("ab_scroll_blank");
            }

            // Reading the same scroll twice should say it is already known, not overwrite it.
            if (ContraptionMath.Encode(Find(player, name)) == ContraptionMath.Encode(parts))
            {
                return Loc.T("ab_known", name);
            }

            var kept = Keep(player, name, parts, false);
            if (kept == null) return Loc.T("ab_list_full", 30);

            Plugin.Log.LogInfo("Autobuild learned " + kept + " with " + parts.Count + " parts from a scroll.");
            return Loc.T("ab_learned", kept);
        }

        /// <summary>
        /// Using a scroll reads it. Only the local player's use is taken over.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool ReadTheScroll(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Other humanoids and remote players keep the game's own use. Returning false stops
            // the game's use of the scroll, so it is never consumed.
            if (__instance == null || __instance != Player.m_localPlayer) return true;
            if (!IsScroll(item)) return true;

            var player = (Player)__instance;
            Say(player, Read(player, item));
            AutobuildPanel.Refresh();
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void TooltipNamesTheSchematic(ItemDrop.ItemData item, ref string __result)
        {
            var name = ScrollName(item);
            if (name == null || __result == null) return;

            int count = 0;
            string text;
            if (item.m_customData.TryGetValue("MP_ab_parts", out text))
            {
                // Decoded in full on every tooltip build, only to count the parts.
                count = ContraptionMath.Decode(text).Count;
            }
            __result += "\n\n<color=orange>" + Loc.T("ab_scroll_of", name, count) + "</color>";
        }

        // ---- Running contraptions and their colliders --------------------------------------

        /// <summary>
        /// How many of this body's creator's other contraptions are running.
        /// </summary>
        internal static int RunningFor(Contraption body)
        {
            int running = 0;
            if (body == null) return 0;

            long pilot = body.Creator;
            foreach (var other in Contraption.All)
            {
                // The body itself is left out, so the count is of the creator's other vessels.
                if (other == null || other == body) continue;
                if (other.Running && other.Creator == pilot) running++;
            }
            return running;
        }

        /// <summary>
        /// Collects the solid box colliders of a part's prefab, in the body's space, so they can be
        /// merged into fewer. False when the part has none, or has any that is not an aligned box.
        /// </summary>
        internal static bool Collect(GameObject prefab, Transform holder, int index, List<AutobuildMath.Box> merge, List<int> owners)
        {
            var root = prefab.transform;
            // Maps from the prefab's world space into the body: the prefab root is first undone,
            // then the holder's local pose is applied at unit scale.
            var toBody = Matrix4x4.TRS(holder.localPosition, holder.localRotation, Vector3.one) * root.worldToLocalMatrix;
            var found = new List<AutobuildMath.Box>();
            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");

            foreach (var collider in prefab.GetComponentsInChildren<Collider>(false))
            {
                // Triggers, disabled colliders and the non-solid piece layer take no part in the
                // merge.
                if (collider == null || !collider.enabled || collider.isTrigger || collider.gameObject.layer == nonsolid) continue;

                var box = collider as BoxCollider;
                // Any other collider type makes the whole part unmergeable; nothing has been added
                // to merge yet at that point, so the lists stay as they were.
                if (box == null) return false;

                var matrix = toBody * collider.transform.localToWorldMatrix;
                var center = matrix.MultiplyPoint3x4(box.center);
                float sizeX, sizeY, sizeZ;
                // The nine entries are the rotation and scale part of the matrix, read column by
                // column.
                if (!AutobuildMath.Aligned(new[] { matrix.m00, matrix.m10, matrix.m20, matrix.m01, matrix.m11, matrix.m21, matrix.m02, matrix.m12, matrix.m22 },
                    box.size.x, box.size.y, box.size.z, out sizeX, out sizeY, out sizeZ))
                {
                    return false;
                }
                found.Add(new AutobuildMath.Box { Group = 0, X = center.x, Y = center.y, Z = center.z, SX = sizeX, SY = sizeY, SZ = sizeZ });
            }

            // Added only after every collider is known to be a box, so a part is either merged
            // whole or not at all.
            if (found.Count == 0) return false;

            foreach (var each in found)
            {
                merge.Add(each);
                owners.Add(index);
            }
            return true;
        }

        /// <summary>Puts the merged boxes on the body as one object, remembering which part owns
        /// each collected box.</summary>
        internal static List<GameObject> Solidify(Transform body, List<AutobuildMath.Box> merge, List<int> owners)
        {
            var made = new List<GameObject>();
            if (merge == null || merge.Count == 0) return made;

            var merged = new GameObject("merged");
            merged.layer = LayerMask.NameToLayer("piece");
            merged.transform.SetParent(body, false);

            var record = merged.AddComponent<ContraptionMerged>();
            // The unmerged boxes and their owners are kept so PartAt can map a hit on a merged box
            // back to one part.
            record.Boxes = merge;
            record.Owners = owners;

            foreach (var box in AutobuildMath.Merge(merge))
            {
                var collider = merged.AddComponent<BoxCollider>();
                collider.center = new Vector3(box.X, box.Y, box.Z);
                // Each side is kept to at least 0.05, so no merged box is flat.
                collider.size = new Vector3(Mathf.Max(0.05f, box.SX), Mathf.Max(0.05f, box.SY), Mathf.Max(0.05f, box.SZ));
            }

            made.Add(merged);
            return made;
        }

        /// <summary>The part a hit on a merged collider belongs to, or null.</summary>
        internal static ContraptionPart PartAt(Collider hit, Vector3 point)
        {
            var merged = hit != null ? hit.GetComponent<ContraptionMerged>() : null;
            var body = hit != null ? hit.GetComponentInParent<Contraption>() : null;
            if (merged == null || body == null || merged.Boxes == null || merged.Owners == null) return null;

            var local = body.transform.InverseTransformPoint(point);
            // The nearest collected box is found from the hit point in the body's own space, since
            // merged boxes no longer say which part they came from.
            int nearest = AutobuildMath.Nearest(merged.Boxes, local.x, local.y, local.z);
            if (nearest < 0 || nearest >= merged.Owners.Count) return null;

            int owner = merged.Owners[nearest];
            foreach (var part in body.Holders)
            {
                if (part != null && part.Index == owner) return part;
            }
            return null;
        }

        /// <summary>How many solid colliders a contraption has.</summary>
        internal static int Colliders(Contraption body)
        {
            int count = 0;
            if (body == null) return 0;

            foreach (var collider in body.GetComponentsInChildren<Collider>())
            {
                if (collider != null && collider.enabled && !collider.isTrigger) count++;
            }
            return count;
        }

        /// <summary>How long a contraption is expected to take per frame, in milliseconds.</summary>
        internal static float Estimate(Contraption body)
        {
            if (body == null) return 0f;

            int rolling = 0;
            int devices = 0;
            foreach (var spec in body.Parts)
            {
                if (RuneMoveMath.Rolls(spec.Kind)) rolling++;
                else if (ContraptionMath.Device(spec.Kind)) devices++;
            }
            return AutobuildMath.EstimateMs(body.Count, Colliders(body), rolling, devices);
        }

        // ---- Build cost --------------------------------------------------------------------

        private static bool Free(Player player)
        {
            // PilotPays overrides both the no-cost mode and local admin.
            return !PilotPays && (player.NoCostCheat() || AdminPanel.LocalAdmin());
        }

        // Every place that prices a contraption reads the chests too when crafting from nearby
        // chests is on, or a player with the materials nearby is told they have none.
        private static bool FromChests
        {
            get { return Plugin.CraftFromNearbyChests != null && Plugin.CraftFromNearbyChests.Value && Plugin.ChestSearchRange != null; }
        }

        internal static int Have(Player player, string item)
        {
            int carried = player.GetInventory().CountItems(item);
            // The -1 passed to CraftReserve is carried through unchanged.
            return FromChests ? carried + CraftReserve.Count(player.transform.position, Plugin.ChestSearchRange.Value, item, -1) : carried;
        }

        /// <summary>
        /// The cost as one line: every item priced, coloured where the player is short, or the free
        /// text when nothing is owed.
        /// </summary>
        internal static string CostText(Player player, Dictionary<string, int> cost, out bool isShort)
        {
            isShort = false;
            var lines = new List<string>();
            bool free = player != null && Free(player);

            foreach (var pair in cost)
            {
                string line = pair.Value.ToString(CultureInfo.InvariantCulture) + " " + Localization.instance.Localize(pair.Key);
                if (!free && player != null && AutobuildMath.Short(Have(player, pair.Key), pair.Value) > 0)
                {
                    isShort = true;
                    line = "<color=#ff7d6b>" + line + "</color>";
                }
                lines.Add(line);
            }

            // Free, or an empty cost, shows the free text rather than an empty line.
            if (free || lines.Count == 0) return Loc.T("ab_free");
            return string.Join(", ", lines.ToArray());
        }

        /// <summary>What the player is short of first, in the chat line's words, or null.</summary>
        private static string Missing(Player player, Dictionary<string, int> cost)
        {
            if (Free(player)) return null;

            foreach (var pair in cost)
            {
                int shortBy = AutobuildMath.Short(Have(player, pair.Key), pair.Value);
                if (shortBy > 0)
                {
                    return Loc.T("ct_need", Localization.instance.Localize(pair.Key), shortBy);
                }
            }
            return null;
        }

        /// <summary>Takes the cost out of the pack first, then out of the chests nearby.</summary>
        private static void Pay(Player player, Dictionary<string, int> cost)
        {
            if (Free(player)) return;

            var inventory = player.GetInventory();
            foreach (var pair in cost)
            {
                // FromBag caps what the pack gives at what it holds; whatever is left over comes
                // out of the chests.
                int fromBag = AutobuildMath.FromBag(inventory.CountItems(pair.Key, -1, true), pair.Value);
                if (fromBag > 0)
                {
                    inventory.RemoveItem(pair.Key, fromBag, -1, true);
                }

                int left = pair.Value - fromBag;
                if (left > 0 && FromChests)
                {
                    // Chests can change between the check and the payment, so what is still owed
                    // after them is only logged.
                    left -= CraftReserve.Take(player.transform.position, Plugin.ChestSearchRange.Value, pair.Key, left);
                }
                if (left > 0)
                {
                    Plugin.Log.LogWarning("Autobuild came up " + left + " " + pair.Key + " short while paying, the chests changed under it.");
                }
            }
        }

        // ---- The ghost ---------------------------------------------------------------------

        private static Material TintOf(Material material, Dictionary<Material, Material> cache, Color tint)
        {
            if (material == null) return null;

            Material tinted;
            // Cached per source material so every part sharing a material shares one tinted copy;
            // Stop destroys them all.
            if (cache.TryGetValue(material, out tinted) && tinted != null) return tinted;

            tinted = new Material(material);
            if (tinted.HasProperty("_Color")) tinted.SetColor("_Color", tint);
            if (tinted.HasProperty("_EmissionColor")) tinted.SetColor("_EmissionColor", tint * 0.35f);
            cache[material] = tinted;
            return tinted;
        }

        private static GameObject MakeGhost(List<ContraptionMath.Spec> parts, bool tinted, List<Transform> holders, List<Bounds> bounds,
            Dictionary<Material, Material> looks)
        {
            var ghost = new GameObject("CysaRa_AutobuildGhost");
            // Kept inactive until Move has placed it, so it is never seen at the origin.
            ghost.SetActive(false);

            foreach (var spec in parts)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(spec.Prefab) : null;
                // Parts whose prefab this client does not have are left out of the ghost, so they
                // are neither shown nor checked.
                if (prefab == null) continue;

                var holder = new GameObject(spec.Prefab);
                holder.transform.SetParent(ghost.transform, false);
                holder.transform.localPosition = new Vector3(spec.X, spec.Y, spec.Z);
                holder.transform.localRotation = new Quaternion(spec.QX, spec.QY, spec.QZ, spec.QW);
                // Kind 0 parts are already copied with the good tint, which is why their good
                // materials below are the shared ones unchanged.
                if (spec.Kind == 0)
                {
                    Blueprints.CopyTinted(prefab, holder.transform, looks, GoodTint);
                }
                else
                {
                    ContraptionLooks.Dress(spec.Kind, prefab, holder.transform, true);
                }

                // A ghost pushes nothing, lights nothing and gives off nothing.
                foreach (var collider in holder.GetComponentsInChildren<Collider>(true))
                {
                    // DestroyImmediate, not Destroy, so the overlap checks on the same frame
                    // cannot hit the ghost's own colliders.
                    UnityEngine.Object.DestroyImmediate(collider);
                }
                foreach (var light in holder.GetComponentsInChildren<Light>(true))
                {
                    foreach (var flicker in light.GetComponents<LightFlicker>())
                    {
                        UnityEngine.Object.DestroyImmediate(flicker);
                    }
                    foreach (var lod in light.GetComponents<LightLod>())
                    {
                        UnityEngine.Object.DestroyImmediate(lod);
                    }
                    UnityEngine.Object.DestroyImmediate(light);
                }
                foreach (var particles in holder.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (particles == null) continue;
                    UnityEngine.Object.DestroyImmediate(particles.gameObject);
                }

                var measured = VehicleLooks.Measure(holder.transform);
                // A part that measures empty gets a half-unit box, so it still takes part in the
                // checks and lifting.
                if (measured.size.sqrMagnitude < 0.0001f)
                {
                    measured = new Bounds(Vector3.zero, Vector3.one * 0.5f);
                }
                if (holders != null) holders.Add(holder.transform);
                if (bounds != null) bounds.Add(measured);

                if (!tinted) continue;

                foreach (var renderer in holder.GetComponentsInChildren<Renderer>(true))
                {
                    // Line renderers keep their own materials and are never tinted.
                    if (renderer is LineRenderer) continue;

                    var shared = renderer.sharedMaterials;
                    var good = new Material[shared.Length];
                    var bad = new Material[shared.Length];
                    for (int i = 0; i < shared.Length; i++)
                    {
                        good[i] = spec.Kind == 0 ? shared[i] : TintOf(shared[i], Good, GoodTint);
                        bad[i] = TintOf(shared[i], Bad, BadTint);
                    }
                    renderer.sharedMaterials = good;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    GhostLooks.Add(renderer);
                    GhostGood.Add(good);
                    GhostBad.Add(bad);
                }
            }
            return ghost;
        }

        /// <summary>How far below its root the schematic reaches, and how far out from it.</summary>
        private static void Measure(List<Transform> holders, List<Bounds> bounds, out float lowest, out float footprint)
        {
            lowest = 0f;
            // Half a unit is the least footprint, even for a schematic with no parts.
            footprint = 0.5f;
            bool any = false;
            for (int i = 0; i < holders.Count; i++)
            {
                var local = Matrix4x4.TRS(holders[i].localPosition, holders[i].localRotation, holders[i].localScale);
                foreach (var corner in Corners(bounds[i]))
                {
                    var point = local.MultiplyPoint3x4(corner);
                    // The first corner seeds the minimum, so lowest can be above zero when every
                    // part sits above the root.
                    lowest = any ? Mathf.Min(lowest, point.y) : point.y;
                    any = true;
                    footprint = Mathf.Max(footprint, new Vector2(point.x, point.z).magnitude);
                }
            }
        }

        private static Vector3[] Corners(Bounds box)
        {
            var center = box.center;
            var extents = box.extents;
            return new[]
            {
                center + new Vector3(-extents.x, -extents.y, -extents.z),
                center + new Vector3(extents.x, -extents.y, -extents.z),
                center + new Vector3(-extents.x, -extents.y, extents.z),
                center + new Vector3(extents.x, -extents.y, extents.z),
                center + new Vector3(-extents.x, extents.y, -extents.z),
                center + new Vector3(extents.x, extents.y, -extents.z),
                center + new Vector3(-extents.x, extents.y, extents.z),
                center + new Vector3(extents.x, extents.y, extents.z)
            };
        }

        /// <summary>
        /// Why the schematic cannot stand where its parts are now, as a text key, or null when it can.
        /// </summary>
        internal static string Check(List<Transform> holders, List<Bounds> bounds, Vector3 at)
        {
            // With no zone system there is no ground height to test against, so the spot is
            // refused rather than passed.
            if (ZoneSystem.instance == null) return "ab_blocked";
            if (!PrivateArea.CheckAccess(at, 0f, false, false)) return "ab_ward";
            // A fixed ceiling of 3000 on height is refused with the same text as a no-build zone.
            if (Location.IsInsideNoBuildLocation(at) || at.y > 3000f) return "ab_nobuild";

            for (int i = 0; i < holders.Count; i++)
            {
                var holder = holders[i];
                var box = bounds[i];
                var scale = holder.lossyScale;
                var half = new Vector3(
                    AutobuildMath.Inset(Mathf.Abs(box.extents.x * scale.x)),
                    AutobuildMath.Inset(Mathf.Abs(box.extents.y * scale.y)),
                    AutobuildMath.Inset(Mathf.Abs(box.extents.z * scale.z)));

                // Each box is shrunk by Inset before testing, so parts that only touch a neighbour
                // at their faces are not refused. Only the first 16 overlaps are returned into the
                // shared buffer, and any single hit refuses the spot.
                int hits = Physics.OverlapBoxNonAlloc(holder.TransformPoint(box.center), half, Touching, holder.rotation, ClearMask(), QueryTriggerInteraction.Ignore);
                for (int hit = 0; hit < hits; hit++)
                {
                    if (Touching[hit] == null) continue;
                    // Kept for the log line PlaceAt writes when the answer is "ab_blocked".
                    LastBlocker = holder.name + " touches " + Touching[hit].name + " on " + LayerMask.LayerToName(Touching[hit].gameObject.layer);
                    return "ab_blocked";
                }

                foreach (var corner in Corners(box))
                {
                    var point = holder.TransformPoint(corner);
                    if (AutobuildMath.Buried(point.y, ZoneSystem.instance.GetGroundHeight(point)))
                    {
                        return "ab_buried";
                    }
                }
            }
            return null;
        }

        /// <summary>Starts holding a schematic in place. Null on success, otherwise why not.</summary>
        internal static string Begin(Player player, string name)
        {
            if (!On) return Loc.T("ab_off");

            var parts = Find(player, name);
            if (parts == null) return Loc.T("ct_not_found", name);
            if (!AutobuildMath.Allowed(parts.Count, PartLimit))
            {
                return Loc.T("ab_too_big", parts.Count, PartLimit);
            }

            // Clears any earlier ghost, along with its materials, before the shared lists are
            // filled again.
            Stop();
            _ghost = MakeGhost(parts, true, GhostParts, GhostBounds, Good);
            Measure(GhostParts, GhostBounds, out _lowest, out _footprint);
            _placing = name;
            _turn = 0f;
            _lift = 0f;
            // Invalid until the first check, which runs on the next Steer since _nextCheck is
            // zero.
            _valid = false;
            // Marked as showing good because the ghost is built with the good materials, so Show
            // only swaps when a check says otherwise.
            _shownValid = true;
            _why = null;
            _readyAt = Time.time + 0.3f;
            _nextCheck = 0f;
            Move(player);
            return null;
        }

        internal static void Stop()
        {
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
            _ghost = null;
            _placing = null;
            GhostParts.Clear();
            GhostBounds.Clear();
            GhostLooks.Clear();
            GhostGood.Clear();
            GhostBad.Clear();

            // These materials were made by TintOf and belong to this class, so they are destroyed
            // here.
            foreach (var material in Good.Values)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }
            foreach (var material in Bad.Values)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }
            Good.Clear();
            Bad.Clear();
        }

        /// <summary>Puts the ghost where the crosshair points, kept clear of the player and lifted
        /// out of the ground.</summary>
        private static void Move(Player player)
        {
            if (_ghost == null || GameCamera.instance == null) return;

            var camera = GameCamera.instance.transform;
            var ahead = camera.forward;
            ahead.y = 0f;
            // Looking straight up or down leaves no horizontal heading, so the player's own facing
            // is used.
            if (ahead.sqrMagnitude < 0.0001f) ahead = player.transform.forward;
            ahead.Normalize();

            // The reach grows with the schematic so a large one can still be aimed far enough away
            // to clear the player.
            float reach = Mathf.Max(player.m_maxPlaceDistance, _footprint * 2f + 4f);
            Vector3 spot;
            RaycastHit hit;
            // Characters are left out so the aim passes through the player and other characters.
            if (Physics.Raycast(camera.position, camera.forward, out hit, 60f, Mask() & ~LayerMask.GetMask("character"), QueryTriggerInteraction.Ignore)
                && Vector3.Distance(hit.point, player.GetEyePoint()) <= reach)
            {
                spot = hit.point;
            }
            else
            {
                // A ray that misses or lands beyond the reach places the ghost a set distance
                // ahead, on the ground.
                spot = player.transform.position + ahead * (AutobuildMath.Clearance(_footprint) + 2f);
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            }

            var away = spot - player.transform.position;
            away.y = 0f;
            float clearance = AutobuildMath.Clearance(_footprint);
            // A spot too close is pushed straight ahead to the clearance distance and kept on or
            // above the ground there.
            if (away.magnitude < clearance)
            {
                spot = player.transform.position + ahead * clearance;
                spot.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(spot), spot.y);
            }

            // The ghost faces the camera's heading plus the wheel turn, so it turns with the view.
            var facing = Quaternion.Euler(0f, Mathf.Repeat(Quaternion.LookRotation(ahead).eulerAngles.y + _turn, 360f), 0f);
            float height = AutobuildMath.SeatHeight(spot.y, _lowest);
            _ghost.transform.SetPositionAndRotation(new Vector3(spot.x, height, spot.z), facing);
            // Seated first so the ground samples in Clear are taken at the seated pose; the second
            // placement then adds the rise and the player's lift. Clear never lowers the ghost,
            // and rises by at most MaxRise, so a bank higher than that still leaves corners under
            // ground and the check reports it buried.
            height = Mathf.Max(height, Clear(GhostParts, GhostBounds, _ghost.transform));
            _ghost.transform.SetPositionAndRotation(new Vector3(spot.x, height + _lift, spot.z), facing);
            if (!_ghost.activeSelf) _ghost.SetActive(true);
        }

        /// <summary>The height that lifts every corner out of the ground, by no more than
        /// <see cref="MaxRise"/>.</summary>
        private static float Clear(List<Transform> holders, List<Bounds> bounds, Transform root)
        {
            float rise = 0f;
            for (int i = 0; i < holders.Count; i++)
            {
                foreach (var corner in Corners(bounds[i]))
                {
                    var point = holders[i].TransformPoint(corner);
                    rise = Mathf.Max(rise, ZoneSystem.instance.GetGroundHeight(point) - point.y);
                }
            }
            // Relative to the root's current height, so it must be called after the ghost is
            // placed at the seated height.
            return root.position.y + Mathf.Min(rise, MaxRise);
        }

        private static void Show(bool valid)
        {
            // Swaps materials only when validity changes, not on every check.
            if (valid == _shownValid) return;
            _shownValid = valid;
            for (int i = 0; i < GhostLooks.Count; i++)
            {
                if (GhostLooks[i] != null)
                {
                    GhostLooks[i].sharedMaterials = valid ? GhostGood[i] : GhostBad[i];
                }
            }
        }

        /// <summary>
        /// Builds a schematic at a spot after checking it there and charging for it. Null with
        /// <paramref name="why"/> set otherwise.
        /// </summary>
        internal static Contraption PlaceAt(Player player, string name, Vector3 at, Quaternion turn, out string why)
        {
            why = null;
            if (player == null || !On)
            {
                why = Loc.T("ab_off");
                return null;
            }

            var parts = Find(player, name);
            if (parts == null)
            {
                why = Loc.T("ct_not_found", name);
                return null;
            }
            if (!AutobuildMath.Allowed(parts.Count, PartLimit))
            {
                why = Loc.T("ab_too_big", parts.Count, PartLimit);
                return null;
            }

            var holders = new List<Transform>();
            var bounds = new List<Bounds>();
            var looks = new Dictionary<Material, Material>();
            // Checks on a fresh, untinted copy of the parts rather than the held ghost, so PlaceAt
            // gives the same answer when called without a ghost. The copy and any materials it
            // made are destroyed even if the check throws.
            var test = MakeGhost(parts, false, holders, bounds, looks);
            string refused;
            try
            {
                test.transform.SetPositionAndRotation(at, turn);
                refused = Check(holders, bounds, at);
            }
            finally
            {
                UnityEngine.Object.Destroy(test);
                foreach (var material in looks.Values)
                {
                    if (material != null) UnityEngine.Object.Destroy(material);
                }
            }

            if (refused != null)
            {
                why = Loc.T(refused);
                Plugin.Log.LogInfo("Autobuild of " + name + " at " + at.ToString("F1") + " was refused: " + refused
                    + (refused == "ab_blocked" ? ", " + LastBlocker : "") + ".");
                return null;
            }

            var cost = Contraptions.Cost(parts);
            // Null when free or when everything is covered; otherwise the first short item and by
            // how much.
            why = Missing(player, cost);
            if (why != null) return null;

            // Paid before spawning, so a spawn that fails after this point has already charged the
            // player.
            Pay(player, cost);
            var body = Contraptions.Spawn(parts, at, turn, player.GetPlayerID());
            if (body == null)
            {
                why = Loc.T("ab_blocked");
                return null;
            }

            Plugin.Log.LogInfo("Autobuild built " + name + " with " + body.Count + " parts and " + Colliders(body) + " colliders for " + player.GetPlayerName() + ".");
            return body;
        }

        private static void Confirm(Player player)
        {
            // Confirm rebuilds from the name, so PlaceAt checks and prices again and does not
            // trust the ghost.
            if (_ghost == null || _placing == null) return;

            if (!_valid)
            {
                Say(player, Loc.T(_why ?? "ab_blocked"));
                return;
            }

            string name = _placing;
            string why;
            var body = PlaceAt(player, name, _ghost.transform.position, _ghost.transform.rotation, out why);
            if (body == null)
            {
                Say(player, why);
                return;
            }

            // The ghost stays up after a refusal so the player can move it and try again.
            Stop();
            Say(player, Loc.T("ab_built", name, body.Count));
        }

        private static float Step()
        {
            if (Plugin.FreeRotationEnabled != null && Plugin.FreeRotationEnabled.Value && Plugin.RotationStep != null)
            {
                // Free rotation steps are kept between 1 and 90 degrees; without it a turn is a
                // sixteenth of a circle.
                return Mathf.Clamp(Plugin.RotationStep.Value, 1f, 90f);
            }
            return 22.5f;
        }

        private static bool Down(ConfigEntry<KeyboardShortcut> entry)
        {
            // An unbound key never counts as pressed.
            return entry != null && entry.Value.MainKey != KeyCode.None && Shortcuts.Down(entry.Value);
        }

        private static void Steer(Player player)
        {
            if (player.IsDead() || !On)
            {
                Stop();
                return;
            }
            // Open UI freezes the ghost in place but keeps it alive.
            if (Ui.Busy()) return;

            float scroll = ZInput.GetMouseScrollWheel();
            if (Mathf.Abs(scroll) > 0.01f)
            {
                if (Keys.Button("AltPlace"))
                {
                    // Lift moves in quarter units and stays between 2 below and 6 above the seated
                    // height.
                    _lift = Mathf.Clamp(_lift + Mathf.Sign(scroll) * 0.25f, -2f, 6f);
                }
                else
                {
                    _turn = Mathf.Repeat(_turn + Mathf.Sign(scroll) * Step(), 360f);
                }
            }

            Move(player);

            if (Time.time >= _nextCheck)
            {
                // Overlap checks run ten times a second at most, not every frame.
                _nextCheck = Time.time + 0.1f;
                string refused = Check(GhostParts, GhostBounds, _ghost.transform.position);
                _valid = refused == null;
                _why = refused;
                Show(_valid);
            }

            // Keeps the click that opened the ghost from the book from also confirming it: clicks
            // are ignored for the first 0.3 seconds after Begin.
            if (Time.time < _readyAt) return;

            if (Keys.ButtonDown("Attack"))
            {
                // Clicking re-checks at once rather than trusting a result up to a tenth of a
                // second old, and resets the timer so the next frame checks again too.
                _nextCheck = 0f;
                string refused = Check(GhostParts, GhostBounds, _ghost.transform.position);
                _valid = refused == null;
                _why = refused;
                Show(_valid);
                Confirm(player);
                return;
            }

            if (Keys.ButtonDown("Block") || Keys.ButtonDown("Remove"))
            {
                Stop();
                Say(player, Loc.T("ab_cancelled"));
            }
        }

        internal static void Tick(Player player)
        {
            if (!On)
            {
                if (_ghost != null) Stop();
                if (AutobuildPanel.IsOpen) AutobuildPanel.Close();
                return;
            }

            AutobuildPanel.Tick();
            if (_ghost != null) Steer(player);

            if (!Down(Key)) return;

            if (AutobuildPanel.IsOpen)
            {
                AutobuildPanel.Close();
                return;
            }
            // The book key while placing drops the ghost and goes back to the book.
            if (_ghost != null)
            {
                Stop();
                AutobuildPanel.Open();
                return;
            }
            if (!Ui.Busy() && !Console.IsVisible())
            {
                AutobuildPanel.Open();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void AutobuildTick(Player __instance)
        {
            long started = Timing.Begin();
            try
            {
                if (_broken || __instance == null || __instance != Player.m_localPlayer) return;

                try
                {
                    Tick(__instance);
                }
                catch (Exception failure)
                {
                    // After one failure the feature stays off for the session, rather than
                    // throwing on every frame.
                    _broken = true;
                    Stop();
                    Plugin.Log.LogError("Autobuild tripped up and is off until the game restarts. " + failure);
                }
            }
            finally
            {
                // Timing is recorded even on early returns and failures.
                Timing.Add(TickTiming, started);
            }
        }

        /// <summary>While a ghost is held, the clicks belong to it, not to the weapon.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void HoldTheWeapon(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            if (_ghost == null || __instance != Player.m_localPlayer) return;

            // Every attack and block input is cleared, so the click that confirms does not also
            // swing; Steer reads the buttons directly.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static bool AutobuildTakesThePlacement(Player __instance)
        {
            // The game's own placement is skipped while a ghost is held, so its own preview does
            // not fight this one.
            return _ghost == null || __instance != Player.m_localPlayer;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void OnShutdown()
        {
            // Leaving a world drops the ghost and frees its tinted materials.
            Stop();
            AutobuildPanel.Close();
        }
    }
}
