/*
 * Builds and runs riding for tamed creatures. A static table of MountKind entries, keyed by
 * creature prefab name, supplies saddle items, seat layout and riding numbers. Register clones and
 * tints a game saddle into a new item for each grafted kind, then Graft attaches a hand-built
 * Sadle holder to each tame of such a kind, and Track puts saddled tames into a live list. Tick
 * walks that list, and for the local rider it tunes speed and stamina and adds ride time to the
 * creature's ZDO, which raises its level. Graft, Track, Tick and the gates all do nothing until
 * Register has run, and creatures another riding mod already saddles are recorded in Owners and
 * left to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Saddles and riding. Wolf, boar, deer and troll take a saddle added here, grafted onto a
    /// tame of that creature with the game's own Sadle script; lox and asksvin keep the game's
    /// saddles. Ride time raises a mount's level and the saddle's quality sets its tier.
    /// Gate: MountsEnabled.
    /// </summary>
    internal static class Mounts
    {
        /// <summary>
        /// False until Register has finished, even when the setting is on, and false while the
        /// config entry is missing, so every gate that reads Enabled stays shut during start-up.
        /// </summary>
        internal static bool Enabled => _registered && Plugin.MountsEnabled != null
                                                    && Plugin.MountsEnabled.Value;

        /// <summary>
        /// Written only by RPC_Tier on the owner (at least 1) and reset to 1 by DropSaddle; Tier
        /// clamps the read value to 1..MaxTier of the kind.
        /// </summary>
        internal const string TierKey = "MP_MountTier";               // ZDO: the tier of the saddle put on
        /// <summary>
        /// Grows by the tick step of 0.25 s per pass, only while the local owner rides and the body
        /// moves faster than 1 m/s; Level turns it into a mastery level.
        /// </summary>
        internal const string RideKey = "MP_MountRide";               // ZDO: seconds ridden on the move, lifetime

        internal static Synced<float> StaminaDrain;
        internal static Synced<float> FedRegen;
        internal static Synced<string> NotRidden;     // prefab names the host lets nobody ride
        private static string _notRiddenFrom;         // the wire value the cached list was split from
        /// <summary>
        /// Lowercased entries split from _notRiddenFrom; rebuilt only when the host's string
        /// changes, so each hover does not re-split it.
        /// </summary>
        private static readonly List<string> NotRiddenNames = new List<string>();
        /// <summary>
        /// Holds the rider's player ID as a long; Update rewrites it only when a different player
        /// rides, and Whistle calls in only mounts whose stored ID matches the whistler.
        /// </summary>
        internal const string RiderKey = "MP_MountRider";             // ZDO: the player who last rode it
        /// <summary>
        /// Shares its text with TierKey; Track registers the handler on each tracked view and
        /// BeforeSaddle invokes it when a saddle goes on.
        /// </summary>
        internal const string TierRpc = "MP_MountTier";
        /// <summary>
        /// Also the number of thresholds in LevelMinutes, so the cap in Level and the top threshold
        /// agree at 5.
        /// </summary>
        internal const int MaxLevel = 5;
        /// <summary>
        /// Metres, compared with Vector3.Distance in Whistle and shown rounded in the message when
        /// no mount heard.
        /// </summary>
        private const float WhistleReach = 150f;

        // Minutes ridden to reach each level.
        private static readonly float[] LevelMinutes = { 10f, 30f, 60f, 100f, 150f };

        /// <summary>Every saddle, game and added, by the creature it fits.</summary>
        internal static readonly Dictionary<string, MountKind> Kinds =
            new Dictionary<string, MountKind>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the saddle item's shared m_name token, filled in Register for every kind whose
        /// Item resolved; RefuseSaddle and Explain use it to tell a table saddle from any other
        /// item.
        /// </summary>
        private static readonly Dictionary<string, MountKind> BySaddleName =
            new Dictionary<string, MountKind>(StringComparer.Ordinal);
        /// <summary>
        /// One entry per tracked tame, appended by Track and pruned in Tick once any of its
        /// references is gone; Find, Whistle and the periodic pass all scan it linearly.
        /// </summary>
        private static readonly List<Rideable> Live = new List<Rideable>();
        /// <summary>
        /// Only recipes built by MakeSaddle land here, so Apply toggles grafted saddles and never
        /// touches the game's own lox or asksvin recipes.
        /// </summary>
        private static readonly Dictionary<Recipe, MountKind> SaddleRecipes
            = new Dictionary<Recipe, MountKind>();
        /// <summary>
        /// Creature names already logged as ridden on a foreign saddle; HashSet.Add returning false
        /// keeps that log line to once per name.
        /// </summary>
        private static readonly HashSet<string> SteppedAside = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Prefab name to the mod name or names believed to saddle it, or an empty string when no
        /// riding mod was found; an entry switches that creature's recipe off in Apply and selects
        /// the message in Explain.
        /// </summary>
        internal static readonly Dictionary<string, string> Owners
            = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Display names of matching plugins, without duplicates; its count decides how OtherMod
        /// names a saddle's maker and feeds the claim checks.
        /// </summary>
        internal static readonly List<string> RidingMods = new List<string>();

        /// <summary>
        /// <see cref="Sadle.UseStamina"/> is protected in the game, so it is reached through
        /// SafeAccess.
        /// </summary>
        private static readonly Action<Sadle, float> UseStamina =
            SafeAccess.Call<Action<Sadle, float>>(typeof(Sadle), "UseStamina", new[] { typeof(float) });

        /// <summary>
        /// Set at the end of Register, after every kind has its item; most entry points return
        /// early while it is false.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Time.time at which Tick runs its next quarter-second pass.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Static, so the control hint appears once per game run, for the first mount ridden, not
        /// once per mount.
        /// </summary>
        private static bool _hinted;
        internal static string CartMod;               // the installed cart mod's name, if it is here
        /// <summary>
        /// Names already logged for leaving a saddle to another mod; shared by Graft and Unseated
        /// so each creature gets at most one such line.
        /// </summary>
        private static readonly HashSet<string> LeftAlone = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The ZNetScene last scanned by ScanPrefabs; a new scene instance triggers one fresh scan
        /// of its prefabs.
        /// </summary>
        private static ZNetScene _scannedScene;
        private static Sadle _vanillaSadle;           // from the game's own Lox, for drowning FX

        private const float StrikeCost = 6f;          // stamina one bite spends

        /// <summary>
        /// Seeds the table with six kinds before anything reads it; Register later adds the dragon
        /// and horse kinds. RequirementConfig takes item, first-craft amount, amount per upgrade
        /// level and recovery, so an entry such as 0, 2 is needed only for quality upgrades. The
        /// four grafted kinds get items built from these values, while lox and asksvin only
        /// contribute riding numbers and have their saddle found by prefab name.
        /// </summary>
        static Mounts()
        {
            // MaxTier 4 becomes the item's max quality, so upgrades reach tier 4, which gives a
            // speed factor of 1 + 0.06 × 3 = 1.18 before level and bloodline. Pulls and Hitch mark
            // it as able to take a cart at that offset.
            Add(new MountKind
            {
                Creature = "Wolf",
                Saddle = "MP_SaddleWolf",
                Grafted = true,
                NameKey = "mounts_saddle_wolf",
                DescKey = "mounts_saddle_wolf_desc",
                Station = CraftingStations.Workbench,
                StationLevel = 2,
                Recipe = new[]
                {
                    new RequirementConfig("WolfPelt", 3, 2, true),
                    new RequirementConfig("LeatherScraps", 6, 0, true),
                    new RequirementConfig("Iron", 2, 0, true),
                    new RequirementConfig("WolfFang", 0, 2, true),
                    new RequirementConfig("Silver", 0, 1, true)
                },
                MaxTier = 4,
                SeatBone = "Spine1",
                Scale = 0.6f,
                Base = -0.02f,
                Seat = 0.26f,
                Forward = -0.05f,
                UseRange = 5f,
                Tint = new Color(0.62f, 0.66f, 0.78f, 1f),
                Walk = 4.5f,
                Run = 9f,
                Turn = 140f,
                RunTurn = 170f,
                Stamina = 150f,
                RunDrain = 3f,
                SwimDrain = 8f,
                Regen = 1.5f,
                RegenHungry = 0.3f,
                Jump = 9f,
                JumpCost = 12f,
                Carry = 60f,
                Pulls = true,
                Hitch = new Vector3(0f, 0.8f, -0.3f),
                Size = 1.5f,
                Grown = 2.2f,
                Tallest = 3.5f
            });
            // The only grafted kind at station level 1, with the smallest grafted stamina pool
            // (90) and the fastest turning of the four.
            Add(new MountKind
            {
                Creature = "Boar",
                Saddle = "MP_SaddleBoar",
                Grafted = true,
                NameKey = "mounts_saddle_boar",
                DescKey = "mounts_saddle_boar_desc",
                Station = CraftingStations.Workbench,
                StationLevel = 1,
                Recipe = new[]
                {
                    new RequirementConfig("LeatherScraps", 8, 3, true),
                    new RequirementConfig("DeerHide", 2, 0, true),
                    new RequirementConfig("Resin", 4, 0, true),
                    new RequirementConfig("Bronze", 0, 1, true)
                },
                MaxTier = 4,
                SeatBone = "Spine1",
                Scale = 0.55f,
                Base = -0.02f,
                Seat = 0.26f,
                Forward = -0.1f,
                UseRange = 4f,
                Tint = new Color(0.85f, 0.62f, 0.48f, 1f),
                Walk = 4f,
                Run = 8.5f,
                Turn = 170f,
                RunTurn = 220f,
                Stamina = 90f,
                RunDrain = 2.5f,
                SwimDrain = 8f,
                Regen = 1.2f,
                RegenHungry = 0.25f,
                Jump = 8f,
                JumpCost = 12f,
                Carry = 40f,
                Pulls = true,
                Hitch = new Vector3(0f, 0.6f, -0.2f),
                Size = 1.8f,
                Grown = 2.6f,
                Tallest = 4f
            });
            // Gate makes both the recipe and the graft depend on TameDeer.On; with no Pulls, this
            // kind takes no hitch.
            Add(new MountKind
            {
                Creature = "Deer",
                Saddle = "MP_SaddleDeer",
                Grafted = true,
                NameKey = "mounts_saddle_deer",
                DescKey = "mounts_saddle_deer_desc",
                Station = CraftingStations.Workbench,
                StationLevel = 2,
                Recipe = new[]
                {
                    new RequirementConfig("DeerHide", 4, 2, true),
                    new RequirementConfig("LeatherScraps", 6, 2, true),
                    new RequirementConfig("Resin", 4, 0, true),
                    new RequirementConfig("Bronze", 0, 1, true)
                },
                MaxTier = 4,
                SeatBone = "Spine1",
                Scale = 0.55f,
                Base = -0.04f,
                Seat = 0.24f,
                Forward = -0.08f,
                UseRange = 4.5f,
                Tint = new Color(0.78f, 0.6f, 0.42f, 1f),
                Walk = 4.5f,
                Run = 10f,
                Turn = 150f,
                RunTurn = 200f,
                Stamina = 110f,
                RunDrain = 3f,
                SwimDrain = 9f,
                Regen = 1.4f,
                RegenHungry = 0.25f,
                Jump = 11f,
                JumpCost = 12f,
                Carry = 30f,
                Size = 1.15f,
                Grown = 1.45f,
                Tallest = 2f,
                Gate = () => TameDeer.On
            });
            // LiveSeat makes Graft measure SpineSpan between BackBone and SeatBone. A nonzero Box
            // replaces the default collider size, and OffSide sets the dismount to Box.x / 2 + 1.2
            // = 2.4 to the side. No Jump, so the jump key stays with the game and the hint offers
            // a swing instead.
            Add(new MountKind
            {
                Creature = "Troll",
                Heavy = true,
                Saddle = "MP_SaddleTroll",
                Grafted = true,
                NameKey = "mounts_saddle_troll",
                DescKey = "mounts_saddle_troll_desc",
                Station = CraftingStations.Workbench,
                StationLevel = 3,
                Recipe = new[]
                {
                    new RequirementConfig("TrollHide", 5, 2, true),
                    new RequirementConfig("LeatherScraps", 6, 0, true),
                    new RequirementConfig("Bronze", 2, 0, true),
                    new RequirementConfig("Iron", 0, 1, true)
                },
                MaxTier = 3,
                SeatBone = "Spine2",
                LiveSeat = true,
                BackBone = "Spine1",
                HeadBone = "Head",
                BackShare = 0.6f,
                BackLift = 0.6f,
                HeadRoom = 0.8f,
                HideWhileRiding = new[] { "Hair" },
                Scale = 0.8f,
                Base = -0.1f,
                Seat = 0.45f,
                Forward = -0.2f,
                UseRange = 10f,
                Tint = new Color(0.55f, 0.62f, 0.72f, 1f),
                Walk = 3.5f,
                Run = 7.5f,
                Turn = 100f,
                RunTurn = 120f,
                Stamina = 200f,
                RunDrain = 3f,
                SwimDrain = 10f,
                Regen = 1.2f,
                RegenHungry = 0.25f,
                Carry = 80f,
                Size = 1f,
                Grown = 1f,
                Tallest = 1f,
                Box = new Vector3(2.4f, 1.6f, 2.2f),
                OffSide = true,
                Gate = () => TameTroll.On
            });
            // Not grafted, so Register only looks up the SaddleLox prefab. With no Walk, Run or
            // Stamina, Tune keeps the creature's own speeds (times the factor) and BaseStamina
            // comes from the saddle's own pool.
            Add(new MountKind
            {
                Creature = "Lox",
                Heavy = true,
                Saddle = "SaddleLox",
                Carry = 150f,
                Pulls = true,
                Hitch = new Vector3(0f, 1.2f, -2.2f),
                Size = 1.1f,
                Grown = 1.4f,
                Tallest = 2f
            });
            // Jump above zero hands the jump key to Jump, which charges JumpCost 15 as adjusted by
            // MountGuard.JumpCost.
            Add(new MountKind
            {
                Creature = "Asksvin",
                Heavy = true,
                Saddle = "SaddleAsksvin",
                Jump = 10f,
                JumpCost = 15f,
                Carry = 90f,
                Pulls = true,
                Hitch = new Vector3(0f, 1f, -1.8f),
                Size = 1.1f,
                Grown = 1.4f,
                Tallest = 2f
            });
        }

        /// <summary>
        /// Overwrites any earlier kind for the same creature name, so a later Add, such as
        /// Horses.Kind in Register, replaces a seeded entry.
        /// </summary>
        internal static void Add(MountKind kind)
        {
            Kinds[kind.Creature] = kind;
        }

        /// <summary>The table entry for a creature, or the sized one when it has none.</summary>
        internal static MountKind KindOf(Component component)
        {
            // A null component has no kind; so does a creature missing from both the table and the
            // sized fallback.
            if (component == null)
            {
                return null;
            }
            string name = Utils.GetPrefabName(component.gameObject);
            // Lookup by prefab name; MountsBySize.KindOf is asked only when the table has no entry
            // and may itself return null.
            if (!Kinds.TryGetValue(name, out MountKind kind))
            {
                kind = MountsBySize.KindOf(name);
            }
            return kind;
        }

        /// <summary>Whether the host lets the hovered creature be ridden, by name.</summary>
        internal static bool NotRiddenHere(Component creature)
        {
            // With no synced setting, nothing is blocked.
            if (creature == null || NotRidden == null)
            {
                return false;
            }
            string[] names = ReadNotRiddenNames();
            if (names.Length == 0)
            {
                return false;
            }
            // A substring match on the lowercased prefab name, so a list entry "wolf" also blocks
            // any prefab whose name contains it, such as "Wolf_cub".
            string prefab = Utils.GetPrefabName(creature.gameObject).ToLowerInvariant();
            foreach (string blocked in names)
            {
                if (prefab.Contains(blocked))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The host's list, parsed once per value rather than once per call.</summary>
        private static string[] ReadNotRiddenNames()
        {
            // A null host value counts as empty. _notRiddenFrom starts null, so even an empty
            // value differs on the first call and clears the cache.
            string raw = NotRidden.Value ?? "";
            if (!string.Equals(raw, _notRiddenFrom, StringComparison.Ordinal))
            {
                _notRiddenFrom = raw;
                NotRiddenNames.Clear();
                foreach (string name in PortalTravel.Split(raw))
                {
                    NotRiddenNames.Add(name.ToLowerInvariant());
                }
            }
            // Callers get a copy, so they cannot change the cached list; an empty list makes
            // NotRiddenHere return false at once.
            return NotRiddenNames.ToArray();
        }

        /// <summary>
        /// Refuses a saddle on a tame the host does not let anyone ride, telling the user why.
        /// </summary>
        internal static bool RefuseSaddle(Tameable tame, Humanoid user, ItemDrop.ItemData item)
        {
            // Only a tamed creature on the host's not-ridden list is considered; any other case
            // returns false and lets the game handle the item.
            if (tame == null || item?.m_shared == null || !tame.IsTamed() || !NotRiddenHere(tame))
            {
                return false;
            }
            // The creature's own saddle item, any saddle from the table, or anything named a saddle.
            // An ordinary item passes through untouched.
            if (tame.m_saddleItem != null && tame.m_saddleItem.m_itemData.m_shared.m_name == item.m_shared.m_name
                || BySaddleName.ContainsKey(item.m_shared.m_name) || LooksLikeSaddle(item))
            {
                if (user != null)
                {
                    user.Message(MessageHud.MessageType.Center,
                                 Loc.T("mounts_not_ridden", tame.GetHoverName()));
                }
                // True tells the caller the item was handled and must not be used on the creature.
                return true;
            }
            return false;
        }

        /// <summary>
        /// The saddle's hover text with the use prompt replaced by a not-ridden line, when the
        /// host does not let this creature be ridden; null when nothing is replaced.
        /// </summary>
        internal static string NotRiddenHover(Sadle sadle, string shown)
        {
            Character character = sadle != null ? sadle.GetCharacter() : null;
            if (character == null || string.IsNullOrEmpty(shown) || Localization.instance == null
                || !NotRiddenHere(character))
            {
                return null;
            }
            // Rebuilds the game's use-prompt tail in localized form; the replacement only happens
            // when the hover contains this exact text, and otherwise null leaves the hover as the
            // game built it.
            string tail = Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
            if (!shown.Contains(tail))
            {
                return null;
            }
            // Replace swaps every occurrence of the tail, not only the last.
            return shown.Replace(tail, "\n" + Loc.T("mounts_not_ridden_hover"));
        }

        // ---------------------------------------------------------------
        //  Registration, and the table
        // ---------------------------------------------------------------

        /// <summary>
        /// Registers every creature's saddle. Saddle looks are kept under a hidden, inactive
        /// holder that survives scene loads.
        /// </summary>
        internal static void Register()
        {
            // A second call does nothing, so the holder, the cloned items and the recipes are made
            // once per run.
            if (_registered)
            {
                return;
            }
            // Inactive, so looks parented under it neither render nor run in the world;
            // DontDestroyOnLoad keeps kind.Look valid across scene changes.
            GameObject holder = new GameObject("MP_MountLooks");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            // Dragon and horse kinds join the table before the loop, so they get saddles built in
            // the same pass.
            WildDragonRide.AddKinds();
            Add(Horses.Kind());

            // Keyed by saddle prefab name: kinds that share a Saddle get one item, one look and
            // one recipe, and only the first of them runs MakeSaddle.
            var grafts = new Dictionary<string, MountKind>(StringComparer.Ordinal);
            foreach (MountKind kind in Kinds.Values)
            {
                if (kind.Grafted && grafts.TryGetValue(kind.Saddle, out MountKind kept))
                {
                    // The later kind reuses the first one's item, look and recipe; SaddleRecipes
                    // still maps that recipe to the first kind.
                    kind.Item = kept.Item;
                    kind.Look = kept.Look;
                    kind.Crafted = kept.Crafted;
                }
                else if (kind.Grafted)
                {
                    MakeSaddle(kind, holder.transform);
                    grafts[kind.Saddle] = kind;
                }
                else
                {
                    // Non-grafted kinds only point at an existing item; Item stays null when the
                    // prefab is absent, and that kind is then missing from BySaddleName.
                    GameObject prefab = PrefabManager.Instance.GetPrefab(kind.Saddle);
                    kind.Item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                }
                // When two kinds share an item name, the later kind in the loop wins the entry.
                if (kind.Item?.m_itemData?.m_shared != null)
                {
                    BySaddleName[kind.Item.m_itemData.m_shared.m_name] = kind;
                }
            }
            MountBarding.Register(holder.transform);
            TamingRope.Register();

            // Other riding mods: creatures they already saddle are left to them.
            LookForRidingMods();

            // Set before Apply, because Apply, ScanPrefabs and Enabled all read _registered.
            _registered = true;
            Apply();
            Plugin.Log.LogInfo("Mounts are ready: wolves, boars, tamed deer and tamed trolls take a CysaRa "
                               + "saddle, lox and asksvin keep the game's own. They ride while Mounts is on.");
        }

        /// <summary>The game's saddle prefab, cloned and tinted; the original is left untouched.</summary>
        private static void MakeSaddle(MountKind kind, Transform holder)
        {
            // The game saddle to copy must have both an ItemDrop and an "attach" child; otherwise
            // Item and Look stay null for this kind and Graft skips it.
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(kind.BaseSaddle);
            ItemDrop baseItem = basePrefab != null ? basePrefab.GetComponent<ItemDrop>() : null;
            Transform attach = basePrefab != null ? basePrefab.transform.Find("attach") : null;
            if (baseItem == null || attach == null)
            {
                Plugin.Log.LogWarning("Could not find the game's " + kind.BaseSaddle + " to shape the "
                                      + kind.Creature + " saddle from; " + kind.Creature + " mounts will be "
                                      + "unavailable.");
                return;
            }

            // A clone under the new name; Tint copies materials before recolouring, so the game's
            // saddle keeps its own look.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(kind.Saddle, basePrefab);
            if (prefab == null)
            {
                return;
            }
            Tint(prefab, kind.Tint);
            var data = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Quality cap and weight are set on the clone before registration and the cap once
            // more on the registered ItemDrop below.
            data.m_maxQuality = kind.MaxTier;
            data.m_weight = 8f;

            // An icon drawn from the tinted saddle itself.
            Sprite[] icon = Picture(prefab);

            var item = new CustomItem(prefab, false, new ItemConfig
            {
                Name = Loc.Token(kind.NameKey),
                Description = Loc.Token(kind.DescKey),
                Icons = icon,
                CraftingStation = kind.Station,
                MinStationLevel = kind.StationLevel,
                Requirements = kind.Recipe
            });
            // On failure Item stays null and Graft returns early for this kind.
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning("Could not add the " + kind.Creature + " saddle.");
                return;
            }
            item.ItemDrop.m_itemData.m_shared.m_maxQuality = kind.MaxTier;

            // Stored so Apply can switch this recipe on or off; kinds sharing the saddle get the
            // same Crafted in Register.
            if (item.Recipe?.Recipe != null)
            {
                SaddleRecipes[item.Recipe.Recipe] = kind;
                kind.Crafted = item.Recipe.Recipe;
            }
            kind.Item = item.ItemDrop;

            // A copy of the part the game fits on its own saddle, without colliders, as the look
            // placed on the creature.
            GameObject look = UnityEngine.Object.Instantiate(((Component)prefab.transform.Find("attach")).gameObject,
                                                             holder, false);
            look.name = "MP_SaddleLook_" + kind.Creature;
            // DestroyImmediate, because the template never enters play; the only collider a
            // grafted saddle gets is the BoxCollider Graft adds.
            foreach (var collider in look.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            // Reset to identity so Graft can place each clone from zero using the kind's offsets.
            look.transform.localPosition = Vector3.zero;
            look.transform.localRotation = Quaternion.identity;
            look.transform.localScale = Vector3.one;
            kind.Look = look;
        }

        internal static void Tint(GameObject item, Color tint)
        {
            // Every material slot gets its own copy, including on disabled renderers, because the
            // includeInactive flag is true.
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }
                    // A copy per slot means renderers that shared one material now hold separate
                    // ones.
                    var copy = new Material(materials[i]);
                    copy.name = materials[i].name + "_MP";
                    if (copy.HasProperty("_Color"))
                    {
                        // Multiplies channel by channel: a white base times the wolf tint (0.62,
                        // 0.66, 0.78) gives exactly that tint, and darker bases darken further.
                        // Materials without _Color are copied but keep their colour.
                        copy.color = copy.color * tint;
                    }
                    materials[i] = copy;
                }
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// The saddle drawn from its own meshes for the item icon, placed as they sit under the
        /// item's root, with renderers of the lower LOD levels left out.
        /// </summary>
        internal static Sprite[] Picture(GameObject item)
        {
            // Headless servers draw nothing, and the item config then gets null icons.
            if (item == null || GUIManager.IsHeadless())
            {
                return null;
            }
            GameObject stage = null;
            try
            {
                stage = new GameObject("MP_IconStage_" + item.name);
                // Renderers found only in LOD levels 1 and up are skipped, so the icon shows the
                // level-0 mesh once instead of overlapping copies.
                var lowerLods = new HashSet<Renderer>();
                foreach (LODGroup group in item.GetComponentsInChildren<LODGroup>(true))
                {
                    LOD[] lods = group.GetLODs();
                    for (int level = 1; level < lods.Length; level++)
                    {
                        foreach (Renderer renderer in lods[level].renderers)
                        {
                            if (renderer != null && Array.IndexOf(lods[0].renderers, renderer) < 0)
                            {
                                lowerLods.Add(renderer);
                            }
                        }
                    }
                }
                int parts = 0;
                // Only MeshRenderer with a MeshFilter is copied; skinned meshes do not appear in
                // the icon.
                foreach (MeshRenderer renderer in item.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (lowerLods.Contains(renderer) || filter == null || filter.sharedMesh == null)
                    {
                        continue;
                    }
                    var part = new GameObject("part");
                    part.transform.SetParent(stage.transform, false);
                    // Renderer world matrix brought into the item root's space; column 3 is the
                    // translation, so parts keep their layout relative to the root.
                    Matrix4x4 placement = item.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    part.transform.localPosition = placement.GetColumn(3);
                    part.transform.localRotation = placement.rotation;
                    part.transform.localScale = placement.lossyScale;
                    // Mesh and materials are assigned by reference, not copied; the stage is
                    // thrown away once the render is done.
                    part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                    parts++;
                }
                // No drawable part yields null instead of an empty picture.
                if (parts == 0)
                {
                    return null;
                }
                Sprite render = RenderManager.Instance.Render(new RenderManager.RenderRequest(stage)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128
                });
                return render != null ? new[] { render } : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not draw an icon for " + item.name + ", it keeps the game's: "
                                    + ex.Message);
                return null;
            }
            finally
            {
                // Runs on every exit, including the early null return, so no stage object is left
                // in the scene.
                if (stage != null)
                {
                    UnityEngine.Object.DestroyImmediate(stage);
                }
            }
        }

        // ---------------------------------------------------------------
        //  Other riding mods
        // ---------------------------------------------------------------

        /// <summary>
        /// Finds other riding mods by their plugin identity and remembers their names; a cart mod
        /// that hitches carts to tames is noted as well.
        /// </summary>
        private static void LookForRidingMods()
        {
            // Matched against GUID and display name together; broad words such as "horse" and
            // "saddle" make any plugin using them count as a riding mod.
            var pattern = new System.Text.RegularExpressions.Regex(
                "odinhorse|mountup|rideable|beastsofburden|horse|path ?of ?valheiman|valheiman|anysaddle|saddle",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            var carts = new System.Text.RegularExpressions.Regex(
                "beastsofburden",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                // Skips entries without metadata and the plugin whose GUID is "cysara".
                if (plugin?.Metadata == null || plugin.Metadata.GUID == "cysara")
                {
                    continue;
                }
                string identity = plugin.Metadata.GUID + " " + plugin.Metadata.Name;
                if (!pattern.IsMatch(identity))
                {
                    continue;
                }
                // The label carries the version for the log; a null version leaves a trailing
                // space.
                string label = plugin.Metadata.Name + " " + plugin.Metadata.Version?.ToString();
                if (!RidingMods.Contains(plugin.Metadata.Name))
                {
                    RidingMods.Add(plugin.Metadata.Name);
                }
                Plugin.Log.LogInfo($"Riding mod found: {label}. CysaRa steps aside for every creature it has "
                                   + "already made rideable, and saddles only the ones nobody else did.");
                // CartMod holds the label of the last matching plugin when more than one matches.
                if (carts.IsMatch(identity))
                {
                    CartMod = label;
                    Plugin.Log.LogInfo(label + " hitches carts to tames, so the cart hitch key only hitches carts to "
                                       + "you, not to your mount.");
                }
            }
        }

        /// <summary>
        /// Switches the saddle recipes on or off with the feature, each creature's gate, and
        /// whether another mod already saddles that creature.
        /// </summary>
        internal static void Apply()
        {
            // Scans first, so owners found in the current scene already count when the recipes are
            // switched.
            ScanPrefabs();
            bool on = Enabled;
            foreach (KeyValuePair<Recipe, MountKind> entry in SaddleRecipes)
            {
                if (entry.Key != null)
                {
                    // A recipe is on only with the feature on, its gate open or absent, and no
                    // other mod owning the creature; for example, a Wolf entry in Owners keeps the
                    // wolf saddle off even with mounts enabled.
                    entry.Key.m_enabled = on && (entry.Value?.Gate == null || entry.Value.Gate.Invoke())
                                          && (entry.Value == null || !Owners.ContainsKey(entry.Value.Creature));
                }
            }
            TamingRope.Apply();
            MountBarding.Apply();
        }

        // ---------------------------------------------------------------
        //  The grafts
        // ---------------------------------------------------------------

        /// <summary>
        /// Gives a tame of a grafted kind its saddle, built on the game's own Sadle script, unless
        /// another mod already saddles it.
        /// </summary>
        internal static void Graft(Tameable tame)
        {
            // Needs Register to have run, since every saddle item and look is made there.
            if (!_registered || tame == null)
            {
                return;
            }
            ScanPrefabs();
            ZNetView anyView = tame.GetComponent<ZNetView>();
            ZDO anyZdo = anyView != null ? anyView.GetZDO() : null;
            // wears reads the ZDO saddle flag; tamed is true once a tier above zero is stored,
            // which RPC_Tier and DropSaddle write, each at least 1.
            bool wears = anyZdo != null && anyZdo.GetBool(ZDOVars.s_haveSaddleHash, false);
            bool tamed = anyZdo != null && anyZdo.GetInt(TierKey, 0) > 0;
            // Runs before the kind lookup, so a foreign saddle is recorded even for creatures no
            // kind fits.
            Claimed(tame);
            MountKind kind = KindOf(tame);
            // Sized kinds and unknown creatures are re-offered to MountsBySize with the worn flag,
            // which may return a kind or null.
            if (kind == null || kind.Sized)
            {
                kind = MountsBySize.Offer(tame, wears);
            }
            if (kind == null || !kind.Grafted)
            {
                return;
            }
            string name = kind.Creature;
            // Any saddle already set, foreign or ours, stops the graft, so a second call on the
            // same tame builds nothing new.
            if (tame.m_saddle != null)
            {
                // Another saddle is already on this creature.
                if (SteppedAside.Add(name))
                {
                    Plugin.Log.LogInfo(name + " already has a saddle from another mod, so CysaRa leaves "
                                       + "its riding alone.");
                }
                return;
            }
            // Null when MakeSaddle failed for this kind.
            if (kind.Item == null || kind.Look == null)
            {
                return;
            }
            if (!SaddleClaimMath.Graft(Enabled, kind.Gate == null || kind.Gate.Invoke(), wears, tamed,
                                       RidingMods.Count > 0))
            {
                // Logs once per name when the ZDO says a saddle is on, no tier was stored here,
                // and another riding mod is present.
                if (wears && !tamed && RidingMods.Count > 0 && LeftAlone.Add(name))
                {
                    Plugin.Log.LogInfo(name + " wears a saddle another mod put on, "
                                       + string.Join(", ", RidingMods) + " most likely, so CysaRa "
                                       + "leaves that saddle to it.");
                }
                return;
            }
            Transform root = tame.transform;
            Vector3 anchor = Anchor(root, kind);

            // Kinds that seat on a live bone measure their spine once.
            if (kind.LiveSeat && kind.SpineSpan <= 0f)
            {
                Transform back = Find(root, kind.BackBone), seat = Find(root, kind.SeatBone);
                if (back != null && seat != null)
                {
                    kind.SpineSpan = (root.InverseTransformPoint(seat.position)
                                      - root.InverseTransformPoint(back.position)).magnitude;
                }
            }

            // A holder with the saddle look, a box collider, the Sadle script and an attach point.
            var holder = new GameObject("MP_Saddle");
            // The holder is built inactive, so the components added below do not run Awake during
            // assembly; its layer matches the creature's.
            holder.SetActive(false);
            holder.layer = tame.gameObject.layer;
            holder.transform.SetParent(root, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;

            var look = UnityEngine.Object.Instantiate(kind.Look, holder.transform, false);
            look.name = "look";
            look.SetActive(true);
            look.transform.localScale = Vector3.one * kind.Scale;
            // For the wolf (Scale 0.6, Base -0.02, Forward -0.05) the look sits 0.02 below the
            // anchor and 0.05 + 0.054 = 0.004 ahead of it.
            look.transform.localPosition = new Vector3(0f, anchor.y + kind.Base, anchor.z + kind.Forward + 0.09f * kind.Scale);

            var collider = holder.AddComponent<BoxCollider>();
            if (kind.Box != Vector3.zero)
            {
                // Box kinds drop the box centre by 35% of its height below the seat: for the
                // troll, 0.45 - 0.56 puts it 0.11 below the anchor.
                collider.center = new Vector3(0f, anchor.y + kind.Seat - kind.Box.y * 0.35f, anchor.z + kind.Forward);
                collider.size = kind.Box;
            }
            else
            {
                // The default box scales with the look: the wolf gets 0.516 × 0.384 × 0.756,
                // centred 0.172 above the anchor.
                collider.center = new Vector3(0f, anchor.y + kind.Base + 0.32f * kind.Scale, anchor.z + kind.Forward);
                collider.size = new Vector3(0.86f, 0.64f, 1.26f) * kind.Scale;
            }

            var attach = new GameObject("attachpoint");
            attach.transform.SetParent(holder.transform, false);
            // Seat height comes from MountSeat.Height for this kind and anchor; the rider attaches
            // here.
            attach.transform.localPosition = new Vector3(0f, MountSeat.Height(kind, anchor), anchor.z + kind.Forward);
            attach.transform.localRotation = Quaternion.identity;

            // The lock is set up only when the seat bone exists. Its key joins creature, saddle
            // and, for whelps, the current body, so each body state keeps its own entry.
            Transform mask = Find(root, kind.SeatBone);
            if (mask != null)
            {
                WhelpBody body = root.GetComponent<WhelpBody>();
                SaddleLock.SitOnBack(root, look.transform, attach.transform,
                                     kind.Creature + "|" + kind.Saddle
                                     + (body != null ? "|" + body.Current + body.BodyName : ""));
                holder.AddComponent<SaddleLock>().Init(mask, look.transform, attach.transform);
            }

            var sadle = holder.AddComponent<Sadle>();
            // Hover shows the saddle item's name token.
            sadle.m_hoverText = kind.Item.m_itemData.m_shared.m_name;
            sadle.m_maxUseRange = kind.UseRange;
            sadle.m_attachPoint = attach.transform;
            // Sideways dismount: Box-based for OffSide kinds, otherwise half the collider width
            // plus 0.6. The y part is relative to the attach height, so the rider lands about 1 or
            // 0.3 above the holder.
            sadle.m_detachOffset = kind.OffSide
                ? new Vector3(kind.Box.x * 0.5f + 1.2f, 1f - attach.transform.localPosition.y, 0f)
                : new Vector3(collider.size.x * 0.5f + 0.6f, 0.3f - attach.transform.localPosition.y, 0f);
            var capsule = root.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                // The rider steps off clear of the creature's capsule.
                float scale = Mathf.Max(0.01f, Mathf.Abs(root.lossyScale.x)),
                      r = capsule.radius + 1f / scale;
                if (Mathf.Abs(sadle.m_detachOffset.x) < r)
                {
                    sadle.m_detachOffset = new Vector3(r, sadle.m_detachOffset.y, sadle.m_detachOffset.z);
                }
            }
            sadle.m_attachAnimation = kind.Animation;
            sadle.m_maxStamina = kind.Stamina;
            sadle.m_runStaminaDrain = kind.RunDrain;
            sadle.m_swimStaminaDrain = kind.SwimDrain;
            sadle.m_staminaRegen = kind.Regen;
            sadle.m_staminaRegenHungry = kind.RegenHungry;
            sadle.m_mountIcon = kind.Item.m_itemData.GetIcon();

            // Drown effects borrowed from the game's lox saddle, when one can be found.
            Sadle vanilla = VanillaSadle();
            if (vanilla != null)
            {
                sadle.m_drownEffects = vanilla.m_drownEffects;
            }

            // From here the tame reports this Sadle and this item as its saddle, which later Graft
            // calls see and skip.
            tame.m_saddle = sadle;
            tame.m_saddleItem = kind.Item;

            WhelpBodies.PinSaddle(tame);
        }

        /// <summary>
        /// Rebuilds a grafted saddle in place: a fresh one is built, its layout copied onto the
        /// old holder, which stays in use, and the fresh holder is destroyed.
        /// </summary>
        internal static bool Regraft(Tameable tame)
        {
            // Only a holder named MP_Saddle is rebuilt; foreign saddles are left as they are.
            if (tame == null || tame.m_saddle == null
                || tame.m_saddle.gameObject.name != "MP_Saddle")
            {
                return false;
            }
            Sadle old = tame.m_saddle;
            GameObject oldHolder = old.gameObject;
            // Cleared so the m_saddle check in Graft does not stop it.
            tame.m_saddle = null;                       // so Graft builds a fresh one
            Graft(tame);
            Sadle fresh = tame.m_saddle;
            // Graft also sets m_saddleItem, but the old Sadle goes back at once, so riders and
            // saddle state stay on the old holder.
            tame.m_saddle = old;                        // put back; only the layout moves over
            // Null when Graft built nothing, for example when its gate, its item or the claim
            // check said no.
            if (fresh == null || fresh == old)
            {
                return false;
            }

            GameObject newHolder = fresh.gameObject;
            // Parent, transform, child layout, collider and dismount offset are copied from the
            // fresh build, so new kind numbers or bone positions apply without replacing the
            // Sadle.
            oldHolder.transform.SetParent(newHolder.transform.parent, false);
            oldHolder.transform.localPosition = newHolder.transform.localPosition;
            oldHolder.transform.localRotation = newHolder.transform.localRotation;
            oldHolder.transform.localScale = newHolder.transform.localScale;
            foreach (string part in new[] { "look", "attachpoint" })
            {
                Transform a = oldHolder.transform.Find(part), b = newHolder.transform.Find(part);
                if (a != null && b != null)
                {
                    a.localPosition = b.localPosition;
                    a.localRotation = b.localRotation;
                    a.localScale = b.localScale;
                }
            }
            var oldCol = oldHolder.GetComponent<BoxCollider>();
            var newCol = newHolder.GetComponent<BoxCollider>();
            if (oldCol != null && newCol != null)
            {
                oldCol.center = newCol.center;
                oldCol.size = newCol.size;
            }
            old.m_detachOffset = fresh.m_detachOffset;

            var oldLock = oldHolder.GetComponent<SaddleLock>();
            var newLock = newHolder.GetComponent<SaddleLock>();
            if (oldLock != null)
            {
                // The old lock takes the fresh lock's pin state, or pinned when the fresh holder
                // has none; an unpinned lock is re-initialised with the current seat bone.
                oldLock.Pinned = newLock == null || newLock.Pinned;
                if (!oldLock.Pinned)
                {
                    MountKind kind = KindOf(tame);
                    Transform mask = kind != null ? Find(tame.transform, kind.SeatBone) : null;
                    oldLock.Init(mask, oldHolder.transform.Find("look"), old.m_attachPoint);
                }
            }

            // Deactivated and unparented before the deferred Destroy, so a transform.Find of
            // MP_Saddle on the tame, as in Unseated, cannot reach it this frame.
            newHolder.SetActive(false);
            newHolder.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(newHolder);
            return true;
        }

        /// <summary>
        /// Records another mod as the owner of a creature that wears a saddle not grafted here.
        /// </summary>
        private static void Claimed(Tameable tame)
        {
            // No saddle, or one grafted here, is no claim.
            if (tame.m_saddle == null || tame.m_saddle.gameObject.name == "MP_Saddle")
            {
                return;
            }
            string name = Utils.GetPrefabName(tame.gameObject);
            // The first recorded owner stays.
            if (Owners.ContainsKey(name))
            {
                return;
            }
            MountKind kind;
            // A creature wearing the game's own saddle from the table is no claim.
            if (Kinds.TryGetValue(name, out kind) && !kind.Grafted && kind.Item != null
                && tame.m_saddleItem != null && tame.m_saddleItem.m_itemData.m_shared.m_name == kind.Item.m_itemData.m_shared.m_name)
            {
                return;
            }
            // Nor is a creature outside the table wearing the game's lox or asksvin saddle.
            if (kind == null && tame.m_saddleItem != null && IsVanillaSaddle(tame.m_saddleItem))
            {
                return;
            }
            // OtherMod gives an empty string when no riding mod was found; Explain then shows the
            // generic other-mod line.
            Owners[name] = OtherMod(tame.m_saddleItem);
            // Only grafted kinds have recipes in SaddleRecipes. Apply re-enters ScanPrefabs, where
            // this creature now returns early at the owner check.
            if (kind != null && kind.Grafted)
            {
                Apply();
            }
        }

        /// <summary>
        /// Reads the scene's prefabs once per scene for saddles other mods put on them.
        /// </summary>
        private static void ScanPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            // Once per scene instance; also skipped before Register and when the scene has no
            // prefab list.
            if (!_registered || scene == null || scene == _scannedScene
                || scene.m_prefabs == null)
            {
                return;
            }
            _scannedScene = scene;
            int before = Owners.Count;
            // Checks the prefabs, not live creatures, so a saddle another mod put on a prefab
            // counts before any tame spawns.
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Tameable tame = prefab != null ? prefab.GetComponent<Tameable>() : null;
                if (tame != null && tame.m_saddle != null)
                {
                    Claimed(tame);
                }
            }
            // Logs only when this scan added owners, listing every owner known so far.
            if (Owners.Count > before)
            {
                Plugin.Log.LogInfo("Another mod already saddles "
                                   + string.Join(", ", new List<string>(Owners.Keys))
                                   + ", so the CysaRa saddles for them stay off the workbench.");
            }
        }

        /// <summary>Whether the tame wears a saddle grafted here.</summary>
        private static bool WearsOurs(Tameable tame)
            => tame != null && tame.m_saddle != null
               && tame.m_saddle.gameObject.name == "MP_Saddle";

        /// <summary>
        /// Another mod fitted a saddle after ours: ours is taken off and the creature is left
        /// to that mod.
        /// </summary>
        private static void Unseated(Tameable tame)
        {
            // Our holder is still a child while the tame's m_saddle points at some other Sadle,
            // which means another saddle took its place.
            Transform holder = tame != null ? tame.transform.Find("MP_Saddle") : null;
            if (holder == null || tame.m_saddle == null || tame.m_saddle.transform == holder)
            {
                return;
            }
            // Deactivated first, since Destroy takes effect only at the end of the frame.
            holder.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(holder.gameObject);
            string name = Utils.GetPrefabName(tame.gameObject);
            // The first sighting records the owner and re-runs Apply, which turns the recipe off.
            if (!Owners.ContainsKey(name))
            {
                Owners[name] = OtherMod(tame.m_saddleItem);
                Apply();
            }
            if (LeftAlone.Add(name))
            {
                Plugin.Log.LogInfo(name + " got its saddle from another mod right after CysaRa fitted one, "
                                   + "so CysaRa took its own back off.");
            }
        }

        /// <summary>Whether an item is a saddle by its name or its drop prefab's name.</summary>
        private static bool LooksLikeSaddle(ItemDrop.ItemData item)
        {
            // Case-insensitive "saddle" in either the name token or the drop prefab name; for
            // example a drop named SaddleLox matches.
            string name = item?.m_shared?.m_name ?? "";
            string drop = item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            return name.IndexOf("saddle", StringComparison.OrdinalIgnoreCase) >= 0
                   || drop.IndexOf("saddle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsVanillaSaddle(ItemDrop item)
        {
            // Exact prefab names of the two game saddles this code keeps.
            string prefab = item != null ? Utils.GetPrefabName(item.gameObject) : null;
            return prefab == "SaddleLox" || prefab == "SaddleAsksvin";
        }

        /// <summary>
        /// A saddle's maker. One riding mod means it can be named; with more, the saddle
        /// prefab's name is matched against theirs, or all of them are named.
        /// </summary>
        internal static string OtherMod(ItemDrop item)
        {
            // A single riding mod is named outright, whatever the item.
            if (RidingMods.Count == 1)
            {
                return RidingMods[0];
            }
            if (RidingMods.Count > 1)
            {
                string prefab = item != null ? Utils.GetPrefabName(item.gameObject).ToLowerInvariant() : "";
                foreach (string mod in RidingMods)
                {
                    // Mod names are compared without spaces in lowercase, in either direction: mod
                    // "A B" becomes "ab" and matches a prefab "absaddle". A null item gives an
                    // empty prefab, so all names are joined.
                    string asName = mod.Replace(" ", "").ToLowerInvariant();
                    if (prefab.Length > 0 && (prefab.Contains(asName) || asName.Contains(prefab)))
                    {
                        return mod;
                    }
                }
                return string.Join(", ", RidingMods);
            }
            return "";
        }

        /// <summary>The game's Lox saddle, for its drown effects.</summary>
        private static Sadle VanillaSadle()
        {
            // Cached after the first lookup that finds a saddle; while null, every call looks
            // again.
            if (_vanillaSadle == null && ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("Lox");
                Tameable tame = prefab != null ? prefab.GetComponent<Tameable>() : null;
                _vanillaSadle = tame != null ? tame.m_saddle : null;
            }
            return _vanillaSadle;
        }

        /// <summary>
        /// Where the seat bone sits in the creature's own root space; sized kinds take their
        /// table values, and a creature without the bone a height off its capsule.
        /// </summary>
        private static Vector3 Anchor(Transform root, MountKind kind)
        {
            // Sized kinds take the table's Top and Middle and ignore the bones.
            if (kind.Sized)
            {
                return new Vector3(0f, kind.Top, kind.Middle);
            }
            Transform seat = Find(root, kind.SeatBone);
            if (seat == null)
            {
                CapsuleCollider body = root.GetComponent<CapsuleCollider>();
                // Without the bone, 35% of the capsule height above its centre, or 1 without a
                // capsule: centre 1 and height 2 give 1.7.
                float height = body != null ? body.center.y + body.height * 0.35f : 1f;
                return new Vector3(0f, height, 0f);
            }
            Vector3 local = root.InverseTransformPoint(seat.position);

            // A whelp's own measured lift, or the breed's back lift from the dragon table.
            var whelp = root.GetComponent<WhelpBody>();
            float lift = 0f;
            // A whelp with a known lift uses that lift when it is above zero; other creatures use
            // the dragon table's back lift for their kind, if listed.
            bool has = whelp != null && whelp.LiftKnown ? whelp.Lift > 0f
                       : WildDragonPack.BackLift.TryGetValue(kind.Creature, out lift);
            if (whelp != null && whelp.LiftKnown)
            {
                lift = whelp.Lift;
            }
            if (has)
            {
                float scale = Mathf.Max(1e-4f, Mathf.Abs(root.localScale.y));
                // For any localScale.y of at least 1e-4 the division and multiplication cancel, so
                // lift 0.3 at scale 2 still adds 0.3. Subtracting Base offsets the Base Graft adds
                // to the look, leaving it lift + 0.05 above the bone.
                return new Vector3(0f, local.y + lift / scale * Mathf.Abs(root.localScale.y)
                                               - kind.Base + 0.05f, local.z);
            }
            return new Vector3(0f, local.y, local.z);
        }

        internal static Transform Find(Transform parent, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Depth first in child order, each child tested before its descendants; the parent
            // itself is never matched, and the first hit wins.
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child;
                }
                Transform found = Find(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // ---------------------------------------------------------------
        //  Registration against living Tameables and their saddles
        // ---------------------------------------------------------------

        /// <summary>
        /// Registers a saddled tame: the tier RPC and a live entry for levels, tuning and the
        /// whistle. A tame riding on another mod's saddle is left alone.
        /// </summary>
        internal static void Track(Tameable tame)
        {
            if (!_registered || tame == null)
            {
                return;
            }
            // A saddle another mod swapped in is cleared away before tracking starts.
            Unseated(tame);
            if (tame.m_saddle == null)
            {
                return;
            }
            MountKind kind = KindOf(tame);
            ZNetView view = tame.GetComponent<ZNetView>();
            if (kind == null || view == null || !view.IsValid())
            {
                return;
            }
            // Sized creatures are tracked only on a saddle grafted here.
            if (kind.Sized && tame.m_saddle.gameObject.name != "MP_Saddle")
            {
                return;
            }
            // A table kind of the game's saddle wearing a different item is recorded as owned by
            // another mod and is not tracked.
            if (!kind.Grafted && kind.Item != null && tame.m_saddleItem != null
                && tame.m_saddleItem.m_itemData.m_shared.m_name != kind.Item.m_itemData.m_shared.m_name)
            {
                // A saddle from another mod: nothing about its riding is ours.
                if (SteppedAside.Add(kind.Creature))
                {
                    Plugin.Log.LogInfo(kind.Creature + " rides on another mod's saddle, so CysaRa leaves its riding alone.");
                }
                if (!Owners.ContainsKey(kind.Creature))
                {
                    Owners[kind.Creature] = OtherMod(tame.m_saddleItem);
                }
                return;
            }

            // The handler ignores the sender and passes the tier to RPC_Tier, which writes only on
            // the owner.
            view.Register<int>(TierRpc, (sender, tier) => RPC_Tier(view, tier));

            Character body = tame.GetComponent<Character>();
            LevelEffects stars = body != null ? body.GetComponentInChildren<LevelEffects>(true) : null;
            Live.Add(new Rideable
            {
                Stars = stars,
                StarsSought = true,
                StarBase = stars != null && stars.transform != tame.transform
                    && stars.transform.localScale.x > 0.01f ? stars.transform.localScale.x : 0f,
                Tame = tame,
                Saddle = tame.m_saddle,
                Body = body,
                View = view,
                Kind = kind,
                BaseStamina = kind.Stamina > 0f ? kind.Stamina : tame.m_saddle.m_maxStamina,
                Id = tame.gameObject.GetInstanceID()
            });
            // The entry just added is handed to MountBarding before MountSize is told the list
            // changed.
            MountBarding.Listen(Live[Live.Count - 1]);
            MountSize.Fresh();
        }

        private static void RPC_Tier(ZNetView view, int tier)
        {
            if (view != null && view.IsValid() && view.IsOwner())
            {
                // At least 1 whatever the caller sent; the upper clamp happens when Tier reads it.
                view.GetZDO().Set(TierKey, Mathf.Max(1, tier));
            }
        }

        internal static Rideable Find(Sadle sadle)
        {
            if (sadle == null)
            {
                return null;
            }
            // Linear scan; the first entry holding this saddle wins.
            foreach (Rideable entry in Live)
            {
                if (entry != null && entry.Saddle == sadle)
                {
                    return entry;
                }
            }
            return null;
        }

        internal static Rideable Find(Tameable tame)
        {
            if (tame == null)
            {
                return null;
            }
            foreach (Rideable entry in Live)
            {
                if (entry != null && entry.Tame == tame)
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>The rideable a player is sitting on, if any.</summary>
        internal static Rideable Riding(Player player)
        {
            if (player == null)
            {
                return null;
            }
            // Null when the player controls nothing or controls something other than a Sadle.
            return Find(player.GetDoodadController() as Sadle);
        }

        /// <summary>Whether the tame wears its saddle and is tracked here, with mounts on.</summary>
        internal static bool Saddled(Tameable tame)
        {
            if (!Enabled || tame == null || tame.m_saddle == null)
            {
                return false;
            }
            ZNetView view = tame.GetComponent<ZNetView>();
            // Needs mounts on, the ZDO saddle flag and a live entry together.
            return view != null && view.IsValid()
                   && view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false)
                   && Find(tame) != null;
        }

        // ---------------------------------------------------------------
        //  Mastery
        // ---------------------------------------------------------------

        /// <summary>The saddle quality 1..max a rideable wears.</summary>
        internal static int Tier(Rideable rideable)
        {
            if (rideable?.View == null || !rideable.View.IsValid())
            {
                return 1;
            }
            // Stored 0 reads as 1, and a stored 5 on the troll (MaxTier 3) reads as 3.
            return Mathf.Clamp(rideable.View.GetZDO().GetInt(TierKey, 1), 1, Mathf.Max(1, rideable.Kind.MaxTier));
        }

        internal static float Ridden(Rideable rideable)
        {
            if (rideable?.View == null || !rideable.View.IsValid())
            {
                return 0f;
            }
            return rideable.View.GetZDO().GetFloat(RideKey, 0f);
        }

        internal static int Level(float seconds)
        {
            int level = 0;
            // Thresholds in seconds are 600, 1800, 3600, 6000 and 9000; they rise, so the last one
            // passed sets the level, and 2000 s gives level 2.
            for (int i = 0; i < LevelMinutes.Length; i++)
            {
                if (seconds >= LevelMinutes[i] * 60f)
                {
                    level = i + 1;
                }
            }
            return Mathf.Min(level, MaxLevel);
        }

        /// <summary>The speed factor one mount wears right now.</summary>
        internal static float SpeedFactor(Rideable rideable)
        {
            // Tier 3 and level 2 with a neutral bloodline give 1.12 × 1.06 = 1.1872.
            return (1f + 0.06f * (Tier(rideable) - 1)) * (1f + 0.03f * Level(Ridden(rideable)))
                   * HorseBloodline.Speed(rideable?.Body);
        }

        internal static float StaminaFactor(Rideable rideable)
        {
            // Tier 3 and level 2 give 1.4 × 1.16 = 1.624, so a wolf's 150 stamina becomes 243.6.
            return (1f + 0.2f * (Tier(rideable) - 1)) * (1f + 0.08f * Level(Ridden(rideable)))
                   * HorseBloodline.Stamina(rideable?.Body);
        }

        // ---------------------------------------------------------------
        //  The periodic pass
        // ---------------------------------------------------------------

        internal static void Tick()
        {
            if (!_registered)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // The whistle listens only while the feature is on; sizing, carrying and tilting below
            // run on every call, on or off.
            if (Enabled)
            {
                Whistle(player);
            }
            MountSize.Settle(Live);
            MountSeat.Carry(Live, player);
            MountSeat.Tilt(Live);
            // Everything after this runs at most once every 0.25 s.
            if (Time.time < _next)
            {
                return;
            }
            // Update receives this nominal step as dt, so each pass adds 0.25 s of ride time even
            // when passes come further apart.
            float step = 0.25f;
            _next = Time.time + step;

            // Walked from the end so RemoveAt does not shift entries still to be visited.
            WildDragonRide.Follow();
            // Iterated backwards by index, since gone entries are removed on the way.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Rideable rideable = Live[i];
                if (rideable == null || rideable.Tame == null || rideable.Saddle == null || rideable.Body == null
                    || rideable.View == null || !rideable.View.IsValid())
                {
                    // MountSize drops its state for the entry before the entry leaves the list.
                    MountSize.Forget(rideable);
                    Live.RemoveAt(i);
                    continue;
                }
                Update(rideable, player, step);
            }
        }

        private static void Update(Rideable rideable, Player player, float dt)
        {
            bool on = Enabled;
            MountSize.Fit(rideable);
            MountHead.Fit(rideable);
            MountBarding.Show(rideable);

            // The stamina cap is written back every tick rather than once.
            rideable.Saddle.m_maxStamina = on ? rideable.BaseStamina * StaminaFactor(rideable) : rideable.BaseStamina;

            // Counts as this player's ride only with the feature on, the local player on this very
            // saddle and this client owning the creature's ZDO.
            bool mine = on && player.GetDoodadController() as Sadle == rideable.Saddle && rideable.View.IsOwner();

            MountGuard.Tick(rideable, player, mine, dt);

            if (!mine)
            {
                // Any other case puts back the creature's captured speeds and clears Mine, so the
                // next mounting shows as a new start.
                Restore(rideable);
                rideable.Mine = false;
                return;
            }
            // Entering the ride calls Hint, which shows its text only once per run.
            if (!rideable.Mine)
            {
                rideable.Mine = true;
                Hint(player, rideable);
            }
            // Re-applied every pass, so a level gained mid-ride raises speed at once.
            Tune(rideable);

            ZDO zdo = rideable.View.GetZDO();
            long riderId = player.GetPlayerID();
            // Written only when it changes, so the same rider does not rewrite the ZDO each pass.
            if (zdo.GetLong(RiderKey, 0L) != riderId)
            {
                zdo.Set(RiderKey, riderId);
            }

            // A walk counts as ridden time too, not only the gallop.
            if (rideable.Body.GetVelocity().magnitude > 1f)
            {
                float before = zdo.GetFloat(RideKey, 0f);
                float after = before + dt;
                zdo.Set(RideKey, after);
                // Comparing levels before and after this pass catches the exact pass that crosses
                // a threshold.
                int was = Level(before), now = Level(after);
                if (now > was)
                {
                    // Fit reports whether the mount grew, which picks the grown or plain level-up
                    // line.
                    bool grew = MountSize.Fit(rideable);
                    player.Message(MessageHud.MessageType.Center,
                                   Loc.T(grew ? "mounts_level_up_grown" : "mounts_level_up",
                                         rideable.Body.GetHoverName(), now));
                    MountSize.Cheer(rideable);
                }
                if (MidgardSkills.Uses(MidgardSkills.Packhorse))
                {
                    Inventory inventory = player.GetInventory();
                    float max = player.GetMaxCarryWeight();
                    // The skill rises by 0.15 per moving pass while the pack is at least half
                    // full: with a 300 maximum, from 150 weight on.
                    if (inventory != null && max > 0f && inventory.GetTotalWeight() >= max * 0.5f)
                    {
                        player.RaiseSkill(MidgardSkills.Packhorse, 0.15f);
                    }
                }
            }
        }

        private static void Hint(Player player, Rideable rideable)
        {
            if (_hinted)
            {
                return;
            }
            _hinted = true;
            string use = Localization.instance.Localize("$KEY_Use");
            string jump = Localization.instance.Localize("$KEY_Jump");
            // First match wins: fighting, then grafted humanoids without jump (swing), grafted
            // humanoids with jump (strike), any jumping kind, and otherwise the plain hint.
            string icons = MountsFight.On(player) ? Loc.T("mounts_hint_fight", use)
                           : rideable.Kind.Grafted && rideable.Kind.Jump <= 0f && rideable.Body is Humanoid
                               ? Loc.T("mounts_hint_swing", use, Localization.instance.Localize("$KEY_Attack"))
                               : rideable.Kind.Grafted && rideable.Kind.Jump > 0f && rideable.Body is Humanoid
                                   ? Loc.T("mounts_hint_strike", jump, use, Localization.instance.Localize("$KEY_Attack"))
                               : rideable.Kind.Jump > 0f
                                   ? Loc.T("mounts_hint_jump", jump, use)
                                   : Loc.T("mounts_hint", use);
            player.Message(MessageHud.MessageType.TopLeft, icons);
        }

        private static void Tune(Rideable rideable)
        {
            Character body = rideable.Body;
            // Captured only while untuned, so values already changed by Tune are never taken for
            // the creature's own; Restore clears the flag.
            if (!rideable.Tuned)
            {
                // Captured at the game's own values, so leaving the saddle puts back what the
                // animal really had.
                rideable.Speed = body.m_speed;
                rideable.RunSpeed = body.m_runSpeed;
                rideable.TurnSpeed = body.m_turnSpeed;
                rideable.RunTurnSpeed = body.m_runTurnSpeed;
                rideable.JumpForce = body.m_jumpForce;
                rideable.JumpForward = body.m_jumpForceForward;
                rideable.Tuned = true;
            }
            MountKind kind = rideable.Kind;
            float factor = SpeedFactor(rideable);
            // Walk and run come from the kind, or the captured values when zero, and both are
            // scaled by SpeedFactor; turning speeds are not scaled.
            body.m_speed = (kind.Walk > 0f ? kind.Walk : rideable.Speed) * factor;
            body.m_runSpeed = (kind.Run > 0f ? kind.Run : rideable.RunSpeed) * factor;
            body.m_turnSpeed = kind.Turn > 0f ? kind.Turn : rideable.TurnSpeed;
            body.m_runTurnSpeed = kind.RunTurn > 0f ? kind.RunTurn : rideable.RunTurnSpeed;
            // Kinds without a jump keep whatever jump force the creature has.
            if (kind.Jump > 0f)
            {
                body.m_jumpForce = kind.Jump * HorseBloodline.Jump(body);
                body.m_jumpForceForward = 2f;
            }
        }

        /// <summary>Back to what the game gave this mount when nobody (or another saddle) is on it.</summary>
        private static void Restore(Rideable rideable)
        {
            // Untuned means nothing was changed, so nothing is put back.
            if (!rideable.Tuned)
            {
                return;
            }
            Character body = rideable.Body;
            body.m_speed = rideable.Speed;
            body.m_runSpeed = rideable.RunSpeed;
            body.m_turnSpeed = rideable.TurnSpeed;
            body.m_runTurnSpeed = rideable.RunTurnSpeed;
            body.m_jumpForce = rideable.JumpForce;
            body.m_jumpForceForward = rideable.JumpForward;
            rideable.Tuned = false;
        }

        /// <summary>
        /// A mount's jump, paid from its saddle's stamina. True when the jump key belongs to the
        /// mount, whether or not it jumped.
        /// </summary>
        internal static bool Jump(Player player)
        {
            // False hands the key back to the game.
            if (!Enabled)
            {
                return false;
            }
            Rideable rideable = Riding(player);
            if (rideable == null || rideable.Kind.Jump <= 0f)
            {
                return false;
            }
            // Non-owners, airborne or swimming mounts keep the key but do not jump.
            if (!rideable.View.IsOwner() || !rideable.Body.IsOnGround() || rideable.Body.IsSwimming())
            {
                return true;
            }
            float cost = MountGuard.JumpCost(rideable, rideable.Kind.JumpCost);
            // Too little saddle stamina flashes the bar and swallows the key.
            if (rideable.Saddle.GetStamina() < cost)
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return true;
            }
            // Tuned first, so the jump uses the current jump force and bloodline.
            Tune(rideable);
            UseStamina?.Invoke(rideable.Saddle, cost);
            rideable.Body.Jump(true);
            return true;
        }

        /// <summary>A bite with the mount's own weapon, paid from its saddle's stamina.</summary>
        internal static bool Strike(Player player, bool pressed)
        {
            if (!Enabled)
            {
                return false;
            }
            Rideable rideable = Riding(player);
            // Only grafted kinds whose body is a Humanoid can bite.
            if (rideable == null || !rideable.Kind.Grafted || !(rideable.Body is Humanoid beast))
            {
                return false;
            }
            // A key that is not a fresh press, or a beast dead, mid-attack or swimming, swallows
            // the key with no bite.
            if (!pressed || !rideable.View.IsOwner() || beast.IsDead()
                         || beast.InAttack() || beast.IsSwimming())
            {
                return true;
            }
            ItemDrop.ItemData fangs = Fangs(beast);
            if (fangs == null)
            {
                return true;
            }
            if (rideable.Saddle.GetStamina() < StrikeCost)
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return true;
            }

            // The beast faces where the rider looks, kept level.
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
            {
                beast.SetLookDir(look.normalized, 0f);
            }
            // Stamina is spent and the attack time stamped only when an attack actually starts.
            if (beast.StartAttack(null, false))
            {
                fangs.m_lastAttackTime = Time.time;
                UseStamina?.Invoke(rideable.Saddle, StrikeCost);
            }
            return true;
        }

        /// <summary>Spends stamina from a mount's saddle.</summary>
        internal static void Tire(Rideable rideable, float cost)
        {
            UseStamina?.Invoke(rideable.Saddle, cost);
        }

        /// <summary>The beast's biting weapon, equipping it when it is carried but put away.</summary>
        internal static ItemDrop.ItemData Fangs(Humanoid beast)
        {
            // The held weapon counts if it bites; otherwise the first biting item in the inventory
            // is equipped.
            ItemDrop.ItemData equipped = beast.GetCurrentWeapon();
            if (Biting(equipped))
            {
                return equipped;
            }
            Inventory inventory = beast.GetInventory();
            if (inventory == null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (Biting(item))
                {
                    beast.EquipItem(item, false);
                    // Null when equipping did not make it the current weapon.
                    return beast.GetCurrentWeapon() == item ? item : null;
                }
            }
            return null;
        }

        private static bool Biting(ItemDrop.ItemData item)
        {
            // A weapon with a primary attack aimed at enemies.
            return item?.m_shared != null && item.IsWeapon() && item.HavePrimaryAttack()
                   && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy;
        }

        /// <summary>Extra carry a mount adds, 0 when there is none.</summary>
        internal static float CarryBonus(Player player)
        {
            if (!Enabled)
            {
                return 0f;
            }
            Rideable rideable = Riding(player);
            if (rideable == null || rideable.Kind.Carry <= 0f)
            {
                return 0f;
            }
            // Kind carry scaled by the Packhorse skill factor and its tuning, the tame's carry
            // skill and bloodline; with all factors neutral, a wolf adds 60.
            return rideable.Kind.Carry
                   * (1f + MidgardSkills.Factor(MidgardSkills.Packhorse) * SkillTuning.Of(SkillTuning.Packhorse))
                   * TameSkills.CarryFactor(rideable.Body) * HorseBloodline.Carry(rideable.Body);
        }

        /// <summary>
        /// Refuses a saddle while the feature, a young dragon or the size gate says no, and
        /// otherwise stores the saddle's quality as the mount's tier when it goes on.
        /// </summary>
        internal static bool BeforeSaddle(Tameable tame, Humanoid user, ItemDrop.ItemData item)
        {
            // Only the tame's own saddle item, used on a tamed and tracked creature, is handled
            // here; anything else returns false and goes on to the game.
            if (!_registered || tame == null || item?.m_shared == null || tame.m_saddleItem == null)
            {
                return false;
            }
            if (item.m_shared.m_name != tame.m_saddleItem.m_itemData.m_shared.m_name || !tame.IsTamed())
            {
                return false;
            }
            Rideable rideable = Find(tame);
            if (rideable == null)
            {
                return false;
            }
            // Grafted kinds are refused while the feature is off; game-saddle kinds such as lox
            // still take theirs.
            if (!Enabled && rideable.Kind.Grafted)
            {
                if (user != null)
                {
                    user.Message(MessageHud.MessageType.Center, Loc.T("mounts_off"));
                }
                return true;
            }
            if (WildDragonRide.Young(tame))
            {
                if (user != null)
                {
                    user.Message(MessageHud.MessageType.Center,
                                 DragonRaise.On ? DragonRaise.Refusal(tame)
                                                : Loc.T("dragonride_young", tame.GetHoverName()));
                }
                return true;
            }
            if (rideable.Kind.Sized && !MountsBySize.On)
            {
                if (user != null)
                {
                    user.Message(MessageHud.MessageType.Center, Loc.T("mounts_size_off"));
                }
                return true;
            }
            // The tier is stored only when no saddle is on yet, from the item quality clamped to
            // the kind: quality 4 on a troll stores 3. Returning false lets the game fit the
            // saddle.
            if (!rideable.View.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false))
            {
                rideable.View.InvokeRPC(TierRpc,
                                        Mathf.Clamp(item.m_quality, 1, Mathf.Max(1, rideable.Kind.MaxTier)));
            }
            return false;
        }

        /// <summary>Tells the user the tame's saddle belongs to another mod.</summary>
        private static void Ours(Tameable tame, Humanoid user)
        {
            string worn = tame.m_saddleItem != null ? Localization.instance.Localize(tame.m_saddleItem.m_itemData.m_shared.m_name) : "";
            // With no item, several mods are all named together; with none found, the generic word
            // is shown.
            string mod = OtherMod(null);
            user.Message(MessageHud.MessageType.Center,
                         Loc.T("saddles_why_ours", tame.GetHoverName(), worn,
                               string.IsNullOrEmpty(mod) ? Loc.T("saddles_other_mod_word") : mod));
        }

        /// <summary>Tells a player why a saddle cannot go on this tame; true when it said something.</summary>
        internal static bool Explain(Tameable tame, Humanoid user, ItemDrop.ItemData item)
        {
            if (!_registered || tame == null || user == null || item?.m_shared == null)
            {
                return false;
            }
            // Items outside the table are explained only when they look like a saddle, the
            // creature is tamed and the claim check points at another mod.
            if (!BySaddleName.TryGetValue(item.m_shared.m_name, out MountKind kind))
            {
                bool wornHere = tame.m_saddleItem != null && tame.m_saddleItem.m_itemData.m_shared.m_name == item.m_shared.m_name;
                if (LooksLikeSaddle(item) && tame.IsTamed()
                    && SaddleClaimMath.Explain(WearsOurs(tame), RidingMods.Count > 0, false, wornHere))
                {
                    Ours(tame, user);
                    return true;
                }
                return false;
            }
            string hover = tame.GetHoverName();
            bool worn = tame.m_saddleItem != null && tame.m_saddleItem.m_itemData.m_shared.m_name == item.m_shared.m_name;
            string creature = Utils.GetPrefabName(tame.gameObject);
            // A recorded owner is explained first, unless the item is the one the creature already
            // takes.
            if (!worn && Owners.TryGetValue(creature, out string owner))
            {
                user.Message(MessageHud.MessageType.Center,
                             string.IsNullOrEmpty(owner) ? Loc.T("saddles_why_other_mod", hover)
                                                         : Loc.T("saddles_why_other", hover, owner));
                return true;
            }
            if (!tame.IsTamed())
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("saddles_why_wild", hover));
                return true;
            }
            // The creature's own saddle item gets no explanation, so the game carries on with it.
            if (worn)
            {
                return false;
            }
            if (!Enabled && kind.Grafted)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("mounts_off"));
                return true;
            }
            MountKind mount = KindOf(tame);
            if (mount != null && mount.Gate != null && !mount.Gate.Invoke())
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("saddles_why_gate", hover));
                return true;
            }
            // A saddle the tame already wears is explained before the flying test.
            if (tame.m_saddleItem != null)
            {
                if (SaddleClaimMath.Explain(WearsOurs(tame), RidingMods.Count > 0, kind.Grafted, false))
                {
                    Ours(tame, user);
                    return true;
                }
                user.Message(MessageHud.MessageType.Center,
                             Loc.T("saddles_why_wrong", hover,
                                   Localization.instance.Localize(tame.m_saddleItem.m_itemData.m_shared.m_name)));
                return true;
            }
            Character body = tame.GetComponent<Character>();
            // With no saddle item at all, the reason is flying, the size feature being off, or the
            // creature being too small, in that order; this path always returns true.
            if (body != null && body.m_flying)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("saddles_why_flying", hover));
            }
            else if (!MountsBySize.On)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("saddles_why_none", hover));
            }
            else
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("saddles_why_small", hover));
            }
            return true;
        }

        // ---------------------------------------------------------------
        //  Riding on request
        // ---------------------------------------------------------------

        /// <summary>
        /// Mounts a saddled tame in reach, or tells it to follow the player when it is out of
        /// reach; <paramref name="why"/> says why nobody mounted.
        /// </summary>
        internal static bool TryRide(Player player, Tameable tame, out string why)
        {
            why = null;
            if (player == null || tame == null)
            {
                return false;
            }
            string hover = tame.GetHoverName();
            ZNetView view = tame.GetComponent<ZNetView>();
            if (!tame.IsTamed())
            {
                why = Loc.T("saddles_why_wild", hover);
                return false;
            }
            // The host's list is checked before riding state and saddle, so a blocked creature
            // always gets that line.
            if (NotRiddenHere(tame))
            {
                why = Loc.T("mounts_not_ridden", hover);
                return false;
            }
            if (player.IsRiding())
            {
                why = Loc.T("ride_already");
                return false;
            }
            if (tame.m_saddle == null || view == null || !view.IsValid()
                || !view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false))
            {
                why = Loc.T("ride_no_saddle", hover);
                return false;
            }
            // No user is passed, so Blocked shows nothing; the line here is picked from Enabled
            // alone, not from the reason Refused found.
            if (Blocked(tame.m_saddle, null, false))
            {
                why = Loc.T(Enabled ? "mounts_size_off" : "mounts_off");
                return false;
            }
            Vector3 seat = tame.m_saddle.GetPosition(), pos = player.transform.position;
            // Horizontal distance only, with the use range scaled by the creature's size when
            // larger than 1: a wolf's 5 at scale 1.5 becomes 7.5.
            if (new Vector2(seat.x - pos.x, seat.z - pos.z).magnitude
                    >= tame.m_saddle.m_maxUseRange * Mathf.Max(1f, Mathf.Abs(tame.transform.localScale.y)))
            {
                // Command toggles following, so a tame following someone else is toggled off
                // first and then told to follow this player.
                string sought = view.GetZDO().GetString(ZDOVars.s_follow, "");
                // Following is compared by player name; a tame already following this player gets
                // no command.
                if (sought != player.GetPlayerName())
                {
                    if (!string.IsNullOrEmpty(sought))
                    {
                        tame.Command(player, false);
                    }
                    tame.Command(player, false);
                }
                why = Loc.T("ride_coming", hover);
                return false;
            }
            // The same use the game's saddle gets from its own use key.
            tame.m_saddle.Interact(player, false, false);
            return true;
        }

        // ---------------------------------------------------------------
        //  Dismount saddles
        // ---------------------------------------------------------------

        /// <summary>
        /// Drops a removed saddle at the tier it was put on at, and resets the mount's tier. False
        /// leaves the drop to the game, which happens for a plain tier-1 saddle.
        /// </summary>
        internal static bool DropSaddle(Tameable tame, Vector3 flyDirection)
        {
            Rideable rideable = Find(tame);
            if (rideable == null || tame.m_saddleItem == null)
            {
                return false;
            }
            // Read before the reset below, so the drop keeps the tier the saddle went on at.
            int tier = Tier(rideable);
            // Only the owner writes the reset; on other clients the stored tier stays until the
            // owner's write arrives.
            if (rideable.View.IsOwner())
            {
                rideable.View.GetZDO().Set(TierKey, 1);
            }
            // Tier 1 needs nothing special.
            if (tier <= 1)
            {
                return false;
            }
            // Spawned at the tame's saddle drop offset, from the tame's saddle item prefab.
            GameObject drop = UnityEngine.Object.Instantiate(tame.m_saddleItem.gameObject,
                                    tame.transform.TransformPoint(tame.m_dropSaddleOffset), Quaternion.identity);
            ItemDrop saddle = drop.GetComponent<ItemDrop>();
            var netView = drop.GetComponent<ZNetView>();
            if (saddle != null)
            {
                // Pickup reads the item out of the drop's own ZDO, so the tier is written there too.
                saddle.m_itemData.m_quality = tier;
                if (netView != null && netView.IsValid())
                {
                    ItemDrop.SaveToZDO(saddle.m_itemData, netView.GetZDO());
                }
            }
            // Thrown up, and along the given direction when there is one.
            Rigidbody body = drop.GetComponent<Rigidbody>();
            if (body != null)
            {
                Vector3 push = Vector3.up;
                // Only a direction longer than 0.1 adds a push, flattened to horizontal: (1, 0.5,
                // 0) becomes (1, 0, 0), so the push is (1, 1, 0) times the tame's drop speed as a
                // velocity change.
                if (flyDirection.magnitude > 0.1f)
                {
                    flyDirection.y = 0f;
                    flyDirection.Normalize();
                    push += flyDirection;
                }
                body.AddForce(push * tame.m_dropItemVel, ForceMode.VelocityChange);
            }
            return true;
        }

        // ---------------------------------------------------------------
        //  Ride gate
        // ---------------------------------------------------------------

        /// <summary>
        /// Whether the host's list, the feature switches or the dragon switch refuse this ride,
        /// telling the user why.
        /// </summary>
        internal static bool Blocked(Sadle sadle, Humanoid user, bool alt)
        {
            // Refused finds the reason; this only shows it when there is a user.
            if (!Refused(sadle, alt, out string why))
            {
                return false;
            }
            if (user != null)
            {
                user.Message(MessageHud.MessageType.Center, why);
            }
            return true;
        }

        /// <summary>
        /// Whether the host's list, the feature switches or the dragon switch refuse this ride;
        /// <paramref name="why"/> is the line the rider is told, null when the ride goes.
        /// </summary>
        internal static bool Refused(Sadle sadle, bool alt, out string why)
        {
            why = null;
            // The alternate use is never refused here.
            if (alt)
            {
                return false;
            }
            Character mount = sadle != null ? sadle.GetCharacter() : null;
            // The host's list applies even to creatures this code does not track.
            if (mount != null && NotRiddenHere(mount))
            {
                why = Loc.T("mounts_not_ridden", mount.GetHoverName());
                return true;
            }
            Rideable rideable = Find(sadle);
            // Untracked saddles ride as the game lets them.
            if (rideable == null)
            {
                return false;
            }
            RideGateMath.Ride ride = RideGateMath.Check(rideable.Kind.Grafted, Enabled, rideable.Kind.Sized,
                                                        MountsBySize.On,
                                                        WildDragonRide.IsDragon(rideable.Kind.Creature),
                                                        WildDragonRide.On);
            if (ride == RideGateMath.Ride.Go)
            {
                return false;
            }
            // The dragon switch has its own line naming the creature; every other refusal is the
            // size switch or the feature switch.
            if (ride == RideGateMath.Ride.DragonOff)
            {
                why = Loc.T("dragonride_off", mount != null ? mount.GetHoverName() : "");
                return true;
            }
            why = Loc.T(ride == RideGateMath.Ride.SizeOff ? "mounts_size_off" : "mounts_off");
            return true;
        }

        // ---------------------------------------------------------------
        //  Hover and the whistle
        // ---------------------------------------------------------------

        /// <summary>
        /// The mount's line on a tame's hover: level and tier when saddled, the saddle it takes
        /// when not. Null when there is nothing to say.
        /// </summary>
        internal static string Describe(Tameable tame)
        {
            // The not-ridden line comes first and shows even with mounts off, as long as the
            // creature takes a saddle item.
            if (tame != null && tame.m_saddleItem != null && tame.IsTamed() && NotRiddenHere(tame))
            {
                return Loc.T("mounts_not_ridden_hover");
            }
            if (!Enabled || tame == null || !tame.IsTamed())
            {
                return null;
            }
            Rideable rideable = Find(tame);
            if (rideable == null)
            {
                return null;
            }
            if (WildDragonRide.Young(tame))
            {
                return null;
            }
            // An unsaddled tame shows which saddle it takes, unless there is no item or its kind
            // needs the size feature while that is off.
            if (!rideable.View.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false))
            {
                if (rideable.Kind.Item == null || rideable.Kind.Sized && !MountsBySize.On)
                {
                    return null;
                }
                return Loc.T("mounts_hover_saddle", Localization.instance.Localize(rideable.Kind.Item.m_itemData.m_shared.m_name));
            }
            return Line(rideable);
        }

        /// <summary>The hover line for a saddled mount.</summary>
        internal static string Line(Rideable rideable)
        {
            if (rideable == null)
            {
                return null;
            }
            int level = Level(Ridden(rideable));
            string grade = MountSize.Describe(rideable);
            // Kinds with more than one tier show level and tier, others the level alone; size
            // grade, barding and guard trait text follow in both cases.
            if (rideable.Kind.MaxTier > 1)
            {
                return Loc.T("mounts_hover_level_tier", level, MaxLevel, Tier(rideable), rideable.Kind.MaxTier) + grade
                       + MountBarding.Describe(rideable) + MountGuard.Trait(rideable);
            }
            return Loc.T("mounts_hover_level", level, MaxLevel) + grade + MountBarding.Describe(rideable)
                   + MountGuard.Trait(rideable);
        }

        /// <summary>
        /// Calls in every mount this player last rode within reach, one follow command per mount
        /// that is not already following him, and says how many heard.
        /// </summary>
        private static void Whistle(Player player)
        {
            // No key configured, a dead player or a busy UI means no whistle.
            if (Plugin.MountWhistleKey == null || player.IsDead() || Ui.Busy()
                || !Shortcuts.Down(Plugin.MountWhistleKey.Value))
            {
                return;
            }
            long id = player.GetPlayerID();
            string name = player.GetPlayerName();
            Vector3 origin = player.transform.position;
            string heard = null;
            int whistled = 0;
            foreach (Rideable rideable in Live)
            {
                if (rideable?.Tame == null || rideable.Body == null || rideable.View == null
                    || !rideable.View.IsValid() || rideable.Body.IsDead() || !rideable.Tame.IsTamed())
                {
                    continue;
                }
                ZDO zdo = rideable.View.GetZDO();
                // Only mounts whose last rider is this player; mounts never ridden hold 0 and are
                // skipped.
                if (zdo.GetLong(RiderKey, 0L) != id)
                {
                    continue;
                }
                if (Vector3.Distance(rideable.Body.transform.position, origin) > WhistleReach)
                {
                    continue;
                }
                // Distance is measured from the body, not the saddle, and the mount currently
                // ridden is skipped.
                if (player.GetDoodadController() as Sadle == rideable.Saddle)
                {
                    // Already mounted, nothing to call in.
                    continue;
                }
                // Same follow toggling as TryRide: a tame following someone else is toggled off,
                // then told to follow; a tame already following is counted but not commanded.
                string following = zdo.GetString(ZDOVars.s_follow, "");
                if (following != name)
                {
                    if (!string.IsNullOrEmpty(following))
                    {
                        rideable.Tame.Command(player, false);
                    }
                    rideable.Tame.Command(player, false);
                }
                whistled++;
                // Only the first mount's name is kept, for the single-mount message.
                heard ??= rideable.Body.GetHoverName();
            }
            if (whistled == 0)
            {
                player.Message(MessageHud.MessageType.Center,
                               Loc.T("mounts_whistle_none", Mathf.RoundToInt(WhistleReach)));
            }
            else if (whistled == 1)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("mounts_whistle_single", heard));
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("mounts_whistle_several", whistled));
            }
        }
    }
}
