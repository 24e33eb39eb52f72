/*
 * Rewards the mod's bosses, and optionally the game's own five, with trophies, timed powers and
 * lasting marks. The static constructor fills the boss table, Register builds the trophy clones
 * and status effects, and each ObjectDB Awake re-borrows Eikthyr's effects, tints the trophies and
 * renders their icons. A boss death sends its key to the server, which records the mark in a
 * per-world ledger file and sends it to each player in reach. The client writes the mark into the
 * character's custom data, and a once-a-second Player.Update pass keeps the marks effect current.
 * That pass also caches the health, stamina and eitr totals that the food-value postfix adds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // What the mod's bosses leave behind: a trophy for every player near the kill,
    // a timed power behind each trophy, and a lasting mark per boss that the server
    // keeps in a ledger for each world.
    //
    // The two new trophies are cloned from trophies already in the game. The powers
    // borrow their start and stop effects from Eikthyr's power.
    [HarmonyPatch]
    internal static class BossRewards
    {
        // What a boss's power is called in the code: MP_BossPower_ plus its key.
        internal const string PowerPrefix = "MP_BossPower_";

        // The two trophies the game did not have.
        internal const string MosskinTrophy = "MP_MosskinTrophy";
        internal const string GravejarlTrophy = "MP_GravejarlTrophy";

        // Who a boss counts and when a power stops.
        internal const float Reach = 60f;
        /// <summary>
        /// Seconds a boss power runs once used; MakePower writes it into m_ttl, as it writes Rest
        /// into m_cooldown.
        /// </summary>
        internal const float Lasts = 300f;
        internal const float Rest = 1200f;

        // The power whose effects the new ones borrow.
        private const string EffectsFrom = "GP_Eikthyr";

        // Powers whose name starts with this give only a share of their bite.
        private const string PassivePrefix = "MP_Passive_";

        /// <summary>
        /// Width and height, in pixels, of each rendered trophy icon.
        /// </summary>
        private const int IconSize = 128;

        // Everything the mod needs to reward one boss.
        internal sealed class Boss
        {
            /// <summary>
            /// Short id used in text keys, the power name and the ledger file, so it must hold no
            /// comma (GiveMark refuses such keys).
            /// </summary>
            public string Key;
            /// <summary>
            /// Prefab name of the creature, compared with Utils.GetPrefabName of the dying or
            /// dropping character.
            /// </summary>
            public string Creature;
            public string Trophy;
            /// <summary>
            /// A text key passed to Loc.T, not the shown name itself.
            /// </summary>
            public string Name;
            /// <summary>
            /// Fills in the power's stats; a null delegate leaves a power with no stats of its own.
            /// </summary>
            public Action<SE_Stats> Power;
            /// <summary>
            /// Fraction of a hit's total damage added as spirit by AddBite: 0.15 on a 100-damage
            /// hit adds 15 spirit.
            /// </summary>
            public float Spirit;
            public float Lightning;
            public Gift Mark;
            /// <summary>
            /// Flat for Health, Stamina, Eitr, Armor and Carry, but a fraction for Speed and
            /// Damage, which is why GiftText shows those two times 100.
            /// </summary>
            public float Amount;

            /// <summary>
            /// For the key "mosskin" this gives "MP_BossPower_mosskin", the Unity name of the
            /// status effect and the source of its lookup hash.
            /// </summary>
            internal string PowerName { get { return PowerPrefix + Key; } }
            /// <summary>
            /// Text("power") for "vordr" gives "bossreward_vordr_power".
            /// </summary>
            internal string Text(string part) { return "bossreward_" + Key + "_" + part; }
        }

        // What a mark adds.
        internal enum Gift { Health, Stamina, Eitr, Armor, Speed, Carry, Damage }

        /// <summary>
        /// Keeps bosses in the order they were added, which is the order they are built, drawn and
        /// taught in.
        /// </summary>
        private static readonly List<Boss> All = new List<Boss>();
        private static readonly Dictionary<string, Boss> ByTrophy = new Dictionary<string, Boss>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Boss> ByCreature = new Dictionary<string, Boss>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Boss> ByKey = new Dictionary<string, Boss>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the localization token a built power carries in m_name, so AddBite can map a
        /// status effect on a hit back to its boss.
        /// </summary>
        private static readonly Dictionary<string, Boss> ByPowerToken = new Dictionary<string, Boss>(StringComparer.Ordinal);
        /// <summary>
        /// Rendered icons by trophy prefab name; IconOf prefers these over the item's own icons.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Drawn = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        // The switches, synced from the server.
        internal static Synced<bool> Trophies;
        /// <summary>
        /// Null until set up; the *On properties below read a null switch as off.
        /// </summary>
        internal static Synced<bool> Powers;
        internal static Synced<bool> Marks;

        // The trophies that get a rendered picture of their own.
        private static readonly HashSet<string> DrawFor = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names of status effects already added, each PowerName plus MarkKey, so nothing is built
        /// twice.
        /// </summary>
        private static readonly HashSet<string> Built = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The power objects themselves, kept so FinishInGame can borrow the effects again once an
        /// ObjectDB exists.
        /// </summary>
        private static readonly List<StatusEffect> Made = new List<StatusEffect>();
        /// <summary>
        /// Each entry is { tint, glow }; a glow with zero alpha, such as Color.clear, means no
        /// emission is set.
        /// </summary>
        private static readonly Dictionary<string, Color[]> Tints = new Dictionary<string, Color[]>(StringComparer.Ordinal);
        private static bool _hooked;
        private static bool _registered;
        private static bool _drew;

        // The custom data key the marks are kept under.
        internal const string MarkKey = "MP_BossMarks";

        // The status effect that carries the marks.
        internal const string MarksEffect = "MP_BossMarks";

        // A client tells the server that a boss fell.
        internal const string FellRpc = "CysaRa_BossFell";

        // The server tells one client which marks they hold.
        internal const string MarkRpc = "CysaRa_BossMark";

        // A client asks for its marks when its character spawns.
        internal const string AskRpc = "CysaRa_BossMarksAsk";

        // No more marks than this count towards the bonus.
        internal const int MaxMarks = 12;

        // Whether the vanilla bosses give marks too.
        internal static Synced<bool> GameMarks;

        // The vanilla bosses, used for marks only.
        private static readonly Boss[] GameBosses = new[]
        {
            new Boss { Key = "eikthyr", Creature = "Eikthyr", Trophy = "TrophyEikthyr",
                Name = "im_boss_eikthyr", Mark = Gift.Stamina, Amount = 3f },
            new Boss { Key = "elder", Creature = "gd_king", Trophy = "TrophyTheElder",
                Name = "im_boss_elder", Mark = Gift.Health, Amount = 3f },
            new Boss { Key = "bonemass", Creature = "Bonemass", Trophy = "TrophyBonemass",
                Name = "im_boss_bonemass", Mark = Gift.Armor, Amount = 2f },
            new Boss { Key = "moder", Creature = "Dragon", Trophy = "TrophyDragonQueen",
                Name = "im_boss_moder", Mark = Gift.Carry, Amount = 15f },
            new Boss { Key = "yagluth", Creature = "GoblinKing", Trophy = "TrophyGoblinKing",
                Name = "im_boss_yagluth", Mark = Gift.Damage, Amount = 0.02f }
        };

        /// <summary>
        /// Seconds between two runs of TendMarks on the local player.
        /// </summary>
        private const float TendEvery = 1f;

        // Who holds which marks, by player id, kept on the server.
        private static readonly Dictionary<long, HashSet<string>> Ledger = new Dictionary<long, HashSet<string>>();
        /// <summary>
        /// Boss keys whose Hugin note has been shown; cleared with the session, so a reconnect
        /// shows each note again.
        /// </summary>
        private static readonly HashSet<string> Taught = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set by LoadLedger once a world name is known; while null, SaveLedger writes nothing.
        /// </summary>
        private static string _ledgerPath;
        /// <summary>
        /// The world whose ledger is in memory; a different world name makes LoadLedger clear and
        /// reread.
        /// </summary>
        private static string _ledgerWorld;
        /// <summary>
        /// A Time.time threshold; setting it to 0 makes the next Player.Update tend the marks at
        /// once.
        /// </summary>
        private static float _nextTend;
        /// <summary>
        /// Together with _router, records which router the RPCs were registered on, so a new router
        /// gets them registered again.
        /// </summary>
        private static bool _rpcs;
        /// <summary>
        /// The last error message logged by TendMarks, so the same failure every second is logged
        /// only once.
        /// </summary>
        private static string _told;
        private static ZRoutedRpc _router;
        /// <summary>
        /// Vitals from the last Tend, read by MarkedVitals; they may lag the marks by up to
        /// TendEvery seconds.
        /// </summary>
        private static float _health;
        private static float _stamina;
        private static float _eitr;

        internal static bool TrophiesOn
        {
            get { return Trophies != null && Trophies.Value; }
        }

        internal static bool PowersOn
        {
            get { return Powers != null && Powers.Value; }
        }

        internal static bool MarksOn
        {
            get { return Marks != null && Marks.Value; }
        }

        /// <summary>
        /// Exposes the same list the lookups were built from, in the order bosses were added.
        /// </summary>
        internal static IEnumerable<Boss> Each { get { return All; } }
        internal static int Count { get { return All.Count; } }

        /// <summary>
        /// Seven mod bosses are added here; only Gravejarl and Thogn carry a spirit or lightning
        /// share for AddBite.
        /// </summary>
        static BossRewards()
        {
            Add(new Boss
            {
                Key = "mosskin", Creature = "MP_Mosskin", Trophy = MosskinTrophy,
                Name = "mosskin_name",
                Power = delegate(SE_Stats se)
                {
                    // With 3 health every 5 seconds on top of the 1.5 regeneration multiplier.
                    se.m_healthRegenMultiplier = 1.5f;
                    se.m_tickInterval = 5f;
                    se.m_healthPerTick = 3f;
                    se.m_healthPerTickMinHealthPercentage = 0f;
                    // Resist replaces the whole m_mods list, so each power resists exactly the one
                    // type named.
                    se.m_mods = Resist(HitData.DamageType.Poison);
                },
                Mark = Gift.Health, Amount = 5f
            });
            Add(new Boss
            {
                Key = "vordr", Creature = "MP_Vordr", Trophy = "MP_VordrTrophy",
                Name = "vordr_name",
                Power = delegate(SE_Stats se)
                {
                    se.m_mods = Resist(HitData.DamageType.Frost);
                    se.m_armorMultiplier = 0.15f;
                    se.m_staminaRegenMultiplier = 1.25f;
                },
                Mark = Gift.Stamina, Amount = 5f
            });
            Add(new Boss
            {
                Key = "gravejarl", Creature = "MP_Gravejarl", Trophy = GravejarlTrophy,
                Name = "gravejarl_name",
                Power = delegate(SE_Stats se)
                {
                    se.m_mods = Resist(HitData.DamageType.Spirit);
                },
                Spirit = 0.15f, Mark = Gift.Armor, Amount = 3f
            });
            Add(new Boss
            {
                Key = "ulfarr", Creature = "MP_Ulfarr", Trophy = "MP_UlfarrTrophy",
                Name = "ulfarr_name",
                Power = delegate(SE_Stats se)
                {
                    se.m_speedModifier = 0.15f;
                    // A negative modifier lowers the stamina that running drains.
                    se.m_runStaminaDrainModifier = -0.3f;
                },
                Mark = Gift.Speed, Amount = 0.02f
            });
            Add(new Boss
            {
                Key = "bokr", Creature = "MP_Bokr", Trophy = "MP_BokrTrophy",
                Name = "bokr_name",
                Power = delegate(SE_Stats se)
                {
                    se.m_addMaxCarryWeight = 100f;
                    se.m_staggerModifier = -0.3f;
                },
                Mark = Gift.Carry, Amount = 20f
            });
            Add(new Boss
            {
                Key = "thogn", Creature = "MP_Thogn", Trophy = "MP_ThognTrophy",
                Name = "thogn_name",
                Power = delegate(SE_Stats se)
                {
                    se.m_mods = Resist(HitData.DamageType.Lightning);
                    se.m_eitrRegenMultiplier = 1.25f;
                },
                Lightning = 0.15f, Mark = Gift.Eitr, Amount = 5f
            });
            Add(new Boss
            {
                Key = "redone", Creature = "MP_RedOne", Trophy = "MP_RedOneTrophy",
                Name = "redone_name",
                Power = delegate(SE_Stats se)
                {
                    se.m_damageModifier = 1.1f;
                    // Together with m_damageModifier 1.1 this is the only power here that raises
                    // damage.
                    se.m_modifyAttackSkill = Skills.SkillType.All;
                    se.m_healthRegenMultiplier = 1.2f;
                    se.m_staminaRegenMultiplier = 1.2f;
                    se.m_speedModifier = 0.05f;
                },
                Mark = Gift.Damage, Amount = 0.03f
            });

            // Only these four get a rendered picture; the other trophies keep the first icon of
            // their item data.
            DrawFor.Add(MosskinTrophy);
            DrawFor.Add(GravejarlTrophy);
            DrawFor.Add("MP_VordrTrophy");
            DrawFor.Add("MP_RedOneTrophy");
        }

        /// <summary>
        /// Registers a boss in the list and all four lookups.
        /// </summary>
        internal static void Add(Boss boss)
        {
            // Null, a missing key, creature or trophy, or a key already taken leaves the tables
            // unchanged.
            if (boss == null || string.IsNullOrEmpty(boss.Key) || string.IsNullOrEmpty(boss.Creature)
                || string.IsNullOrEmpty(boss.Trophy) || ByKey.ContainsKey(boss.Key))
            {
                return;
            }
            All.Add(boss);
            ByKey[boss.Key] = boss;
            // A second boss with an existing creature or trophy name replaces the earlier one in
            // that lookup, while All keeps both.
            ByCreature[boss.Creature] = boss;
            ByTrophy[boss.Trophy] = boss;
            // The token of "bossreward_<key>_power", the same value MakePower writes into the
            // power's m_name.
            ByPowerToken[Loc.Token(boss.Text("power"))] = boss;
            // A boss added after registration gets its power straight away.
            if (_registered) MakePower(boss);
        }

        internal static Boss ForTrophy(string prefab)
        {
            Boss boss;
            // A null name returns null instead of reaching the dictionary, which would throw on a
            // null key.
            return prefab != null && ByTrophy.TryGetValue(prefab, out boss) ? boss : null;
        }

        internal static Boss ForCreature(string prefab)
        {
            Boss boss;
            return prefab != null && ByCreature.TryGetValue(prefab, out boss) ? boss : null;
        }

        internal static Boss ForKey(string key)
        {
            Boss boss;
            return key != null && ByKey.TryGetValue(key, out boss) ? boss : null;
        }

        // One kind of damage resisted.
        private static List<HitData.DamageModPair> Resist(HitData.DamageType type)
        {
            // A list of one pair, marking that damage type as resisted.
            return new List<HitData.DamageModPair> { new HitData.DamageModPair
            {
                m_type = type, m_modifier = HitData.DamageModifier.Resistant
            } };
        }

        internal static void Init()
        {
            // Later calls only return, so the count is logged once.
            if (_hooked) return;
            _hooked = true;
            Plugin.Log.LogInfo("Boss rewards: "
                + All.Count + " bosses know their trophy, power and mark.");
        }

        // Clones the two new trophies, builds every power and the marks effect.
        internal static void Register()
        {
            if (_registered) return;
            // Set before the work, so a failure partway is logged once and not attempted again.
            _registered = true;
            try
            {
                // Clear glow: the Mosskin trophy gets a tint but no emission.
                MakeTrophy(MosskinTrophy, "TrophyGreydwarfBrute",
                    "bossreward_mosskin_trophy_name", "bossreward_mosskin_trophy_desc",
                    new Color(0.72f, 0.86f, 0.6f), Color.clear);
                MakeTrophy(GravejarlTrophy, "TrophyDraugrElite",
                    "bossreward_gravejarl_trophy_name", "bossreward_gravejarl_trophy_desc",
                    new Color(0.78f, 0.7f, 0.5f), new Color(0.04f, 0.16f, 0.14f));
                // Vordr's trophy is not cloned; it only gets a tint, applied later by TintAll.
                Glow("MP_VordrTrophy", new Color(0.85f, 0.7f, 0.6f), new Color(0.55f, 0.2f, 0.04f));

                // Powers come after the trophies, so IconOf can already find the cloned trophy's
                // icon.
                foreach (Boss boss in All) MakePower(boss);
                MakeMarks();
                Plugin.Log.LogInfo("Boss rewards are ready: " + Built.Count
                    + " boss powers, a trophy for Mosskin and one for the Gravejarl.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Boss rewards could not finish setting up, so some trophies or powers may be missing. "
                    + "The bosses still fight and drop as before. " + e);
            }
        }

        // A copy of a trophy the game already has. Nothing is changed on the original.
        private static GameObject MakeTrophy(string name, string source, string nameKey, string descKey,
            Color tint, Color glow)
        {
            // An existing prefab with this name is returned unchanged; its tint is not recorded
            // then.
            GameObject have = PrefabManager.Instance.GetPrefab(name);
            if (have != null) return have;

            GameObject made = PrefabManager.Instance.GetPrefab(source);
            if (made == null)
            {
                Plugin.Log.LogWarning("Boss rewards: the game has no " + source + " to shape "
                    + name + " from, so that boss drops no trophy of its own.");
                return null;
            }
            // The copy gets the new name while the source prefab stays as it was.
            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, made);
            if (copy == null)
            {
                Plugin.Log.LogWarning("Boss rewards: " + name + " could not be cloned from " + source + ", so it is left out.");
                return null;
            }
            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;

            // A clone can share the shared data of the prefab it came from: give the copy
            // its own first, or renaming it would rename the original too.
            ItemDrop original = made.GetComponent<ItemDrop>();
            // Only when both items point at the same shared data is a separate copy asked of
            // Thogn.Apart.
            if (original != null && original.m_itemData != null
                && ReferenceEquals(original.m_itemData.m_shared, drop.m_itemData.m_shared))
            {
                ItemDrop.ItemData.SharedData own = Thogn.Apart(drop.m_itemData.m_shared);
                if (own == null)
                {
                    Plugin.Log.LogWarning("Boss rewards: " + name + " shares its data with " + source
                        + " and a copy could not be made, so it is left out.");
                    return null;
                }
                // From here the name and description changes touch the copy's data alone.
                drop.m_itemData.m_shared = own;
            }
            drop.m_itemData.m_shared.m_name = Loc.Token(nameKey);
            drop.m_itemData.m_shared.m_description = Loc.Token(descKey);
            // Points the drop prefab at the copy, so a dropped trophy spawns this clone and not
            // the source.
            drop.m_itemData.m_dropPrefab = copy;
            Tints[name] = new Color[] { tint, glow };

            // A failed AddItem is logged, but the copy is still returned.
            if (!ItemManager.Instance.AddItem(new CustomItem(copy, false)))
            {
                Plugin.Log.LogWarning("Boss rewards: " + name + " could not be added to the item list, so it will not survive being dropped.");
            }
            Plugin.Detail(name + " is ready, shaped on " + source + ".");
            return copy;
        }

        // A tint for a trophy that exists already.
        private static void Glow(string name, Color tint, Color glow)
        {
            Tints[name] = new Color[] { tint, glow };
        }

        /// <summary>
        /// Runs on each ObjectDB Awake; names with no prefab yet are skipped until a later run.
        /// </summary>
        private static void TintAll()
        {
            foreach (KeyValuePair<string, Color[]> one in Tints)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(one.Key);
                if (prefab == null) continue;
                int tinted = Tint(prefab, one.Value[0], one.Value[1]);
                if (tinted != 0) Plugin.Detail("Boss rewards tinted " + tinted + " material(s) of " + one.Key + ".");
            }
        }

        // Gives every renderer of the copy its own tinted materials, once.
        private static int Tint(GameObject copy, Color tint, Color glow)
        {
            int tinted = 0;
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left alone, only meshes are tinted.
                if (renderer == null || renderer is ParticleSystemRenderer || renderer.sharedMaterials == null) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // The suffix marks materials this method made, so a second run on the same
                    // prefab changes nothing and returns 0.
                    if (materials[i] == null || materials[i].shader == null
                        || materials[i].name.EndsWith("_MPBoss", StringComparison.Ordinal)) continue;
                    Material own = new Material(materials[i]);
                    own.name = materials[i].name + "_MPBoss";
                    // Multiplies channel by channel: a white base under tint (0.72, 0.86, 0.6)
                    // becomes that tint.
                    if (own.HasProperty("_Color")) own.color = materials[i].color * tint;
                    // Clear glow has alpha 0, so the Mosskin trophy keeps its material's own
                    // emission.
                    if (own.HasProperty("_EmissionColor") && glow.a > 0f)
                    {
                        own.EnableKeyword("_EMISSION");
                        own.SetColor("_EmissionColor", glow);
                    }
                    materials[i] = own;
                    tinted++;
                }
                // Writes the edited array back to the renderer.
                renderer.sharedMaterials = materials;
            }
            return tinted;
        }

        /// <summary>
        /// Rendered icon first, then the first icon of the trophy item, else null.
        /// </summary>
        private static Sprite IconOf(Boss boss)
        {
            Sprite drawn;
            // A sprite that was destroyed compares equal to null, so the item icon is used
            // instead.
            if (Drawn.TryGetValue(boss.Trophy, out drawn) && drawn != null) return drawn;
            GameObject prefab = PrefabManager.Instance.GetPrefab(boss.Trophy);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_icons : null;
            return icons == null || icons.Length == 0 ? null : icons[0];
        }

        /// <summary>
        /// Builds one boss power and adds it as a status effect.
        /// </summary>
        private static void MakePower(Boss boss)
        {
            // A name already in Built returns at once, so calls from Register and Add never make
            // two copies.
            if (Built.Contains(boss.PowerName)) return;
            BossPower power = ScriptableObject.CreateInstance<BossPower>();
            power.name = boss.PowerName;
            power.m_name = Loc.Token(boss.Text("power"));
            power.m_tooltip = Loc.Token(boss.Text("tip"));
            power.m_ttl = Lasts;
            power.m_cooldown = Rest;
            power.m_icon = IconOf(boss);
            power.m_startMessageType = MessageHud.MessageType.Center;
            // The start message is the power's name token, shown at the centre of the screen.
            power.m_startMessage = Loc.Token(boss.Text("power"));
            try
            {
                if (boss.Power != null) boss.Power(power);
            }
            catch (Exception e)
            {
                // A throwing delegate leaves the power out of Built and Made, so no half-shaped
                // power is added.
                Plugin.Log.LogWarning("Boss rewards: the power of " + boss.Key + " could not be shaped, so it is left out. " + e.Message);
                return;
            }
            // ObjectDB may not exist yet during Register; FinishInGame borrows again with the
            // awakened instance.
            Borrow(power);
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(power, false)))
            {
                Plugin.Log.LogWarning("Boss rewards: the power " + boss.PowerName + " could not be added to the game, so that trophy holds no power.");
                return;
            }
            Built.Add(boss.PowerName);
            // Kept so a later ObjectDB Awake can borrow Eikthyr's effects into it.
            Made.Add(power);
        }

        // The start and stop effects and the animation of the power the others are shaped on.
        private static void Borrow(StatusEffect se, ObjectDB db = null)
        {
            db = db ?? ObjectDB.instance;
            // Looks the source up by the stable hash of its name, the same way the game indexes
            // status effects.
            StatusEffect from = db != null ? db.GetStatusEffect(EffectsFrom.GetStableHashCode()) : null;
            if (from == null || se == null) return;
            if (se.m_startEffects == null || se.m_startEffects.m_effectPrefabs == null || se.m_startEffects.m_effectPrefabs.Length == 0)
                se.m_startEffects = from.m_startEffects;
            if (se.m_stopEffects == null || se.m_stopEffects.m_effectPrefabs == null || se.m_stopEffects.m_effectPrefabs.Length == 0)
                se.m_stopEffects = from.m_stopEffects;
            se.m_activationAnimation = from.m_activationAnimation;
        }

        internal static StatusEffect PowerOf(Boss boss)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || boss == null) return null;
            // Null until ObjectDB holds the power, for example before it is registered.
            return db.GetStatusEffect(boss.PowerName.GetStableHashCode());
        }

        // Adds the spirit and lightning share of a power to a hit.
        internal static void AddBite(StatusEffect se, ref HitData hit)
        {
            Boss boss;
            // The status effect is matched by its m_name token, not its Unity name.
            if (se == null || hit == null || !ByPowerToken.TryGetValue(se.m_name ?? "", out boss)) return;
            if (boss.Spirit <= 0f && boss.Lightning <= 0f) return;
            // A status effect whose Unity name starts with MP_Passive_ applies PassivePowers.Share
            // of the bite; any other applies it in full.
            float share = se.name != null && se.name.StartsWith(PassivePrefix, StringComparison.Ordinal) ? PassivePowers.Share : 1f;
            // The total is read once before either addition, so lightning is not computed on the
            // spirit just added: 100 damage with a 0.15 share gives 15, not 17.25.
            float total = hit.m_damage.GetTotalDamage();
            if (total <= 0f) return;
            hit.m_damage.m_spirit += total * boss.Spirit * share;
            hit.m_damage.m_lightning += total * boss.Lightning * share;
        }

        /// <summary>
        /// After each ObjectDB Awake the powers, tints and icons are finished against that
        /// instance.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void FinishInGame(ObjectDB __instance)
        {
            try
            {
                foreach (StatusEffect power in Made)
                    if (power != null) Borrow(power, __instance);
                TintAll();
                Draw();
            }
            catch (Exception e)
            { Plugin.Log.LogWarning("Boss rewards could not finish the trophy pictures, so some trophies show the picture they were shaped from. " + e.Message); }
        }

        // Renders the pictures of the trophies in DrawFor and hands the icons to the powers.
        internal static void Draw()
        {
            // A headless server draws nothing; once a pass has rendered something, later calls
            // return at once.
            if (_drew || GUIManager.IsHeadless()) return;
            int cleaned = 0;
            foreach (string trophy in DrawFor)
            {
                GameObject copy = PrefabManager.Instance.GetPrefab(trophy);
                ItemDrop drop = copy != null ? copy.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                // Renderers forced off stay off in the picture too.
                foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
                    if (renderer != null && renderer.forceRenderingOff) renderer.enabled = false;
                Sprite rendered = null;
                try
                {
                    // The trophy prefab is rendered from the isometric angle as a square of
                    // IconSize.
                    rendered = RenderManager.Instance.Render(new RenderManager.RenderRequest(copy)
                    {
                        Rotation = RenderManager.IsometricRotation,
                        Width = IconSize, Height = IconSize, ParticleSimulationTime = -1f
                    });
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("Boss rewards could not draw " + trophy + ": " + e.Message);
                }
                if (rendered == null) continue;
                rendered.name = "MP_BossTrophyIcon_" + trophy;
                Drawn[trophy] = rendered;
                // Replacing the shared icons makes every copy of the trophy item show the rendered
                // picture.
                drop.m_itemData.m_shared.m_icons = new Sprite[] { rendered };
                cleaned++;
            }
            // A pass that rendered nothing leaves _drew false, so the next call from FinishInGame
            // or AskForMarks tries again.
            _drew = cleaned != 0;
            // Powers already in ObjectDB get the icon IconOf now finds, rendered or the item's
            // own.
            foreach (Boss boss in All)
            {
                StatusEffect power = PowerOf(boss);
                Sprite icon = IconOf(boss);
                if (power != null && icon != null) power.m_icon = icon;
            }
            Plugin.Log.LogInfo("Boss rewards drew " + cleaned + " trophy picture(s) of their own.");
        }

        internal static Sprite DrawnIcon(string trophy)
        {
            Sprite icon;
            return trophy != null && Drawn.TryGetValue(trophy, out icon) ? icon : null;
        }

        // Living players within reach, at least one.
        internal static int Nearby(Vector3 at)
        {
            // Three living players and one dead one in range give 3; nobody alive in range still
            // gives 1.
            List<Player> found = new List<Player>();
            Player.GetPlayersInRange(at, Reach, found);
            int players = 0;
            foreach (Player one in found) if (one != null && !one.IsDead()) players++;
            return Mathf.Max(1, players);
        }

        // One trophy for every player near the boss instead of the drop list's own.
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPostfix]
        private static void TrophyForEveryone(CharacterDrop __instance,
            ref List<KeyValuePair<GameObject, int>> __result)
        {
            // Only a creature listed as a boss, with its trophy in ObjectDB, changes the drop
            // list.
            if (!TrophiesOn || __instance == null || __result == null) return;
            try
            {
                Boss boss = ForCreature(Utils.GetPrefabName(__instance.gameObject));
                GameObject trophy = boss != null && ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(boss.Trophy) : null;
                if (trophy == null) return;
                // Trophy entries already in the list are removed first, so the trophy drops once
                // as the new stack.
                __result.RemoveAll(delegate(KeyValuePair<GameObject, int> one)
                    { return one.Key != null && one.Key.name == boss.Trophy; });
                // With four living players in reach, a stack of 4 trophies is added.
                int have = Nearby(__instance.transform.position);
                __result.Add(new KeyValuePair<GameObject, int>(trophy, have));
                Plugin.Log.LogInfo("Boss rewards: " + boss.Key + " leaves " + have
                    + " of its trophy, one for every player within " + Mathf.RoundToInt(Reach) + " m.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Boss rewards could not add the boss trophies, so the drop is as it was. " + e.Message);
            }
        }

        // Lets a plain item stand take the boss trophies.
        [HarmonyPatch(typeof(ItemStand), "CanAttach")]
        [HarmonyPostfix]
        private static void TrophyHangs(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Runs only when the stand has refused the item, so nothing the game already allows is
            // changed.
            if (__result || __instance == null || item?.m_shared == null || ObjectDB.instance == null) return;
            Boss boss = null;
            // Finds the boss whose trophy shares the item's name token.
            foreach (Boss b in All)
            {
                GameObject g = ObjectDB.instance.GetItemPrefab(b.Trophy);
                ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                if (d != null && d.m_itemData.m_shared.m_name == item.m_shared.m_name) { boss = b; break; }
            }
            if (boss == null) return;
            GameObject trophy = ObjectDB.instance.GetItemPrefab(boss.Trophy);
            // An item without a drop prefab that can be attached gets the trophy's.
            if (item.m_dropPrefab == null || ItemStand.GetAttachPrefab(item.m_dropPrefab) == null)
                item.m_dropPrefab = trophy;
            if (ItemStand.GetAttachPrefab(trophy) == null || __instance.IsUnsupported(item)) return;
            // A stand with its own list of supported items is not widened.
            if (__instance.m_supportedItems != null && __instance.m_supportedItems.Count > 0) return;
            // An empty list of supported types allows any; a non-empty one must include Trophy.
            if (__instance.m_supportedTypes.Count > 0
                && !__instance.m_supportedTypes.Contains(ItemDrop.ItemData.ItemType.Trophy)) return;
            __result = true;
        }

        private static bool GameMarksOn { get { return GameMarks != null && GameMarks.Value; } }

        /// <summary>
        /// Looks for a vanilla boss by creature name when creature is true, otherwise by key.
        /// </summary>
        private static Boss GameBoss(string key, bool creature)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (Boss b in GameBosses) if ((creature ? b.Creature : b.Key) == key) return b;
            return null;
        }

        private static Boss MarkBoss(string key)
        {
            // Mod bosses are found first; vanilla keys count only while the vanilla switch is on,
            // so stored vanilla marks give nothing while it is off.
            return ForKey(key) ?? (GameMarksOn ? GameBoss(key, false) : null);
        }

        // Whether a key read from the ledger is a mark at all, vanilla switch or not.
        private static bool KnownMark(string key)
        {
            // The vanilla switch is ignored here, so turning it off does not drop vanilla marks
            // from the ledger when it is read.
            return ForKey(key) != null || GameBoss(key, false) != null;
        }

        // How many marks there are to hold.
        private static int MarkCount
        {
            // Seven mod bosses give 7, or 12 with the five vanilla bosses switched on.
            get { return All.Count + (GameMarksOn ? GameBosses.Length : 0); }
        }

        // A new connection starts with no ledger until the server has been asked.
        internal static void ResetSession()
        {
            // Clears what the server sent and what was taught, so a new connection starts blank
            // until it asks again.
            Ledger.Clear();
            Taught.Clear();
            _ledgerPath = null;
            _ledgerWorld = null;
            _nextTend = 0f;
            _health = 0f;
            _stamina = 0f;
            _eitr = 0f;
        }

        // The mark itself: a status effect with no duration, one for all the marks.
        private static void MakeMarks()
        {
            // Guarded by MarkKey, the same string as MarksEffect, which Tend checks before adding
            // the effect.
            if (Built.Contains(MarkKey)) return;
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "MP_BossMarks";
            se.m_name = Loc.Token("bossreward_marks_name");
            se.m_tooltip = Loc.Token("bossreward_marks_tip_static");
            se.m_ttl = 0f;
            // The other numbers of the effect stay at their defaults until Tend fills them from
            // the marks.
            se.m_modifyAttackSkill = Skills.SkillType.All;

            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)))
            {
                Plugin.Log.LogWarning("Boss rewards: the boss marks could not be added to the game, so they give nothing this session.");
                return;
            }
            Built.Add(MarkKey);
        }

        // The uid of the server: our own on the server, the server peer's on a client.
        internal static long ServerUid()
        {
            // Returns 0 with no network or no server peer; routed calls to 0 are then made by the
            // callers anyway.
            ZNet net = ZNet.instance;
            if (net == null) return 0;
            if (net.IsServer()) return ZNet.GetUID();
            ZNetPeer peer = net.GetServerPeer();
            return peer == null ? 0 : peer.m_uid;
        }

        /// <summary>
        /// Reads the marks kept in the character's custom data as one comma-separated string.
        /// </summary>
        internal static List<string> MarksOf(Player player)
        {
            List<string> marks = new List<string>();
            string raw;
            if (player == null || player.m_customData == null
                || !player.m_customData.TryGetValue(MarkKey, out raw) || string.IsNullOrEmpty(raw)) return marks;
            foreach (string piece in raw.Split(','))
            {
                string key = piece.Trim();
                // Blanks and repeats are dropped, order kept: "mosskin, vordr,,mosskin" gives
                // mosskin, vordr.
                if (key.Length > 0 && !marks.Contains(key)) marks.Add(key);
            }
            return marks;
        }

        internal static bool HasMark(Player player, string key) { return MarksOf(player).Contains(key); }

        internal static bool GiveMark(Player player, string key)
        {
            // A comma would split the key apart on the next read, so such keys are refused.
            if (player == null || string.IsNullOrEmpty(key) || key.IndexOf(',') >= 0) return false;
            if (MarkBoss(key) == null) return false;
            List<string> marks = MarksOf(player);
            // Returns false when the mark is already held, which OnMark uses to skip saving and
            // messages.
            if (marks.Contains(key)) return false;
            marks.Add(key);
            // The whole list is rewritten, so a repeated key already in the data is saved without
            // its repeats.
            player.m_customData[MarkKey] = string.Join(",", marks.ToArray());
            return true;
        }

        internal static void ClearMarks(Player player)
        {
            if (player != null && player.m_customData != null) player.m_customData.Remove(MarkKey);
        }

        // What the marks add up to for one gift, counting no more than MaxMarks marks.
        internal static float Total(Player player, Gift gift)
        {
            // Walks marks in stored order, counting only ones MarkBoss knows towards MaxMarks.
            float total = 0f;
            int at = 0;
            foreach (string key in MarksOf(player))
            {
                Boss boss = MarkBoss(key);
                if (boss == null) continue;
                // The cap counts marks of every gift: with 13 known marks the 13th is never added,
                // whatever its gift.
                if (++at > MaxMarks) break;
                // Two Health marks, Mosskin's 5 and the Elder's 3, give 8.
                if (boss.Mark == gift) total += boss.Amount;
            }
            return total;
        }

        internal static string GiftText(Boss boss)
        {
            // Speed and Damage are fractions shown as whole percent: 0.02 gives "2", and a Carry
            // amount of 15 stays "15".
            float shown = boss.Mark == Gift.Speed || boss.Mark == Gift.Damage ? boss.Amount * 100f : boss.Amount;
            return Loc.T("bossreward_gift_" + boss.Mark.ToString().ToLowerInvariant(), Mathf.RoundToInt(shown).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Runs after each Game.Start, registering the three messages on the router that exists
        /// then.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void RegisterRpcs()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // Skips when these handlers are already on this very router; a new router instance
            // gets them again.
            if (router == null || (_rpcs && ReferenceEquals(_router, router))) return;
            try
            {
                // FellRpc carries the boss key and death position, MarkRpc a key and whether it is
                // new, AskRpc nothing.
                router.Register<string, Vector3>(FellRpc, OnFell);
                router.Register<string, bool>(MarkRpc, OnMark);
                router.Register(AskRpc, OnAsk);
                _rpcs = true;
                _router = router;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Boss rewards could not set up their messages, so boss marks are not given this session. " + e.Message);
            }
        }

        // The marks of the next connection are its own.
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        private static void Forget() { ResetSession(); }

        // A boss falling is told to the server, which marks the players near it.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPostfix]
        private static void BossFell(Character __instance)
        {
            // Players never count, and with marks switched off no message is sent.
            if (!MarksOn || __instance == null || __instance.IsPlayer() || ZRoutedRpc.instance == null) return;
            try
            {
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                // Mod bosses are found first; vanilla ones only while the vanilla switch is on.
                Boss boss = ForCreature(prefab) ?? (GameMarksOn ? GameBoss(prefab, true) : null);
                if (boss == null) return;
                // On the server itself ServerUid is its own uid, so the message comes back to this
                // machine.
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerUid(), FellRpc, boss.Key, __instance.transform.position);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Boss rewards could not tell the server a boss fell, so nobody is marked for it. " + e.Message);
            }
        }

        /// <summary>
        /// Runs on the server for a boss key and the position where it died.
        /// </summary>
        internal static void OnFell(long sender, string key, Vector3 where)
        {
            // Clients ignore this message, and with marks off nobody is credited.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !MarksOn) return;
            Boss boss = MarkBoss(key);
            if (boss == null) return;
            int given = 0;
            // Each ready peer within Reach, measured on the ground plane from its reference
            // position, is credited.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.IsReady() && Utils.DistanceXZ(peer.m_refPos, where) <= Reach
                    && Credit(LegendCaches.PlayerOf(peer.m_uid), peer.m_uid, boss)) given++;
            // The host's own player is not among the peers.
            Player local = ZNet.instance.IsDedicated() ? null : Player.m_localPlayer;
            // Only a living host player within Reach is credited, under the server's own uid.
            if (local != null && !local.IsDead() && Utils.DistanceXZ(local.transform.position, where) <= Reach
                && Credit(local.GetPlayerID(), ZNet.GetUID(), boss)) given++;
            Plugin.Log.LogInfo("Boss rewards: " + boss.Key + " fell and " + given + " player(s) within "
                + Mathf.RoundToInt(Reach) + " m were marked.");
        }

        // Writes the mark into the ledger and sends it to the player's client.
        internal static bool Credit(long playerId, long uid, Boss boss)
        {
            // A player id of 0 gets nothing and is not counted in OnFell's total.
            if (playerId == 0 || boss == null) return false;
            // Makes sure the current world's ledger is in memory before it is changed.
            LoadLedger();
            HashSet<string> ours;
            if (!Ledger.TryGetValue(playerId, out ours)) Ledger[playerId] = ours = new HashSet<string>(StringComparer.Ordinal);
            // The file is rewritten only when the mark is new to this player.
            if (ours.Add(boss.Key)) SaveLedger();
            // The mark is sent even when already held; the client's GiveMark then returns false
            // and shows nothing.
            if (ZRoutedRpc.instance != null && uid != 0) ZRoutedRpc.instance.InvokeRoutedRPC(uid, MarkRpc, boss.Key, true);
            return true;
        }

        // The marks one player holds according to the server.
        internal static List<string> LedgerOf(long playerId)
        {
            // Returns a sorted copy, so callers cannot change the ledger through it.
            LoadLedger();
            HashSet<string> marks;
            List<string> keys = Ledger.TryGetValue(playerId, out marks)
                ? new List<string>(marks) : new List<string>();
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        internal static void ForgetLedger(long playerId)
        {
            LoadLedger();
            // The file is rewritten only when the player had an entry.
            if (Ledger.Remove(playerId)) SaveLedger();
        }

        // The asking player's own ledger, sent to that player's connection alone.
        private static void OnAsk(long sender)
        {
            // Only the server answers, and only with the ledger of the player behind the asking
            // connection.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            foreach (string key in LedgerOf(LegendCaches.PlayerOf(sender)))
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, MarkRpc, key, false);
        }

        // Only the server may give a mark; it goes to the local character.
        private static void OnMark(long sender, string key, bool fresh)
        {
            // Accepts only marks from the server; on a host the server is this machine's own uid.
            if (ZRoutedRpc.instance == null || sender != ServerUid()) return;
            Player player = Player.m_localPlayer;
            Boss boss = MarkBoss(key);
            if (player == null || boss == null) return;
            if (!GiveMark(player, key)) return;
            // Saved before the message so a crash right after does not lose the new mark.
            Keep(player);
            Plugin.Log.LogInfo("Boss rewards: this character now carries the mark of " + boss.Key
                + ", " + MarksOf(player).Count + " in all.");
            // Only a new mark from a boss kill shows the centre message, with the boss name and
            // its gift.
            if (fresh && MarksOn) player.Message(MessageHud.MessageType.Center,
                Loc.T("bossreward_marked", Loc.T(boss.Name), GiftText(boss)));
            // The effect is updated on the next frame.
            _nextTend = 0f; // the effect is updated on the next frame
        }

        // Saves the character now, so the new mark is not lost before the next save.
        private static void Keep(Player player)
        {
            try
            {
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (profile != null) profile.SavePlayerData(player);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Boss rewards could not write the new mark into the character straight away, so it is kept with the next save. " + e.Message);
            }
        }

        // Asks the server for this character's marks when it spawns.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void AskForMarks(Player __instance)
        {
            // Only the local character asks, and only when a router exists.
            if (__instance == null || __instance != Player.m_localPlayer || ZRoutedRpc.instance == null) return;
            try
            {
                // Drawn here too, so trophy icons get another try if the ObjectDB pass drew none.
                Draw();
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerUid(), AskRpc);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Boss rewards could not ask the server for this character's marks. " + e.Message);
            }
        }

        // Reads the ledger of the current world from the config folder, once per world.
        private static void LoadLedger()
        {
            // Without a world name nothing loads and _ledgerPath stays as it was.
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (string.IsNullOrEmpty(world)) return;
            if (_ledgerWorld == world) return;           // already in memory
            // Recorded before the read, so a failed read is not retried for this world and the
            // ledger stays empty.
            _ledgerWorld = world;
            Ledger.Clear();
            StringBuilder safe = new StringBuilder(world.Length);
            // Anything but letters, digits and underscores becomes an underscore: "My World!"
            // gives "cysara-bossmarks-My_World_.txt".
            foreach (char c in world) safe.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            _ledgerPath = Path.Combine(Paths.ConfigPath, "cysara-bossmarks-" + safe + ".txt");
            try
            {
                // A missing file leaves the ledger empty but the path set, so the first credit
                // creates the file.
                if (!File.Exists(_ledgerPath)) return;
                foreach (string line in File.ReadAllLines(_ledgerPath, Encoding.UTF8))
                {
                    // Each line reads "playerid=key,key", for example "123=mosskin,vordr".
                    int cut = line.IndexOf('=');
                    long id;
                    // Lines with no id before the '=' or an id that does not parse are skipped.
                    if (cut <= 0 || !long.TryParse(line.Substring(0, cut), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;
                    HashSet<string> marks = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string key in line.Substring(cut + 1).Split(','))
                        if (KnownMark(key.Trim())) marks.Add(key.Trim());
                    // A later line for the same id replaces the earlier one.
                    Ledger[id] = marks;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Boss rewards could not read the boss marks of this world, so they start empty until the next boss falls. " + e.Message);
            }
        }

        // Written straight away, so the ledger survives the server going down.
        private static void SaveLedger()
        {
            // Before any world has been loaded there is no path and nothing is written.
            if (string.IsNullOrEmpty(_ledgerPath)) return;
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<long, HashSet<string>> one in Ledger)
                {
                    // Keys and lines are sorted, so the same ledger always gives the same file.
                    List<string> keys = new List<string>(one.Value);
                    keys.Sort(StringComparer.Ordinal);
                    lines.Add(one.Key.ToString(CultureInfo.InvariantCulture) + "=" + string.Join(",", keys.ToArray()));
                }
                lines.Sort(StringComparer.Ordinal);
                // The whole file is replaced each time, in UTF-8 without a byte order mark.
                File.WriteAllLines(_ledgerPath, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Boss rewards could not write the boss marks of this world. They are still held until the server stops. " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void TendMarks(Player __instance)
        {
            // Only the local player, and only once TendEvery seconds have passed since the last
            // run.
            if (__instance == null || __instance != Player.m_localPlayer || Time.time < _nextTend) return;
            _nextTend = Time.time + TendEvery;
            try
            {
                Tend(__instance);
                Teach(__instance);
            }
            catch (Exception e)
            {
                // A new message is logged; the same message again is not.
                if (_told != e.Message)
                {
                    _told = e.Message;
                    Plugin.Log.LogWarning("Boss rewards skipped a beat: " + e.Message);
                }
            }
        }

        // Keeps the marks effect on the player and its numbers and tooltip up to date.
        internal static void Tend(Player player)
        {
            // Keeps the marks effect in step with the character's marks and switches.
            SEMan seMan = player.GetSEMan();
            int hash = MarksEffect.GetStableHashCode();
            if (seMan == null) return;
            List<string> marks = MarksOf(player);
            bool on = MarksOn && marks.Count != 0;
            // The vitals are set before the early return, so turning marks off makes MarkedVitals
            // add zero.
            _health = on ? Total(player, Gift.Health) : 0f;
            _stamina = on ? Total(player, Gift.Stamina) : 0f;
            _eitr = on ? Total(player, Gift.Eitr) : 0f;
            // A dead player, marks switched off, no marks or an effect never built all remove the
            // marks effect.
            if (!on || player.IsDead() || !Built.Contains(MarksEffect))
            {
                if (seMan.HaveStatusEffect(hash)) seMan.RemoveStatusEffect(hash, true);
                return;
            }
            if (!seMan.HaveStatusEffect(hash))
                seMan.AddStatusEffect(hash, true, 0, 0f, -1);
            SE_Stats effect = seMan.GetStatusEffect(hash) as SE_Stats;
            if (effect == null) return;

            effect.m_addArmor = Total(player, Gift.Armor);
            effect.m_speedModifier = Total(player, Gift.Speed);
            effect.m_addMaxCarryWeight = Total(player, Gift.Carry);
            // Yagluth's 0.02 and the Red One's 0.03 give a modifier of 1.05.
            effect.m_damageModifier = 1f + Total(player, Gift.Damage);
            effect.m_modifyAttackSkill = Skills.SkillType.All;
            // The tip counts known marks, capped at MaxMarks, against the marks there are to hold,
            // such as "3" of "12".
            System.Text.StringBuilder tip = new System.Text.StringBuilder(
                Loc.T("bossreward_marks_tip",
                    Mathf.Min(marks.FindAll(delegate(string k) { return MarkBoss(k) != null; }).Count, MaxMarks).ToString(CultureInfo.InvariantCulture),
                    MarkCount.ToString(CultureInfo.InvariantCulture)));
            Sprite icon = null;
            // Every known mark is listed with its gift, and the last one with an icon sets the
            // effect's icon.
            foreach (string key in marks)
            {
                Boss boss = MarkBoss(key);
                if (boss == null) continue;
                tip.Append("\n").Append(Loc.T(boss.Name)).Append(": ").Append(GiftText(boss));
                icon = IconOf(boss) ?? icon;
            }
            effect.m_tooltip = tip.ToString();
            if (icon != null) effect.m_icon = icon;
        }

        // Hugin tells of a boss the first time its trophy is in the bag.
        private static void Teach(Player player)
        {
            // Runs while either powers or marks are on, for mod bosses only.
            if (!PowersOn && !MarksOn) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;
            foreach (Boss boss in All)
            {
                // A boss already taught this session is skipped.
                if (Taught.Contains(boss.Key)) continue;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(boss.Trophy) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // The trophy is found in the bag by the name token of its item data.
                if (drop == null || !inventory.HaveItem(drop.m_itemData.m_shared.m_name, true)) continue;
                // Marked as taught before the note is shown, so it is not shown again this
                // session.
                Taught.Add(boss.Key);
                BossHugin.Show(player, "mp_bossreward_" + boss.Key,
                    Loc.T(boss.Text("hugin")),
                    Loc.T(boss.Name),
                    Loc.T("bossreward_hugin_topic"));
            }
        }

        // The health, stamina and eitr of the marks are added to what food gives.
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        [HarmonyPostfix]
        private static void MarkedVitals(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Only the local player gets the bonus, from the values Tend last cached.
            if (!MarksOn || __instance == null || __instance != Player.m_localPlayer) return;
            hp += _health;
            stamina += _stamina;
            eitr += _eitr;
        }
    }
}
