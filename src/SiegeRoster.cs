/*
 * Rebuilds the random-event list of a RandEventSystem from three sources: a snapshot of the
 * system's own events, events added by other code after that snapshot, and the raids built here.
 * It then swaps the new list in and retunes the roll interval and chance. Capture snapshots a
 * system once, and Rebuild compares a signature of every relevant setting so that repeated calls
 * do nothing until something changes. Siege book plans go through Apply, which builds spawn lists
 * with Build and wave tables with Waves. WaveFor, WaveTimes and StopOf later read the per-name
 * wave tables and stop times the last build left behind. All state is static and belongs to the
 * most recently captured system.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Upgraded sieges. Builds the game's raid list from its own raids, the raids of other mods and the raids this
    /// addon adds: the Ashen host, the seasonal hunts, the Champion's Trial and the settlement raids. The siege book
    /// can change, switch off or add raids by name, and the settings set the warning, how often the game rolls and
    /// how likely a raid is.
    /// </summary>
    internal static class SiegeRoster
    {
        /// <summary>
        /// These four names all start with "mp_siege_", which is what IsOurs matches; the
        /// settlement raid names built further down share that prefix too.
        /// </summary>
        internal const string AshenName = "mp_siege_ashen_host";
        internal const string WolvesName = "mp_siege_winter_wolves";
        internal const string EquinoxName = "mp_siege_equinox_host";
        internal const string YuleName = "mp_siege_yule_hunt";
        /// <summary>
        /// A trial's event name is this prefix plus its level, for example "mp_challenge_7", and
        /// LevelOf parses the number back out of it.
        /// </summary>
        internal const string ChallengePrefix = "mp_challenge_";
        /// <summary>
        /// Spawn entries built here are named TagPrefix, a bar, the faction tag and optionally
        /// "|warlord". For example "MPSiege|ashen|warlord", or "MPSiege||warlord" when the tag is
        /// empty.
        /// </summary>
        internal const string TagPrefix = "MPSiege";

        /// <summary>Seven lands, three star levels each.</summary>
        internal const int Biomes = 7;
        /// <summary>
        /// Trial levels run from 1 to 21; level 1 to 3 is the first land, 4 to 6 the second, and so
        /// on.
        /// </summary>
        internal const int Levels = Biomes * 3;

        /// <summary>
        /// Trials always get at least this many seconds of warning, and settlement raids use it as
        /// their spawner delay.
        /// </summary>
        internal const float ChallengeWarning = 15f;
        /// <summary>
        /// The lieutenant wave of a trial starts at this many seconds. It is also the duration of
        /// the Ashen host and the Yule hunt.
        /// </summary>
        internal const float ChallengeLastWave = 150f;
        /// <summary>
        /// Trials stop spawning after this time, so the last 110 of their 300 seconds bring no new
        /// creatures.
        /// </summary>
        internal const float ChallengeStop = 190f;
        /// <summary>
        /// Trial duration in seconds, also used as the standalone interval of the equinox and Yule
        /// hunts.
        /// </summary>
        internal const float ChallengeLength = 300f;

        /// <summary>
        /// Indexed by the land number from BiomeOf, in the same order as Hordes. The key is put
        /// into each trial's start-message token.
        /// </summary>
        private static readonly string[] BiomeKeys = { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands" };

        /// <summary>
        /// What each land sends for a trial: three waves fifty seconds apart, then a lieutenant and a last wave.
        /// A star multiplies the numbers; the lieutenant comes one star higher.
        /// </summary>
        private static readonly Horde[] Hordes = new[]
        {
            new Horde { Waves = new[] { new[] { "Greyling:4", "Boar:2" }, new[] { "Neck:3", "Greyling:4" }, new[] { "Greydwarf:4", "Neck:2" } }, Warlord = "Greydwarf_Elite" },
            new Horde { Waves = new[] { new[] { "Greydwarf:5", "Skeleton:2" }, new[] { "Greydwarf_Shaman:2", "Greydwarf:4", "Skeleton:3" }, new[] { "Greydwarf_Elite:3", "Skeleton:3" } }, Warlord = "Troll" },
            new Horde { Waves = new[] { new[] { "Draugr:4", "Skeleton:3" }, new[] { "Blob:3", "Draugr_Ranged:3", "Draugr:2" }, new[] { "Draugr_Elite:2", "Draugr:3" } }, Warlord = "Abomination" },
            new Horde { Waves = new[] { new[] { "Wolf:5" }, new[] { "Ulv:3", "Fenring:2" }, new[] { "Hatchling:3", "Wolf:4" } }, Warlord = "StoneGolem" },
            new Horde { Waves = new[] { new[] { "Goblin:5", "Deathsquito:2" }, new[] { "GoblinArcher:3", "GoblinShaman:2", "Goblin:3" }, new[] { "GoblinBrute:2", "Goblin:4" } }, Warlord = "GoblinBrute" },
            new Horde { Waves = new[] { new[] { "Seeker:4", "Tick:3" }, new[] { "SeekerBrute:1", "Seeker:4" }, new[] { "SeekerBrute:2", "Seeker:3" } }, Warlord = "SeekerBrute" },
            new Horde { Waves = new[] { new[] { "Charred_Melee:4", "Charred_Archer:2" }, new[] { "Asksvin:3", "Volture:2", "Charred_Melee:3" }, new[] { "Charred_Mage:2", "Charred_Twitcher:3" } }, Warlord = "Morgen_NonSleeping|Morgen|Charred_Mage" }
        };

        /// <summary>The system whose own events were taken, and those events, taken before any of ours were added.</summary>
        private static RandEventSystem _for;
        /// <summary>
        /// Never edited by Rebuild; it is the reference that decides which events are the game's
        /// own and which were added by others.
        /// </summary>
        private static readonly List<RandomEvent> Original = new();

        /// <summary>Ours, recognised by the object rather than by a prefix someone might have borrowed.</summary>
        private static readonly HashSet<RandomEvent> Ours = new();

        /// <summary>The game's raids that were switched off, by name, kept so they come back when switched on again.</summary>
        private static readonly HashSet<string> OffByUs = new(StringComparer.Ordinal);

        /// <summary>Raids the administrator's book switched off, kept here so they come back the moment the book switches them on again.</summary>
        private static readonly List<RandomEvent> HiddenForeign = new();

        /// <summary>The whole wave table of each event that has several, by name, so the spawner can be told which one is up.</summary>
        private static readonly Dictionary<string, List<KeyValuePair<float, List<SpawnSystem.SpawnData>>>> WaveLists = new(StringComparer.Ordinal);

        /// <summary>When an event should stop spawning before it ends, by name.</summary>
        private static readonly Dictionary<string, float> Stops = new(StringComparer.Ordinal);

        /// <summary>
        /// Keys of warnings already logged, so each missing or gated creature is reported once per
        /// event. Capture does not clear it, so this holds across systems.
        /// </summary>
        private static readonly HashSet<string> Missing = new(StringComparer.Ordinal);

        /// <summary>
        /// Interval and chance as the system had them at capture. They are restored when sieges are
        /// off, and the chance is the base the multiplier scales.
        /// </summary>
        private static float _interval;
        private static float _chance;
        /// <summary>
        /// The signature of the last build. It is null after Capture, "0" after a build or skip
        /// while off, and longer while on.
        /// </summary>
        private static string _signature;
        /// <summary>
        /// True only when the most recent Rebuild call swapped the list.
        /// </summary>
        private static bool _changed;

        /// <summary>
        /// One shared instance is returned for every stopped event, so anything added to it would
        /// show up for all of them.
        /// </summary>
        private static readonly List<SpawnSystem.SpawnData> Empty = new();

        internal static bool Changed => _changed;

        // ----- the events -----

        internal static void Capture(RandEventSystem system)
        {
            // Capturing the same system again keeps the current state; only a different system
            // resets it and takes a new snapshot.
            if (system == null || system == _for)
            {
                return;
            }

            _for = system;
            Original.Clear();
            Ours.Clear();
            OffByUs.Clear();
            HiddenForeign.Clear();
            WaveLists.Clear();
            Stops.Clear();
            _signature = null;
            _changed = false;

            // A system with no event list leaves the snapshot empty, so nothing counts as the
            // game's own.
            if (system.m_events != null)
            {
                Original.AddRange(system.m_events);
            }

            _interval = system.m_eventIntervalMin;
            _chance = system.m_eventChance;
        }

        /// <summary>
        /// Matches by prefix, so the settlement raids and the four named raids count, as does any
        /// event whose name happens to start the same way.
        /// </summary>
        internal static bool IsOurs(RandomEvent ev) => ev != null && ev.m_name != null &&
            (ev.m_name.StartsWith("mp_siege_", StringComparison.Ordinal) || ev.m_name.StartsWith(ChallengePrefix, StringComparison.Ordinal));

        internal static bool IsChallenge(string name) => name != null && name.StartsWith(ChallengePrefix, StringComparison.Ordinal);

        internal static int LevelOf(string name)
        {
            // "mp_challenge_7" gives 7; any other name, or a suffix that is not an integer, gives
            // 0.
            return IsChallenge(name) && int.TryParse(name.Substring(ChallengePrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
                ? level
                : 0;
        }

        /// <summary>
        /// Integer division groups levels in threes: 1 to 3 give 0, 4 to 6 give 1, and 19 to 21
        /// give 6. The clamp pins level 0 to 0 and level 22 and above to 6.
        /// </summary>
        internal static int BiomeOf(int level) => Mathf.Clamp((level - 1) / 3, 0, Biomes - 1);

        /// <summary>
        /// Level 4 gives 1 star, 5 gives 2 and 6 gives 3. Level 0 gives 0 because the remainder of
        /// -1 is negative.
        /// </summary>
        internal static int StarsOf(int level) => (level - 1) % 3 + 1;

        /// <summary>
        /// Out-of-range land numbers are pinned to the first or last key instead of throwing.
        /// </summary>
        internal static string BiomeKey(int biome) => BiomeKeys[Mathf.Clamp(biome, 0, Biomes - 1)];

        /// <summary>Three levels open at the start and three more for each boss beaten, up to all of them.</summary>
        internal static int Unlocked() => 3 * (Mathf.Clamp(Sieges.BossesBeaten(), 0, Biomes - 1) + 1);

        /// <summary>
        /// Null means the event has no wave table and its own spawn list stands. Otherwise the
        /// result is the wave currently up, or Empty once its stop time has passed.
        /// </summary>
        internal static List<SpawnSystem.SpawnData> WaveFor(string name, float time)
        {
            if (name == null || !WaveLists.TryGetValue(name, out var waves) || waves.Count == 0)
            {
                return null;
            }

            // A stop of 0 or less means the event never stops early.
            if (Stops.TryGetValue(name, out float stop) && stop > 0f && time > stop)
            {
                return Empty;
            }

            // Starts with the first wave so times before it still get one. The loop then keeps the
            // last wave whose start is not after the time, which relies on Waves having sorted the
            // table. For a trial with waves at 0, 50, 100 and 150, time 120 gives the wave at 100,
            // and time 195 already returned Empty because the stop is at 190.
            var wave = waves[0].Value;
            foreach (var entry in waves)
            {
                if (entry.Key <= time)
                {
                    wave = entry.Value;
                }
            }
            return wave;
        }

        /// <summary>When each of an event's waves comes, for the line about how far the fight has got.</summary>
        internal static float[] WaveTimes(string name)
        {
            if (name == null || !WaveLists.TryGetValue(name, out var waves) || waves.Count == 0)
            {
                return null;
            }

            // The times come out in ascending order because Waves sorted the table before storing
            // it.
            var times = new float[waves.Count];
            for (int i = 0; i < waves.Count; i++)
            {
                times[i] = waves[i].Key;
            }
            return times;
        }

        /// <summary>
        /// Zero means no stop is recorded.
        /// </summary>
        internal static float StopOf(string name) => name != null && Stops.TryGetValue(name, out float at) ? at : 0f;

        // ----- what was chosen -----

        private static string Signature()
        {
            // Collects every input that changes the built list into one string, so Rebuild can
            // skip work when nothing differs. While sieges are off the string is just "0", and
            // Rebuild uses its length of 1 to tell that state apart.
            var sb = new StringBuilder();
            sb.Append(Sieges.On ? '1' : '0');

            if (Sieges.On)
            {
                sb.Append('|').Append(SiegeBook.Signature);
                sb.Append('|').Append(Sieges.Disabled?.Value ?? "");
                sb.Append('|').Append(Sieges.FactionSieges?.Value == true);
                sb.Append('|').Append(Sieges.SeasonalSieges?.Value == true);
                sb.Append('|').Append(Warning());
                sb.Append('|').Append(Sieges.Shrine?.Value == true && !SiegeShrine.Aside);
                sb.Append('|').Append(Sieges.CheckMinutes?.Value ?? 0);
                // Numbers are formatted with the invariant culture and a fixed precision, so the
                // decimal separator of the machine cannot change the signature.
                sb.Append('|').Append((Sieges.Chance?.Value ?? 1f).ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append('|').Append(Sieges.StrengthFactor.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append('|').Append(Sieges.BossesBeaten());
                sb.Append('|').Append((Factions.AshenNumbers?.Value ?? 1f).ToString("0.##", CultureInfo.InvariantCulture));
                sb.Append('|').Append((Factions.AshenStrength?.Value ?? 1f).ToString("0.##", CultureInfo.InvariantCulture));
                sb.Append('|').Append(SettlementSiege.AssaultsOn);
                sb.Append('|').Append(SettlementSiege.AnyRaidsOn);
                // With early biomes keeping sieges, the set of open gates matters because TooLate
                // drops creatures from closed lands.
                sb.Append('|').Append(EarlyBiomes.KeepsSieges ? SiegeGate.OpenMask() : "all");
                // The language is included so a language change rebuilds the events whose messages
                // come from Loc.Token.
                sb.Append('|').Append(Loc.Current());
            }

            return sb.ToString();
        }

        /// <summary>
        /// A missing setting means no warning, and the value is kept between 0 and 120 seconds.
        /// </summary>
        internal static int Warning() => Sieges.WarningSeconds == null ? 0 : Mathf.Clamp(Sieges.WarningSeconds.Value, 0, 120);

        // ----- building -----

        internal static bool Rebuild(RandEventSystem system)
        {
            // Reset first so Changed reports only a swap made by this call.
            _changed = false;
            if (system == null || Sieges.SteppedAside)
            {
                return false;
            }

            // Capture does nothing for a system already captured, so the snapshot stays the one
            // from the first call.
            Capture(system);
            // Build needs ZNetScene to look up prefabs. The signature is not stored yet, so the
            // next call tries again.
            if (Sieges.On && ZNetScene.instance == null)
            {
                return false;
            }

            string signature = Signature();
            if (signature == _signature)
            {
                return false;
            }

            // True only when the previous build ran with sieges on. With 227 it means that turning
            // sieges off undoes a build, while a first call with sieges off just records "0" and
            // leaves the list alone.
            bool changing = _signature != null && _signature.Length > 1;
            _signature = signature;
            if (!Sieges.On && !changing)
            {
                return false;
            }

            // Events that are neither in the snapshot nor built here were added by other code
            // since capture. Every event's name is recorded, including clones, which carry the
            // original name.
            var foreign = new List<RandomEvent>();
            var registered = new HashSet<string>(StringComparer.Ordinal);
            foreach (RandomEvent ev in system.m_events)
            {
                if (ev == null)
                {
                    continue;
                }

                registered.Add(ev.m_name);
                if (!Ours.Contains(ev) && !Original.Contains(ev))
                {
                    foreign.Add(ev);
                }
            }

            // Foreign events the book hid last time go back into play here, so the book can decide
            // about them again. The Contains check stops a duplicate when the event is still
            // listed.
            foreach (RandomEvent ev in HiddenForeign)
            {
                if (!foreign.Contains(ev))
                {
                    foreign.Add(ev);
                }
            }
            HiddenForeign.Clear();

            // An original survives if its name is still registered, directly or through a clone of
            // it, or if it was switched off here. An original someone else removed from the list
            // stays out.
            var kept = new List<RandomEvent>();
            foreach (RandomEvent original in Original)
            {
                if (original == null)
                {
                    continue;
                }

                if (registered.Contains(original.m_name) || OffByUs.Contains(original.m_name))
                {
                    kept.Add(original);
                }
            }

            // Cleared before building; Apply, Waves and Challenge refill the wave tables and stops
            // for the events built below.
            WaveLists.Clear();
            Stops.Clear();
            Ours.Clear();
            OffByUs.Clear();
            var built = new List<RandomEvent>();

            // Off: the snapshot's interval and chance come back, along with the kept originals and
            // the foreign events. Originals that were switched off return through kept, and hidden
            // foreign events return through foreign.
            if (!Sieges.On)
            {
                built.AddRange(kept);
                built.AddRange(foreign);
                system.m_eventIntervalMin = _interval;
                system.m_eventChance = _chance;
                Swap(system, built);
                Plugin.Log.LogInfo($"Upgraded sieges is off, so the raid list is back to the game's own {kept.Count} raid(s).");
                _changed = true;
                return true;
            }

            SiegeBook.WriteReference(Original);

            int bookChanges = 0;
            int switchedOff = 0;
            // Case-insensitive, so a book entry that differs from an existing event only in case
            // is treated as that event and not added as a new one.
            var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RandomEvent original in kept)
            {
                named.Add(original.m_name);
                SiegePlan plan = SiegeBook.Find(original.m_name);
                // && binds before ||, so an original is left out when the book names it off or
                // when its plan exists and is disabled.
                if (SiegeBook.IsOff(original.m_name) || plan != null && !plan.Enabled)
                {
                    // left out of the list, but remembered so it comes back when switched on again
                    OffByUs.Add(original.m_name);
                    switchedOff++;
                    continue;
                }

                // a random event gets a copy with the warning delay when a warning is set
                bool warning = Warning() > 0 && original.m_random;
                // Untouched originals go in as the same objects and are not marked as ours. Next
                // time they are recognised through the snapshot.
                if (plan == null && !warning)
                {
                    built.Add(original);
                    continue;
                }

                // A clone is changed, never the snapshot's object, so switching the book entry off
                // later restores the untouched original.
                RandomEvent ev = original.Clone();
                if (plan != null)
                {
                    Apply(ev, plan);
                    bookChanges++;
                }

                Warn(ev, plan);
                Keep(ev, built);
            }

            // The book can only switch other code's events off; its plans are never applied to
            // them.
            foreach (RandomEvent foreignEvent in foreign)
            {
                named.Add(foreignEvent.m_name);
                if (SiegeBook.IsOff(foreignEvent.m_name))
                {
                    // another mod's, but switched off by the book: set aside until the book switches it on again
                    HiddenForeign.Add(foreignEvent);
                    switchedOff++;
                    continue;
                }

                built.Add(foreignEvent);
            }

            int added = 0;
            // Builtins builds fresh objects on each rebuild, so bosses beaten and settings are
            // read anew.
            foreach (RandomEvent builtin in Builtins())
            {
                named.Add(builtin.m_name);
                SiegePlan plan = SiegeBook.Find(builtin.m_name);
                if (SiegeBook.IsOff(builtin.m_name))
                {
                    continue;
                }

                if (plan != null && !plan.Enabled)
                {
                    continue;
                }

                if (plan != null)
                {
                    Apply(builtin, plan);
                }

                // with early biomes on, an event left with no creatures at all does not come
                if (Nobody(builtin))
                {
                    Plugin.Log.LogInfo($"Early biomes stay early: {builtin.m_name} has nobody left from a land whose boss has fallen, so it does not come for now.");
                    continue;
                }

                Warn(builtin, plan);
                Keep(builtin, built);
                added++;
            }

            // Remaining book entries name raids the game does not have, so they become new events.
            foreach (SiegePlan planned in SiegeBook.All())
            {
                // raids already named above are not added a second time
                if (named.Contains(planned.Name) || !planned.Enabled || SiegeBook.IsOff(planned.Name))
                {
                    continue;
                }

                // An entry with no spawns is still added when it has a wave list.
                if (planned.Spawns == null || planned.Spawns.Count == 0)
                {
                    if (planned.Waves == null)
                    {
                        Plugin.Log.LogWarning($"Siege book: {planned.Name} is not a raid this game has, and it lists no spawns or waves, so there is nothing to add.");
                        continue;
                    }
                }

                // a raid the game does not have: a new event with the book's announcements and timing
                var ev = new RandomEvent
                {
                    m_name = planned.Name,
                    m_random = true,
                    m_nearBaseOnly = true,
                    m_duration = 120f,
                    m_biome = Heightmap.Biome.None,
                    m_forceMusic = "CombatEventL1",
                    m_startMessage = Loc.Token("siege_book_start"),
                    m_endMessage = Loc.Token("siege_book_end")
                };
                Apply(ev, planned);
                Warn(ev, planned);
                Keep(ev, built);
                added++;
            }

            // A check-minutes value of 0 keeps the game's own interval, and anything else is held
            // between 1 and 240.
            int minutes = Sieges.CheckMinutes != null ? Mathf.Clamp(Sieges.CheckMinutes.Value, 0, 240) : 0;
            system.m_eventIntervalMin = minutes > 0 ? minutes : _interval;
            // The chance multiplier is held between 0 and 5 and the result between 0 and 100. For
            // example, a captured 20 percent with a multiplier of 2.5 gives 50, and with 5 the 100
            // cap applies.
            system.m_eventChance = Mathf.Clamp(_chance * (Sieges.Chance != null ? Mathf.Clamp(Sieges.Chance.Value, 0f, 5f) : 1f), 0f, 100f);

            Swap(system, built);
            _changed = true;
            Plugin.Log.LogInfo($"Upgraded sieges: {built.Count} raid(s) in the list, {bookChanges} changed by the siege book, {switchedOff} switched off and {added} added. The game rolls every {system.m_eventIntervalMin.ToString("0.#", CultureInfo.InvariantCulture)} minutes at {system.m_eventChance.ToString("0.#", CultureInfo.InvariantCulture)} percent.");
            return true;
        }

        /// <summary>
        /// With early biomes on, an event other than a trial or a settlement raid that has no spawns and no waves left.
        /// </summary>
        private static bool Nobody(RandomEvent ev)
        {
            // Settlement raids carry no spawns of their own, and trials never lose creatures to
            // gates, so both are exempt.
            return EarlyBiomes.KeepsSieges && !IsChallenge(ev.m_name) && !SettlementSiege.IsOurs(ev.m_name)
                && (ev.m_spawn == null || ev.m_spawn.Count == 0) && !WaveLists.ContainsKey(ev.m_name);
        }

        /// <summary>
        /// A creature from a land whose gate is still closed: it is left out of the event and the log says which gate it waits on.
        /// Trials are never held back.
        /// </summary>
        private static bool TooLate(string owner, string prefab)
        {
            // Returning true drops the creature from the spawn list being built. The "/late/" key
            // keeps this message separate from the missing-creature warning.
            if (!EarlyBiomes.KeepsSieges || IsChallenge(owner) || SiegeGate.Allowed(prefab))
            {
                return false;
            }

            if (Missing.Add(owner + "/late/" + prefab))
            {
                Plugin.Log.LogInfo($"Early biomes stay early: {owner} leaves {prefab} out until {SiegeGate.GateOf(SiegeGate.LandOf(prefab))} is set in this world.");
            }
            return true;
        }

        /// <summary>
        /// Marking the object as ours stops the next rebuild from mistaking it for another mod's
        /// event.
        /// </summary>
        private static void Keep(RandomEvent ev, List<RandomEvent> built)
        {
            Ours.Add(ev);
            built.Add(ev);
        }

        /// <summary>
        /// Replaces the contents of the system's existing list rather than assigning a new list
        /// object. The local player, if any, is then told to update its events.
        /// </summary>
        private static void Swap(RandEventSystem system, List<RandomEvent> built)
        {
            system.m_events.Clear();
            system.m_events.AddRange(built);

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.UpdateEvents();
            }
        }

        /// <summary>
        /// A book entry's own warning overrides the global one, and trials get at least 15 seconds.
        /// </summary>
        private static void Warn(RandomEvent ev, SiegePlan plan)
        {
            float warning = plan != null && plan.Warning.HasValue ? plan.Warning.Value : Warning();
            if (IsChallenge(ev.m_name))
            {
                warning = Mathf.Max(warning, ChallengeWarning);
            }

            // && binds before ||, so an event that is neither random nor on a standalone interval
            // gets no warning unless it is a trial. Settlement raids therefore keep the delay
            // Settlement gave them.
            if (warning <= 0f || !ev.m_random && ev.m_standaloneInterval <= 0f && !IsChallenge(ev.m_name))
            {
                return;
            }

            // The duration grows by the added delay, so the fighting time stays the same. For
            // example, a delay of 5 and a warning of 30 set the delay to 30 and add 25 seconds to
            // the duration.
            if (ev.m_spawnerDelay < warning)
            {
                ev.m_duration += warning - ev.m_spawnerDelay;
                ev.m_spawnerDelay = warning;
            }
        }

        /// <summary>Applies a siege book entry to an event.</summary>
        internal static void Apply(RandomEvent ev, SiegePlan plan)
        {
            // Only fields the plan sets are changed; everything else keeps the event's own value.
            if (plan.Duration.HasValue) { ev.m_duration = plan.Duration.Value; }
            if (plan.NearBaseOnly.HasValue) { ev.m_nearBaseOnly = plan.NearBaseOnly.Value; }
            if (plan.PauseIfNoPlayer.HasValue) { ev.m_pauseIfNoPlayerInArea = plan.PauseIfNoPlayer.Value; }
            if (plan.Range.HasValue) { ev.m_eventRange = plan.Range.Value; }
            if (plan.EveryMinutes.HasValue)
            {
                // The book gives minutes and the event takes seconds. A positive interval without
                // an explicit Random setting takes the event out of the random rolls.
                ev.m_standaloneInterval = plan.EveryMinutes.Value * 60f;
                if (!plan.Random.HasValue && plan.EveryMinutes.Value > 0f) { ev.m_random = false; }
            }
            if (plan.Chance.HasValue) { ev.m_standaloneChance = plan.Chance.Value; }
            // Runs after the interval step, so an explicit Random setting always wins.
            if (plan.Random.HasValue) { ev.m_random = plan.Random.Value; }
            if (plan.Biomes.HasValue) { ev.m_biome = plan.Biomes.Value; }
            // The key lists are copied so the event does not share the plan's list.
            if (plan.RequiredKeys != null) { ev.m_requiredGlobalKeys = new List<string>(plan.RequiredKeys); }
            if (plan.ForbiddenKeys != null) { ev.m_notRequiredGlobalKeys = new List<string>(plan.ForbiddenKeys); }
            if (plan.StartMessage != null) { ev.m_startMessage = plan.StartMessage; }
            if (plan.EndMessage != null) { ev.m_endMessage = plan.EndMessage; }
            if (plan.Music != null) { ev.m_forceMusic = plan.Music; }
            if (plan.Environment != null) { ev.m_forceEnvironment = plan.Environment; }

            // "ashen" is the only faction tag carried into spawn names; every other faction gives
            // an empty tag.
            string tag = plan.Faction == "ashen" ? "ashen" : "";
            // Listed spawns replace the event's spawns outright. Without them, an Ashen plan only
            // renames the existing spawn entries so they carry the tag.
            if (plan.Spawns != null && plan.Spawns.Count > 0)
            {
                ev.m_spawn = Build(ev.m_name, plan.Spawns, tag, 1f);
            }
            else if (tag.Length > 0 && ev.m_spawn != null)
            {
                foreach (SpawnSystem.SpawnData spawn in ev.m_spawn)
                {
                    if (spawn != null)
                    {
                        spawn.m_name = TagPrefix + "|" + tag;
                    }
                }
            }

            if (plan.Waves != null)
            {
                // Only base raids scale with the strength factor. For example, a Max of 4 at a
                // factor of 1.5 becomes 6 in Build.
                float scale = ev.m_nearBaseOnly ? Sieges.StrengthFactor : 1f;
                Waves(ev, plan.Waves.ConvertAll(w => new KeyValuePair<float, List<SpawnSystem.SpawnData>>(w.At, Build(ev.m_name, w.Spawns, tag, scale))));
            }

            // Only a positive stop is recorded; otherwise the event spawns until it ends.
            if (plan.StopSpawningAt > 0f)
            {
                Stops[ev.m_name] = plan.StopSpawningAt;
            }
        }

        private static void Waves(RandomEvent ev, List<KeyValuePair<float, List<SpawnSystem.SpawnData>>> waves)
        {
            // Waves whose creatures were all missing or gated are dropped, and if none remain the
            // event keeps its own spawns and gets no table.
            waves.RemoveAll(w => w.Value.Count == 0);
            if (waves.Count == 0)
            {
                return;
            }

            waves.Sort((a, b) => a.Key.CompareTo(b.Key));
            WaveLists[ev.m_name] = waves;
            // The event's own spawn list becomes a copy of the first wave, and WaveFor switches
            // waves from the stored table.
            ev.m_spawn = new List<SpawnSystem.SpawnData>(waves[0].Value);
        }

        private static List<SpawnSystem.SpawnData> Build(string owner, List<SpawnPlan> plans, string tag, float scale)
        {
            var list = new List<SpawnSystem.SpawnData>();
            foreach (SpawnPlan plan in plans)
            {
                // Without ZNetScene, or when the prefab has no Character component, the creature
                // is skipped and logged once per event.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(plan.Prefab) : null;
                if (prefab == null || prefab.GetComponent<Character>() == null)
                {
                    if (Missing.Add(owner + "/" + plan.Prefab))
                    {
                        Plugin.Log.LogWarning($"Siege {owner}: this game has no creature called {plan.Prefab}, so that part of it is left out.");
                    }
                    continue;
                }

                if (TooLate(owner, plan.Prefab))
                {
                    continue;
                }

                // The tag and warlord flag are recorded in the spawn name.
                string name = TagPrefix + "|" + tag + (plan.Warlord ? "|warlord" : "");
                // Spawn distance 0 and every land including ocean let the creature appear wherever
                // the event is. The count after scaling is held between 1 and 100, the interval is
                // at least half a second, and the maximum level is never below the minimum.
                list.Add(new SpawnSystem.SpawnData
                {
                    m_name = name,
                    m_enabled = true,
                    m_prefab = prefab,
                    m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands,
                    m_biomeArea = Heightmap.BiomeArea.Everything,
                    m_maxSpawned = Mathf.Clamp(Mathf.RoundToInt(plan.Max * scale), 1, 100),
                    m_spawnInterval = Mathf.Max(0.5f, plan.Interval),
                    m_spawnChance = plan.Chance,
                    m_spawnDistance = 0f,
                    m_requiredGlobalKey = plan.RequiredKey ?? "",
                    m_groupSizeMin = plan.GroupMin,
                    m_groupSizeMax = plan.GroupMax,
                    m_groupRadius = plan.Radius,
                    m_spawnAtDay = plan.Day,
                    m_spawnAtNight = plan.Night,
                    m_huntPlayer = plan.Hunt,
                    m_minLevel = plan.MinLevel,
                    m_maxLevel = Mathf.Max(plan.MinLevel, plan.MaxLevel),
                    m_groundOffset = 0.5f
                });
            }
            return list;
        }

        // ----- what we add -----

        /// <summary>
        /// The raids this addon adds, each only when its setting is on.
        /// </summary>
        private static IEnumerable<RandomEvent> Builtins()
        {
            // Lazy: each raid is created only when Rebuild reaches it in the loop.
            if (Sieges.FactionSieges?.Value == true)
            {
                yield return Ashen();
            }

            if (Sieges.SeasonalSieges?.Value == true)
            {
                yield return Wolves();
                yield return Equinox();
                yield return Yule();
            }

            if (Sieges.Shrine?.Value == true && !SiegeShrine.Aside)
            {
                // One event per trial level, 21 in all.
                for (int level = 1; level <= Levels; level++)
                {
                    yield return Challenge(level);
                }
            }

            // Settlement raids: built only when a settlement raid is switched on, and carrying no spawns of their own.
            if (SettlementSiege.AssaultsOn)
            {
                yield return Settlement("mp_siege_assault", "assault");
            }

            if (SettlementSiege.AnyRaidsOn)
            {
                yield return Settlement("mp_siege_village_raid", "village_raid");
            }
        }

        /// <summary>
        /// One settlement raid: not rolled at random, not bound to a base, with a warning delay and no spawns of its own.
        /// </summary>
        private static RandomEvent Settlement(string name, string key)
        {
            // Lasts 315 seconds with a 60-unit range. It has an empty spawn list, and Nobody
            // exempts it from being dropped for having no creatures.
            RandomEvent ev = Raid(name, key, 315f);
            ev.m_random = false;
            ev.m_nearBaseOnly = false;
            ev.m_eventRange = 60f;
            ev.m_spawnerDelay = ChallengeWarning;
            ev.m_spawn = new List<SpawnSystem.SpawnData>();
            return ev;
        }

        /// <summary>
        /// The common base for the raids built here: random, near bases, paused without players and
        /// 96 units wide. Its land mask leaves out the ocean.
        /// </summary>
        private static RandomEvent Raid(string name, string key, float duration)
        {
            return new RandomEvent
            {
                m_name = name,
                m_random = true,
                m_nearBaseOnly = true,
                m_pauseIfNoPlayerInArea = true,
                m_duration = duration,
                m_eventRange = 96f,
                m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Mistlands,
                m_forceMusic = "CombatEventL1",
                m_startMessage = Loc.Token("siege_" + key + "_start"),
                m_endMessage = Loc.Token("siege_" + key + "_end")
            };
        }

        /// <summary>
        /// Max, group size and level are each at least 1, and groups start at 1.
        /// </summary>
        private static SpawnPlan Plan(string prefab, int max, int groupMax, int maxLevel, float interval = 6f)
        {
            return new SpawnPlan { Prefab = prefab, Max = Mathf.Max(1, max), GroupMin = 1, GroupMax = Mathf.Max(1, groupMax), MinLevel = 1, MaxLevel = Mathf.Max(1, maxLevel), Interval = interval };
        }

        // ----- what we add: the Ashen host -----

        private static RandomEvent Ashen()
        {
            // The host lasts as long as a trial takes to reach its last wave.
            RandomEvent ev = Raid(AshenName, "ashen", ChallengeLastWave);
            int beaten = Sieges.BossesBeaten();
            // Numbers scale creature counts and are held between 0.1 and 5; strength is held
            // between 0 and 3.
            float numbers = Factions.AshenNumbers != null ? Mathf.Clamp(Factions.AshenNumbers.Value, 0.1f, 5f) : 1f;
            float strength = Factions.AshenStrength != null ? Mathf.Clamp(Factions.AshenStrength.Value, 0f, 3f) : 1f;
            // For example, three bosses at strength 1 give level 2, six bosses at strength 1.5
            // give 4, capped to 3, and strength 0 always gives 1.
            int level = Mathf.Clamp(1 + Mathf.RoundToInt(beaten / 3f * strength), 1, 3);

            // The host grows with the bosses beaten; the charred join once six have fallen.
            var plans = new List<SpawnPlan>
            {
                Plan("Skeleton", Count(Mathf.Min(3 + beaten, 8), numbers), 3, level, 6f)
            };

            if (beaten >= 1)
            {
                // One boss gives 1 poison skeleton; three give 2, because the division truncates.
                plans.Add(Plan("Skeleton_Poison", Count(1 + beaten / 2, numbers), 1, level, 10f));
            }

            if (beaten >= 2)
            {
                plans.Add(Plan("Draugr", Count(2 + beaten / 2, numbers), 2, level, 6f));
                plans.Add(Plan("Draugr_Ranged", Count(1 + beaten / 3, numbers), 1, level, 8f));
            }

            if (beaten >= 3)
            {
                // Three bosses give one elite, and five give two.
                plans.Add(Plan("Draugr_Elite", Count(1 + (beaten - 3) / 2, numbers), 1, level, 12f));
            }

            if (beaten >= 6)
            {
                plans.Add(Plan("Charred_Melee", Count(2, numbers), 2, level, 10f));
                plans.Add(Plan("Charred_Archer", Count(1, numbers), 1, level, 12f));
            }

            // Every creature of the host carries the "ashen" tag in its spawn name.
            ev.m_spawn = Build(AshenName, plans, "ashen", 1f);
            return ev;
        }

        /// <summary>The first of the names the game has a creature for, or the first name if it has none.</summary>
        private static string Pick(string options)
        {
            // Without ZNetScene nothing can be found, so the first name comes back; Build then
            // logs it as missing if the game lacks it.
            string[] names = options.Split('|');
            foreach (string name in names)
            {
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null)
                {
                    return name;
                }
            }
            return names[0];
        }

        /// <summary>
        /// For example, 5 at numbers 1.2 gives 6, and 1 at 0.1 still gives 1.
        /// </summary>
        private static int Count(int count, float numbers) => Mathf.Max(1, Mathf.RoundToInt(count * numbers));

        // ----- what we add: the seasonal hunts -----

        private static RandomEvent Wolves()
        {
            // Needs the defeated_gdking global key; after four bosses the wolves come at level 2
            // and ulvs join.
            RandomEvent ev = Raid(WolvesName, "wolves", 120f);
            ev.m_requiredGlobalKeys = new List<string> { "defeated_gdking" };

            int beaten = Sieges.BossesBeaten();
            int pack = beaten >= 4 ? 2 : 1;

            // Wolf count grows by one per boss up to eight: 4 at none, 8 at four or more.
            var plans = new List<SpawnPlan>
            {
                Plan("Wolf", 4 + Mathf.Min(beaten, 4), 4, pack, 8f)
            };

            if (beaten >= 4)
            {
                plans.Add(Plan("Ulv", 2, 2, 1, ChallengeWarning));
            }

            ev.m_spawn = Build(WolvesName, plans, "", 1f);
            return ev;
        }

        private static RandomEvent Equinox()
        {
            // Comes on its own every 300 seconds with a 40 percent chance, never from the random
            // rolls, in Misty weather.
            RandomEvent ev = Raid(EquinoxName, "equinox", 180f);
            ev.m_random = false;
            ev.m_standaloneInterval = ChallengeLength;
            ev.m_standaloneChance = 40f;
            ev.m_forceEnvironment = "Misty";
            ev.m_requiredGlobalKeys = new List<string> { "defeated_gdking" };

            int beaten = Sieges.BossesBeaten();
            // Zero to two bosses give level 1, three to five give level 2, and six or more give
            // level 3.
            int level = Mathf.Clamp(1 + beaten / 3, 1, 3);

            var plans = new List<SpawnPlan>
            {
                Plan("Draugr", 4 + beaten / 2, 3, level, 6f),
                Plan("Draugr_Ranged", 2 + beaten / 3, 2, level, 8f),
                Plan("Skeleton", 4, 3, level, 6f)
            };

            if (beaten >= 3)
            {
                plans.Add(Plan("Draugr_Elite", 1 + beaten / 3, 1, level, 12f));
            }

            // Tagged "ashen", like the Ashen host.
            ev.m_spawn = Build(EquinoxName, plans, "ashen", 1f);
            return ev;
        }

        /// <summary>The Yule hunt of fenrings, ulvs and wolves, once the dragon has fallen.</summary>
        private static RandomEvent Yule()
        {
            // Lasts 150 seconds, comes on its own every 300 seconds at 40 percent, and needs the
            // defeated_dragon key.
            RandomEvent ev = Raid(YuleName, "yule", ChallengeLastWave);
            ev.m_random = false;
            ev.m_standaloneInterval = ChallengeLength;
            ev.m_standaloneChance = 40f;
            ev.m_requiredGlobalKeys = new List<string> { "defeated_dragon" };

            var plans = new List<SpawnPlan>
            {
                Plan("Fenring", 3, 2, 2, 10f),
                Plan("Ulv", 3, 3, 2, 8f),
                Plan("Wolf", 4, 4, 2, 8f)
            };

            ev.m_spawn = Build(YuleName, plans, "", 1f);
            return ev;
        }

        // ----- what we add: the Champion's Trial, three star levels for each land -----

        private static RandomEvent Challenge(int level)
        {
            // For example, level 7 is the third land at one star, and level 9 is the same land at
            // three stars.
            int biome = BiomeOf(level);
            int stars = StarsOf(level);
            string name = ChallengePrefix + level.ToString(CultureInfo.InvariantCulture);

            // Trials are never rolled at random and are not bound to a base; the start message
            // names the land.
            var ev = new RandomEvent
            {
                m_name = name,
                m_random = false,
                m_nearBaseOnly = false,
                m_pauseIfNoPlayerInArea = true,
                m_duration = ChallengeLength,
                m_eventRange = 80f,
                m_biome = Heightmap.Biome.None,
                m_forceMusic = "CombatEventL1",
                m_startMessage = Loc.Token("siege_challenge_start_" + BiomeKey(biome)),
                m_endMessage = Loc.Token("siege_challenge_end")
            };

            Horde horde = Hordes[biome];
            // One star gives 1, two give 1.5 and three give 2.
            float strength = 1f + 0.5f * (stars - 1);
            // Land number 2 is the swamp, whose trial creatures carry the "ashen" tag.
            string tag = biome == 2 ? "ashen" : "";

            var waves = new List<KeyValuePair<float, List<SpawnSystem.SpawnData>>>();
            for (int i = 0; i < horde.Waves.Length; i++)
            {
                var plans = new List<SpawnPlan>();
                foreach (string entry in horde.Waves[i])
                {
                    string[] parts = entry.Split(':');
                    // Each entry is "Prefab:count". For example, "Draugr:4" at two stars gives 6,
                    // which comes in groups of two to three at level 2 every 45 seconds.
                    int count = Mathf.Max(1, Mathf.RoundToInt(int.Parse(parts[1], CultureInfo.InvariantCulture) * strength));
                    var plan = Plan(parts[0], count, Mathf.Min(3, count), stars, 45f);
                    plan.GroupMin = Mathf.Min(2, count);
                    plans.Add(plan);
                }
                // The three waves start at 0, 50 and 100 seconds.
                waves.Add(new KeyValuePair<float, List<SpawnSystem.SpawnData>>(i * 50f, Build(name, plans, tag, 1f)));
            }

            // The last wave: a lieutenant one star higher, with half as many of the last creature of the final wave.
            var lieutenant = Plan(Pick(horde.Warlord), 1, 1, Mathf.Min(3, stars + 1), 120f);
            lieutenant.MinLevel = lieutenant.MaxLevel;
            lieutenant.Warlord = true;
            var last = new List<SpawnPlan> { lieutenant };

            // For example, in the swamp at two stars, "Draugr:3" gives 3 × 1.5 × 0.5 = 2.25, which
            // rounds to 2 for the last wave.
            string[] tail = horde.Waves[horde.Waves.Length - 1];
            string[] part = tail[tail.Length - 1].Split(':');
            last.Add(Plan(part[0], Mathf.Max(1, Mathf.RoundToInt(int.Parse(part[1], CultureInfo.InvariantCulture) * strength * 0.5f)), 2, stars, 45f));
            waves.Add(new KeyValuePair<float, List<SpawnSystem.SpawnData>>(ChallengeLastWave, Build(name, last, tag, 1f)));

            // Waves sorts the four waves, stores them under the trial's name and makes the first
            // one the event's spawn list.
            Waves(ev, waves);
            // Overwrites any stop a plan set earlier for this name, since the trial is built after
            // Apply has run.
            Stops[name] = ChallengeStop;
            return ev;
        }

        /// <summary>
        /// Each wave entry is "Prefab:count". Warlord holds alternatives separated by '|', which
        /// Pick tries in order.
        /// </summary>
        private sealed class Horde
        {
            public string[][] Waves;
            public string Warlord;
        }
    }
}
