/*
 * Gives each tamed creature five skills (vitality, strength, swiftness, endurance, toughness),
 * plus a four-bit trait mask and a generation count, all stored on the creature's ZDO so every
 * client reads the same values. Feeding, petting, riding and fighting near a player raise the
 * skills. Only the ZDO's owner writes them; other clients pass pets through their own player ZDO.
 * Reads go through a per-instance Sheet cache that refreshes at most once a second, and the skill
 * factors scale hit points, damage dealt and taken, carrying and stamina regeneration. Harmony
 * patches in the second class feed game events in and carry the mother and baby across Procreate
 * and GrowUpdate, so a newborn inherits from both parents and keeps its sheet when it grows up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Tame Skills: every tamed creature grows through what you do with it.
    /// Feed it, pet it, ride it, fight beside it - and the young one that is born
    /// has its parents' skills, plus or minus a bit, which is what breeding is for.
    /// </summary>
    internal static class TameSkills
    {
        /// <summary>
        /// A cached local copy of one tame's ZDO values. Has is true only when vitality is above
        /// zero, which marks a sheet that has been rolled. Eligible is the result of Eligible at
        /// the last refresh, and Next is the Time.time after which Of rereads the ZDO.
        /// </summary>
        internal sealed class Sheet
        {
            /// <summary>
            /// Indexed 0..4 in the same order as Keys, Words and the switch in Write.
            /// </summary>
            internal readonly float[] Skill = new float[5];
            internal int Traits;
            internal int Generation;
            internal bool Has;
            internal bool Eligible;
            internal float Next;
        }

        /// <summary>
        /// Synced settings that may still be null, so each use checks for null and falls back to a
        /// default.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> Strength;
        internal static Synced<bool> PassOn;
        internal static Synced<float> Share;
        internal static Synced<bool> Mutations;

        // Kept on the ZDO, seen by every client.
        internal const string VitalityKey = "MP_TS_Vit";
        /// <summary>
        /// Each skill is stored as a float from 0 to 100. A vitality of 0 means the tame has not
        /// been rolled yet.
        /// </summary>
        internal const string StrengthKey = "MP_TS_Str";
        internal const string SwiftnessKey = "MP_TS_Swi";
        internal const string EnduranceKey = "MP_TS_End";
        internal const string ToughnessKey = "MP_TS_Tou";
        /// <summary>
        /// Only the low four bits are used, one per entry of TameSkillsMath.TraitList.
        /// </summary>
        internal const string TraitsKey = "MP_TS_Traits";
        internal const string GenerationKey = "MP_TS_Gen";
        /// <summary>
        /// The vitality factor last applied to max health, so a later change can rescale relative
        /// to it.
        /// </summary>
        internal const string HealthKey = "MP_TS_Hp";
        /// <summary>
        /// The partner's packed sheet, stored on the mother at conception and read at birth.
        /// </summary>
        internal const string MateKey = "MP_TS_Mate";
        /// <summary>
        /// Stored on a petting player's ZDO as "&lt;tame ZDO uid&gt;@&lt;network ticks&gt;";
        /// PetSeenKey holds the newest tick the tame's owner has consumed.
        /// </summary>
        internal const string PetKey = "MP_TS_Pet";
        internal const string PetSeenKey = "MP_TS_PetSeen";

        /// <summary>
        /// These three arrays are parallel to Sheet.Skill, so one index selects the key, the
        /// localization word and the value.
        /// </summary>
        static readonly string[] Keys = { VitalityKey, StrengthKey, SwiftnessKey, EnduranceKey, ToughnessKey };
        static readonly string[] Words = { "vitality", "strength", "swiftness", "endurance", "toughness" };
        static readonly string[] TraitWords = { "swift", "tough", "tireless", "mighty" };

        /// <summary>
        /// Keyed by Unity instance ID. It is wiped once it holds more than 1024 entries, so
        /// destroyed creatures cannot grow it without limit.
        /// </summary>
        static readonly Dictionary<int, Sheet> Sheets = new Dictionary<int, Sheet>();
        /// <summary>
        /// Point values last seen by Watch for each tame, used to spot a rise between two ticks.
        /// </summary>
        static readonly Dictionary<int, int[]> Seen = new Dictionary<int, int[]>();
        /// <summary>
        /// A shared scratch buffer for Watch. Watch clones it before storing it, so one array is
        /// never stored for several tames.
        /// </summary>
        static readonly int[] Now = new int[5];
        static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf =
            SafeAccess.FieldRef<Character, ZNetView>("m_nview");

        const float Beside = 30f;          // m, for combat raises
        const float PetReach = 8f;         // m
        const float PetEvery = 60f;        // s, per tame per player
        const float FightEvery = 0.5f;     // s, per attacker
        const float TickEvery = 2f;        // s, how often the watcher looks
        const float RiseEvery = 20f;       // s, per tame
        const float AnyRiseEvery = 4f;     // s, across tames
        const float AdminReach = 10f;      // m

        /// <summary>
        /// Per-tame and per-attacker clocks handled by Ready. Quiet limits rise messages, Fought
        /// limits combat raises, and PetClock limits pets from this client.
        /// </summary>
        static readonly Dictionary<int, float> Quiet = new Dictionary<int, float>();
        static readonly Dictionary<int, float> Fought = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by the saddle's instance ID; it holds the Time.time of the last ride accrual
        /// rather than a next-allowed time.
        /// </summary>
        static readonly Dictionary<int, float> RideClock = new Dictionary<int, float>();
        static readonly Dictionary<int, float> PetClock = new Dictionary<int, float>();
        /// <summary>
        /// A reused buffer for GetPlayersInRange, so TakePets allocates no new list on each call.
        /// </summary>
        static readonly List<Player> Around = new List<Player>();

        static float _next;
        static float _anyRise;

        /// <summary>
        /// Set by the Procreate prefix and cleared by its finalizer, so they are non-null only
        /// while a Procreate call is running.
        /// </summary>
        internal static Character Mother;
        internal static Procreation MotherBreeding;
        /// <summary>
        /// Stops a second SetLevel inside the same Procreate call from being treated as another
        /// birth.
        /// </summary>
        internal static bool Born;
        /// <summary>
        /// Set only during GrowUpdate; the first other character levelled while it is set counts as
        /// the grown form.
        /// </summary>
        internal static Character Baby;

        /// <summary>
        /// Multiplier over base health times the vitality factor, above which a max health counts
        /// as runaway.
        /// </summary>
        const float HealthCeiling = 8f;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        static float Power
        {
            // The global strength setting clamped to 0..2, for example 3 becomes 2. Without the
            // setting the effect strength is 1.
            get { return Strength == null ? 1f : TameSkillsMath.Clamp(Strength.Value, 0f, 2f); }
        }

        internal static ZDO Zdo(Component component)
        {
            // Returns null unless the view exists and is valid, so callers only need a null check.
            var view = component != null ? component.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        static ZDO OwnedZdo(Component component)
        {
            // Like Zdo, but also null on clients that do not own the object. This is the gate for
            // every skill write.
            var view = component != null ? component.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        }

        // A tame that skills apply to: not a player, a boss, a companion or a
        // creature that is timed to vanish.
        internal static bool Eligible(Character character)
        {
            // Tamed is checked here as well, so a creature that becomes untamed stops counting
            // without any other call.
            return character != null && !character.IsPlayer() && character.IsTamed() &&
                !character.IsBoss() &&
                character.GetComponent<Tameable>() != null &&
                character.GetComponent<CompanionBehaviour>() == null &&
                character.GetComponent<CharacterTimedDestruction>() == null;
        }

        internal static Sheet Of(Character character)
        {
            // When the feature is off, every caller gets null, and the Factor methods then fall
            // back to 1.
            if (!On || character == null || !character.IsTamed()) return null;

            int key = character.GetInstanceID();
            Sheet sheet;
            if (!Sheets.TryGetValue(key, out sheet))
            {
                // A crude cap on the cache: at 1025 entries everything is dropped and rebuilt
                // lazily from the ZDOs.
                if (Sheets.Count > 1024) Sheets.Clear();

                sheet = new Sheet();
                Sheets[key] = sheet;
            }

            // The ZDO is reread at most once per second per tame. Forget sets Next to 0, so a
            // write becomes visible on the next call.
            if (Time.time >= sheet.Next)
            {
                Fill(character, sheet);
                sheet.Next = Time.time + 1f;
            }

            // Unrolled or ineligible tames give null, not a sheet of zeros.
            return sheet.Has && sheet.Eligible ? sheet : null;
        }

        static void Fill(Character character, Sheet sheet)
        {
            // Reset first, so an early return leaves a sheet that Of will not hand out.
            sheet.Has = false;
            sheet.Eligible = Eligible(character);

            var zdo = Zdo(character);
            if (zdo == null || !sheet.Eligible) return;

            Read(zdo, sheet.Skill, out sheet.Traits, out sheet.Generation);
            // A rolled sheet has vitality of at least 1 because WriteAll raises every skill to 1.
            sheet.Has = sheet.Skill[0] > 0f;
        }

        static void Read(ZDO zdo, float[] skills, out int traits, out int generation)
        {
            for (int i = 0; i < 5; i++) skills[i] = zdo.GetFloat(Keys[i], 0f);

            // Masking to 15 drops any higher bits, so callers only see the four known traits.
            traits = zdo.GetInt(TraitsKey, 0) & 15;
            generation = zdo.GetInt(GenerationKey, 0);
        }

        /// <summary>
        /// Only marks the cached entry as stale; the next Of call refills it from the ZDO.
        /// </summary>
        static void Forget(Character character)
        {
            Sheet sheet;
            if (character != null && Sheets.TryGetValue(character.GetInstanceID(), out sheet))
                sheet.Next = 0f;
        }

        static void Write(ZDO zdo, int index, float value)
        {
            // Every stored skill lies in 0..100 whatever the caller passes, and an index outside
            // 0..4 writes nothing.
            value = TameSkillsMath.Clamp(value, 0f, 100f);
            switch (index)
            {
                case 0: zdo.Set(VitalityKey, value); break;
                case 1: zdo.Set(StrengthKey, value); break;
                case 2: zdo.Set(SwiftnessKey, value); break;
                case 3: zdo.Set(EnduranceKey, value); break;
                case 4: zdo.Set(ToughnessKey, value); break;
            }
        }

        static void WriteAll(ZDO zdo, float[] skills, int traits, int generation)
        {
            // The floor of 1 keeps vitality above 0, which is how the rest of the code tells a
            // rolled sheet from an empty one.
            for (int i = 0; i < 5; i++) Write(zdo, i, Mathf.Max(1f, skills[i]));

            zdo.Set(TraitsKey, traits & 15);
            zdo.Set(GenerationKey, Mathf.Max(0, generation));
        }

        static void Roll(float[] skills)
        {
            // Each skill gets its own uniform random draw passed through TameSkillsMath.Start.
            for (int i = 0; i < 5; i++) skills[i] = TameSkillsMath.Start(UnityEngine.Random.value);
        }

        // How much that skill scales its effect; 1 without a sheet.
        internal static float Factor(Sheet sheet, int index)
        {
            if (sheet == null) return 1f;

            // The raw skill first becomes an effective value with the tame's traits, then a factor
            // for that index scaled by Power.
            return TameSkillsMath.Factor(index,
                TameSkillsMath.Effective(sheet.Skill[index], sheet.Traits, index), Power);
        }

        internal static float Factor(Character character, int index)
        {
            return Factor(Of(character), index);
        }

        internal static float RegenFactor(Sadle sadle)
        {
            // Index 3 is endurance, so a mount's regeneration follows its endurance factor.
            return sadle == null ? 1f : Factor(sadle.GetCharacter(), 3);
        }

        internal static float CarryFactor(Character body)
        {
            // Index 1 is strength.
            return Factor(body, 1);
        }

        // Raised by what the player does. The owner writes the ZDO.
        static void Raise(Character character, float vitality, float strength,
            float swiftness, float endurance, float toughness)
        {
            var zdo = OwnedZdo(character);
            // Only the owner raises skills, and only on a sheet that has already been rolled.
            // Unrolled tames get their roll in Own first.
            if (zdo == null || !Eligible(character) || zdo.GetFloat(VitalityKey, 0f) <= 0f) return;

            // The highest nearby ranching level within 30 m, times its tuning value, passed to
            // Gain as a bonus for every skill raised in this call.
            float ranch = RanchingSkill.NearbyLevel(character.transform.position, Beside)
                * SkillTuning.Of(SkillTuning.Ranching, SkillTuning.RanchingTames);

            Add(zdo, 0, vitality, ranch);
            Add(zdo, 1, strength, ranch);
            Add(zdo, 2, swiftness, ranch);
            Add(zdo, 3, endurance, ranch);
            Add(zdo, 4, toughness, ranch);

            // The cache is marked stale so the new values show on the next Of call rather than up
            // to a second later.
            Forget(character);
        }

        static void Add(ZDO zdo, int index, float amount, float ranch)
        {
            // Zero or negative amounts are skipped, so a call like Raise(mount, 0, 0, x, y, 0)
            // touches only the skills it names.
            if (amount <= 0f) return;

            float skill = zdo.GetFloat(Keys[index], 0f);
            float now = TameSkillsMath.Gain(skill, amount, ranch);
            // A write happens only if the value rises, so a Gain that returns the same or less
            // causes no ZDO traffic.
            if (now > skill) Write(zdo, index, now);
        }

        // The clock would grow without bound, so it is cleared once it holds
        // more than the world plausibly does.
        static bool Ready(Dictionary<int, float> clock, int id, float every)
        {
            float next;
            // Returns true at most once per `every` seconds per id, and arms the next time only
            // when it returns true.
            if (clock.TryGetValue(id, out next) && Time.time < next) return false;

            // If this clear happens between two calls, one id may pass early once.
            if (clock.Count > 512) clock.Clear();
            clock[id] = Time.time + every;
            return true;
        }

        internal static void Tick()
        {
            // Runs at most every two seconds, however often it is called.
            if (Time.time < _next) return;
            _next = Time.time + TickEvery;

            var me = Player.m_localPlayer;
            // A dedicated server has no local player. On a server, owned tames are handled by
            // Keep.
            if (me == null || ZNet.instance == null) return;

            bool on = On;
            var at = me.transform.position;

            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsPlayer() || character.IsDead() ||
                    !character.IsTamed()) continue;

                // Uses the field accessor when it resolved and falls back to GetComponent
                // otherwise.
                var view = ViewOf != null ? ViewOf(character) : character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;

                var zdo = view.GetZDO();

                // The owner's duties (rolling, pets, health) run even when the feature is off, so
                // with on false Own can restore health to the base factor of 1.
                if (view.IsOwner()) Own(character, zdo, on);

                // 900 is 30 squared, so rise messages only cover tames within 30 m of this player.
                if (on && (character.transform.position - at).sqrMagnitude <= 900f)
                    Watch(character, zdo, me);
            }
        }

        // Without a local player only the owner looks after its tames: roll the
        // skills of one that has none, and keep its hit points.
        internal static void Keep(Tameable tameable)
        {
            // Returns at once whenever a local player exists, so the owning client does this work
            // in Tick and not twice.
            if (Player.m_localPlayer != null || tameable == null || ZNet.instance == null) return;

            var character = tameable.GetComponent<Character>();
            if (character == null || character.IsDead() || !character.IsTamed()) return;

            var view = tameable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            Own(character, view.GetZDO(), On);
        }

        static void Own(Character character, ZDO zdo, bool on)
        {
            // When the feature is off or the tame is ineligible, eligible is false: no roll and no
            // pets, and health is applied with factor 1.
            bool eligible = on && Eligible(character);

            if (eligible && zdo.GetFloat(VitalityKey, 0f) <= 0f)
            {
                // A tame without a sheet gets one rolled, keeping its traits and generation.
                var skill = new float[5];
                Roll(skill);
                // Traits and generation already on the ZDO are kept, for example set by an admin
                // before any roll.
                WriteAll(zdo, skill, zdo.GetInt(TraitsKey, 0), zdo.GetInt(GenerationKey, 0));
                Forget(character);
            }

            if (eligible) TakePets(character, zdo);

            // The vitality factor, index 0, sets the wanted health scale.
            ApplyHealth(character, zdo, eligible ? Factor(character, 0) : 1f);
        }

        static float BaseHealth(Character character)
        {
            // Example: base 200, level 2, multiplier 1.5 gives 600. A level of 0 counts as 1, and
            // the multiplier never goes below 0.1.
            float multiplier = Plugin.EnemyHealthMultiplier != null ? Plugin.EnemyHealthMultiplier.Value : 1f;

            return Mathf.Max(1f, character.GetMaxHealthBase()) *
                Mathf.Max(1, character.GetLevel()) * Mathf.Max(0.1f, multiplier);
        }

        static bool Runaway(Character character, float max, float wanted)
        {
            // With base 600 and a wanted factor of 1.25, any max over 600 × 1.25 × 8 = 6000 counts
            // as runaway. A factor below 1 still uses 1 for the ceiling.
            return float.IsNaN(max) || float.IsInfinity(max) || max <= 0f ||
                max > BaseHealth(character) * Mathf.Max(1f, wanted) * HealthCeiling;
        }

        // Hit points scale with vitality. The factor applied last is kept on the
        // ZDO, so the next change rescales from it; the ceiling guards against
        // runaway growth.
        static void ApplyHealth(Character character, ZDO zdo, float wanted)
        {
            // A missing, near-zero or NaN stored factor is treated as 1, meaning unscaled.
            float had = zdo.GetFloat(HealthKey, 1f);
            if (had <= 0.01f || float.IsNaN(had)) had = 1f;

            float max = character.GetMaxHealth();

            // A maximum that is no number or far above the base is rebuilt from the base.
            if (Eligible(character) && Runaway(character, max, wanted))
            {
                // The rebuilt max is base × wanted. Current health is kept unless it is NaN, zero
                // or below, or above the new max, in which case the tame starts full.
                float restore = BaseHealth(character) * wanted;
                float current = character.GetHealth();

                PutHealth(character, zdo, restore,
                    float.IsNaN(current) || current <= 0f || current > restore ? restore : current);
                // The stored factor now matches, so the next call returns early until vitality
                // changes.
                zdo.Set(HealthKey, wanted);
                return;
            }

            // Nothing changes unless the factor differs by at least 0.001, which avoids writing
            // the ZDO on every tick.
            if (Mathf.Abs(had - wanted) < 0.001f) return;

            // The ceiling is given only for eligible tames; otherwise 0 is passed.
            float ceiling = Eligible(character) ? BaseHealth(character) * Mathf.Max(1f, wanted) * HealthCeiling : 0f;

            // TameSkillsMath rescales the current max from the old factor to the new one, and
            // KeptHealth works out the hit points to keep under the new max.
            float top = TameSkillsMath.ScaledMax(max, had, wanted, ceiling);
            PutHealth(character, zdo, top, TameSkillsMath.KeptHealth(character.GetHealth(), max, top));
            zdo.Set(HealthKey, wanted);
        }

        static void PutHealth(Character character, ZDO zdo, float top, float health)
        {
            // The max is written straight to the ZDO; the health goes through SetHealth first.
            zdo.Set(ZDOVars.s_maxHealth, top);
            character.SetHealth(health);

            // If SetHealth did not take the value, the ZDO health is set directly so the two stay
            // in step.
            if (Mathf.Abs(character.GetHealth() - health) > 0.01f) zdo.Set(ZDOVars.s_health, health);
        }

        // Once the game has set up hit points anew, the kept factor is reset and
        // the wanted one applied again.
        internal static void AfterSetupHealth(Character character)
        {
            if (character == null || character.IsPlayer()) return;

            // Only the owner corrects health, so clients without ownership leave the ZDO alone.
            var zdo = OwnedZdo(character);
            if (zdo == null) return;

            float had = zdo.GetFloat(HealthKey, 1f);
            // After setup the game's max health no longer includes the stored factor, so the cache
            // is reset and the factor rebased to 1 before reapplying.
            Forget(character);

            float wanted = On && Eligible(character) ? Factor(character, 0) : 1f;
            // When neither the old nor the new factor scales anything, there is nothing to undo or
            // apply.
            if (Mathf.Abs(had - 1f) < 0.001f && Mathf.Abs(wanted - 1f) < 0.001f) return;

            zdo.Set(HealthKey, 1f);
            ApplyHealth(character, zdo, wanted);
        }

        // Tells the local player when a nearby tame's skill rises by a point.
        static void Watch(Character character, ZDO zdo, Player me)
        {
            int id = character.GetInstanceID();
            // Points converts each raw skill float into the whole number shown to players.
            for (int i = 0; i < 5; i++) Now[i] = TameSkillsMath.Points(zdo.GetFloat(Keys[i], 0f));

            int[] was;
            if (!Seen.TryGetValue(id, out was))
            {
                // The first sighting only records a baseline, so coming into range never triggers
                // a message.
                if (Seen.Count > 512) Seen.Clear();

                Seen[id] = (int[])Now.Clone();
                return;
            }

            int risen = -1;
            // A skill at 0 points before is not reported, so a first roll is not a rise. If
            // several rose, the highest index is reported.
            for (int i = 0; i < 5; i++) if (was[i] > 0 && Now[i] > was[i]) risen = i;
            // The baseline updates even when the message is suppressed, so a suppressed rise is
            // not reported later.
            Array.Copy(Now, was, 5);

            // Short-circuit order matters: the per-tame 20 s clock is armed only when the global 4
            // s gap also allows a message.
            if (risen < 0 || Time.time < _anyRise || !Ready(Quiet, id, RiseEvery)) return;

            _anyRise = Time.time + AnyRiseEvery;
            me.Message(MessageHud.MessageType.TopLeft, Loc.T("tameskills_rise",
                NameOf(character), SkillName(risen), Now[risen]));
        }

        internal static string NameOf(Character character)
        {
            var tameable = character != null ? character.GetComponent<Tameable>() : null;
            try
            {
                // Errors in the hover name are swallowed so a label can still be built from
                // m_name.
                if (tameable != null) return tameable.GetHoverName();
            }
            catch (Exception)
            {
            }

            if (character == null) return "";

            return Localization.instance == null
                ? character.m_name
                : Localization.instance.Localize(character.m_name);
        }

        internal static string SkillName(int index)
        {
            return Loc.T("tameskills_" + Words[index]);
        }

        internal static string TraitNames(int traits)
        {
            var names = new List<string>();
            // Each set bit of the mask adds the localized word at the same index, joined as
            // "swift, tough".
            for (int i = 0; i < TameSkillsMath.TraitList.Length; i++)
                if ((traits & TameSkillsMath.TraitList[i]) != 0)
                    names.Add(Loc.T("tameskills_trait_" + TraitWords[i]));

            return string.Join(", ", names);
        }

        internal static string Line(Sheet sheet)
        {
            var text = new StringBuilder();
            for (int i = 0; i < 5; i++)
            {
                if (i > 0) text.Append(", ");

                text.Append(SkillName(i));
                text.Append(' ');
                // Invariant culture keeps the digits the same whatever the system locale is.
                text.Append(TameSkillsMath.Points(sheet.Skill[i]).ToString(CultureInfo.InvariantCulture));
            }

            return text.ToString();
        }

        internal static string Effects(Sheet sheet)
        {
            // Each of the five factors is turned into a percentage by TameSkillsMath.Percent, in
            // index order.
            return Loc.T("tameskills_effects",
                TameSkillsMath.Percent(Factor(sheet, 0)),
                TameSkillsMath.Percent(Factor(sheet, 1)),
                TameSkillsMath.Percent(Factor(sheet, 2)),
                TameSkillsMath.Percent(Factor(sheet, 3)),
                TameSkillsMath.Percent(Factor(sheet, 4)));
        }

        // The skill line on a tame's hover text; nothing while riding it.
        internal static string Hover(Tameable tameable)
        {
            var character = tameable != null ? tameable.GetComponent<Character>() : null;
            var sheet = Of(character);
            // Returns null for untracked tames and while riding; the patch then leaves the hover
            // text unchanged.
            if (sheet == null || TameWindow.Riding(character)) return null;

            // The short form comes from TameWindow, with the trait names before it in gold when
            // any are set.
            if (!TameWindow.Long)
                return sheet.Traits == 0
                    ? TameWindow.Short(sheet)
                    : "<color=#ffd36b>" + TraitNames(sheet.Traits) + "</color>  " + TameWindow.Short(sheet);

            var text = "<color=#c8b27a>" + Line(sheet) + "</color>";
            // In the long form, traits take their own line above the skill line.
            if (sheet.Traits != 0) text = "<color=#ffd36b>" + TraitNames(sheet.Traits) + "</color>\n" + text;

            return text;
        }

        internal static string TraitTag(Character character)
        {
            var sheet = Of(character);
            // An empty string rather than null, so callers can append it directly to a name.
            return sheet == null || sheet.Traits == 0
                ? ""
                : " <color=#ffd36b>[" + TraitNames(sheet.Traits) + "]</color>";
        }

        internal static string Label(Character character)
        {
            var sheet = Of(character);
            if (sheet == null) return "";

            if (!TameWindow.Long) return TameWindow.Short(sheet);

            var text = "<color=#c8b27a>" + Line(sheet) + "</color>\n" +
                "<color=#a0e070>" + Effects(sheet) + "</color>";
            // Generation 0, a tame that was not bred, shows no generation line.
            if (sheet.Generation > 0) text += "\n" + Loc.T("tameskills_generation", sheet.Generation);

            return text;
        }

        // ---- petting ----

        static void TakePets(Character character, ZDO zdo)
        {
            // The newest pet tick already consumed. Only stamps strictly newer than this count.
            long seen = zdo.GetLong(PetSeenKey, 0L);
            // The stamp must start with this tame's uid and '@', so pets meant for another tame
            // are ignored.
            string mark = zdo.m_uid + "@";

            Around.Clear();
            Player.GetPlayersInRange(character.transform.position, PetReach, Around);

            foreach (var pet in Around)
            {
                var player = Zdo(pet);
                var stamp = player != null ? player.GetString(PetKey, "") : "";
                if (string.IsNullOrEmpty(stamp) || !stamp.StartsWith(mark, StringComparison.Ordinal)) continue;

                long at;
                // An unparsable tick is skipped. A stamp that stays on a player's ZDO is counted
                // once, because `at` no longer exceeds `seen` afterwards.
                if (!long.TryParse(stamp.Substring(mark.Length), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out at) || at <= seen) continue;

                // Each stroke counts once.
                zdo.Set(PetSeenKey, at);
                // Several players in range each count once per call when their ticks are newer.
                // Ticks that are not newer than the running maximum are dropped.
                seen = at;

                // A pet adds 0.1 to every skill before the ranching bonus.
                Raise(character, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f);
            }
        }

        // The player's client tells the tame's owner through the player's own
        // ZDO, which the owner already has. No new packet.
        internal static void Pet(Tameable tameable, Humanoid user)
        {
            // Only the local player's own interaction counts, so each client reports only its own
            // pets.
            if (!On || tameable == null || user == null || user != Player.m_localPlayer ||
                !tameable.IsTamed() || ZNet.instance == null) return;

            var character = tameable.GetComponent<Character>();
            var view = tameable.GetComponent<ZNetView>();
            // This 60 s clock lives on this client only, limiting how often this player can pet
            // each tame.
            if (!Eligible(character) || view == null || !view.IsValid() ||
                !Ready(PetClock, tameable.GetInstanceID(), PetEvery)) return;

            // Network time ticks give the owner increasing values to compare against PetSeenKey.
            long at = ZNet.instance.GetTime().Ticks;

            if (view.IsOwner())
            {
                // The owner records its own pet as seen, so its stamp is not consumed again
                // through TakePets.
                view.GetZDO().Set(PetSeenKey, at);
                Raise(character, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f);
                return;
            }

            var mine = OwnedZdo(user);
            // A non-owner writes the stamp to its own player ZDO; TakePets on the owner's side
            // reads it when the player is within 8 m.
            if (mine != null)
                mine.Set(PetKey, view.GetZDO().m_uid + "@" + at.ToString(CultureInfo.InvariantCulture));
        }

        internal static void Fed(Tameable tameable)
        {
            if (!On || tameable == null) return;

            // A meal adds 0.3 to each skill. Raise itself checks ownership and eligibility.
            Raise(tameable.GetComponent<Character>(), 0.3f, 0.3f, 0.3f, 0.3f, 0.3f);
        }

        // ---- riding ----

        internal static void Rode(Sadle sadle)
        {
            if (!On || sadle == null) return;

            var mount = sadle.GetCharacter();
            if (mount == null) return;

            int id = sadle.GetInstanceID();
            float prev;
            // The first call, or a gap over 5 s, only starts the clock, so dismounting and
            // mounting later gives no lump sum.
            if (!RideClock.TryGetValue(id, out prev) || Time.time - prev > 5f)
            {
                if (RideClock.Count > 256) RideClock.Clear();

                RideClock[id] = Time.time;
                return;
            }

            float dt = Time.time - prev;
            // Accrual waits for at least one second, and the clock is not moved before that, so
            // short steps add up.
            if (dt < 1f) return;

            RideClock[id] = Time.time;
            // Capped at 2 s: calls at 10.0 and 11.3 give dt 1.3, while a 4 s gap still counts as
            // 2.
            dt = Mathf.Min(dt, 2f);

            // Swimming trains endurance most; on land only moving counts, running more.
            if (mount.IsSwimming())
            {
                // With dt 1.3 while swimming: swiftness rises by 0.0195 and endurance by 0.039.
                Raise(mount, 0f, 0f, 0.015f * dt, 0.03f * dt, 0f);
                return;
            }

            // A mount standing still or barely moving (below 1 m/s) learns nothing.
            if (mount.GetVelocity().magnitude < 1f) return;

            if (mount.IsRunning())
                Raise(mount, 0f, 0f, 0.03f * dt, 0.025f * dt, 0f);
            else
                Raise(mount, 0f, 0f, 0.015f * dt, 0f, 0f);
        }

        // ---- combat ----

        internal static void Hitting(Character target, HitData hit)
        {
            if (!On || target == null || hit == null) return;

            var attacker = hit.GetAttacker();
            // Only tamed non-player attackers, and a creature hitting itself is ignored.
            if (attacker == null || attacker == target || attacker.IsPlayer() || !attacker.IsTamed()) return;

            var sheet = Of(attacker);
            if (sheet == null) return;

            float bonus = Factor(sheet, 1);
            // The damage modifier applies on every client that runs this prefix. Factors at or
            // below 1.001 leave the hit as it is.
            if (bonus > 1.001f) hit.ApplyModifier(bonus);

            // Only the owner's client writes, and hitting players or tames teaches nothing.
            if (target.IsPlayer() || target.IsTamed() || OwnedZdo(attacker) == null ||
                !Player.IsPlayerInRange(attacker.transform.position, Beside)) return;

            // Id times 2 and id times 2 plus 1 split the same Fought clock into separate dealing
            // and taking slots for one tame.
            if (Ready(Fought, attacker.GetInstanceID() * 2, FightEvery))
                Raise(attacker, 0.05f, 0.2f, 0f, 0f, 0f);
        }

        internal static void Taking(Character target, HitData hit)
        {
            // Runs as a prefix, before the damage is applied, so the modifier lowers what the tame
            // takes.
            if (!On || target == null || hit == null || target.IsPlayer()) return;

            var sheet = Of(target);
            if (sheet == null) return;

            float mitigation = Factor(sheet, 4);
            // Only a factor clearly below 1 counts as mitigation; a factor above 1 would add
            // damage, and it is never applied.
            if (mitigation < 0.999f) hit.ApplyModifier(mitigation);
        }

        internal static void Took(Character target, HitData hit)
        {
            if (!On || target == null || hit == null || target.IsPlayer() || !target.IsTamed() ||
                hit.GetTotalDamage() <= 0f) return;

            var attacker = hit.GetAttacker();
            // Only hits from wild creatures count, and only with a player within 30 m.
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed() ||
                !Player.IsPlayerInRange(target.transform.position, Beside)) return;

            // A hit taken adds 0.15 vitality and 0.2 toughness, at most once per 0.5 s per tame.
            if (Ready(Fought, target.GetInstanceID() * 2 + 1, FightEvery))
                Raise(target, 0.15f, 0f, 0f, 0f, 0.2f);
        }

        // ---- breeding ----

        // The partner's sheet is packed onto the mother and read back out once
        // the young one is born.
        internal static void Conceived(Procreation procreation, bool wasPregnant)
        {
            var zdo = OwnedZdo(procreation);
            if (zdo == null) return;

            bool pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0L) != 0L;
            // Only the change from not pregnant to pregnant during this Procreate call stores a
            // mate; repeated calls while pregnant keep the first.
            if (wasPregnant || !pregnant) return;

            var partner = FindMate(procreation, procreation.GetComponent<Character>());
            // An empty string is stored when no partner was found, and Birth then looks for a mate
            // again.
            zdo.Set(MateKey, partner != null ? PackOf(partner) : "");

            TameFamily.Conceived(procreation, partner);
        }

        static string PackOf(Character character)
        {
            var skill = new float[5];
            int traits, generation;

            var zdo = Zdo(character);
            if (zdo != null) Read(zdo, skill, out traits, out generation); else { traits = 0; generation = 0; }

            // A partner that was never rolled gets a fresh roll here; the roll is not written back
            // to the partner.
            if (skill[0] <= 0f) Roll(skill);

            return TameSkillsMath.Pack(skill, traits, generation);
        }

        internal static Character FindMate(Procreation procreation, Character mother)
        {
            var zdo = Zdo(mother);
            if (procreation == null || mother == null || zdo == null) return null;

            // A species with a separate partner prefab looks for that prefab's hash; otherwise it
            // looks for the mother's own prefab.
            int prefab = procreation.m_seperatePartner != null
                ? Utils.GetPrefabName(procreation.m_seperatePartner).GetStableHashCode()
                : zdo.GetPrefab();

            // Example: a check range of 4 gives 4 × 1.5 + 1 = 7 m; anything below 3 is raised to 3
            // first, giving 5.5 m.
            float range = Mathf.Max(3f, procreation.m_partnerCheckRange) * 1.5f + 1f;
            float best = range * range;

            Character found = null;
            var at = mother.transform.position;

            foreach (var other in Character.GetAllCharacters())
            {
                if (other == null || other == mother || other.IsDead() || !other.IsTamed()) continue;

                var otherZdo = Zdo(other);
                if (otherZdo == null || otherZdo.GetPrefab() != prefab) continue;

                float dist = (other.transform.position - at).sqrMagnitude;
                // Keeps the nearest match. Distances are squared, so no square root is needed.
                if (dist > best) continue;

                best = dist;
                found = other;
            }

            return found;
        }

        // The owner writes the newborn's sheet once, from both parents.
        internal static void Birth(Character child)
        {
            var mother = Mother;
            var breeding = MotherBreeding;
            var mum = Zdo(mother);
            var big = OwnedZdo(child);
            // Needs the mother's ZDO, ownership of the child and the PassOn setting; otherwise the
            // child gets a plain roll later in Own.
            if (mum == null || big == null || PassOn == null || !PassOn.Value) return;

            var mine = new float[5];
            int mineTraits, mineGeneration;
            Read(mum, mine, out mineTraits, out mineGeneration);
            // An unrolled mother still gives a random line, so the child never inherits zeros.
            if (mine[0] <= 0f) Roll(mine);

            var them = new float[5];
            int theirTraits, theirGeneration;

            var expected = mum.GetString(MateKey, "");
            // The mate stored at conception comes first; the live search is only a fallback.
            bool known = TameSkillsMath.Unpack(expected, them, out theirTraits, out theirGeneration);

            if (!known)
            {
                // The partner can still be standing here.
                var partner = FindMate(breeding, mother);

                known = partner != null &&
                    TameSkillsMath.Unpack(PackOf(partner), them, out theirTraits, out theirGeneration);

                // No mate within reach: both lines are the mother's, with the
                // usual variance rolled below.
                if (!known)
                {
                    Array.Copy(mine, them, 5);
                    theirTraits = mineTraits;
                    theirGeneration = mineGeneration;
                }
            }

            // Without the Share setting, each parent counts for 0.5.
            float share = Share != null ? Share.Value : 0.5f;

            var skills = new float[5];
            // Each skill draws two random values for TameSkillsMath.Inherit to mix the parents and
            // add variation.
            for (int i = 0; i < 5; i++)
                skills[i] = TameSkillsMath.Inherit(mine[i], them[i], share,
                    UnityEngine.Random.value, UnityEngine.Random.value);

            // One random value per trait, plus two more below, go to InheritTraits. Mutations can
            // only occur when the setting exists and is on.
            var rolls = new float[TameSkillsMath.TraitList.Length];
            for (int i = 0; i < rolls.Length; i++) rolls[i] = UnityEngine.Random.value;

            int traits = TameSkillsMath.InheritTraits(mineTraits, theirTraits, rolls,
                UnityEngine.Random.value, UnityEngine.Random.value, Mutations != null && Mutations.Value);

            int generation = TameSkillsMath.Generation(mineGeneration, theirGeneration);

            // WriteAll floors each skill at 1, so the newborn counts as rolled and Own will not
            // reroll it.
            WriteAll(big, skills, traits, generation);
            Forget(child);

            Plugin.Log.LogInfo("Tame skills: " + child.name + " was born, generation " + generation +
                ", " + TameSkillsMath.Pack(skills, traits, generation) + ", from " +
                TameSkillsMath.Pack(mine, mineTraits, mineGeneration) + " and " +
                TameSkillsMath.Pack(them, theirTraits, theirGeneration) + ".");
        }

        internal static void ClearMate(Procreation procreation)
        {
            var zdo = OwnedZdo(procreation);
            // Writes only when a mate is stored, avoiding a needless ZDO change.
            if (zdo != null && !string.IsNullOrEmpty(zdo.GetString(MateKey, ""))) zdo.Set(MateKey, "");
        }

        // The grown one keeps the sheet it had when young, so rearing the young
        // is worth the trouble.
        internal static void GrewUp(Character baby, Character adult)
        {
            var child = Zdo(baby);
            var big = OwnedZdo(adult);
            // A young one that was never rolled passes nothing on, and the adult is rolled fresh
            // by Own.
            if (child == null || big == null || child.GetFloat(VitalityKey, 0f) <= 0f) return;

            var skill = new float[5];
            int traits, generation;
            Read(child, skill, out traits, out generation);

            // Skills, traits and generation are copied unchanged to the grown form.
            WriteAll(big, skill, traits, generation);
            Forget(adult);
        }

        // ---- admin ----

        // Looks at the creature under the cursor (or the nearest within reach)
        // and shows, rerolls or sets its skills and traits. No args to read it.
        internal static string Admin(Player player, string[] args)
        {
            if (!On) return Loc.T("tameskills_admin_off");

            var character = Target(player);
            if (character == null) return Loc.T("tameskills_admin_none", (int)AdminReach);

            var view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return Loc.T("tameskills_admin_none", (int)AdminReach);

            string name = NameOf(character);
            // args[1] is the action; with no action the command only shows the sheet.
            var action = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
            if (action == "") return Shown(character, name);

            // Changing the ZDO needs ownership, so the admin claims it before any write.
            if (!view.IsOwner()) view.ClaimOwnership();

            var zdo = view.GetZDO();

            if (action == "reroll")
            {
                var skill = new float[5];
                Roll(skill);
                // A reroll also clears traits and generation.
                WriteAll(zdo, skill, 0, 0);
                Forget(character);

                return Shown(character, name);
            }

            if (action == "trait")
            {
                var word = args.Length >= 3 ? args[2].ToLowerInvariant() : "";
                int traits = zdo.GetInt(TraitsKey, 0) & 15;

                // Each named trait toggles its bit with XOR; "none" clears them all, and anything
                // else shows the usage.
                int index = Array.IndexOf(TraitWords, word);
                if (word == "none") traits = 0;
                else if (index >= 0) traits ^= TameSkillsMath.TraitList[index];
                else return Loc.T("tameskills_admin_usage");

                zdo.Set(TraitsKey, traits);
                Forget(character);

                return Loc.T("tameskills_admin_traits", name,
                    traits == 0 ? Loc.T("tameskills_traits_none") : TraitNames(traits));
            }

            int skillIndex = Array.IndexOf(Words, action);
            float value;
            // A skill word or "all", followed by a number in invariant format, for example
            // "strength 55".
            if ((skillIndex < 0 && action != "all") || args.Length < 3 ||
                !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return Loc.T("tameskills_admin_usage");

            // The value is rounded and clamped: 0.4 becomes 1 and 250 becomes 100.
            value = TameSkillsMath.Clamp(Mathf.Round(value), 1f, 100f);

            // An unrolled sheet is rolled first.
            if (zdo.GetFloat(VitalityKey, 0f) <= 0f)
            {
                var skill = new float[5];
                Roll(skill);
                WriteAll(zdo, skill, zdo.GetInt(TraitsKey, 0), zdo.GetInt(GenerationKey, 0));
            }

            // A skillIndex of -1 here can only mean "all", which sets every skill to the value.
            for (int i = 0; i < 5; i++) if (i == skillIndex || skillIndex < 0) Write(zdo, i, value);

            Forget(character);
            return Shown(character, name);
        }

        static string Shown(Character tame, string name)
        {
            var zdo = Zdo(tame);
            // Reads the ZDO directly instead of the cached Of, so the result reflects writes just
            // made and works even for a tame Of would not return.
            if (zdo == null || zdo.GetFloat(VitalityKey, 0f) <= 0f) return Loc.T("tameskills_admin_unrolled", name);

            var sheet = new Sheet();
            Read(zdo, sheet.Skill, out sheet.Traits, out sheet.Generation);
            sheet.Has = true;
            sheet.Eligible = true;

            string traits = sheet.Traits == 0
                ? Loc.T("tameskills_traits_none")
                : TraitNames(sheet.Traits);

            return Loc.T("tameskills_admin_show", name, Line(sheet), traits, sheet.Generation, Effects(sheet));
        }

        static Character Target(Player player)
        {
            if (player == null) return null;

            var hover = ((Humanoid)player).GetHoverObject();
            var character = hover != null ? hover.GetComponentInParent<Character>() : null;
            // The hovered creature wins if eligible; otherwise the nearest eligible one within 10
            // m is used.
            if (character != null && Eligible(character)) return character;

            Character best = null;
            float bestDist = AdminReach * AdminReach;
            var at = player.transform.position;

            foreach (var other in Character.GetAllCharacters())
            {
                if (other == null || other.IsDead() || !Eligible(other)) continue;

                float dist = (other.transform.position - at).sqrMagnitude;
                if (dist > bestDist) continue;

                bestDist = dist;
                best = other;
            }

            return best;
        }
    }

    /// <summary>
    /// Hit points set up anew by the game, each step of a ride, the tame's own update, a pet, a
    /// meal, each hit, and breeding, birth and growing up.
    /// </summary>
    [HarmonyPatch]
    internal static class TameSkillsPatches
    {
        /// <summary>
        /// Max health setup by the game drops the vitality scaling, so the scaling is reapplied
        /// afterwards.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        private static void HealthSetUp(Character __instance) => TameSkills.AfterSetupHealth(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateRiding))]
        private static void Riding(Sadle __instance) => TameSkills.Rode(__instance);

        /// <summary>
        /// Runs on the owner without a local player; Keep returns immediately otherwise.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.TamingUpdate))]
        private static void Kept(Tameable __instance) => TameSkills.Keep(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static void Petted(Tameable __instance, Humanoid user, bool hold, bool alt)
        {
            // Only a plain interaction counts as a pet, not a hold or the alternate action.
            if (!hold && !alt) TameSkills.Pet(__instance, user);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
        private static void Fed(Tameable __instance) => TameSkills.Fed(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static void SkillLine(Tameable __instance, ref string __result)
        {
            string line = TameSkills.Hover(__instance);
            // A line is appended only when the game itself produced hover text.
            if (!string.IsNullOrEmpty(line) && !string.IsNullOrEmpty(__result)) __result += "\n" + line;
        }

        /// <summary>
        /// A prefix on Damage, so the strength modifier is in the hit before the game processes it.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Hitting(Character __instance, HitData hit) => TameSkills.Hitting(__instance, hit);

        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void Taking(Character __instance, HitData hit) => TameSkills.Taking(__instance, hit);

        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void Took(Character __instance, HitData hit) => TameSkills.Took(__instance, hit);

        // The mother is known while Procreate runs; whether she was pregnant before it is kept
        // for Conceived.
        [HarmonyPrefix, HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
        private static void Breeding(Procreation __instance, out bool __state)
        {
            var zdo = TameSkills.Zdo(__instance);
            // Whether she was already pregnant goes through __state to the postfix, which uses it
            // to detect the transition.
            __state = zdo != null && zdo.GetLong(ZDOVars.s_pregnant, 0L) != 0L;
            TameSkills.Mother = __instance.GetComponent<Character>();
            TameSkills.MotherBreeding = __instance;
            TameSkills.Born = false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
        private static void Bred(Procreation __instance, bool __state) => TameSkills.Conceived(__instance, __state);

        /// <summary>
        /// A finalizer runs even if Procreate throws, so Mother does not linger and pick up
        /// unrelated SetLevel calls.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
        private static void BredDone()
        {
            TameSkills.Mother = null;
            TameSkills.MotherBreeding = null;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
        private static void Growing(Growup __instance) => TameSkills.Baby = __instance.GetComponent<Character>();

        /// <summary>
        /// Also a finalizer, so Baby is cleared however GrowUpdate ends.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
        private static void GrowingDone() => TameSkills.Baby = null;

        // The young one is the character levelled while its mother's Procreate runs; the grown
        // one is the character levelled while the young one's GrowUpdate runs.
        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
        private static void Levelled(Character __instance)
        {
            // The first character other than the mother levelled inside Procreate is taken as the
            // newborn; Born blocks a second.
            if (TameSkills.Mother != null && !TameSkills.Born && __instance != TameSkills.Mother)
            {
                TameSkills.Born = true;
                TameSkills.Birth(__instance);
                TameFamily.WasBorn(TameSkills.Mother, TameSkills.MotherBreeding, __instance);
            }

            if (TameSkills.Baby != null && __instance != TameSkills.Baby)
            {
                var baby = TameSkills.Baby;
                // Cleared before the calls, so a further SetLevel within the same GrowUpdate is
                // not treated as another grown form.
                TameSkills.Baby = null;
                TameSkills.GrewUp(baby, __instance);
                TameFamily.GrewUp(baby, __instance);
            }
        }
    }
}
