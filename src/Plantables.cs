/*
 * Registers cultivator planting pieces cloned from a vanilla sapling and lets the cultivator's
 * remove click clear pickables. Plantables builds one piece per Sprout entry and keeps lookups by
 * plant name and by grown prefab name, which PlantedPickables reads through IsOwn, Grows and
 * SeedFor; icons are set later, when Jotunn reports the pieces registered. PlantedPickables keeps
 * a grid of pickables in the XZ plane, filled by a Pickable.Awake postfix. It uses that grid to
 * hold back own sprouts that would grow onto a standing pickable and to find picked pickables near
 * an aim point. A cultivator right-click passes clearability, no-build, ward and stamina checks
 * before anything is cleared, and PlantHammerHint reuses Aimed and Clearable after a failed hammer
 * removal to suggest the cultivator.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // PLANTING WITH THE CULTIVATOR TOOL. Each plantable is a clone of a vanilla sapling, registered as a
    // CustomPiece in the Cultivator's table, whose grown form is a berry bush, mushroom or flower pickable
    // and whose cost is that pickable's own item.
    internal static class Plantables
    {
        /// <summary>
        /// One plantable. Piece is the clone's prefab name; Name and Description are tokens used by
        /// both the Plant and the Piece; Grown names the prefab the plant turns into; Seed with
        /// Amount is both the build cost and what a ripe marked one gives back.
        /// </summary>
        private sealed class Sprout
        {
            public string Piece, Name, Description, Grown, Seed;
            public int Amount;
            /// <summary>
            /// GrowTime becomes the plant's minimum grow time, and the maximum is one and a half
            /// times it; Radius becomes the grow radius, which also sizes the room that
            /// NoGrowingOnTop checks.
            /// </summary>
            public float GrowTime, Radius;
        }

        /// <summary>
        /// ByGrown is keyed by Grown, so if two entries shared a Grown value, only the later one
        /// would be reachable through Grows and SeedFor.
        /// </summary>
        private static readonly Sprout[] Sprouts =
        {
            new Sprout { Piece="MP_sapling_raspberry",  Name=Loc.Token("featb_plant_raspberry_name"),      Description=Loc.Token("featb_plant_raspberry_desc"),      Grown="RaspberryBush",         Seed="Raspberry",    Amount=5, GrowTime=2000f, Radius=1.4f },
            new Sprout { Piece="MP_sapling_blueberry",  Name=Loc.Token("featb_plant_blueberry_name"),      Description=Loc.Token("featb_plant_blueberry_desc"),      Grown="BlueberryBush",         Seed="Blueberries",  Amount=5, GrowTime=2000f, Radius=1.4f },
            new Sprout { Piece="MP_sapling_cloudberry", Name=Loc.Token("featb_plant_cloudberry_name"),     Description=Loc.Token("featb_plant_cloudberry_desc"),     Grown="CloudberryBush",        Seed="Cloudberry",   Amount=5, GrowTime=2600f, Radius=1.4f },
            new Sprout { Piece="MP_sapling_mushroom",   Name=Loc.Token("featb_plant_mushroom_name"),       Description=Loc.Token("featb_plant_mushroom_desc"),       Grown="Pickable_Mushroom",     Seed="Mushroom",     Amount=3, GrowTime=1400f, Radius=0.7f },
            new Sprout { Piece="MP_sapling_mushroom_yellow", Name=Loc.Token("featb_plant_yellowmushroom_name"), Description=Loc.Token("featb_plant_yellowmushroom_desc"), Grown="Pickable_Mushroom_yellow", Seed="MushroomYellow", Amount=3, GrowTime=1600f, Radius=0.7f },
            new Sprout { Piece="MP_sapling_thistle",    Name=Loc.Token("featb_plant_thistle_name"),        Description=Loc.Token("featb_plant_thistle_desc"),        Grown="Pickable_Thistle",      Seed="Thistle",      Amount=3, GrowTime=1800f, Radius=0.8f },
            new Sprout { Piece="MP_sapling_dandelion",  Name=Loc.Token("featb_plant_dandelion_name"),      Description=Loc.Token("featb_plant_dandelion_desc"),      Grown="Pickable_Dandelion",    Seed="Dandelion",    Amount=3, GrowTime=1200f, Radius=0.7f }
        };

        // The pieces and the icon each one shows. The icon is put on once the pieces are registered and the
        // item database can be read.
        private static readonly Dictionary<Piece, string> Icons = new Dictionary<Piece, string>();

        // What a build on this game did not have, for one line.
        private static readonly List<string> Missing = new List<string>();

        // The name and the grown form of each own piece, so planted ones are told apart through IsOwn, Grows
        // and SeedFor.
        private static readonly HashSet<string> OwnNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the grown prefab's name, which Clearable and Clear compare against
        /// Utils.GetPrefabName of the aimed pickable.
        /// </summary>
        private static readonly Dictionary<string, Sprout> ByGrown = new Dictionary<string, Sprout>(StringComparer.Ordinal);

        /// <summary>
        /// Fills both lookups before any member can read them. OwnNames holds the Name tokens,
        /// which Build also writes into plant.m_name, so IsOwn recognises every clone made from
        /// this table.
        /// </summary>
        static Plantables()
        {
            foreach (var sprout in Sprouts)
            {
                OwnNames.Add(sprout.Name);
                // The indexer replaces rather than throws, so a repeated Grown keeps the last
                // sprout.
                ByGrown[sprout.Grown] = sprout;
            }
        }

        internal static bool IsOwn(Plant plant)
        {
            // The match is by m_name alone, so any plant carrying one of these tokens counts as
            // own.
            return plant != null && plant.m_name != null && OwnNames.Contains(plant.m_name);
        }

        internal static bool Grows(string grown)
        {
            return grown != null && ByGrown.ContainsKey(grown);
        }

        internal static bool SeedFor(string grown, out string seed, out int amount)
        {
            // On failure the outs are null and 0, so callers must test the return value before
            // using seed or amount.
            seed = null;
            amount = 0;
            if (grown == null || !ByGrown.TryGetValue(grown, out var sprout)) return false;
            seed = sprout.Seed;
            amount = sprout.Amount;
            return true;
        }

        internal static void Register()
        {
            // The first of these four names that PrefabManager knows becomes the clone source for
            // every sprout. When none is known, nothing is registered.
            var baseSapling = FirstOf("sapling_carrot", "sapling_turnip", "sapling_onion", "sapling_barley");
            if (baseSapling == null)
            {
                Plugin.Log.LogWarning("No vanilla sapling to build on; planting bushes and mushrooms is unavailable.");
                return;
            }

            int added = 0;
            // Only pieces that PieceManager accepted are counted; failures leave their names in
            // Missing instead.
            foreach (var sprout in Sprouts)
                if (Build(baseSapling, sprout, track: true) != null) added++;

            // Missing holds the Grown name when the pickable is absent and the Piece name when
            // cloning fails, so both kinds appear in this one line.
            if (Missing.Count > 0)
                Plugin.Log.LogInfo("Left out of the planting list, this game does not have them: " + string.Join(", ", Missing) + ".");
            if (added > 0)
            {
                // The icon hook is only needed when at least one piece exists to receive an icon.
                HookIcons();
                Plugin.Log.LogInfo("Registered " + added + " things you can plant with the cultivator.");
            }
        }

        private static void HookIcons()
        {
            // The flag keeps ApplyIcons subscribed only once, since both Register and AddOwn call
            // this.
            if (_iconsHooked) return;
            _iconsHooked = true;
            PieceManager.OnPiecesRegistered += ApplyIcons;
        }

        private static bool _iconsHooked;

        /// <summary>
        /// Adds a plantable from outside the Sprouts table, using the same base-sapling choice as
        /// Register. It does not go through Features.TrackPlantable. The lookups are updated only
        /// after Build succeeds, and the result is the Piece component, or null on any failure.
        /// </summary>
        internal static Piece AddOwn(string piece, string name, string description, string grown, string seed,
            int amount, float growTime, float radius)
        {
            var baseSapling = FirstOf("sapling_carrot", "sapling_turnip", "sapling_onion", "sapling_barley");
            if (baseSapling == null) return null;
            var sprout = new Sprout { Piece = piece, Name = name, Description = description, Grown = grown,
                Seed = seed, Amount = amount, GrowTime = growTime, Radius = radius };
            var custom = Build(baseSapling, sprout, track: false);
            if (custom == null) return null;
            OwnNames.Add(name);
            // Replaces any earlier sprout with the same grown name, so SeedFor then returns this
            // seed and amount.
            ByGrown[grown] = sprout;
            HookIcons();
            return custom.Piece;
        }

        /// <summary>
        /// Returns null when no name has a prefab, including when no names are passed.
        /// </summary>
        private static string FirstOf(params string[] names)
        {
            foreach (var name in names)
                if (PrefabManager.Instance.GetPrefab(name) != null) return name;
            return null;
        }

        // One planting piece, or null when the game lacks its sprout or its pickable.
        private static CustomPiece Build(string baseSapling, Sprout sprout, bool track)
        {
            // The pickable is looked up before cloning, so a missing one stops the work before any
            // clone is made.
            var grown = PrefabManager.Instance.GetPrefab(sprout.Grown);
            if (grown == null)
            {
                Missing.Add(sprout.Grown);
                return null;
            }

            var piece = PrefabManager.Instance.CreateClonedPrefab(sprout.Piece, baseSapling);
            if (piece == null)
            {
                Missing.Add(sprout.Piece);
                return null;
            }
            var plant = piece.GetComponent<Plant>();
            if (plant == null)
            {
                Missing.Add(sprout.Piece);
                return null;
            }
            plant.m_name = sprout.Name;
            // The array holds only this sprout's pickable as the grown form.
            plant.m_grownPrefabs = new[] { grown };
            plant.m_growTime = sprout.GrowTime;
            // For example, a raspberry at 2000 gets a maximum of 3000, and a mushroom at 1400 gets
            // 2100.
            plant.m_growTimeMax = sprout.GrowTime * 1.5f;
            plant.m_growRadius = sprout.Radius;
            // It needs cultivated ground, tolerates heat and cold, accepts every biome and stays
            // in place when it cannot grow. It grows at a fixed scale of 1.
            plant.m_needCultivatedGround = true;
            plant.m_destroyIfCantGrow = false;
            plant.m_tolerateHeat = true;
            plant.m_tolerateCold = true;
            plant.m_biome = Heightmap.Biome.AllBiomes;
            plant.m_minScale = 1f;
            plant.m_maxScale = 1f;

            // Without a Piece component the clone gets no icon entry, while its name, description
            // and cost still come from the PieceConfig below.
            var basePiece = piece.GetComponent<Piece>();
            if (basePiece != null)
            {
                basePiece.m_name = sprout.Name;
                basePiece.m_description = sprout.Description;
                basePiece.m_cultivatedGroundOnly = true;
                // Set to None, alongside the plant's AllBiomes above.
                basePiece.m_onlyInBiome = Heightmap.Biome.None;
                // Keyed by the Piece component and valued by the seed item's name; ApplyIcons
                // resolves it once ObjectDB exists.
                Icons[basePiece] = sprout.Seed;
            }

            // The cost is Amount of the Seed item, marked as recoverable, in the Cultivator's
            // table.
            var custom = new CustomPiece(piece, false, new PieceConfig
            {
                Name = sprout.Name,
                Description = sprout.Description,
                PieceTable = PieceTables.Cultivator,
                Requirements = new[] { new RequirementConfig { Item = sprout.Seed, Amount = sprout.Amount, Recover = true } }
            });
            // Only pieces built by Register are passed to Features.TrackPlantable; this happens
            // before AddPiece is asked.
            if (track) Features.TrackPlantable(custom);
            // When PieceManager refuses the piece, the result is null, which Register does not
            // count and AddOwn returns as null.
            return PieceManager.Instance.AddPiece(custom) ? custom : null;
        }

        /// <summary>
        /// Runs on each OnPiecesRegistered. Each queued piece takes the icon of its seed item. A
        /// destroyed piece, or a seed item with no prefab, is skipped, and that piece keeps the
        /// icon it had. Nothing happens until ObjectDB exists.
        /// </summary>
        private static void ApplyIcons()
        {
            if (ObjectDB.instance == null) return;
            foreach (var entry in Icons)
            {
                if (entry.Key == null) continue;
                var itemPrefab = ObjectDB.instance.GetItemPrefab(entry.Value);
                if (itemPrefab == null) continue;
                var drop = itemPrefab.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null)
                    entry.Key.m_icon = drop.m_itemData.GetIcon();
            }
        }
    }

    // CLEARING PLANTED PICKABLES WITH THE CULTIVATOR TOOL. Aimed at a bush or a mushroom, right-click takes it
    // out when it is clearable. A ripe one grown from an own planting gives back the seeds it cost; any other
    // ripe one is picked first. Own sprouts also wait instead of growing on top of a pickable already there.
    [HarmonyPatch]
    internal static class PlantedPickables
    {
        /// <summary>
        /// Side length of a grid cell in world units. It is also the largest height gap Occupant
        /// accepts.
        /// </summary>
        private const float Cell = 2f;
        /// <summary>
        /// Radius around a ray hit that is searched for a picked pickable the ray itself missed.
        /// </summary>
        private const float HiddenReach = 0.6f;
        private const int SweepEvery = 4096;

        internal const string GrowsBackHere = "grows back here";

        /// <summary>
        /// ZDO key for the planted mark, stored as a bool on the grown pickable.
        /// </summary>
        private static readonly int PlantedKey = "MP_PlantedPickable".GetStableHashCode();

        /// <summary>
        /// Any of these reflected accessors may come back null. View then falls back to
        /// GetComponent, except in Marked, where null means unmarked. A null PlantStatus turns off
        /// NoGrowingOnTop, a null RemovePressed or LastToolUse turns off clearing, a null AllWards
        /// means never inside a ward, and a null BuildStamina or PlaceDurability skips that cost.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> View = SafeAccess.FieldRef<Pickable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Plant, Plant.Status> PlantStatus = SafeAccess.FieldRef<Plant, Plant.Status>("m_status");
        private static readonly AccessTools.FieldRef<Player, float> RemovePressed = SafeAccess.FieldRef<Player, float>("m_removePressedTime");
        private static readonly AccessTools.FieldRef<Player, float> LastToolUse = SafeAccess.FieldRef<Player, float>("m_lastToolUseTime");
        private static readonly AccessTools.FieldRef<List<PrivateArea>> AllWards = SafeAccess.StaticFieldRef<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
        private static readonly Func<Player, float> BuildStamina = SafeAccess.Call<Func<Player, float>>(typeof(Player), "GetBuildStamina");
        private static readonly Func<Player, ItemDrop.ItemData, float> PlaceDurability = SafeAccess.Call<Func<Player, ItemDrop.ItemData, float>>(typeof(Player), "GetPlaceDurability");

        // Every pickable with a respawn time, by its cell. Entries that are gone are dropped when met and
        // swept out after every few thousand additions.
        private static readonly Dictionary<long, List<Pickable>> Cells = new Dictionary<long, List<Pickable>>();
        /// <summary>
        /// A reused buffer, because the dictionary cannot lose keys while Sweep enumerates it.
        /// </summary>
        private static readonly List<long> Emptied = new List<long>();
        /// <summary>
        /// Number of additions since the last sweep.
        /// </summary>
        private static int _added;
        /// <summary>
        /// Each of these two flags lets its log line be written only once per session.
        /// </summary>
        private static bool _toldHeld;
        private static bool _toldCleared;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), "Awake")]
        private static void Track(Pickable __instance)
        {
            // Only pickables with a respawn time and a ZDO are indexed, so Occupant never sees the
            // others.
            if (__instance == null || __instance.m_respawnTimeMinutes <= 0f) return;
            var nview = View != null ? View(__instance) : __instance.GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            var at = __instance.transform.position;
            // The cell is the floored XZ position divided by Cell. For example, x -0.5 and z 3.9
            // give cell (-1, 1), because FloorToInt rounds negatives down.
            var key = Key(Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.z / Cell));
            if (!Cells.TryGetValue(key, out var inCell))
            {
                inCell = new List<Pickable>();
                Cells[key] = inCell;
            }
            inCell.Add(__instance);
            // Every 4096th addition triggers a full sweep of gone entries.
            if (++_added >= SweepEvery)
            {
                _added = 0;
                Sweep();
            }
        }

        // The mark goes on the grown pickable, since that is what persists to the save and what a remove targets.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Plant), "Grow")]
        private static void MarkWhatWasPlanted(Plant __instance, GameObject __result)
        {
            // __result is the object the plant grew into. Only own plants mark it, so wild
            // pickables never carry the mark.
            if (__result == null || !Plantables.IsOwn(__instance)) return;
            var nview = __result.GetComponent<ZNetView>();
            var zdo = nview != null ? nview.GetZDO() : null;
            if (zdo != null) zdo.Set(PlantedKey, true);
        }

        // A healthy own sprout with a pickable already standing in its room shows the game's not-enough-space
        // status instead of growing a second one on top.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(Plant), "UpdateHealth")]
        private static void NoGrowingOnTop(Plant __instance)
        {
            // The low priority lets this run after normal-priority postfixes on UpdateHealth. The
            // status is only overridden when the game has left it Healthy.
            if (PlantStatus == null || __instance == null || __instance.GetStatus() != Plant.Status.Healthy) return;
            if (!Plantables.IsOwn(__instance)) return;
            var occupant = Occupant(__instance.transform.position, Room(__instance));
            if (occupant == null) return;
            // Written to the private field, so whatever reads the status next sees NotEnoughSpace.
            PlantStatus(__instance) = Plant.Status.NotEnoughSpace;
            if (!_toldHeld)
            {
                _toldHeld = true;
                Plugin.Log.LogInfo("A planted " + Utils.GetPrefabName(__instance.gameObject) + " at " +
                    __instance.transform.position.ToString("0.0") + " is waiting for room: a " +
                    Utils.GetPrefabName(occupant.gameObject) + " already stands there, picked " +
                    occupant.GetPicked() + ". It shows the game's need more space instead of growing a second one on top.");
            }
        }

        internal static bool Blocks(Plant plant, Vector3 at)
        {
            // The same test as NoGrowingOnTop, but for a position that may differ from where the
            // plant stands.
            return Plantables.IsOwn(plant) && Occupant(at, Room(plant)) != null;
        }

        private static float Room(Plant plant)
        {
            // A floor of 0.3 keeps a tiny or zero radius from finding nothing. A mushroom's 0.7
            // stays 0.7, and 0.1 becomes 0.3.
            return Mathf.Max(0.3f, plant.m_growRadius);
        }

        internal static Pickable Occupant(Vector3 at, float radius)
        {
            // Scans every cell touched by the square of side 2 times reach around the point. For
            // example, x 3.9 with reach 0.7 spans 3.2 to 4.6, which is cells 1 and 2 along x.
            var reach = Mathf.Max(0.05f, radius);
            int x0 = Mathf.FloorToInt((at.x - reach) / Cell), x1 = Mathf.FloorToInt((at.x + reach) / Cell);
            int z0 = Mathf.FloorToInt((at.z - reach) / Cell), z1 = Mathf.FloorToInt((at.z + reach) / Cell);
            Pickable best = null;
            // Starting at reach squared means only candidates within reach in XZ can win. The
            // nearest one wins, and on equal distance the later one checked replaces the earlier.
            float bestDist = reach * reach;
            for (int cx = x0; cx <= x1; cx++)
            for (int cz = z0; cz <= z1; cz++)
            {
                if (!Cells.TryGetValue(Key(cx, cz), out var inCell)) continue;
                // Walking backwards lets RemoveAt drop gone entries without skipping the next one.
                for (int i = inCell.Count - 1; i >= 0; i--)
                {
                    var candidate = inCell[i];
                    if (Gone(candidate)) { inCell.RemoveAt(i); continue; }
                    var offset = candidate.transform.position - at;
                    // Pickables more than one cell above or below are ignored, so different levels
                    // do not block each other.
                    if (Mathf.Abs(offset.y) > Cell) continue;
                    offset.y = 0f;
                    float distSqr = offset.sqrMagnitude;
                    if (distSqr > bestDist) continue;
                    best = candidate;
                    bestDist = distSqr;
                }
            }
            return best;
        }

        private static long Key(int x, int z)
        {
            // x fills the high 32 bits and z is cast to unsigned, so a negative z does not
            // sign-extend over x. Because the low bits of the shifted x are zero, the XOR acts as
            // an OR and each pair gets its own key; x 1 and z -1 give 0x00000001FFFFFFFF.
            return ((long)x << 32) ^ (uint)z;
        }

        // A destroyed pickable's entry still sits in its cell until it is met or swept.
        private static bool Gone(Pickable pickable)
        {
            // The Unity null check also catches destroyed objects.
            if (pickable == null) return true;
            var nview = View != null ? View(pickable) : pickable.GetComponent<ZNetView>();
            return nview == null || !nview.IsValid();
        }

        private static void Sweep()
        {
            Emptied.Clear();
            // Drops gone entries from every cell, then removes the cells left empty.
            foreach (var cell in Cells)
            {
                cell.Value.RemoveAll(Gone);
                if (cell.Value.Count == 0) Emptied.Add(cell.Key);
            }
            foreach (var key in Emptied) Cells.Remove(key);
            Emptied.Clear();
        }

        // The cultivator's right click, taken from the placement update: the game's no-build, ward and stamina
        // checks run first, and a clear costs stamina and durability like a removal does.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void ClearWithTheCultivator(Player __instance, bool takeInput)
        {
            // Only the local player's input counts, and only while the reflected timers are
            // available.
            if (!takeInput || __instance == null || __instance != Player.m_localPlayer) return;
            if (RemovePressed == null || LastToolUse == null) return;
            if (!__instance.InPlaceMode() || __instance.IsDead() || Hud.IsPieceSelectionVisible()) return;
            // The remove press must be under 0.2 seconds old.
            if (Time.time - RemovePressed(__instance) >= 0.2f) return;
            var tool = __instance.GetBuildTool();
            var item = GameAccess.RightItem(__instance);
            // Tools that can remove pieces are left to the game's own removal, and only the tool
            // named after the Cultivator table goes on.
            if (tool == null || item == null || tool.m_canRemovePieces) return;
            if (tool.name != PieceTables.Cultivator) return;
            // The player's remove delay limits how often a clear can happen.
            if (Time.time - LastToolUse(__instance) <= __instance.m_removeDelay) return;
            // Pushing the press time far into the past stops later frames from handling the same
            // press again.
            RemovePressed(__instance) = -9999f;

            bool hidden;
            var target = Aimed(__instance, out hidden);
            if (target == null) return;

            // These values are gathered for the detail log line below; Clearable works them out
            // again itself.
            var marked = Marked(target);
            var tilled = Tilled(target.transform.position);
            var byPlayer = PlacedByPlayer(target);
            var wardReach = target.m_respawnTimeMinutes > 0f && InWard(target.transform.position);
            var name = Utils.GetPrefabName(target.gameObject);
            Plugin.Detail("Cultivator remove aimed at " + name + " at " + target.transform.position.ToString("0.0") +
                ": planted mark " + marked + ", tilled or seed bed " + tilled + ", placed by a player " + byPlayer +
                ", inside a ward " + wardReach + ", picked " + target.GetPicked() + ", found under the ground hit " + hidden + ".");
            if (!Clearable(target))
            {
                // A refusal message is shown at most every 3 seconds, and never for a pickable
                // found only under the hit point.
                if (!hidden && Time.time - _toldWildAt > 3f)
                {
                    _toldWildAt = Time.time;
                    __instance.Message(MessageHud.MessageType.Center, Loc.T("plant_clear_wild"));
                }
                return;
            }

            var at = target.transform.position;
            // The game's no-build check comes first, then the ward access check, then stamina, and
            // each refusal shows its own message.
            if (Location.IsInsideNoBuildLocation(at))
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                return;
            }
            if (!PrivateArea.CheckAccess(at, 0f, true, false))
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return;
            }
            if (!__instance.HaveStamina(item.m_shared.m_attack.m_attackStamina))
            {
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                return;
            }

            // The cost is paid only after Clear: stamina from GetBuildStamina, durability scaled
            // by the game's durability rate, plus noise, effect and animation.
            Clear(__instance, target, marked, name, at);
            LastToolUse(__instance) = Time.time;
            __instance.AddNoise(50f);
            if (BuildStamina != null) __instance.UseStamina(BuildStamina(__instance));
            if (item.m_shared.m_useDurability && PlaceDurability != null)
                item.m_durability -= PlaceDurability(__instance, item) * Game.m_durabilityRate;
            item.m_shared.m_destroyEffect.Create(at, Quaternion.identity, null, 1f, -1, default(ZDOID));
            __instance.FaceLookDirection();
            var animator = __instance.GetZAnim();
            if (animator != null) animator.SetTrigger(item.m_shared.m_attack.m_attackAnimation);
        }

        // Own plantables that were marked or stand on tilled ground can always be cleared, and so can
        // player-placed pickables. Anything else needs a respawn time and to be inside an enabled ward, or
        // the wild setting to be on.
        internal static bool WildToo { get { return Plugin.CultivatorClearsWild != null && Plugin.CultivatorClearsWild.Value; } }

        internal static bool Clearable(Pickable target)
        {
            // Plans are never clearable. For example, an unmarked raspberry bush on untilled
            // ground matches Grows but fails both the mark and the tilled test, so unless a player
            // placed it, it needs a respawn time and either a ward or the wild setting.
            if (target == null || Plans.IsPlan(target)) return false;
            var at = target.transform.position;
            var name = Utils.GetPrefabName(target.gameObject);
            if (!Plantables.Grows(name) || (!Marked(target) && !Tilled(at)))
            {
                if (!PlacedByPlayer(target))
                    return target.m_respawnTimeMinutes > 0f && (InWard(at) || WildToo);
            }
            return true;
        }

        // What the camera aims at within placing distance. When the hit is no pickable, a picked pickable
        // close to the hit point is taken instead and counts as hidden.
        internal static Pickable Aimed(Player player, out bool hidden)
        {
            // The camera ray reaches 50 units, but a hit must also be closer to the eye than the
            // player's place distance.
            hidden = false;
            if (GameCamera.instance == null || player.m_eye == null) return null;
            // The layer mask is built on the first call and cached afterwards.
            if (_rayMask == 0)
                _rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "item");
            var camera = GameCamera.instance.transform;
            if (!Physics.Raycast(camera.position, camera.forward, out var hit, 50f, _rayMask)) return null;
            if (Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance) return null;
            var aimed = hit.collider.GetComponentInParent<Pickable>();
            if (aimed != null) return aimed;
            var buried = Occupant(hit.point, HiddenReach);
            // The fallback takes only picked pickables; an unpicked one near the hit is not
            // returned.
            if (buried == null || !buried.GetPicked()) return null;
            hidden = true;
            return buried;
        }

        private static int _rayMask;

        private static bool PlacedByPlayer(Pickable pickable)
        {
            var piece = pickable.GetComponent<Piece>();
            // False when the pickable has no Piece component.
            return piece != null && piece.IsPlacedByPlayer();
        }

        // Inside any enabled ward's reach.
        private static bool InWard(Vector3 at)
        {
            var wards = AllWards != null ? AllWards() : null;
            if (wards == null) return false;
            foreach (var area in wards)
            {
                // The distance is measured in XZ and must be strictly less than the ward's radius.
                // The ward must also have a valid view with its enabled flag set.
                if (area == null || Utils.DistanceXZ(area.transform.position, at) >= area.m_radius) continue;
                var nview = area.GetComponent<ZNetView>();
                var aZdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (aZdo != null && aZdo.GetBool(ZDOVars.s_enabled, false)) return true;
            }
            return false;
        }

        private static bool Marked(Pickable pickable)
        {
            // With no View accessor there is no fallback here, so everything reads as unmarked.
            var nview = View != null ? View(pickable) : null;
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return zdo != null && zdo.GetBool(PlantedKey, false);
        }

        // A seed bed under it or cultivated ground counts as farmland.
        private static bool Tilled(Vector3 at)
        {
            // The seed bed is probed 0.3 above the position.
            if (SeedBed.Under(at + Vector3.up * 0.3f, out _, out _)) return true;
            var heightmap = Heightmap.FindHeightmap(at);
            return heightmap != null && heightmap.IsCultivated(at);
        }

        private static void Clear(Player player, Pickable target, bool marked, string name, Vector3 at)
        {
            var nview = View != null ? View(target) : target.GetComponent<ZNetView>();
            // A pickable without a valid view is left as it is, with no effect played.
            if (nview == null || !nview.IsValid()) return;

            bool grown = target.CanBePicked();
            var giving = "nothing, it was already picked";
            // Ownership is claimed first, before the pick RPC and the destroy that follow.
            nview.ClaimOwnership();
            // A ripe marked pickable with a known seed returns its planting cost; a marked ripe
            // raspberry bush gives 5 Raspberry. Any other ripe pickable is picked normally, and an
            // unripe one gives nothing.
            if (grown && marked && Plantables.SeedFor(name, out var seed, out var amount))
            {
                GiveBack(seed, amount, at);
                giving = amount + " " + seed + ", what it cost to plant";
            }
            else if (grown)
            {
                nview.InvokeRPC("RPC_Pick", 0);
                giving = "what picking it gives";
            }
            player.m_removeEffects.Create(at, Quaternion.identity, null, 1f, -1, player.GetZDOID());
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(target.gameObject);
            if (!_toldCleared)
            {
                _toldCleared = true;
                Plugin.Log.LogInfo("The cultivator cleared a planted " + name + " at " + at.ToString("0.0") +
                    " and gave back " + giving + ".");
            }
        }

        // Dropped on the ground where the plant stood, in stacks no larger than the item allows.
        private static void GiveBack(string seed, int amount, Vector3 at)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(seed) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || amount <= 0) return;
            // The floor of 1 keeps the loop finite when the stack size is zero. For example, 5
            // with a stack size of 50 makes one stack, and 120 makes stacks of 50, 50 and 20.
            int perStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = amount;
            while (left > 0)
            {
                int stack = Mathf.Min(left, perStack);
                // Each stack appears half a unit above the spot, scattered within 0.3, with a
                // random yaw.
                var where = at + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                var instance = UnityEngine.Object.Instantiate(prefab, where,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var dropped = instance != null ? instance.GetComponent<ItemDrop>() : null;
                if (dropped != null)
                {
                    dropped.SetStack(stack);
                    ItemDrop.OnCreateNew(dropped, false);
                }
                left -= stack;
            }
        }

        /// <summary>
        /// Starting at -100 lets the first refusal message through without waiting for the
        /// cooldown.
        /// </summary>
        private static float _toldWildAt = -100f;
    }

    // When the hammer's remove finds nothing to take and it is aimed at a clearable pickable, a message
    // points the player to the cultivator, at most once every few seconds.
    [HarmonyPatch]
    internal static class PlantHammerHint
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static void PointToTheCultivator(Player __instance, bool __result)
        {
            // Only runs when the game's RemovePiece found nothing, and at most once every 3
            // seconds.
            if (__result || __instance == null || __instance != Player.m_localPlayer) return;
            if (Time.time - _toldAt < 3f) return;
            try
            {
                var aimed = PlantedPickables.Aimed(__instance, out var hidden);
                // Hidden finds and pickables that carry a Piece component get no hint.
                if (aimed == null || hidden) return;
                if (aimed.GetComponent<Piece>() != null) return;
                if (!PlantedPickables.Clearable(aimed)) return;
                _toldAt = Time.time;
                __instance.Message(MessageHud.MessageType.Center, Loc.T("plant_clear_hammer"));
            }
            catch (Exception ex)
            {
                // A hint, never worth more than this: whatever the check ran into, the cooldown is kept so
                // a broken pickable is not asked about thirty times a second.
                _toldAt = Time.time;
                Plugin.Log.LogWarning("The hammer could not check the plant it was pointed at: " + ex.Message);
            }
        }

        /// <summary>
        /// Starting at -100 lets the first hint show at once.
        /// </summary>
        private static float _toldAt = -100f;
    }
}
