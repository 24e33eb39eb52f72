/*
 * Turns each wild dragon kind into a tameable whelp creature, gates dragon egg hatching on the
 * Baby dragons setting, and grows hatched whelps towards adult size. Register clones one whelp
 * prefab per adult kind from the "Dragon" prefab. It borrows the Wolf prefab's taming effects and
 * movement, and it records in Kinds each whelp that registers. Harmony postfixes on EggGrow and
 * Tameable stop dragon eggs from hatching while the setting is off, and they add egg and whelp
 * status lines to hover text. On every whelp, WhelpGrowth ticks once a second. The owner advances
 * progress stored in the ZDO, either by the raising rules or by the plain grown clock. Every
 * client then reads that progress back to set the whelp's name and eased scale.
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
    [HarmonyPatch]
    internal static class WildDragonBabies
    {
        /// <summary>
        /// Whelp prefab names are this prefix followed by the adult kind's key. IsBaby tests for
        /// it, and FoodLine strips it to recover the key that indexes Foods.
        /// </summary>
        internal const string Prefix = "MP_WildDragonBaby";
        internal const float Size = 0.15f;
        internal const float TamingTime = 1800f;
        internal const float FedDuration = 600f;

        /// <summary>
        /// Stage 0 uses Size, so a freshly built whelp at prefab scale 0.15 is already at its first
        /// stage scale when growth starts.
        /// </summary>
        internal static readonly float[] StageScales = new[] { Size, 0.3f, 0.5f, 0.75f };
        internal const float StageTime = 1800f;
        internal const float HatchCall = 24f;

        private const string Template = "Wolf";
        private const float WolfWander = 10f;
        private const float WolfWanderEvery = 30f;
        private const float WolfCircleEvery = 2f;
        private const float EggLook = 0.5f;

        /// <summary>
        /// The ZDO key that holds the seconds of growth on the plain clock. Every client reads it
        /// to pick the stage, and only the owner writes it.
        /// </summary>
        internal static readonly int GrownHash = "MP_whelp_grown".GetStableHashCode();
        /// <summary>
        /// Accessor for EggGrow's private net view. EggHover returns early if it could not be
        /// resolved.
        /// </summary>
        private static readonly AccessTools.FieldRef<EggGrow, ZNetView> EggView = SafeAccess.FieldRef<EggGrow, ZNetView>("m_nview");
        /// <summary>
        /// Caches the built "eats ..." hover line per whelp prefab name, so item names are
        /// localized only once.
        /// </summary>
        private static readonly Dictionary<string, string> FoodLines = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static readonly List<WildDragonKind> Kinds = new List<WildDragonKind>();
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Guards Register so that a second call does not clone or register the whelps again.
        /// </summary>
        private static bool _made;
        private static readonly Dictionary<string, string[]> Foods = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Forest", new[] { "RawMeat", "DeerMeat", "NeckTail" } },
            { "Swamp", new[] { "Entrails", "SerpentMeat", "RawMeat" } },
            { "Frost", new[] { "WolfMeat", "FreezeGland" } },
            { "Plains", new[] { "LoxMeat", "Cloudberry" } },
            { "Dusk", new[] { "BugMeat", "HareMeat" } },
            { "Ash", new[] { "AsksvinMeat", "VoltureMeat", "BoneMawSerpentMeat" } }
        };
        /// <summary>
        /// Indexed by the position of the kind in WildDragons.Kinds. Any kind past the sixth reuses
        /// the last value, 700.
        /// </summary>
        private static readonly float[] Healths = { 150f, 250f, 350f, 450f, 550f, 700f };

        /// <summary>
        /// Stays false until Enabled has been assigned, so the patches do nothing before the
        /// setting is synced.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        internal static string PrefabOf(WildDragonKind adult)
        {
            return Prefix + adult.Key;
        }

        internal static bool IsBaby(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && prefab.StartsWith(Prefix, StringComparison.Ordinal);
        }

        internal static string[] FoodOf(string key)
        {
            string[] food;
            // An unknown key yields an empty array, so that whelp gets no consume items and no
            // food hover line.
            return Foods.TryGetValue(key, out food) ? food : new string[0];
        }

        /// <summary>
        /// 1800 × (4 − 1) = 5400 seconds. Stage 0 is the starting size, so only three stage steps
        /// need time.
        /// </summary>
        internal static float GrowTime { get { return StageTime * (StageScales.Length - 1); } }

        internal static int StageOf(float grown)
        {
            int last = StageScales.Length - 1;
            // Example: grown 4000 gives floor(4000 / 1800) = 2, which is scale 0.5. Grown 5400 or
            // more clamps to stage 3, and zero or less gives stage 0.
            return grown <= 0f ? 0 : Mathf.Clamp(Mathf.FloorToInt(grown / StageTime), 0, last);
        }

        internal static float ScaleOf(int stage)
        {
            return StageScales[Mathf.Clamp(stage, 0, StageScales.Length - 1)];
        }

        internal static bool Grown(float grown)
        {
            // The 0.01 slack lets a float total that lands just short of 5400 still count as
            // grown.
            return grown >= GrowTime - 0.01f;
        }

        internal static string GrowthLine(float grown, bool hungry)
        {
            if (Grown(grown))
            {
                return Loc.T("wilddragons_whelp_grown");
            }

            string line = Loc.T("wilddragons_whelp_grows", global::CysaRa.Patches.FermenterTimerPatches.Spell(GrowTime - grown));
            if (hungry)
            {
                line = line + "\n" + Loc.T("wilddragons_whelp_hungry");
            }
            return line;
        }

        internal static void Register()
        {
            if (_made)
            {
                return;
            }
            _made = true;
            int made = 0;
            for (int i = 0; i < WildDragons.Kinds.Length; i++)
            {
                // Each kind is built in its own try, so one whelp that fails to build does not
                // stop the others or Register itself.
                try
                {
                    if (Build(WildDragons.Kinds[i], Healths[Mathf.Min(i, Healths.Length - 1)]))
                    {
                        made++;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("The " + WildDragons.Kinds[i].Key + " dragon whelp could not be built, so its egg stays an egg. " + ex.Message);
                }
            }
            Plugin.Log.LogInfo("Dragon whelps are ready: " + made + " of " + WildDragons.Kinds.Length + ". They hatch from wild dragon eggs only with Baby dragons on.");
        }

        private static bool Build(WildDragonKind adult, float health)
        {
            // The whelp keeps the adult's biome, element and looks, but gets its own health and
            // scaled-down attacks. An adult bite of 100 becomes 30, and breath is cut to a
            // quarter.
            WildDragonKind kind = new WildDragonKind("Baby" + adult.Key, adult.Biome, adult.Gate, adult.Tier,
                adult.Element, adult.Wyvern, health, adult.Bite * 0.3f, adult.Claw * 0.3f, adult.Breath * 0.25f,
                adult.Spit * 0.3f, 2, Size, 0, 0, adult.LowestGround, adult.Hide, adult.Glow, adult.Hatchling);

            // Returns false without counting the kind when the "Dragon" source prefab cannot be
            // cloned.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(kind.Prefab, "Dragon");
            if (prefab == null)
            {
                return false;
            }

            // The prefab starts at stage 0 size, which matches StageScales[0].
            prefab.transform.localScale = Vector3.one * Size;
            // WildDragonLook is applied only when WildDragonSculpt.Dress reports that it did not
            // dress the prefab.
            if (!WildDragonSculpt.Dress(prefab, adult.Key, true))
            {
                WildDragonLook.Apply(prefab, adult.Key);
            }
            prefab.AddComponent<WhelpUpright>();
            prefab.AddComponent<WhelpGrowth>();
            prefab.AddComponent<DragonRide>();
            prefab.AddComponent<DragonMight>();
            prefab.AddComponent<DragonBreath>();
            prefab.AddComponent<WhelpBody>();

            Humanoid body = prefab.GetComponent<Humanoid>();
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (body == null || ai == null)
            {
                return false;
            }

            // The Wolf prefab supplies the consume effects, the taming effects and the wander
            // settings. If it is missing, those keep the clone's values or fall back to the Wolf
            // constants above.
            GameObject template = PrefabManager.Instance.GetPrefab(Template);
            Humanoid wolf = template != null ? template.GetComponent<Humanoid>() : null;
            Tameable source = template != null ? template.GetComponent<Tameable>() : null;

            body.m_name = Loc.Token(kind.NameToken);
            body.m_health = health;
            body.m_boss = false;
            body.m_bossEvent = "";
            body.m_defeatSetGlobalKey = "";
            body.m_dreamCinematic = "";
            body.m_faction = Character.Faction.ForestMonsters;
            body.m_flying = false;
            body.m_speed = 3f;
            body.m_walkSpeed = 2f;
            body.m_runSpeed = 7f;
            body.m_turnSpeed = 200f;
            body.m_runTurnSpeed = 300f;
            body.m_damageModifiers = WildDragons.Guard(adult.Element);
            body.m_defaultItems = WildDragonArms.Make(kind, body.m_defaultItems);
            body.m_randomWeapon = new GameObject[0];
            body.m_randomSets = new Humanoid.ItemSet[0];
            if (wolf != null && wolf.m_consumeItemEffects != null)
            {
                body.m_consumeItemEffects = wolf.m_consumeItemEffects;
            }

            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            ai.m_alertedMessage = "";
            ai.m_randomFly = false;
            // Whelps do not seek out players or attack player-built objects, and they never flee
            // on low health.
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_alertRange = 12f;
            ai.m_viewRange = 20f;
            ai.m_fleeIfLowHealth = 0f;
            MonsterAI mover = template != null ? template.GetComponent<MonsterAI>() : null;
            ai.m_pathAgentType = mover != null ? mover.m_pathAgentType : Pathfinding.AgentType.Humanoid;
            ai.m_randomMoveRange = mover != null ? mover.m_randomMoveRange : WolfWander;
            ai.m_randomMoveInterval = mover != null ? mover.m_randomMoveInterval : WolfWanderEvery;
            ai.m_randomCircleInterval = mover != null ? mover.m_randomCircleInterval : WolfCircleEvery;

            // Only names that resolve to a prefab with an ItemDrop become consume items. Unknown
            // names are skipped silently.
            List<ItemDrop> food = new List<ItemDrop>();
            foreach (string name in FoodOf(adult.Key))
            {
                GameObject item = PrefabManager.Instance.GetPrefab(name);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    food.Add(drop);
                }
            }
            ai.m_consumeItems = food;
            ai.m_consumeRange = 2f;
            ai.m_consumeSearchRange = WolfWander;
            // The whelp looks for food within 10 metres and searches every 10 seconds.
            ai.m_consumeSearchInterval = WolfWander;

            CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
            if (drops != null)
            {
                // An empty drop list means killing a whelp yields nothing.
                drops.m_drops = new List<CharacterDrop.Drop>();
            }

            // Reuses a Tameable the clone already has, or adds one, before applying the 1800 s
            // taming time and the 600 s fed duration.
            Tameable tame = prefab.GetComponent<Tameable>() ?? prefab.AddComponent<Tameable>();
            tame.m_tamingTime = TamingTime;
            tame.m_fedDuration = FedDuration;
            tame.m_commandable = true;
            tame.m_startsTamed = false;
            if (source != null)
            {
                tame.m_tamedEffect = source.m_tamedEffect;
                tame.m_sootheEffect = source.m_sootheEffect;
                tame.m_petEffect = source.m_petEffect;
                tame.m_levelUpOwnerSkill = source.m_levelUpOwnerSkill;
                tame.m_levelUpFactor = source.m_levelUpFactor;
                tame.m_tamingSpeedMultiplierRange = source.m_tamingSpeedMultiplierRange;
                tame.m_tamingBoostMultiplier = source.m_tamingBoostMultiplier;
            }

            // A kind goes into Kinds only after Jotunn accepts the creature, so Kinds lists just
            // the whelps that exist.
            CustomCreature creature = new CustomCreature(prefab, false, new CreatureConfig { Faction = Character.Faction.ForestMonsters });
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                return false;
            }
            Kinds.Add(kind);
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EggGrow), "CanGrow")]
        private static void WaitForSetting(EggGrow __instance, ref bool __result)
        {
            // Only ever turns a true result into false, and only while the setting is off. With it
            // on, dragon eggs grow by the normal rules.
            if (!__result || On || __instance == null)
            {
                return;
            }
            if (Utils.GetPrefabName(__instance.gameObject).StartsWith("MP_DragonEgg", StringComparison.Ordinal))
            {
                __result = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GetHoverText))]
        private static void EggHover(EggGrow __instance, ref string __result)
        {
            if (!On || __instance == null || string.IsNullOrEmpty(__result) || EggView == null || ZNet.instance == null)
            {
                return;
            }

            try
            {
                // Hover runs every frame, so the prefab-name test is redone only when a different
                // egg is hovered. Resetting _eggSeen forces a fresh heat and roof check for the
                // new egg.
                if (__instance != _egg)
                {
                    _egg = __instance;
                    _eggSeen = 0f;
                    _eggIsDragon = Utils.GetPrefabName(__instance.gameObject).StartsWith("MP_DragonEgg", StringComparison.Ordinal);
                }
                if (!_eggIsDragon)
                {
                    return;
                }

                ZNetView nview = EggView(__instance);
                ItemDrop item = __instance.GetComponent<ItemDrop>();
                if (nview == null || !nview.IsValid() || item == null || item.m_itemData == null)
                {
                    return;
                }

                string line = EggLine(__instance, nview.GetZDO(), item.m_itemData.m_stack);
                // Puts the status after the first line of the hover text. "Egg\n[E] Pick up"
                // becomes "Egg\n<status>\n[E] Pick up". Text with no newline just gets the status
                // appended.
                int cut = __result.IndexOf('\n');
                __result = cut < 0 ? __result + "\n" + line : __result.Substring(0, cut) + "\n" + line + __result.Substring(cut);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Dragon egg hover: " + ex.Message);
            }
        }

        private static EggGrow _egg;
        private static bool _eggIsDragon;
        private static float _eggSeen;
        private static bool _eggHeat;
        private static bool _eggRoof;

        private static string EggLine(EggGrow egg, ZDO zdo, int stack)
        {
            // A stacked egg item shows only the "keep it alone" line, with no timer.
            if (stack > 1)
            {
                return Loc.T("wilddragons_egg_alone");
            }

            Vector3 place = egg.transform.position;
            bool straw = TamePens.OnStraw(place);
            // Straw cuts the hatch time by a quarter. A 1000 s egg needs 750 s.
            float need = egg.m_growTime * (straw ? 0.75f : 1f);
            float grow = zdo.GetFloat(ZDOVars.s_growStart, 0f);
            if (grow > 0f)
            {
                // Once growing has started, the remaining time is the start plus the needed time
                // minus the current network time.
                double done = grow + need - ZNet.instance.GetTimeSeconds();
                return Loc.T("wilddragons_egg_left", global::CysaRa.Patches.FermenterTimerPatches.Spell(done)) + "\n" + Loc.T("wilddragons_egg_keep");
            }

            // Heat and roof checks are costly area queries. They are resampled at most every 0.5 s
            // and kept in static fields between hover calls.
            if (Time.time >= _eggSeen)
            {
                _eggSeen = Time.time + 0.5f;
                // Heat counts as met when the egg needs no fire, sits on straw, or is inside any
                // Heat effect area.
                _eggHeat = !egg.m_requireNearbyFire || straw || EffectArea.IsPointInsideArea(place, EffectArea.Type.Heat, 0.5f) != null;
                _eggRoof = true;
                if (egg.m_requireUnderRoof)
                {
                    float hasCover;
                    bool outside;
                    Cover.GetCoverForPoint(place, out hasCover, out outside, 0.1f);
                    // Cover.GetCoverForPoint fills a cover fraction and a flag. The roof check
                    // passes only when the flag is true and the fraction reaches the egg's
                    // required percentage.
                    _eggRoof = outside && hasCover >= egg.m_requireCoverPercentige;
                }
            }

            System.Text.StringBuilder lines = new System.Text.StringBuilder();
            if (!_eggHeat)
            {
                lines.Append(Loc.T(TamePens.On ? "wilddragons_egg_nofire_hay" : "wilddragons_egg_nofire")).Append('\n');
            }
            if (!_eggRoof)
            {
                lines.Append(Loc.T("wilddragons_egg_noroof")).Append('\n');
            }
            if (_eggHeat && _eggRoof)
            {
                lines.Append(Loc.T("wilddragons_egg_warming")).Append('\n');
            }
            // The last line always shows the full hatch time that is still to come, straw
            // reduction included.
            lines.Append(Loc.T("wilddragons_egg_wait", global::CysaRa.Patches.FermenterTimerPatches.Spell(need)));
            return lines.ToString();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static void WhelpHover(Tameable __instance, ref string __result)
        {
            if (!On || __instance == null || string.IsNullOrEmpty(__result))
            {
                return;
            }

            try
            {
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                if (!IsBaby(prefab))
                {
                    return;
                }

                bool hungry = __instance.IsHungry();
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    Character body = __instance.GetComponent<Character>();
                    // Hunger is passed on only for tamed whelps, so a wild whelp's growth line
                    // never shows the hungry hint.
                    bool tended = body != null && body.IsTamed();
                    if (DragonRaise.On)
                    {
                        __result = __result + "\n" + DragonRaise.Hover(__instance, hungry && tended, tended);
                    }
                    else
                    {
                        float grown = nview.GetZDO().GetFloat(GrownHash, 0f);
                        __result = __result + "\n" + GrowthLine(grown, hungry && body != null && body.IsTamed());
                    }
                }

                // The food list is still shown to any hungry whelp, tamed or not, so players can
                // learn what it eats.
                if (!hungry)
                {
                    return;
                }

                string food = FoodLine(prefab);
                if (food.Length > 0)
                {
                    __result = __result + "\n" + food;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Whelp hover: " + ex.Message);
            }
        }

        private static string FoodLine(string prefab)
        {
            string line;
            if (FoodLines.TryGetValue(prefab, out line))
            {
                return line;
            }

            List<string> names = new List<string>();
            // Example: "MP_WildDragonBabyFrost" minus the prefix gives "Frost", which looks up
            // WolfMeat and FreezeGland.
            foreach (string name in FoodOf(prefab.Substring(Prefix.Length)))
            {
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    names.Add(Localization.instance.Localize(drop.m_itemData.m_shared.m_name));
                }
            }

            line = names.Count > 0 ? Loc.T("wilddragons_whelp_eats", string.Join(", ", names.ToArray())) : "";
            // The line is cached only when ObjectDB exists. A call made before it loads returns ""
            // without caching, so the line is built again later.
            if (ObjectDB.instance != null)
            {
                FoodLines[prefab] = line;
            }
            return line;
        }
    }

    /// <summary>
    /// On its first Start, levels any pitch or roll beyond 1° while keeping the yaw, copies the
    /// result to the Rigidbody, and then removes itself.
    /// </summary>
    internal sealed class WhelpUpright : MonoBehaviour
    {
        private void Start()
        {
            Vector3 angles = transform.eulerAngles;
            if (Mathf.Abs(Mathf.DeltaAngle(angles.x, 0f)) > 1f || Mathf.Abs(Mathf.DeltaAngle(angles.z, 0f)) > 1f)
            {
                transform.rotation = Quaternion.Euler(0f, angles.y, 0f);
                Rigidbody body = GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.rotation = transform.rotation;
                }
            }
            Destroy(this);
        }
    }

    /// <summary>
    /// Runs on each whelp. It advances the owner's stored growth once a second and, on every
    /// client, turns that growth into a name and a smoothly eased scale.
    /// </summary>
    internal sealed class WhelpGrowth : MonoBehaviour
    {
        private const float ComfortEvery = 5f;
        private ZNetView _view;
        private Character _body;
        private Tameable _tame;
        private BaseAI _ai;
        private float _next;
        private float _last;
        /// <summary>
        /// -1 means no stage has been applied yet, so the first Apply always sets a scale.
        /// </summary>
        private int _stage = -1;
        private int _raised = -1;
        private float _comfortAt;
        /// <summary>
        /// Used as the raised-mode full size when no adult kind matches this prefab.
        /// </summary>
        private float _adultSize = 0.9f;
        private string _whelpName;
        private string _adultName;
        /// <summary>
        /// A negative value means no target yet, so the first SetScale snaps straight to size
        /// instead of easing.
        /// </summary>
        private float _want = -1f;
        internal int Comfort;

        internal float AdultSize { get { return _adultSize; } }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Character>();
            _tame = GetComponent<Tameable>();
            _ai = GetComponent<BaseAI>();
            _last = Time.time;
            if (_body != null)
            {
                _whelpName = _body.m_name;
                string prefab = Utils.GetPrefabName(gameObject);
                // Finds the adult kind whose whelp prefab name matches this object, to learn the
                // name and size it grows into.
                foreach (WildDragonKind kind in WildDragons.Kinds)
                {
                    if (string.Equals(WildDragonBabies.PrefabOf(kind), prefab, StringComparison.Ordinal))
                    {
                        _adultName = Loc.Token(kind.NameToken);
                        _adultSize = kind.Size;
                        break;
                    }
                }
            }
            if (_view != null)
            {
                // Pet requests sent to this whelp over the network are handed to
                // DragonRaise.RpcPet.
                _view.Register<int>("MP_WhelpPet", delegate (long sender, int day) { DragonRaise.RpcPet(_view, day); });
            }
        }

        private void Start()
        {
            if (_view == null || !_view.IsValid())
            {
                return;
            }
            // Applying on Start sets the right size and name before the first one-second tick.
            Apply(_view.GetZDO());
            Announce();
        }

        private void Announce()
        {
            try
            {
                if (!WildDragonBabies.On || _ai == null || _body == null || !_body.IsTamed() || Player.m_localPlayer == null)
                {
                    return;
                }
                // Announces only a whelp that spawned under 10 s ago and has no growth or raising
                // recorded yet.
                if (_ai.GetTimeSinceSpawned().TotalSeconds > 10.0
                    || _view.GetZDO().GetFloat(WildDragonBabies.GrownHash, 0f) > 0f
                    || _view.GetZDO().GetFloat(DragonRaise.RaiseHash, 0f) > 0f)
                {
                    return; // not a fresh hatch, or one already reared before this save
                }
                if (Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > 24f)
                {
                    return;
                }
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("wilddragons_whelp_hatched", Localization.instance.Localize(_body.m_name)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Whelp hatch call: " + ex.Message);
            }
        }

        internal float Want { get { return _want; } }

        // A whelp grows the way a sapling does: it eases towards its new size instead of snapping to it.
        private void SetScale(float scale)
        {
            // The first call snaps, so a loaded half-grown whelp does not visibly grow from prefab
            // size.
            if (_want < 0f)
            {
                transform.localScale = Vector3.one * scale;
            }
            _want = scale;
        }

        private void Smooth()
        {
            if (_want <= 0f)
            {
                return;
            }
            float now = transform.localScale.y;
            // Within 0.0005 of the target, the scale snaps exactly and stops easing.
            if (Mathf.Abs(now - _want) < 0.0005f)
            {
                if (now != _want)
                {
                    transform.localScale = Vector3.one * _want;
                }
                return;
            }
            // Frame-rate independent easing. Each second closes the gap by 1 − e⁻⁴, about 98%. A
            // 0.02 s frame closes about 7.7% of it.
            transform.localScale = Vector3.one * Mathf.Lerp(now, _want, 1f - Mathf.Exp(-Time.deltaTime * 4f));
        }

        private void Update()
        {
            Smooth();
            // Smooth runs every frame, but the growth logic below runs at most once a second.
            if (Time.time < _next || _view == null || !_view.IsValid())
            {
                return;
            }

            // Real seconds since the last tick, which can exceed 1 after a stall, so no growth
            // time is lost.
            float passed = Time.time - _last;
            _last = Time.time;
            _next = Time.time + 1f;
            ZDO zdo = _view.GetZDO();
            // Only the owner writes the ZDO. Other clients just apply what it holds.
            if (_view.IsOwner())
            {
                WhelpsAway.Tick(this, zdo, _body, _tame);
            }
            if (DragonRaise.On)
            {
                if (_view.IsOwner())
                {
                    Raise(zdo, passed);
                }
                Apply(zdo);
                return;
            }
            float grown = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
            if (_view.IsOwner() && WildDragonBabies.On && Feeding() && !WildDragonBabies.Grown(grown))
            {
                // Growth time is divided by Pace. With a pace of 2, each real second adds 0.5 s,
                // capped at GrowTime.
                grown = Mathf.Min(WildDragonBabies.GrowTime, grown + passed / Pace());
                zdo.Set(WildDragonBabies.GrownHash, grown);
            }
            Apply(zdo);
        }

        private void Raise(ZDO zdo, float passed)
        {
            if (_body == null || !_body.IsTamed() || _body.IsDead() || _tame == null)
            {
                return;
            }
            DragonRaise.Migrate(zdo);
            float day = DragonRaise.DayLength;
            float raising = zdo.GetFloat(DragonRaise.RaiseHash, 0f);
            float bond = zdo.GetFloat(DragonRaise.BondHash, 0f);

            if (_tame.IsHungry())
            {
                // No new mood is given out, and the mood the whelp already has wears down over the days instead of
                // staying level for as long as the feeding holds out. It can still be won back by feeding again, so
                // a single missed meal is not the end of the bond.
                float starved = zdo.GetFloat(DragonRaise.StarveHash, 0f) + passed;
                zdo.Set(DragonRaise.BondHash, DragonRaiseMath.Hunger(bond, passed, day));
                if (starved >= day)
                {
                    starved -= day;
                    float thinner = DragonRaiseMath.Starve(raising, day);
                    if (thinner < raising)
                    {
                        // The 0.01 floor keeps the progress above zero, so Announce still treats
                        // this whelp as already reared.
                        zdo.Set(DragonRaise.RaiseHash, Mathf.Max(0.01f, thinner));
                    }
                }
                zdo.Set(DragonRaise.StarveHash, starved);
                return;
            }
            // Eating again clears the starvation counter, so a later hungry spell starts a fresh
            // day count.
            if (zdo.GetFloat(DragonRaise.StarveHash, 0f) > 0f)
            {
                zdo.Set(DragonRaise.StarveHash, 0f);
            }

            ComfortNow();
            bool petted = DragonRaiseMath.PetToday(zdo.GetInt(DragonRaise.PetHash, 0), DragonRaise.Today);
            float rate = DragonRaiseMath.Rate(DragonRaise.SpeedSetting, Comfort == 0, petted, Pace());
            float now = DragonRaiseMath.Grow(raising, passed, rate, bond, day);
            // Nothing is written unless progress actually rose, which avoids needless ZDO updates.
            if (now <= raising)
            {
                return;
            }
            zdo.Set(DragonRaise.RaiseHash, now);

            // Keep the old clock on the same footing, so turning the dated version off does not knock it back.
            float clock = DragonRaiseMath.OldClock(now, WildDragonBabies.GrowTime, day);
            // The old clock is only ever moved forward, never back.
            if (clock > zdo.GetFloat(WildDragonBabies.GrownHash, 0f))
            {
                zdo.Set(WildDragonBabies.GrownHash, clock);
            }
        }

        // Sampled on the slow beat rather than every frame.
        internal int ComfortNow()
        {
            if (Time.time >= _comfortAt)
            {
                _comfortAt = Time.time + ComfortEvery;
                // Comfort is recomputed every 5 s. In between, callers get the cached value.
                Comfort = DragonRaise.Comfort(gameObject);
            }
            return Comfort;
        }

        private bool Feeding()
        {
            return _body != null && _body.IsTamed() && !_body.IsDead() && _tame != null && !_tame.IsHungry();
        }

        internal float Pace()
        {
            float factor = CysaRa.Patches.GrowthPatches.AnimalMultiplier(Plugin.AnimalGrowUpTimes, "Animal grow up times", gameObject, null, WildDragonBabies.GrowTime);
            // Floored at 0.01 because Update divides by it. A zero or negative multiplier would
            // otherwise halt or reverse growth.
            return Mathf.Max(0.01f, factor);
        }

        private void Apply(ZDO zdo)
        {
            if (DragonRaise.On)
            {
                int stage = DragonRaise.StageOf(zdo);
                // In raising mode, stage 4 and above counts as grown for the name.
                Name(stage >= 4);
                Raised(stage);
                return;
            }
            // Clearing _raised makes a later switch back to raising mode reapply its scale. Raised
            // clears _stage for the same reason.
            _raised = -1;
            int now = WildDragonBabies.StageOf(zdo.GetFloat(WildDragonBabies.GrownHash, 0f));
            Name(WildDragonBabies.Grown(zdo.GetFloat(WildDragonBabies.GrownHash, 0f)));
            if (now == _stage)
            {
                return;
            }
            _stage = now;
            SetScale(WildDragonBabies.ScaleOf(now));
        }

        private void Name(bool grown)
        {
            if (_body == null || _whelpName == null || _adultName == null)
            {
                return;
            }
            string wanted = grown ? _adultName : _whelpName;
            if (_body.m_name != wanted)
            {
                _body.m_name = wanted;
            }
        }

        private void Raised(int stage)
        {
            _stage = -1;
            if (stage == _raised)
            {
                return;
            }
            _raised = stage;
            SetScale(DragonRaiseMath.RaisedScale(stage, _adultSize));
        }
    }
}
