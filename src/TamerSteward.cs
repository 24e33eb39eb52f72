/*
 * Sets up a buildable, unkillable steward character and the server-side tame roster he answers
 * with. A client calls Ask, AskBreed or AskPen, which send a package on a routed RPC to the server
 * (or to itself when hosting). The server queues plain asks in Waiting, and Tick sweeps the
 * world's ZDOs a step at a time into Tames, then Flush answers every waiter from that sweep.
 * Breeding changes are applied directly when the server may write the zdo, or batched to each
 * remote owner as an Applying package. RegisterRpcs must run each session before any of this, and
 * it resets all sweep state through Restart.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The tamer steward: a buildable character who answers each player with
    /// the tames they own, lets them turn breeding off for a kind of tame, and
    /// sends a tame to a pasture they own. The server sweeps the world for
    /// tames in steps and answers everyone who asked once the sweep is done.
    /// </summary>
    internal static class TamerSteward
    {
        /// <summary>
        /// Used both as the registered prefab name and as the key IconVariants is asked with for
        /// the piece icon.
        /// </summary>
        internal const string PrefabName = "MP_TamerSteward";
        /// <summary>
        /// Routed RPC names bound in RegisterRpcs; every peer registers the same strings, so a
        /// message only reaches a handler that uses the same name.
        /// </summary>
        internal const string AskRpc = "CysaRa_TamesAsk";
        internal const string ListRpc = "CysaRa_TamesList";
        internal const string BreedRpc = "CysaRa_TamesBreed";

        /// <summary>The ZDO flag that turns breeding off for a tame.</summary>
        internal const string NoBreedKey = "MP_TameNoBreed";

        /// <summary>The message format: a plain ask, or a breeding change asked of the server.</summary>
        private const int Format = 1;
        /// <summary>
        /// Applying is the form the server sends to a tame's zdo owner to set the no-breed flag;
        /// Penning is the form a client sends to move a tame to a pasture. Both travel on BreedRpc
        /// next to the plain Format breeding request, and OnBreed tells them apart by this leading
        /// int.
        /// </summary>
        private const int Applying = 2;
        private const int Penning = 3;
        /// <summary>The most rows in one answer, so a player with an unruly herd still gets one small message.</summary>
        private const int MostRows = 200;
        /// <summary>How long a sweep is taken as current; asking again inside this window is answered from it.</summary>
        private const float FreshFor = 15f;
        /// <summary>How close a player has to be to count as the closest one.</summary>
        private const float OwnerReach = 30f;

        /// <summary>The creature cloned for the body when no built body is available.</summary>
        private const string BaseCreature = "Dverger";

        /// <summary>
        /// Synced on/off switch for the whole feature; nothing reads it directly except On.
        /// </summary>
        internal static Synced<bool> Allowed;
        /// <summary>Breeding caps per kind, written as Name=Count entries.</summary>
        internal static Synced<string> Caps;
        /// <summary>
        /// Prefab hashes of tameable-looking creatures, built lazily by Creatures and dropped by
        /// Restart so a new world rebuilds it.
        /// </summary>
        private static HashSet<int> _creatures;
        /// <summary>
        /// The ZDOMan the sweep state belongs to; when Tick sees a different one, everything is
        /// reset.
        /// </summary>
        private static ZDOMan _world;
        /// <summary>Scanning where every tame in the world is takes a moment, so it is done in ticks and written down, and a question asked while one is already underway waits for that one rather than starting another.</summary>
        private static bool _sweeping;
        /// <summary>
        /// True once a sweep has finished in this world; Breed refuses to act until then, because
        /// it works from Tames.
        /// </summary>
        private static bool _swept;
        /// <summary>Which creature slot the sweep has got to, so it picks up where it last stopped.</summary>
        private static int _index;
        /// <summary>What was read off Caps, kept so an edit to it takes effect without being asked over.</summary>
        private static string _capsRaw;

        /// <summary>
        /// Messages already warned about, so Warn logs each distinct message once and at most 32 of
        /// them per run.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>();

        /// <summary>
        /// False until Allowed has been assigned, so code running before config sync treats the
        /// feature as off.
        /// </summary>
        internal static bool On
        {
            get { return Allowed != null && Allowed.Value; }
        }

        /// <summary>
        /// Add is only tried while fewer than 32 are recorded, so a flood of distinct failures
        /// stops growing the set.
        /// </summary>
        internal static void Warn(string what, Exception ex)
        {
            if (Told.Count < 32 && Told.Add(what))
            {
                Plugin.Log.LogWarning(what + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the piece from a prepared body, or failing that a clone of BaseCreature, then
        /// strips it down to a harmless standing figure and registers it on the hammer. If neither
        /// body has a Humanoid, nothing is registered and the steward simply does not exist this
        /// run.
        /// </summary>
        internal static void Register()
        {
            GameObject body = VikingBody.Build(PrefabName);
            if (body == null)
            {
                try
                {
                    body = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not clone the Dverger for the tamer steward: " + ex.Message);
                    body = null;
                }
            }

            // A missing Humanoid is treated the same as a missing body, since every step below
            // needs it.
            Humanoid human = body != null ? body.GetComponent<Humanoid>() : null;
            if (human == null)
            {
                Plugin.Log.LogWarning("Could not build the tamer steward, so he will be unavailable.");
                return;
            }

            human.m_name = Loc.Token("tamer_name");
            human.m_faction = Character.Faction.Players;
            human.m_group = "CysaRaSteward";
            human.m_boss = false;
            // Health is set, but every damage type listed below is Immune and stagger is zero, so
            // ordinary hits do nothing.
            human.m_health = 300f;
            human.m_staggerDamageFactor = 0f;
            human.m_tolerateFire = true;
            human.m_tolerateWater = true;
            human.m_tolerateSmoke = true;
            human.m_tolerateTar = true;
            human.m_damageModifiers = new HitData.DamageModifiers
            {
                m_blunt = HitData.DamageModifier.Immune,
                m_slash = HitData.DamageModifier.Immune,
                m_pierce = HitData.DamageModifier.Immune,
                m_chop = HitData.DamageModifier.Immune,
                m_pickaxe = HitData.DamageModifier.Immune,
                m_fire = HitData.DamageModifier.Immune,
                m_frost = HitData.DamageModifier.Immune,
                m_lightning = HitData.DamageModifier.Immune,
                m_poison = HitData.DamageModifier.Immune,
                m_spirit = HitData.DamageModifier.Immune
            };
            /* He carries nothing and gets nothing put on him. */
            human.m_defaultItems = new GameObject[0];
            // All random equipment lists are emptied as well as the defaults, so nothing is rolled
            // onto him when he spawns.
            human.m_randomWeapon = new GameObject[0];
            human.m_randomArmor = new GameObject[0];
            human.m_randomShield = new GameObject[0];
            human.m_randomSets = new Humanoid.ItemSet[0];
            human.m_randomItems = new Humanoid.RandomItem[0];

            MonsterAI monster = body.GetComponent<MonsterAI>();
            if (monster != null)
            {
                // The idle and alert effects are replaced with empty lists so the cloned creature
                // makes no sound.
                monster.m_idleSoundChance = 0f;
                monster.m_idleSound = new EffectList();
                monster.m_alertedEffects = new EffectList();
                /* He stands where he is put and hunts nobody. */
                monster.m_attackPlayerObjects = false;
                monster.m_aggravatable = false;
                monster.m_enableHuntPlayer = false;
                monster.m_randomMoveRange = 0f;
                // The AI component is disabled outright, on top of the flags above.
                monster.enabled = false;
            }

            /* Nothing cloned with him may tame, follow or talk for him. */
            Strip<Tameable>(body);
            Strip<CompanionBehaviour>(body);
            Strip<NpcTalk>(body);

            CharacterDrop drops = body.GetComponent<CharacterDrop>();
            if (drops != null && drops.m_drops != null)
            {
                // Cleared so removing or killing him drops nothing beyond the piece's own
                // recoverable cost.
                drops.m_drops.Clear();
            }
            Rigidbody rb = body.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Heavy so players and creatures bumping into him do not shove him around.
                rb.mass = 400f;
            }

            ZNetView znv = body.GetComponent<ZNetView>();
            if (znv != null)
            {
                // Persistent so the placed steward is saved with the world instead of vanishing on
                // unload.
                znv.m_persistent = true;
            }

            /* His own collider, on a layer nothing stands on or hits. */
            GameObject pick = new GameObject("TamerPick");
            pick.transform.SetParent(body.transform, false);
            pick.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            // NameToLayer returns -1 for an unknown layer; in that case the child keeps its
            // default layer.
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            if (layer >= 0)
            {
                pick.layer = layer;
            }
            BoxCollider box = pick.AddComponent<BoxCollider>();
            box.size = new Vector3(0.4f, 1.2f, 0.4f);

            // StewardBody and TamerDesk are attached before Piece so they are part of the prefab
            // every placed copy is made from.
            body.AddComponent<StewardBody>();
            body.AddComponent<TamerDesk>();
            // The body may or may not already have a Piece; one is added only when absent, then
            // configured either way.
            if (body.GetComponent<Piece>() == null)
            {
                body.AddComponent<Piece>();
            }
            Piece piece = body.GetComponent<Piece>();
            // Placement rules: allowed off the ground, but not in water or dungeons, and removable
            // like any building piece.
            piece.m_groundOnly = false;
            piece.m_noInWater = true;
            piece.m_allowedInDungeons = false;
            piece.m_canBeRemoved = true;
            piece.m_targetNonPlayerBuilt = false;

            PieceConfig cfg = new PieceConfig();
            cfg.Name = Loc.Token("tamer_name");
            cfg.Description = Loc.Token("tamer_desc");
            cfg.PieceTable = PieceTables.Hammer;
            cfg.Category = PieceCategories.Furniture;
            cfg.CraftingStation = CraftingStations.Workbench;
            cfg.Requirements = new RequirementConfig[]
            {
                Need("Wood", 20),
                Need("LeatherScraps", 8),
                Need("DeerHide", 4)
            };
            // Only overrides the config icon when one was found, so a null from Icon leaves
            // whatever the config defaults to.
            Sprite explicitIcon = Icon();
            if (explicitIcon != null)
            {
                cfg.Icon = explicitIcon;
            }

            CustomPiece custom = new CustomPiece(body, false, cfg);
            /* Gated on the live setting rather than its value at registration. */
            Features.TrackGated(custom, () => On);
            // AddPiece returning false means Jotunn did not take the piece; only the success is
            // logged.
            if (PieceManager.Instance.AddPiece(custom))
            {
                Plugin.Log.LogInfo("Registered the tamer steward.");
            }
        }

        /// <summary>
        /// Removes every T on the object and its children, inactive ones included. DestroyImmediate
        /// with the second argument true is needed because this works on a prefab, where a delayed
        /// Destroy would not run.
        /// </summary>
        private static void Strip<T>(GameObject body) where T : Component
        {
            T[] parts = body.GetComponentsInChildren<T>(true);
            for (int i = 0; i < parts.Length; i++)
            {
                UnityEngine.Object.DestroyImmediate(parts[i], true);
            }
        }

        /// <summary>
        /// Recover is set so tearing the steward down returns the materials.
        /// </summary>
        private static RequirementConfig Need(string item, int amount)
        {
            return new RequirementConfig { Item = item, Amount = amount, Recover = true };
        }

        /// <summary>
        /// Tried in this order; the first item whose first icon sprite exists wins.
        /// </summary>
        private static readonly string[] IconSources = { "SaddleLox", "SaddleAsksvin", "TrophyBoar", "LeatherScraps" };

        /// <summary>
        /// Returns the first usable item icon from IconSources, passed through IconVariants when
        /// that yields a variant, else the workbench piece's icon, else null if even that is not
        /// loaded.
        /// </summary>
        private static Sprite Icon()
        {
            foreach (string candidate in IconSources)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(candidate);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                Sprite[] icons = drop?.m_itemData?.m_shared?.m_icons;
                if (icons != null && icons.Length > 0 && icons[0] != null)
                {
                    return IconVariants.For(PrefabName, icons[0]) ?? icons[0];
                }
            }
            GameObject bench = PrefabManager.Instance.GetPrefab("piece_workbench");
            Piece benchPiece = bench != null ? bench.GetComponent<Piece>() : null;
            return benchPiece != null ? benchPiece.m_icon : null;
        }

        /// <summary>Whether breeding has been turned off for this tame, while the feature is on.</summary>
        internal static bool NoBreed(ZDO zdo)
        {
            // When the feature is off this returns false even for tames carrying the flag, so
            // turning the feature off lets all tames breed again.
            return On && zdo != null && zdo.GetBool(NoBreedKey, false);
        }

        /// <summary>How many of a given kind one player may keep growing at once, read off Caps as "Boar=10, Wolf=0". -1 means no rule is in effect.</summary>
        internal static int CapFor(Procreation procreation)
        {
            // Returns -1 for no rule when there is nothing to look up or no caps configured at
            // all.
            if (procreation == null || Caps == null || string.IsNullOrWhiteSpace(Caps.Value))
            {
                return -1;
            }

            string raw = Caps.Value;
            // The table is rebuilt only when the text changes, and CapCache is cleared with it
            // because cached answers came from the old table.
            if (raw != _capsRaw)
            {
                _capsRaw = raw;
                CapTable.Clear();
                CapCache.Clear();
                // Entries may be split by commas, semicolons or newlines, and each may use = or :
                // between name and count; e.g. "Boar=10; Wolf:0" gives two entries.
                foreach (string entry in raw.Split(',', ';', '\n'))
                {
                    string e = entry.Trim();
                    // The split is located before the empty check, which is harmless because an
                    // empty entry is skipped next either way.
                    int split = e.IndexOfAny(new[] { '=', ':' });
                    if (e.Length == 0)
                    {
                        continue;
                    }

                    int number;
                    // split <= 0 catches both a missing separator and one at the very start; a
                    // negative or non-integer count, e.g. "Boar=-3" or "Boar=ten", is rejected
                    // with the same warning.
                    if (split <= 0 || !int.TryParse(e.Substring(split + 1).Trim(),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 0)
                    {
                        Plugin.Log.LogWarning("Breeding caps: couldn't read \"" + e + "\". Write it like Boar=10 or Wolf=0.");
                        continue;
                    }

                    /* Squash rather than trim, so a prefab name and a display name match alike. */
                    string name = PerType.Squash(e.Substring(0, split));
                    if (name.Length > 0)
                    {
                        // Counts above 999 are stored as 999; a later entry for the same squashed
                        // name overwrites an earlier one.
                        CapTable[name] = Mathf.Min(number, 999);
                    }
                    else
                    {
                        // This warning only fires when the text before the separator is not empty
                        // but squashes down to nothing.
                        Plugin.Log.LogWarning("Breeding caps: couldn't read \"" + e + "\". Put a name before the =, like Boar=10.");
                    }
                }
            }

            // Every entry failed to parse, so there is no rule in effect.
            if (CapTable.Count == 0)
            {
                return -1;
            }

            GameObject prefab = procreation.gameObject;
            // Results are cached per GameObject instance id, so each prefab's names are squashed
            // and looked up once until Caps changes.
            int instance = prefab.GetInstanceID();
            int cached;
            if (CapCache.TryGetValue(instance, out cached))
            {
                return cached;
            }

            Character pregnant = prefab.GetComponent<Character>();
            // The candidate names are the prefab name, the localized display name, then whatever
            // Young returns for the prefab, tried in that order; the first that matches a table
            // key wins.
            string[] names = CysaRa.Patches.GrowthPatches.Young(prefab);
            string[] names3 = new string[2 + names.Length];
            names3[0] = PerType.PrefabName(prefab);
            names3[1] = pregnant != null ? PerType.Localized(pregnant.m_name) : "";
            names.CopyTo(names3, 2);

            int cap = -1;
            foreach (string nam in names3)
            {
                int number;
                if (CapTable.TryGetValue(PerType.Squash(nam), out number))
                {
                    cap = number;
                    break;
                }
            }
            // A crude bound: past 2048 entries the whole cache is dropped rather than evicting
            // single keys.
            if (CapCache.Count > 2048)
            {
                CapCache.Clear();
            }
            // A miss is cached as -1 too, so prefabs with no rule are not looked up again.
            CapCache[instance] = cap;
            return cap;
        }

        /// <summary>Whether a prefab is of a kind, either itself or by what it grows into.</summary>
        internal static bool OfKind(int prefab, int kind)
        {
            // A young whose Growup names the kind counts as that kind; 0 never matches through
            // growth, so an unset prefab only matches a kind of 0 directly.
            return prefab == kind || (prefab != 0 && GrownKind(prefab) == kind);
        }

        /// <summary>The prefab a thing grows into, 0 for the ones that are already grown up.</summary>
        internal static int GrownKind(int prefab)
        {
            // Answers, including 0 for no Growup, are cached per hash for the rest of the process.
            int cached;
            if (GrowsInto.TryGetValue(prefab, out cached))
            {
                return cached;
            }
            // Without a scene there is nothing to look up; this 0 is returned uncached so a later
            // call can still find the answer.
            if (ZNetScene.instance == null)
            {
                return 0;
            }
            GameObject gameObject = ZNetScene.instance.GetPrefab(prefab);
            Growup growup = gameObject != null ? gameObject.GetComponent<Growup>() : null;
            // The grown prefab's name is hashed the same way ZDO prefab hashes are, so it compares
            // directly with GetPrefab values.
            int result = growup != null && growup.m_grownPrefab != null ? growup.m_grownPrefab.name.GetStableHashCode() : 0;
            GrowsInto[prefab] = result;
            return result;
        }

        /// <summary>The cap for a prefab, answered from the one table CapFor keeps.</summary>
        internal static int CapForKind(int prefab)
        {
            // Goes from hash to prefab to its Procreation so the cap comes from the same name
            // matching and cache as CapFor; a prefab without Procreation gets -1.
            GameObject gameObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Procreation procreation = gameObject != null ? gameObject.GetComponent<Procreation>() : null;
            return procreation != null ? CapFor(procreation) : -1;
        }

        /// <summary>
        /// Prefab hash to grown-prefab hash, filled by GrownKind.
        /// </summary>
        private static readonly Dictionary<int, int> GrowsInto = new Dictionary<int, int>();

        /// <summary>
        /// Squashed name to cap, rebuilt by CapFor whenever the Caps text changes.
        /// </summary>
        private static readonly Dictionary<string, int> CapTable =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// GameObject instance id to cap (or -1), cleared with CapTable or past 2048 entries.
        /// </summary>
        private static readonly Dictionary<int, int> CapCache = new Dictionary<int, int>();

        /// <summary>Stamps a tame with who tamed it, unless it already has an owner recorded.</summary>
        internal static void MakeOwner(ZDO zdo, Player player)
        {
            // Only the zdo's owner may write it, and a tame that already carries an owner id keeps
            // it, so the first tamer stays recorded.
            if (zdo == null || player == null || !zdo.IsOwner() || zdo.GetLong("MP_TW_OwnerId", 0L) != 0L)
            {
                return;
            }
            zdo.Set("MP_TW_Owner", player.GetPlayerName());
            zdo.Set("MP_TW_OwnerId", player.GetPlayerID());
        }

        /// <summary>
        /// Copies tame bookkeeping from one zdo to another, such as from a parent to its young: the
        /// recorded owner when the target has none, the no-breed flag only when flags is true, and
        /// the pasture when the target has none.
        /// </summary>
        internal static void PassOwner(ZDO from, ZDO to, bool flags)
        {
            if (from == null || to == null || !to.IsOwner())
            {
                return;
            }
            long who = from.GetLong("MP_TW_OwnerId", 0L);
            // The name and id are copied together so they stay in step on the target.
            if (who != 0L && to.GetLong("MP_TW_OwnerId", 0L) == 0L)
            {
                to.Set("MP_TW_Owner", from.GetString("MP_TW_Owner", ""));
                to.Set("MP_TW_OwnerId", who);
            }
            if (flags && from.GetBool(NoBreedKey, false))
            {
                to.Set(NoBreedKey, true);
            }
            /* A young inherits the pasture its mother was kept in. */
            Vector3 pen = from.GetVec3("MP_AreaAt", Vector3.zero);
            // Vector3.zero stands for no pasture, so a pasture exactly at the world origin would
            // not be passed on.
            if (pen != Vector3.zero && to.GetVec3("MP_AreaAt", Vector3.zero) == Vector3.zero)
            {
                to.Set("MP_AreaAt", pen);
                // The young is also set to patrol around the pasture centre, not just tagged with
                // it.
                to.Set(ZDOVars.s_patrolPoint, pen);
                to.Set(ZDOVars.s_patrol, true);
            }
        }

        /// <summary>The nearest player within reach of a point.</summary>
        internal static Player Closest(Vector3 at)
        {
            // Returns null when no player is within OwnerReach of the point.
            return Player.GetClosestPlayer(at, OwnerReach);
        }

        /// <summary>Routes to the server either way: locally when this client hosts, to the server peer otherwise.</summary>
        private static long AskTarget()
        {
            // 0 means there is nowhere to send; each Ask method checks for it and sends nothing.
            if (ZNet.instance == null)
            {
                return 0L;
            }
            if (ZNet.instance.IsServer())
            {
                // A hosting client addresses its own uid, so the routed RPC loops back to this
                // game's handler.
                return ZNet.GetUID();
            }
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            return serverPeer != null ? serverPeer.m_uid : 0L;
        }

        /// <summary>
        /// Only the format int is sent; the server works out who asked from the sender id, so a
        /// client cannot ask for someone else's tames.
        /// </summary>
        internal static void Ask()
        {
            long target = AskTarget();
            if (ZRoutedRpc.instance == null || target == 0L)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, AskRpc, new object[] { pkg });
        }

        /// <summary>
        /// Sent with the plain Format tag on BreedRpc; prefab is the kind's hash and off true turns
        /// breeding off.
        /// </summary>
        internal static void AskBreed(int prefab, bool off)
        {
            long target = AskTarget();
            if (ZRoutedRpc.instance == null || target == 0L)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(prefab);
            pkg.Write(off);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, BreedRpc, new object[] { pkg });
        }

        /// <summary>
        /// Same RPC as breeding, told apart by the Penning tag; both ids are checked again on the
        /// server.
        /// </summary>
        internal static void AskPen(ZDOID tame, ZDOID marker)
        {
            long target = AskTarget();
            if (ZRoutedRpc.instance == null || target == 0L)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(Penning);
            pkg.Write(tame);
            pkg.Write(marker);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, BreedRpc, new object[] { pkg });
        }

        /// <summary>Sending a tame of your own to a pasture you own. Server side only.</summary>
        private static void Pen(long sender, ZDOID tameId, ZDOID markerId)
        {
            // Requires both this feature and work areas on and a resolvable sender; anything else
            // is dropped silently without telling the player.
            long who;
            Vector3 at;
            if (!On || !WorkAreas.On || !Who(sender, out who, out at))
            {
                return;
            }
            // The tame must exist, be tamed and carry the sender's owner id, otherwise the player
            // is told the tame was refused.
            ZDO tame = ZDOMan.instance.GetZDO(tameId);
            ZDO mark = ZDOMan.instance.GetZDO(markerId);
            if (tame == null || !tame.IsValid() || !tame.GetBool(ZDOVars.s_tamed, false)
                || tame.GetLong("MP_TW_OwnerId", 0L) != who)
            {
                ServerLimits.Tell(sender, "tamer_pen_refused_tame", "");
                return;
            }
            // The target must be a work-area marker whose kind takes tames.
            if (mark == null || !mark.IsValid() || !WorkAreas.IsMarker(mark.GetPrefab())
                || !WorkAreas.ForTames(WorkAreas.Unpack(mark).Kind))
            {
                ServerLimits.Tell(sender, "tamer_pen_refused_pen", "");
                return;
            }
            /* Their own plot, or any plot for an admin. */
            long built = mark.GetLong(ZDOVars.s_creator, 0L);
            if (built != 0L && built != who && !AdminPanel.IsAdmin(sender))
            {
                ServerLimits.Tell(sender, "area_refused_not_yours", "");
                return;
            }

            // Both the pack check and the move use 60 units, measured flat in XZ, as the line
            // between near the pasture and far from it.
            Vector3 centre = mark.GetPosition();
            /* A far tame whose pack holds what portals will not take stays where it is. */
            if (Utils.DistanceXZ(tame.GetPosition(), centre) > 60f && PetPacks.PackHeld(tame))
            {
                ServerLimits.Tell(sender, "tamer_pen_pack", "");
                Plugin.Log.LogInfo("Player " + who + " sent a tame to the pasture at " + centre.ToString("F0")
                    + ", but its pet pack holds things portals will not take, so it stays where it is.");
                return;
            }

            /*
             * A remote owner is asked over with the order, a loaded tame owned
             * here is given it directly, and otherwise the tame's state is set
             * on its zdo, taking it for the moment when nobody owns it.
             */
            long from = ZDOMan.GetSessionID();
            // The session id marks this game as zdo owner; comparing with it decides which of the
            // three ways below reaches the tame.
            if (tame.HasOwner() && tame.GetOwner() != from)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(tame.GetOwner(), tame.m_uid, "MP_TameOrder",
                    new object[] { 20, centre, "far" });
            }
            else
            {
                ZNetView near = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(tame) : null;
                if (near != null && near.IsValid() && tame.IsOwner())
                {
                    // Owned and loaded here, so the order is invoked on the live object instead of
                    // writing raw zdo fields.
                    near.InvokeRPC("MP_TameOrder", new object[] { 20, centre, "far" });
                }
                else
                {
                    // Only a zdo with no owner is taken, and the finally gives it back even if a
                    // Set throws, so ownership is never left with the server by accident.
                    bool taken = !tame.HasOwner();
                    if (taken)
                    {
                        tame.SetOwner(from);
                    }
                    try
                    {
                        tame.Set("MP_AreaAt", centre);
                        // Clearing follow and setting a patrol point makes the tame stay at the
                        // pasture instead of trailing a player.
                        tame.Set(ZDOVars.s_follow, string.Empty);
                        tame.Set(ZDOVars.s_patrolPoint, centre);
                        tame.Set(ZDOVars.s_patrol, true);
                        /* A tame far off the pasture is moved next to its centre. */
                        if (Utils.DistanceXZ(tame.GetPosition(), centre) > 60f)
                        {
                            // Placed 2 units from the centre in a random direction and half a unit
                            // up, e.g. angle 90 gives centre + (2, 0.5, 0), so several tames sent
                            // at once do not stack on one spot.
                            tame.SetPosition(centre + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 2f + Vector3.up * 0.5f);
                        }
                    }
                    finally
                    {
                        if (taken)
                        {
                            tame.SetOwner(0L);
                        }
                    }
                }
            }
            // The confirmation is sent in all three ways, before any remote owner has acted on the
            // order.
            ServerLimits.Tell(sender, "tamer_pen_sent", WorkAreas.Unpack(mark).Title);
            Plugin.Log.LogInfo("Player " + who + " sent a tame to the pasture at " + centre.ToString("F0") + ".");
        }

        /// <summary>One tame in a player's roster.</summary>
        internal sealed class Row
        {
            /// <summary>
            /// Field order here matches the order Answer writes and Read reads.
            /// </summary>
            internal ZDOID Id = ZDOID.None;
            internal int Prefab;
            internal string Name = "";
            internal int Level = 1;
            internal Vector3 At;
            /// <summary>
            /// -1 is the default when the zdo stores no health.
            /// </summary>
            internal float Health = -1f;
            internal float Max;
            internal string Follow = "";
            internal bool NoBreed;
            internal bool Pregnant;
        }

        /// <summary>One answer from the server: the tames, and whether the feature was on when it was built.</summary>
        internal sealed class Listing
        {
            internal readonly List<Row> Rows = new List<Row>();
            /// <summary>
            /// Carries the feature state the server wrote, and stays false when the answer's format
            /// did not match.
            /// </summary>
            internal bool Ready;
        }

        /// <summary>Players waiting for an answer once the current sweep is done.</summary>
        private static readonly HashSet<long> Waiting = new HashSet<long>();

        /// <summary>When each sender last asked, so repeated asks inside a short gap are dropped.</summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

        /// <summary>
        /// Returns true, and leaves the stored time alone, when the same key asked within gap
        /// seconds. The Time.time &gt;= at check lets a clock that went backwards through a reset
        /// count as a fresh ask.
        /// </summary>
        private static bool TooSoon(long sender, float gap)
        {
            float at;
            if (LastAsk.TryGetValue(sender, out at) && Time.time - at < gap && Time.time >= at)
            {
                return true;
            }
            // Past 512 senders the whole table is dropped, which briefly forgets every throttle.
            if (LastAsk.Count > 512)
            {
                LastAsk.Clear();
            }
            LastAsk[sender] = Time.time;
            return false;
        }

        /// <summary>
        /// Finds the player id and position behind a sender: the local player when the sender is
        /// this game, else the character zdo the peer reports. False when any link is missing or
        /// the id is 0.
        /// </summary>
        internal static bool Who(long sender, out long id, out Vector3 at)
        {
            id = 0L;
            at = Vector3.zero;
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return false;
            }
            if (sender == ZNet.GetUID())
            {
                Player local = Player.m_localPlayer;
                if (local == null)
                {
                    return false;
                }
                id = local.GetPlayerID();
                at = local.transform.position;
                return id != 0L;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
            {
                return false;
            }
            ZDO character = peer.m_characterID != ZDOID.None ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (character == null)
            {
                return false;
            }
            id = character.GetLong(ZDOVars.s_playerID, 0L);
            at = character.GetPosition();
            return id != 0L;
        }

        /// <summary>
        /// Server only, throttled to one ask per half second per sender; a package of another
        /// format, or one too short to read, is dropped.
        /// </summary>
        internal static void OnAsk(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || TooSoon(sender, 0.5f))
            {
                return;
            }
            try
            {
                int form = pkg.ReadInt();
                if (form != Format)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            // A HashSet, so asking again before the answer goes out still gets one answer.
            Waiting.Add(sender);
        }

        /// <summary>
        /// Built when Tick flushes; a sender who has left or has no character by then gets nothing.
        /// </summary>
        private static void Answer(long sender)
        {
            long id;
            Vector3 at;
            if (ZRoutedRpc.instance == null || !Who(sender, out id, out at))
            {
                return;
            }

            List<Row> rows = Gather(id, at);

            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            // Written after the format so the client can tell an empty list from a list sent while
            // the feature was off.
            pkg.Write(On);
            pkg.Write(rows.Count);
            foreach (Row row in rows)
            {
                pkg.Write(row.Id);
                pkg.Write(row.Prefab);
                pkg.Write(row.Name);
                pkg.Write(row.Level);
                pkg.Write(row.At);
                pkg.Write(row.Health);
                pkg.Write(row.Max);
                pkg.Write(row.Follow);
                pkg.Write(row.NoBreed);
                pkg.Write(row.Pregnant);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, new object[] { pkg });
        }

        /// <summary>Every tame from the last sweep that the player owns, nearest first, at most MostRows of them.</summary>
        private static List<Row> Gather(long id, Vector3 at)
        {
            List<Row> rows = new List<Row>();
            if (!On || ZDOMan.instance == null)
            {
                return rows;
            }

            foreach (ZDOID memberId in Tames)
            {
                ZDO member = ZDOMan.instance.GetZDO(memberId);
                // A tame is listed only when its recorded owner id matches the asking player's id.
                if (member == null || !member.IsValid() || !member.GetBool(ZDOVars.s_tamed, false) || member.GetLong("MP_TW_OwnerId", 0L) != id)
                {
                    continue;
                }

                rows.Add(new Row
                    {
                        Id = member.m_uid,
                        Prefab = member.GetPrefab(),
                        Name = member.GetString(ZDOVars.s_tamedName, ""),
                        Level = Mathf.Max(1, member.GetInt(ZDOVars.s_level, 1)),
                        At = member.GetPosition(),
                        Health = member.GetFloat(ZDOVars.s_health, -1f),
                        Max = member.GetFloat(ZDOVars.s_maxHealth, 0f),
                        Follow = member.GetString(ZDOVars.s_follow, ""),
                        NoBreed = member.GetBool(NoBreedKey, false),
                        Pregnant = member.GetLong(ZDOVars.s_pregnant, 0L) != 0L
                    });
            }

            // Ordered by squared distance from the player, which sorts the same as true distance
            // without a square root.
            rows.Sort((a, b) => (a.At - at).sqrMagnitude.CompareTo((b.At - at).sqrMagnitude));
            if (rows.Count > MostRows)
            {
                // Only the nearest MostRows are kept.
                rows.RemoveRange(MostRows, rows.Count - MostRows);
            }
            return rows;
        }

        /// <summary>Reads an answer; one of another format comes back empty.</summary>
        internal static Listing Read(ZPackage pkg)
        {
            Listing listing = new Listing();
            // Only the tag is checked; a mismatch returns an empty, not Ready listing without
            // reading the rest.
            if (pkg.ReadInt() != Format)
            {
                return listing;
            }
            listing.Ready = pkg.ReadBool();

            // Clamped to the same MostRows the server trims to, so a bad count cannot make the
            // client read or allocate without bound.
            int count = Mathf.Clamp(pkg.ReadInt(), 0, MostRows);
            for (int i = 0; i < count; i++)
            {
                listing.Rows.Add(new Row
                    {
                        Id = pkg.ReadZDOID(),
                        Prefab = pkg.ReadInt(),
                        Name = pkg.ReadString(),
                        Level = pkg.ReadInt(),
                        At = pkg.ReadVector3(),
                        Health = pkg.ReadSingle(),
                        Max = pkg.ReadSingle(),
                        Follow = pkg.ReadString(),
                        NoBreed = pkg.ReadBool(),
                        Pregnant = pkg.ReadBool()
                    });
            }
            return listing;
        }

        internal static void OnList(long sender, ZPackage pkg)
        {
            // Lists that did not come from the server are ignored.
            if (pkg == null || !ConfigSync.FromServer(sender))
            {
                return;
            }

            Listing listing;
            try
            {
                // A short or malformed package throws inside Read, which is logged once through
                // Warn instead of reaching the RPC layer.
                listing = Read(pkg);
            }
            catch (Exception ex)
            {
                Warn("Could not read the tame list the server sent", ex);
                return;
            }
            AdminPanel.TamesArrived(listing);
        }

        /// <summary>
        /// One handler for three forms: Applying is the server telling this game to set flags,
        /// Format is a player's breeding request, Penning is a pasture request. The last two are
        /// server only.
        /// </summary>
        internal static void OnBreed(long sender, ZPackage pkg)
        {
            if (pkg == null || ZNet.instance == null || ZDOMan.instance == null)
            {
                return;
            }

            int form;
            try
            {
                form = pkg.ReadInt();
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                if (form == Applying)
                {
                    /* Only the server may change them, and the roster arrives the same way. */
                    if (ConfigSync.FromServer(sender))
                    {
                        Applied(pkg);
                    }
                }
                else if (form == Format && ZNet.instance.IsServer() && !TooSoon(sender ^ 32382L, 0.3f))
                {
                    Breed(sender, pkg.ReadInt(), pkg.ReadBool());
                }
                else if (form == Penning && ZNet.instance.IsServer() && !TooSoon(sender ^ 23130L, 0.25f))
                {
                    Pen(sender, pkg.ReadZDOID(), pkg.ReadZDOID());
                }
            }
            catch (Exception ex)
            {
                Warn("A breeding change for tames could not be read", ex);
            }
        }

        /// <summary>Sets the flag, as the server asked, on the listed tames this game owns.</summary>
        private static void Applied(ZPackage pkg)
        {
            bool off = pkg.ReadBool();
            // The count is clamped to 1024, so a bad package cannot loop without bound; if it
            // claims more ids than it holds, the read throws and OnBreed warns.
            int count = Mathf.Clamp(pkg.ReadInt(), 0, 1024);
            for (int i = 0; i < count; i++)
            {
                ZDO member = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                if (member != null && member.IsValid() && member.IsOwner())
                {
                    member.Set(NoBreedKey, off);
                }
            }
        }

        /// <summary>Switches breeding on or off for every tame of one kind the player has: set here when this game owns the zdo or nobody does, otherwise sent to its owner in one batch per owner.</summary>
        private static void Breed(long sender, int prefab, bool off)
        {
            long id;
            Vector3 at;
            // Ignored until a sweep has finished, since Tames would otherwise be empty and nothing
            // would change.
            if (!On || !_swept || !Who(sender, out id, out at))
            {
                return;
            }

            Dictionary<long, List<ZDOID>> mine = new Dictionary<long, List<ZDOID>>();
            long from = ZDOMan.GetSessionID();
            int count = 0;
            foreach (ZDOID memberId in Tames)
            {
                ZDO member = ZDOMan.instance.GetZDO(memberId);
                if (member == null || !member.IsValid() || !OfKind(member.GetPrefab(), prefab) || member.GetLong("MP_TW_OwnerId", 0L) != id)
                {
                    continue;
                }
                count++;

                // A zdo owned by another peer cannot be written here, so its id is queued under
                // that owner.
                if (member.HasOwner() && member.GetOwner() != from)
                {
                    List<ZDOID> list;
                    if (!mine.TryGetValue(member.GetOwner(), out list))
                    {
                        list = new List<ZDOID>();
                        mine[member.GetOwner()] = list;
                    }
                    list.Add(member.m_uid);
                }
                else
                {
                    // As in Pen, an ownerless zdo is taken only for the write and released in the
                    // finally.
                    bool taken = !member.HasOwner();
                    if (taken)
                    {
                        member.SetOwner(from);
                    }
                    try
                    {
                        member.Set(NoBreedKey, off);
                    }
                    finally
                    {
                        if (taken)
                        {
                            member.SetOwner(0L);
                        }
                    }
                }
            }

            // One Applying package per owning peer, carrying all that peer's ids.
            foreach (KeyValuePair<long, List<ZDOID>> batch in mine)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(Applying);
                pkg.Write(off);
                pkg.Write(batch.Value.Count);
                foreach (ZDOID tameId in batch.Value)
                {
                    pkg.Write(tameId);
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(batch.Key, BreedRpc, new object[] { pkg });
            }

            // count includes tames sent to other owners, which may not have applied the flag yet
            // when this is logged.
            Plugin.Log.LogInfo("Player " + id + " turned breeding " + (off ? "off" : "on") + " for " + count + " of their tames.");
        }

        /// <summary>Forgets every sweep and every waiting ask, for a new world or none.</summary>
        private static void Restart(ZDOMan world)
        {
            _world = world;
            _sweeping = false;
            _swept = false;
            _index = 0;
            // -1000 puts the last sweep well in the past so the freshness check cannot pass before
            // a real sweep.
            _sweptAt = -1000f;
            Found.Clear();
            Tames.Clear();
            Waiting.Clear();
            _creatures = null;
        }

        /// <summary>The creatures that can be someone's tame, by prefab hash: built once per session off what is loaded (Character excludes Player).</summary>
        private static HashSet<int> Creatures()
        {
            // Returns null while the scene is not up, and Tick waits for it.
            if (_creatures != null || ZNetScene.instance == null)
            {
                return _creatures;
            }
            HashSet<int> hashes = new HashSet<int>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // Every Character prefab except the player counts, whether or not it has a
                // Tameable; the sweep predicate also needs the tamed flag.
                if (prefab != null && prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null)
                {
                    hashes.Add(prefab.name.GetStableHashCode());
                }
            }
            _creatures = hashes;
            return hashes;
        }

        /* Found collects during a sweep; Tames holds what the last finished sweep found. */
        private static readonly List<ZDO> Found = new List<ZDO>();
        /// <summary>
        /// Ids rather than ZDO references, so each later read looks the zdo up again and notices
        /// ones that are gone.
        /// </summary>
        private static readonly List<ZDOID> Tames = new List<ZDOID>();
        /* When the last sweep finished. */
        private static float _sweptAt = -1000f;

        /// <summary>
        /// Runs each frame on every game but only does anything on the server. Idle while nobody
        /// waits; with waiters it answers from a sweep under FreshFor seconds old, else starts a
        /// new sweep, steps it across calls and flushes once the sweep completes.
        /// </summary>
        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            ZDOMan zdoMan = ZDOMan.instance;
            if (net == null || zdoMan == null || !net.IsServer())
            {
                // A client, or a server that shut down, drops its sweep state once, then stays
                // idle.
                if (_world != null)
                {
                    Restart(null);
                }
                return;
            }
            if (zdoMan != _world)
            {
                Restart(zdoMan);
            }
            if (!On)
            {
                /* Asks made while the feature is off are dropped. */
                Waiting.Clear();
                return;
            }
            if (!_sweeping)
            {
                if (Waiting.Count == 0)
                {
                    return;
                }
                // E.g. sweep finished at t = 100, asks at t = 110 are answered straight away, asks
                // at t = 116 start a fresh sweep. The >= check treats a clock that went backwards
                // as stale.
                if (_swept && Time.time - _sweptAt < FreshFor && Time.time >= _sweptAt)
                {
                    Flush();
                    return;
                }
                _sweeping = true;
                // A new sweep starts from the first slot with an empty collection.
                _index = 0;
                Found.Clear();
            }

            HashSet<int> creatures = Creatures();
            if (creatures == null)
            {
                // Leaves _sweeping set, so the sweep begins once the scene is loaded.
                return;
            }
            // StepWhere goes on from _index, adding matching zdos to Found; until it reports the
            // pass complete, Tick returns here and carries on next call.
            if (!ZdoSweep.StepWhere(zdoMan, delegate(ZDO zdo)
                {
                    // Only zdos whose prefab is a known creature and that carry the tamed flag are
                    // collected.
                    return creatures.Contains(zdo.GetPrefab()) && zdo.GetBool(ZDOVars.s_tamed, false);
                }, Found, ref _index))
            {
                return;
            }

            // Tames is swapped only when a sweep completes, so answers and Breed calls in the
            // meantime still use the previous full sweep.
            Tames.Clear();
            foreach (ZDO zdo in Found)
            {
                if (zdo != null && zdo.IsValid())
                {
                    Tames.Add(zdo.m_uid);
                }
            }
            Found.Clear();
            _sweeping = false;
            _swept = true;
            _sweptAt = Time.time;
            Flush();
        }

        private static void Flush()
        {
            // Copied and cleared first, so any ask that arrives while answering waits for the next
            // round instead of changing the set being walked.
            List<long> due = new List<long>(Waiting);
            Waiting.Clear();
            foreach (long sender in due)
            {
                Answer(sender);
            }
        }

        /// <summary>
        /// Restart runs first so no sweep or waiter carries over between sessions, even when the
        /// RPCs cannot be registered.
        /// </summary>
        internal static void RegisterRpcs()
        {
            Restart(null);
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                return;
            }
            try
            {
                // A registration failure is logged as an error and leaves the steward silent for
                // the session instead of breaking startup.
                routed.Register<ZPackage>(AskRpc, OnAsk);
                routed.Register<ZPackage>(ListRpc, OnList);
                routed.Register<ZPackage>(BreedRpc, OnBreed);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set up the tamer steward messages, so he will not answer this session. " + ex.Message);
            }
        }
    }
}
