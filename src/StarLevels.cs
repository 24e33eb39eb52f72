using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The star count for creatures, above the game's two.
    ///
    /// Reads the vanilla star math rather than replacing it. While a spawner is making a
    /// creature, `SetLevel` gets extra rolls past two stars; past the last star look the game
    /// has, the top look is reused and optionally grown, and the extra stars are shown beside
    /// the creature's name.</summary>
    [HarmonyPatch]
    internal static class StarLevels
    {
        /// <summary>Most stars a spawned creature can be rolled to. Synced to everyone.</summary>
        internal static Synced<int> MostStars;
        /// <summary>Stars by biome name — `AshLands=3`, `Plains=5`. A creature spawning in a
        /// named biome can be rolled to at least what it says there, and following the bosses
        /// still applies after. Synced as text.</summary>
        internal static Synced<string> MostStarsByBiome;
        /// <summary>Holds the stars at two plus the bosses the world has beaten.</summary>
        internal static Synced<bool> FollowBosses;

        /// <summary>What every star past the game's last star look adds to a creature's size.
        /// `0` keeps the game's look; capped at half per star and two and a half times in all.</summary>
        internal static Synced<float> SizePerStar;

        /// <summary>The stars the game itself goes to.</summary>
        private const int GameStars = 2;

        /// <summary>Highest chance, in percent, of each extra roll past two stars.</summary>
        private const float PastTwoChance = 50f;

        /// <summary>Above zero while a spawner is making a creature.</summary>
        [ThreadStatic]
        private static int _spawning;

        /// <summary>The biome text the dictionary below was read from, so a changed sync
        /// reads once rather than every spawn.</summary>
        private static string _biomeText;

        /// <summary>Fields of EnemyHud's per-creature HUD, looked up once by name.</summary>
        private static AccessTools.FieldRef<object, RectTransform> _level3;
        /// <summary>
        /// Any of these stays null when the HUD type lacks the field; the code that uses them
        /// checks for null.
        /// </summary>
        private static AccessTools.FieldRef<object, TMPro.TextMeshProUGUI> _name;
        private static AccessTools.FieldRef<object, Character> _character;
        /// <summary>Whether the fields above were looked up.</summary>
        private static bool _looked;
        /// <summary>A creature past three stars anywhere — checked once a second rather than per
        /// HUD update.</summary>
        private static bool _pastTop;
        /// <summary>
        /// Next unscaled time at which AnyPastTop runs again.
        /// </summary>
        private static float _nextPastTop;
        private static bool _toldHud;

        /// <summary>Whether another option takes over star levels; then this one steps aside.</summary>
        private static bool Aside
        {
            get { return StepAside.IsAside("4 - Combat/Most creature stars"); }
        }

        /// <summary>The numbers given by biome, turned into the map behind them.</summary>
        private static readonly Dictionary<Heightmap.Biome, int> ByBiome
            = new Dictionary<Heightmap.Biome, int>();

        private static void ReadBiomes()
        {
            // A null setting and a null value both count as empty text, so an empty map is cached
            // rather than reread on every spawn.
            string text = MostStarsByBiome == null ? "" : MostStarsByBiome.Value ?? "";
            if (text == _biomeText)
            {
                return;
            }
            _biomeText = text;
            ByBiome.Clear();
            foreach (KeyValuePair<string, float> item in BossGates.Numbers(text))
            {
                // Spaces are removed, so "Black Forest" parses as the BlackForest enum name.
                string name = item.Key.Replace(" ", "");
                if (string.Equals(name, "Ashlands", System.StringComparison.OrdinalIgnoreCase))
                {
                    name = "AshLands"; // the enum's own spelling, unlike every other biome
                }
                if (!System.Enum.TryParse(name, true, out Heightmap.Biome biome) || biome == Heightmap.Biome.None)
                {
                    continue;
                }
                // Rounded and clamped to 0..10, the same range as MostStars.
                ByBiome[biome] = Mathf.Clamp(Mathf.RoundToInt(item.Value), 0, 10);
            }
        }

        /// <summary>Most stars a creature can be rolled to at this point in the world: the
        /// configured ceiling, raised by what the biome is given, held down by following the
        /// bosses. Never below the game.</summary>
        internal static int Cap(Vector3 at)
        {
            if (Aside)
            {
                return GameStars;
            }
            // The biome can only raise this value, and following the bosses can only lower it. For
            // example, MostStars 4, Plains=6 and one boss beaten gives min(6, 3) = 3.
            int stars = MostStars != null ? Mathf.Clamp(MostStars.Value, 0, 10) : GameStars;
            ReadBiomes();
            if (ByBiome.Count > 0 && WorldGenerator.instance != null)
            {
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(at);
                if (ByBiome.TryGetValue(biome, out int named))
                {
                    stars = Mathf.Max(stars, named);
                }
            }
            if (FollowBosses != null && FollowBosses.Value)
            {
                stars = Mathf.Min(stars, GameStars + BossGates.WorldBeaten());
            }
            // Never drops below the game's own two stars, even with MostStars set to 0.
            return Mathf.Max(GameStars, stars);
        }

        /// <summary>
        /// A counter rather than a flag, so spawners that run inside one another nest correctly.
        /// </summary>
        private static void In() { _spawning++; }
        private static Exception Out(Exception __exception) { _spawning--; return __exception; }

        // --- Scope: only while a spawner is making a creature -----------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        private static void SpawnIn() { In(); }
        /// <summary>
        /// A finalizer runs even when Spawn throws, so the counter always drops back. With a plain
        /// postfix an exception would leave every later SetLevel treated as spawning. Returning the
        /// exception rethrows it unchanged.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        private static Exception SpawnOut(Exception __exception) { return Out(__exception); }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SpawnOne))]
        private static void AreaIn() { In(); }
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SpawnOne))]
        private static Exception AreaOut(Exception __exception) { return Out(__exception); }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
        private static void SpawnerIn() { In(); }
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
        private static Exception SpawnerOut(Exception __exception) { return Out(__exception); }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TriggerSpawner), nameof(TriggerSpawner.Spawn))]
        private static void TriggerIn() { In(); }
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TriggerSpawner), nameof(TriggerSpawner.Spawn))]
        private static Exception TriggerOut(Exception __exception) { return Out(__exception); }

        // --- The roll: one more star, kept rare ------------------------------------------

        /// <summary>A creature that already reached two stars while being spawned keeps rolling
        /// for more, at the game's level-up chance for the spot (capped), up to `Cap`. Players,
        /// bosses and tamed creatures are left alone.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
        private static void MoreStars(Character __instance, ref int level)
        {
            // level counts from 1, so 3 means two stars. Creatures below two stars are never
            // boosted; only the game decides whether they reach it.
            if (_spawning <= 0 || level < GameStars + 1
                || __instance == null || __instance.IsPlayer() || __instance.IsBoss() || __instance.IsTamed())
            {
                return;
            }
            Vector3 at = __instance.transform.position;
            // The cap is in stars, so one is added to get a level. For example, a cap of 5 stars
            // means at most level 6.
            int cap = Cap(at) + 1;
            if (cap <= level)
            {
                return;
            }
            // Each extra roll uses the spot's own chance but never more than 50%. For example, at
            // 10% a third star is 1 in 10 and a fourth is 1 in 100.
            float chance = Mathf.Min(SpawnSystem.GetLevelUpChance(at, 0f), PastTwoChance);
            while (level < cap && UnityEngine.Random.Range(0f, 100f) < chance)
            {
                level++;
            }
        }

        // --- Past the last star look --------------------------------------------------------

        /// <summary>A level past the last look the creature has is drawn with that last look;
        /// how many levels it went past is handed on to the postfix.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
        private static void BorrowTopLook(LevelEffects __instance, ref int level, out int __state)
        {
            __state = 0;
            // Levels that fit within the existing setups pass through untouched. m_levelSetups[i]
            // is the look for level i+2, so Count looks cover up to level Count+1.
            if (__instance == null || __instance.m_levelSetups == null || __instance.m_levelSetups.Count == 0
                || level - 1 <= __instance.m_levelSetups.Count || Aside)
            {
                return;
            }
            // For example, 2 setups and level 6 give __state 3 and level 3, the top look.
            __state = level - 1 - __instance.m_levelSetups.Count;
            level = __instance.m_levelSetups.Count + 1;
        }

        /// <summary>Grows a creature past the last look by `SizePerStar` per star, body included.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
        private static void GrowPastTop(LevelEffects __instance, int __state)
        {
            // A per-star value above 0.5 is held to 0.5 no matter what the setting says.
            float perStar = SizePerStar != null ? Mathf.Clamp(SizePerStar.Value, 0f, 0.5f) : 0f;
            if (__state <= 0 || perStar <= 0f || __instance == null)
            {
                return;
            }
            // Overall growth is capped at 2.5x. For example, 0.25 per star with 8 stars past the
            // top would give 3.0, which is held to 2.5.
            float grown = Mathf.Min(1f + perStar * __state, 2.5f);
            // Multiplies the current scale, so a repeated setup call on the same object grows it
            // again. The capsule instead grows from the size it first had.
            __instance.transform.localScale *= grown;
            Widen(__instance.GetComponentInParent<Character>(), grown);
        }

        /// <summary>Shows the top star ring and the extra stars beside the name for every
        /// creature past three stars.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        private static void ShowExtraStars(EnemyHud __instance)
        {
            // The scan of every creature's HUD is skipped entirely unless at least one creature is
            // past three stars.
            if (Huds == null || __instance == null || Aside || !AnyPastTopHeld())
            {
                return;
            }
            try
            {
                System.Collections.IDictionary huds = Huds.GetValue(__instance) as System.Collections.IDictionary;
                if (huds == null)
                {
                    return;
                }
                foreach (object hud in huds.Values)
                {
                    if (hud == null)
                    {
                        continue;
                    }
                    // The field lookup runs once, on the first HUD seen, and assumes every HUD
                    // entry is of that same type.
                    if (!_looked)
                    {
                        _looked = true;
                        Type type = hud.GetType();
                        _level3 = Ref<RectTransform>(type, "m_level3");
                        _name = Ref<TMPro.TextMeshProUGUI>(type, "m_name");
                        _character = Ref<Character>(type, "m_character");
                    }
                    if (_character == null)
                    {
                        // Without the character field no HUD can be matched to its creature, so
                        // the whole pass ends here.
                        return;
                    }
                    Character who = _character.Invoke(hud);
                    if (who == null)
                    {
                        continue;
                    }
                    int level = who.GetLevel();
                    if (level <= 3)
                    {
                        continue;
                    }
                    RectTransform ring = _level3 != null ? _level3.Invoke(hud) : null;
                    if (ring != null && !ring.gameObject.activeSelf)
                    {
                        ring.gameObject.SetActive(true);
                    }
                    TMPro.TextMeshProUGUI label = _name != null ? _name.Invoke(hud) : null;
                    // A name that already ends in a color tag is taken as already starred, so the
                    // suffix is never appended twice across refreshes.
                    if (label != null && label.text != null && !label.text.EndsWith("</color>", StringComparison.Ordinal))
                    {
                        // Level 5 shows "+2": its stars beyond the three the HUD can draw.
                        label.text = Starred(label.text, level - GameStars - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_toldHud)
                {
                    _toldHud = true;
                    Plugin.Log.LogWarning("Creatures past two stars could not show their extra stars over their heads: " + ex.Message);
                }
            }
        }

        /// <summary>EnemyHud's private `m_huds`, the live HUD per character.</summary>
        private static readonly FieldInfo Huds =
            AccessTools.Field(typeof(EnemyHud), "m_huds");
        /// <summary>Each body's capsule as it was before any widening.</summary>
        private static readonly ConditionalWeakTable<CapsuleCollider, Shape> Shapes
            = new ConditionalWeakTable<CapsuleCollider, Shape>();

        /// <summary>The body's own capsule.</summary>
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> BodyOf
            = SafeAccess.FieldRef<Character, CapsuleCollider>("m_collider");

        /// <summary>Names with their extra star count appended, one map per count, so the same
        /// string is not rebuilt on every refresh.</summary>
        private static readonly Dictionary<string, string>[] StarredNames = new Dictionary<string, string>[16];

        /// <summary>One creature's original capsule.</summary>
        private sealed class Shape
        {
            internal float Radius;
            internal float Height;
            internal Vector3 Center;
        }

        /// <summary>Grows a creature's body capsule with its look, so the collider matches
        /// the bigger model. The original capsule is remembered the first time, and the foot
        /// stays where it was. Never the player's own collider.</summary>
        internal static void Widen(Character who, float grown)
        {
            if (who == null || BodyOf == null || who.IsPlayer()
                || float.IsNaN(grown) || float.IsInfinity(grown) || grown <= 0f)
            {
                return;
            }
            grown = Mathf.Clamp(grown, 0.5f, 2.5f);
            CapsuleCollider box = BodyOf.Invoke(who);
            if (box == null)
            {
                return;
            }
            if (!Shapes.TryGetValue(box, out Shape shape))
            {
                // Recorded only once per collider, so every later widening scales from the true
                // original and not from an already grown shape.
                shape = new Shape { Radius = box.radius, Height = box.height, Center = box.center };
                Shapes.Add(box, shape);
            }
            // Written as !(x > 0) so a NaN radius or height also stops here.
            if (!(shape.Radius > 0f) || !(shape.Height > 0f) || float.IsInfinity(shape.Radius)
                || float.IsInfinity(shape.Height) || float.IsNaN(shape.Center.x + shape.Center.y + shape.Center.z))
            {
                return;
            }
            // keep the foot where it was — centre and bottom both moved by the new extent
            float foot = shape.Center.y - shape.Height * 0.5f;
            box.radius = shape.Radius * grown;
            box.height = shape.Height * grown;
            box.center = new Vector3(shape.Center.x * grown, foot + box.height * 0.5f, shape.Center.z * grown);
        }

        /// <summary>`{text} <color=#FFC800>+{extra}</color>`, built once per (text, extra) pair
        /// rather than once per creature per refresh.</summary>
        private static string Starred(string text, int extra)
        {
            if (extra < 0 || extra >= StarredNames.Length)
            {
                // Counts outside the cache are built every time and never stored.
                return text + " <color=#FFC800>+" + extra + "</color>"; // past the cache, built fresh
            }
            Dictionary<string, string> row = StarredNames[extra]
                ?? (StarredNames[extra] = new Dictionary<string, string>(System.StringComparer.Ordinal));
            if (!row.TryGetValue(text, out string built))
            {
                // At most 257 entries are kept per count before the whole row is thrown away.
                if (row.Count > 256)
                {
                    row.Clear(); // the cache drops rather than growing unbounded
                }
                built = text + " <color=#FFC800>+" + extra + "</color>";
                row[text] = built;
            }
            return built;
        }

        /// <summary>A reader for a HUD-object field looked up by name, or null where the field
        /// is missing or of another type.</summary>
        private static AccessTools.FieldRef<object, T> Ref<T>(System.Type type, string field)
        {
            try
            {
                // The field is checked first so a missing field yields null without relying on the
                // exception path.
                return AccessTools.Field(type, field) != null ? AccessTools.FieldRefAccess<T>(type, field) : null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>Whether any character anywhere is past three stars —
        /// checked once a second rather than once per EnemyHud refresh.</summary>
        private static bool AnyPastTopHeld()
        {
            float now = Time.unscaledTime;
            if (now >= _nextPastTop)
            {
                _nextPastTop = now + 1f;
                _pastTop = AnyPastTop();
            }
            return _pastTop;
        }

        private static bool AnyPastTop()
        {
            // Uses the game's shared list of characters and only reads from it, never changes it.
            List<Character> everyone = Character.GetAllCharacters();
            for (int i = 0; i < everyone.Count; i++)
            {
                Character who = everyone[i];
                if (who != null && who.GetLevel() > 3)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Tells whether a state for an id is the same as the one last sent for it within
    /// the heartbeat, so it need not be sent again. The kept states are dropped when too many
    /// ids pile up.</summary>
    internal sealed class StateResend
    {
        private const float Heartbeat = 6f;
        private const int MostKept = 512;

        private readonly Dictionary<long, Sent> _last = new Dictionary<long, Sent>();

        private sealed class Sent
        {
            public byte[] Bytes;
            public float At;
        }

        internal bool Skip(long uid, ZPackage pkg)
        {
            if (pkg == null)
            {
                return false;
            }
            byte[] now = pkg.GetArray();
            float t = Time.realtimeSinceStartup;
            // A repeat is skipped only while under 6 seconds old; after that the same bytes are
            // sent again as a heartbeat.
            if (_last.TryGetValue(uid, out Sent sent) && t - sent.At < Heartbeat && Same(sent.Bytes, now))
            {
                return true;
            }
            // Once 512 ids are kept, a new id wipes every entry, so each old id's next state is
            // sent again.
            if (_last.Count >= MostKept && !_last.ContainsKey(uid))
            {
                _last.Clear();
            }
            _last[uid] = new Sent { Bytes = now, At = t };
            return false;
        }

        internal void Clear() { _last.Clear(); }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
