/*
 * Turns a supporter legendary's power specs into prefabs and attack settings, then steers those
 * prefabs at run time. Arm is the entry point. For each power the legend names, it builds or
 * borrows a prefab (Bolt, Wave, Quiver, Rain, Slash, Passive), writes it into cloned Attack blocks
 * on the weapon's shared data, and returns a text fragment for what was added. At run time,
 * Harmony patches on Projectile.Setup, Aoe.Setup, Projectile.IsValidTarget and
 * Humanoid.StartAttack recognise the built prefabs by name and fill in position, aim, damage and
 * valid targets from the wielder's weapon. The Drawn and Loosed tables, keyed by the shared data
 * block, carry a bow's draw count between StartAttack and the beam checks, and Describe turns the
 * same specs back into tooltip lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Wires the powers a supporter legendary names onto its weapon: a bolt on the swing,
    /// a shockwave on the secondary attack, its own shafts and beams, a thrown crescent, a
    /// called storm and a passive while held. A legendary that names no power is left as
    /// the game made it.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class LegendPowers
    {
        /// <summary>
        /// Ours tells legend spawns from others by this prefix on the spawned object's prefab name.
        /// </summary>
        private const string Prefix = "MP_Legend_";
        /// <summary>
        /// Tails appended to a prefab name to name each power's prefab; StormTail names the
        /// passive's status effect instead.
        /// </summary>
        private const string BoltTail = "_Bolt";
        private const string WaveTail = "_Wave";
        private const string StormTail = "_Storm";

        /// <summary>
        /// Bolt geometry and look: the bolt starts BoltLift above the wielder's centre and
        /// BoltAhead along the aim, BoltRaise is the skill raised per launch, and BoltSize and
        /// BoltLight scale the cloned particles and lights in Brighten.
        /// </summary>
        private const float BoltLift = 0.25f;
        private const float BoltAhead = 0.9f;
        private const float BoltRay = 0.38f;
        private const float BoltForce = 30f;
        private const float BoltRaise = 0.2f;
        private const float BoltSize = 3.4f;
        private const float BoltLight = 3.2f;

        /// <summary>
        /// WaveArms copies of the first look ring the shockwave at WaveReach of its radius and
        /// WaveLift up; WaveLook is the low end handed to LegendFx.Big when Quake sizes the wave.
        /// </summary>
        private const float WaveForce = 80f;
        private const int WaveArms = 8;
        private const float WaveReach = 0.62f;
        private const float WaveLift = 0.35f;
        private const float WaveLife = 3f;
        private const float WaveLook = 0.5f;

        private const string QuiverTail = "_Shaft";
        private const string BeamTail = "_Beam";
        private const string RainTail = "_Rain";
        private const float BeamStamina = 26f;
        private const float QuiverRay = 0.3f;
        private const float QuiverLife = 6f;
        /// <summary>
        /// QuiverSlow sets the slowest launch speed as a fraction of the full one, written to
        /// m_projectileVelMin wherever a shaft or beam is loaded.
        /// </summary>
        private const float QuiverSlow = 0.55f;

        /// <summary>
        /// Game effect prefab used as the bolt's flash when Flash builds its list.
        /// </summary>
        private const string BoltFlash = "vfx_lightningstaff_fire";

        /// <summary>
        /// The bolt's own flash, made once from the game's and shared by every legend bolt.
        /// </summary>
        private static EffectList _flash;

        /// <summary>
        /// The storm lands StormAhead metres along the eye's facing, drops StormTimes as many
        /// shafts as one rain, and spreads them over a circle StormWide times as wide.
        /// </summary>
        private const float StormAhead = 14f;
        private const int StormTimes = 3;
        private const float StormWide = 1.6f;

        /// <summary>
        /// The crescent mesh, built once by Crescent and shared by every slash cut after it.
        /// </summary>
        private static Mesh _crescent;

        /// <summary>
        /// Effect prefab names for Effects to look up; any name the game lacks is skipped, so a
        /// list can come back short or empty.
        /// </summary>
        private static readonly string[] QuiverHits = { "fx_lightningweapon_hit", "fx_chainlightning_hit" };
        private static readonly string[] BoltSounds = { "sfx_staff_lightning_fire", "sfx_StaffLightning_fire" };
        private static readonly string[] WaveHits = { "fx_lightningweapon_hit", "vfx_HitSparks" };

        /// <summary>
        /// Reads Projectile's private m_owner so Spare can check a target against whoever fired the
        /// shot.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, Character> BoltOwner = SafeAccess.FieldRef<Projectile, Character>("m_owner");

        /// <summary>
        /// Which legend lends its prefab for each power tail when a legend with a Slot above zero
        /// does not build its own; a tail not listed falls back to UlfrinnsFang's prefab.
        /// </summary>
        private static readonly Dictionary<string, string> Donors = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "_Bolt", "MP_Legend_UlfrinnsFang" },
            { "_Wave", "MP_Legend_UlfrinnsFang" },
            { "_Shaft", "MP_Legend_StormcrowsClaw" },
            { "_Beam", "MP_Legend_StormcrowsClaw" },
            { "_Rain", "MP_Legend_StormcrowsClaw" },
            { "_Slash", "MP_Legend_NightgodsEdge" },
            { "_GreatSlash", "MP_Legend_NightgodsEdge" },
        };

        /// <summary>
        /// Tails whose prefab a slotted legend can build per colour recipe; a wave or rain passes
        /// no recipe, so a slotted legend always borrows the donor's.
        /// </summary>
        private static readonly HashSet<string> OwnColour = new HashSet<string>(StringComparer.Ordinal) { "_Bolt", "_Shaft", "_Beam", "_Slash", "_GreatSlash" };

        /// <summary>
        /// Drawn maps a bow's shared data to the legend whose beam it carries. Both tables key on
        /// the SharedData object itself, so every item sharing one block also shares one count.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Legend> Drawn = new Dictionary<ItemDrop.ItemData.SharedData, Legend>();
        /// <summary>
        /// Loosed counts the primary draws of each block in Drawn.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> Loosed = new Dictionary<ItemDrop.ItemData.SharedData, int>();

        /// <summary>
        /// Skin and core colours for Paint and the crescent; EnergyCore's red channel goes past 1
        /// for an over-bright core.
        /// </summary>
        private static readonly Color EnergyRed = new Color(0.4f, 0.02f, 0.14f, 1f);
        private static readonly Color EnergyCore = new Color(1.75f, 0.08f, 0.38f, 1f);
        private static readonly Color NightSkin = new Color(0.055f, 0.004f, 0.075f, 1f);
        private static readonly Color NightCore = new Color(0.1f, 0.014f, 0.2f, 1f);

        /// <summary>
        /// Colour properties that Paint and Energy set wherever a material has them; in Paint only
        /// _EmissionColor takes the core colour.
        /// </summary>
        private static readonly string[] Tints = { "_Color", "_TintColor", "_EmissionColor", "_AddColor" };
        /// <summary>
        /// Shaders Energy tries in order: the first one Shader.Find returns wins, with Standard as
        /// the last resort.
        /// </summary>
        private static readonly string[] Shaders = { "Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended Premultiply", "Sprites/Default", "Unlit/Color" };

        /// <summary>
        /// Status effects made by Passive, keyed by name, so arming the same legend again updates
        /// and reuses one instance instead of registering a second.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> Storms = new Dictionary<string, SE_Stats>(StringComparer.Ordinal);

        /// <summary>
        /// Applies every power the legend names to the weapon's shared data and returns the
        /// description fragments joined, each starting with a comma, such as ", a bolt on every
        /// swing out to 30 m". A power whose prefab cannot be made adds neither its settings nor
        /// its text.
        /// </summary>
        internal static string Arm(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            StringBuilder extra = new StringBuilder();
            // The bolt needs a primary attack to ride on; its prefab goes into m_spawnOnTrigger,
            // so it is spawned at the swing's trigger.
            if (legend.Bolt != null && shared.m_attack != null && Bolt(legend))
            {
                // Cloned so neither field is written onto the game's staff prefab.
                shared.m_attack = shared.m_attack.Clone();
                shared.m_attack.m_spawnOnTrigger = legend.Bolt.Made;
                extra.Append(", a bolt on every swing out to ").Append(Mathf.RoundToInt(legend.Bolt.Range).ToString(CultureInfo.InvariantCulture)).Append(" m");
            }

            // Only the secondary attack's spawn and its stamina cost are changed, both taken from
            // the wave spec.
            if (legend.Wave != null && shared.m_secondaryAttack != null && Wave(legend))
            {
                shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
                shared.m_secondaryAttack.m_spawnOnTrigger = legend.Wave.Made;
                shared.m_secondaryAttack.m_attackStamina = legend.Wave.Stamina;
                extra.Append(", a shockwave of ").Append(Mathf.RoundToInt(legend.Wave.Radius).ToString(CultureInfo.InvariantCulture)).Append(" m on the secondary attack");
            }

            // The clone keeps its own firing sound and muzzle, so the bow still goes off as
            // itself; it just no longer asks for arrows.
            if (legend.Quiver != null && shared.m_attack != null && Quiver(legend, legend.Quiver, QuiverTail))
            {
                shared.m_ammoType = "";
                shared.m_attack = shared.m_attack.Clone();
                shared.m_attack.m_attackProjectile = legend.Quiver.Made;
                shared.m_attack.m_projectileVel = legend.Quiver.Speed;
                // Example: Speed 60 gives a slowest launch of 33 m/s. The zero accuracy values
                // remove spread at both ends of the draw.
                shared.m_attack.m_projectileVelMin = legend.Quiver.Speed * QuiverSlow;
                shared.m_attack.m_projectileAccuracy = 0f;
                shared.m_attack.m_projectileAccuracyMin = 0f;
                shared.m_attack.m_useCharacterFacingYAim = true;
                extra.Append(", drawing no arrow and loosing its own bolt at ").Append(Mathf.RoundToInt(legend.Quiver.Speed).ToString(CultureInfo.InvariantCulture)).Append(" m a second");
            }

            // The rain drops copies of the quiver's shaft, so it is armed only when a quiver is
            // named; Rain also refuses when that shaft failed to build.
            if (legend.Rain != null && legend.Quiver != null && Rain(legend))
            {
                extra.Append(", and ").Append(legend.Rain.Shafts.ToString(CultureInfo.InvariantCulture)).Append(" shafts out of the sky on ").Append(Mathf.RoundToInt(legend.Rain.Chance * 100f).ToString(CultureInfo.InvariantCulture)).Append(" hits in a hundred");
            }

            // The form's great slash is built first, and its result is neither checked nor
            // described; LegendForms.Setup below handles the form itself.
            if (legend.Form != null && legend.Form.Slash != null)
            {
                Slash(legend, legend.Form.Slash, "_GreatSlash");
            }

            if (legend.Slash != null && Slash(legend, legend.Slash, "_Slash"))
            {
                // The slash text names a fixed every-fifth swing rather than a value from the
                // spec.
                extra.Append(", and every ").Append("5").Append("th swing throws a crescent");
            }

            if (legend.Form != null && LegendForms.Setup(legend, shared))
            {
                extra.Append(", and it changes shape at a touch");
            }

            // The beam is a second quiver prefab. Registering the weapon in Drawn lets
            // CountTheDraw swap between shaft and beam on each draw.
            if (legend.Beam != null && shared.m_attack != null && Quiver(legend, legend.Beam, BeamTail))
            {
                // The count is kept beside the shared block it counts.
                Drawn[shared] = legend;
                // Re-arming resets the count, so the beam cycle starts over from the first draw.
                Loosed[shared] = 0;
                extra.Append(", and every ").Append(legend.BeamEvery.ToString(CultureInfo.InvariantCulture)).Append("th draw looses a beam instead of the bolt");
            }

            if (legend.Throw != null && LegendThrow.Arm(shared, legend))
            {
                extra.Append(", a throw that pierces out to ").Append(Mathf.RoundToInt(legend.Throw.Range).ToString(CultureInfo.InvariantCulture)).Append(" m and flies back to the hand");
            }

            // The passive is worn as the weapon's equip status effect. OneSpeed only reads the
            // spec and tier, and may clear a negative movement modifier first.
            if (legend.Passive != null && Passive(legend))
            {
                OneSpeed(shared, legend);
                shared.m_equipStatusEffect = legend.Passive.Made;
                extra.Append(", and ").Append(legend.Passive.Made.name).Append(" while held");
            }

            // Casts and the bar add only description text here; underscores in a trigger read as
            // spaces, so on_kill becomes "on kill".
            foreach (LegendCast cast in legend.Casts)
            {
                extra.Append(", ").Append(cast.Prefab).Append(" on ").Append(cast.Trigger.Replace('_', ' '));
            }

            if (legend.Bar != null)
            {
                extra.Append(", a bar of ").Append(legend.Bar.Full.ToString(CultureInfo.InvariantCulture)).Append(" filled by ").Append(legend.Bar.Fill);
            }

            // LegendEnergy's fragment is appended last, whatever came before it.
            extra.Append(LegendEnergy.Arm(shared, legend));

            return extra.ToString();
        }

        /// <summary>
        /// Let go of a weapon's draw count, for a caller that rebuilds weapons by hand.
        /// </summary>
        internal static void Forget(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
            {
                return;
            }

            // Removing an absent key does nothing, so a weapon that never had a beam can be passed
            // too.
            Drawn.Remove(shared);
            Loosed.Remove(shared);
        }

        /// <summary>
        /// Shorthand for powers without a colour recipe: with an empty recipe only the slot test
        /// and the donor lookup apply.
        /// </summary>
        private static bool Borrowed(Legend legend, string tail, out string name)
        {
            return Borrowed(legend, tail, "", out name);
        }

        /// <summary>
        /// The prefab name a power is built or borrowed under. True when the legend borrows
        /// a donor's prefab rather than building its own.
        /// </summary>
        private static bool Borrowed(Legend legend, string tail, string recipe, out string name)
        {
            // A legend without a slot builds its own prefab under its own name plus the tail, and
            // false tells the caller to build it if missing.
            if (legend.Slot <= 0)
            {
                name = legend.Prefab + tail;
                return false;
            }

            // A slotted legend gets its own prefab only for a colourable tail with a recipe. The
            // recipe's mark goes into the name, so two looks never share one prefab; it is built
            // when VaultShots has room, or reused when that name already exists.
            if (!string.IsNullOrEmpty(recipe) && OwnColour.Contains(tail))
            {
                name = legend.Prefab + tail + "_" + VaultShots.Mark(recipe);
                if (VaultShots.Room || PrefabManager.Instance.GetPrefab(name) != null)
                {
                    return false;
                }
            }

            // Otherwise the donor's prefab is borrowed; tail "_Beam" gives
            // "MP_Legend_StormcrowsClaw_Beam". Callers treat true as "do not build": when that
            // name is not registered, the power is skipped.
            name = (Donors.TryGetValue(tail, out string donor) ? donor : "MP_Legend_UlfrinnsFang") + tail;
            return true;
        }

        /// <summary>
        /// A legendary with no colour of its own for a power takes its legend's tone.
        /// </summary>
        internal static Color OwnTone(Legend legend, Color given)
        {
            // An explicit colour (alpha above zero) always wins; a null legend or an unslotted one
            // keeps the given value, even when it is clear.
            if (given.a > 0f || legend == null || legend.Slot <= 0)
            {
                return given;
            }

            // The tone's own alpha is replaced by 1, so a slotted legend always comes back with a
            // visible colour.
            Color tone = SupporterLegendaries.ToneOf(legend);
            return new Color(tone.r, tone.g, tone.b, 1f);
        }

        /// <summary>
        /// Slotted legends' prefabs go to VaultShots; all others are registered with Jotunn's
        /// PrefabManager as custom prefabs with reference fixing off.
        /// </summary>
        private static void Keep(Legend legend, GameObject made)
        {
            if (legend.Slot > 0)
            {
                VaultShots.Keep(made);
                return;
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        }

        /// <summary>
        /// The game's own staff bolt cloned to the spec's size and reach. Returns false when
        /// the spell cannot be turned into a prefab, so the swing just goes without it.
        /// </summary>
        private static bool Bolt(Legend legend)
        {
            LegendBolt spec = legend.Bolt;
            Color tint = OwnTone(legend, spec.Tint);
            // A slotted legend keys its bolt by every value that changes its look, so Borrowed can
            // name a distinct prefab per recipe; an unslotted one passes an empty recipe.
            string look = legend.Slot > 0 ? VaultShots.Recipe(BoltTail, spec.Source, spec.Radius, spec.Range, spec.Speed, tint, spec.Glow) : "";
            bool fresh = Borrowed(legend, BoltTail, look, out string prefab);
            // An existing prefab of that name is reused as it is. Only when none exists is one
            // cloned and configured below, so these settings run once per name.
            GameObject made = PrefabManager.Instance.GetPrefab(prefab);
            // A borrowed prefab that is not registered has nothing to build from under the donor's
            // name, so the swing goes without a bolt.
            if (made == null && fresh)
            {
                return false;
            }

            if (made == null)
            {
                GameObject parent = PrefabManager.Instance.GetPrefab(spec.Source);
                // The source must carry a Projectile, because every setting below is written to
                // it.
                if (parent == null || parent.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + spec.Source + " to make " + legend.Prefab + "'s bolt from, so it swings without one. Everything else is unaffected.");
                    return false;
                }

                made = PrefabManager.Instance.CreateClonedPrefab(prefab, parent);
                if (made == null)
                {
                    return false;
                }

                Projectile projectile = made.GetComponent<Projectile>();

                // The damage is written at launch from the wielder's own weapon.
                projectile.m_damage = default;
                projectile.m_aoe = spec.Radius;
                projectile.m_aoeSkipWearNTear = true;
                projectile.m_hitMidFlight = false;
                projectile.m_gravity = 0f;
                projectile.m_drag = 0f;
                // Life is the time needed to cover the range: Range 30 at Speed 60 gives 0.5 s.
                // Launch writes the same value again for each shot.
                projectile.m_ttl = spec.Range / spec.Speed;
                projectile.m_rayRadius = BoltRay;
                projectile.m_hitOwner = false;
                projectile.m_hitFriendly = false;
                projectile.m_noDamageFriendly = true;
                projectile.m_dodgeable = true;
                projectile.m_blockable = true;
                projectile.m_attackForce = BoltForce;
                projectile.m_doOwnerRaytest = true;
                projectile.m_statusEffect = "";
                projectile.m_bounce = false;

                // Everything the source would spawn or leave behind on impact is cleared, so the
                // bolt ends in its own area hit only.
                projectile.m_spawnOnHit = null;
                projectile.m_randomSpawnOnHit = new List<GameObject>();
                projectile.m_spawnOnTtl = false;
                projectile.m_respawnItemOnHit = false;
                projectile.m_stayAfterHitStatic = false;
                projectile.m_stayAfterHitDynamic = false;

                // This runs only on the build path, so the scaling is applied once per prefab
                // rather than on every arm.
                Brighten(made);
                // A clear tint leaves the source's own colours.
                if (tint.a > 0f)
                {
                    LegendKit.Paint(made, tint, spec.Glow, 0f);
                }

                Keep(legend, made);
            }

            // Made is what Arm writes into the attack and what Launch checks before steering a
            // shot.
            spec.Made = made;
            return true;
        }

        /// <summary>
        /// Enlarges the cloned effects in place, inactive children included: each particle system's
        /// start size is multiplied by 3.4, and each light's range by 3.2 and intensity by 1.4.
        /// </summary>
        private static void Brighten(GameObject made)
        {
            foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                main.startSizeMultiplier *= BoltSize;
            }

            foreach (Light light in made.GetComponentsInChildren<Light>(true))
            {
                light.range = light.range * BoltLight;
                light.intensity = light.intensity * 1.4f;
            }
        }

        /// <summary>
        /// Builds the shockwave as an Aoe clone. Unlike Bolt it passes no recipe, so a slotted
        /// legend always borrows the donor's wave, and a built wave is registered with
        /// PrefabManager directly rather than through Keep.
        /// </summary>
        private static bool Wave(Legend legend)
        {
            LegendWave spec = legend.Wave;
            bool fresh = Borrowed(legend, WaveTail, out string prefab);
            GameObject made = PrefabManager.Instance.GetPrefab(prefab);
            if (made == null && fresh)
            {
                return false;
            }

            if (made == null)
            {
                GameObject parent = PrefabManager.Instance.GetPrefab(spec.Source);
                if (parent == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + spec.Source + " to make " + legend.Prefab + "'s shockwave from, so its secondary attack stays as the game made it. Everything else is unaffected.");
                    return false;
                }

                made = PrefabManager.Instance.CreateClonedPrefab(prefab, parent);
                if (made == null)
                {
                    return false;
                }

                // A source without an Aoe gets one added, so any prefab can carry the wave.
                Aoe aoe = made.GetComponent<Aoe>() ?? made.AddComponent<Aoe>();
                aoe.m_name = prefab;
                aoe.m_useAttackSettings = false;
                // Damage is left empty here; Quake writes the wielder's share each time the wave
                // is set up.
                aoe.m_damage = default;
                aoe.m_damagePerLevel = default;
                aoe.m_radius = spec.Radius;
                aoe.m_ttl = WaveLife;
                aoe.m_hitInterval = 0f;
                aoe.m_hitOwner = false;
                aoe.m_hitSame = false;
                aoe.m_hitFriendly = false;
                aoe.m_hitEnemy = true;
                aoe.m_hitCharacters = true;
                aoe.m_hitProps = false;
                aoe.m_hitTerrain = false;
                aoe.m_useTriggers = false;
                aoe.m_attackForce = WaveForce;
                aoe.m_dodgeable = true;
                aoe.m_blockable = true;
                aoe.m_canRaiseSkill = false;
                aoe.m_statusEffect = "";
                // The hit effects are whichever of WaveHits the game has; a missing name is
                // dropped.
                aoe.m_hitEffects = Effects(WaveHits);

                // The looks are hung before the prefab is registered.
                Dress(made, spec);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            }

            spec.Made = made;
            return true;
        }

        /// <summary>
        /// Hangs copies of the spec's look prefabs under the wave. A missing look is logged and
        /// skipped, and the total number of pieces is logged at the end.
        /// </summary>
        private static void Dress(GameObject made, LegendWave wave)
        {
            int pieces = 0;

            for (int i = 0; i < wave.Looks.Length; i++)
            {
                GameObject donor = PrefabManager.Instance.GetPrefab(wave.Looks[i]);
                if (donor == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + wave.Looks[i] + " to build the shockwave's look from, so it goes without that piece. Everything else is unaffected.");
                    continue;
                }

                // The first look is laid out as arms around the spell's centre; every other
                // look is one piece in the middle.
                int count = i == 0 ? WaveArms : 1;
                for (int arm = 0; arm < count; arm++)
                {
                    GameObject part = Object.Instantiate(donor, made.transform);
                    part.name = wave.Looks[i] + "_" + arm;
                    // With 8 arms the angles run 0, 45, and so on up to 315 degrees. Each arm
                    // faces outward and sits Radius × 0.62 from the centre (3.1 m for a 5 m wave)
                    // and 0.35 m up.
                    float angle = 360f * arm / count;
                    part.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
                    part.transform.localPosition = count == 1 ? Vector3.up * WaveLift : Quaternion.Euler(0f, angle, 0f) * Vector3.forward * (wave.Radius * WaveReach) + Vector3.up * WaveLift;
                    // Every piece is scaled evenly by the spec's Spread.
                    part.transform.localScale = Vector3.one * wave.Spread;

                    foreach (ParticleSystem system in part.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule main = system.main;
                        // Looping is turned off so each piece plays once instead of repeating for
                        // the wave's life.
                        main.loop = false;
                    }

                    pieces++;
                }
            }

            Plugin.Detail("Supporter legendaries: the shockwave wears " + pieces + " piece(s) of its own.");
        }

        /// <summary>
        /// The current weapon's damage, scaled by the rain's Spread when that is positive; with no
        /// player or weapon it starts from all-zero damage.
        /// </summary>
        private static HitData.DamageTypes Bite(Player player, Legend legend)
        {
            ItemDrop.ItemData item = player == null ? null : player.GetCurrentWeapon();
            HitData.DamageTypes bite = item != null ? item.GetDamage() : default;
            if (legend.Rain != null && legend.Rain.Spread > 0f)
            {
                bite.Modify(legend.Rain.Spread);
            }

            return bite;
        }

        /// <summary>
        /// Points the shared primary attack at either the beam or the plain shaft, with that
        /// projectile's speed and slowest speed. A missing or unbuilt quiver leaves the attack as
        /// it was, so a beam that failed to build never replaces the shaft.
        /// </summary>
        private static void Load(ItemDrop.ItemData.SharedData shared, Legend legend, bool beam)
        {
            LegendQuiver quiver = beam ? legend.Beam : legend.Quiver;
            if (quiver == null || quiver.Made == null || shared.m_attack == null)
            {
                return;
            }

            shared.m_attack.m_attackProjectile = quiver.Made;
            shared.m_attack.m_projectileVel = quiver.Speed;
            shared.m_attack.m_projectileVelMin = quiver.Speed * QuiverSlow;
        }

        /// <summary>
        /// Runs after every StartAttack, but counts only a started primary attack from a weapon
        /// registered in Drawn.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void CountTheDraw(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            if (!__result || secondaryAttack || Drawn.Count == 0 || __instance == null)
            {
                return;
            }

            ItemDrop.ItemData item = __instance.GetCurrentWeapon();
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null || !Drawn.TryGetValue(shared, out Legend legend))
            {
                return;
            }

            // The rain's bite is taken once here, at the draw, and read by every shaft it drops.
            if (legend.Rain != null)
            {
                HitData.DamageTypes bite = item.GetDamage();
                if (legend.Rain.Spread > 0f)
                {
                    bite.Modify(legend.Rain.Spread);
                }
                // Stored in LegendRainfall's static Bite, so the latest draw's value is the one
                // later shafts read.
                LegendRainfall.Bite = bite;
            }

            // An absent key reads as 0, so the first draw counts as 1.
            Loosed.TryGetValue(shared, out int drawn);
            drawn += 1;
            Loosed[shared] = drawn;

            // The beam falls on a draw whose count leaves remainder every-1: with BeamEvery 4,
            // draws 3, 7 and 11 are beams. BeamEvery 0 or 1 is raised to 2, making draws 1, 3 and
            // 5 beams. The beam also waits on LegendWaking's gate 3, and a gated draw still
            // counts.
            int every = Mathf.Max(2, legend.BeamEvery);
            bool beam = drawn % every == every - 1 && LegendWaking.Opens(item, 3);
            // Loaded on every draw, so a non-beam draw puts the plain shaft back after a beam.
            Load(shared, legend, beam);

            if (!beam)
            {
                return;
            }

            // Only the local player is told, with a per-legend line when the English table has one
            // and the shared line otherwise.
            Player player = __instance as Player;
            if (player != null && player == Player.m_localPlayer)
            {
                string key = "legend_" + legend.Id + "_beam_ready";
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(Loc.Has("English", key) ? key : "legend_beam_ready"));
            }
        }

        /// <summary>
        /// Whether the shaft about to be drawn is the beam, on the same every-Nth count
        /// CountTheDraw keeps.
        /// </summary>
        internal static bool BeamNext(ItemDrop.ItemData.SharedData shared)
        {
            // False for any weapon not armed with a beam.
            if (shared == null || !Drawn.TryGetValue(shared, out Legend legend) || legend == null || legend.Beam == null)
            {
                return false;
            }

            // The waking gate is checked only when the local player holds this very weapon; for
            // any other holder the count alone decides.
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player != null ? player.GetCurrentWeapon() : null;
            if (item != null && item.m_shared == shared && !LegendWaking.Opens(item, 3))
            {
                return false;
            }

            // Reads the count without adding one, so it answers for the draw CountTheDraw last
            // counted. With BeamEvery 4, after the third draw 3 % 4 == 3, so the answer stays true
            // until the fourth draw.
            Loosed.TryGetValue(shared, out int drawn);
            int every = Mathf.Max(2, legend.BeamEvery);
            return drawn % every == every - 1;
        }

        /// <summary>
        /// The legend registered in Drawn for this shared block, or null. Only weapons armed with a
        /// beam are registered, so others get null even when they have a rain.
        /// </summary>
        internal static Legend StormOf(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null || Drawn.Count == 0)
            {
                return null;
            }

            return Drawn.TryGetValue(shared, out Legend legend) ? legend : null;
        }

        /// <summary>
        /// Calls several times a rain's shafts out of the sky a little ahead of the player,
        /// over a wider circle.
        /// </summary>
        internal static bool CallTheStorm(Player player, Legend legend)
        {
            if (player == null || legend == null || legend.Rain == null || legend.Rain.Made == null)
            {
                return false;
            }

            // Falls back to the body's transform when the player has no eye. The eye's facing
            // includes pitch, so looking up or down also moves the point in height.
            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            Vector3 at = player.transform.position + eye.forward * StormAhead;

            // On the ground beneath that point rather than under it.
            if (ZoneSystem.instance != null)
            {
                // This only ever raises the point: one below the ground is lifted to it, and one
                // above the ground stays in the air.
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
            }

            // Example: 4 shafts over a 5 m rain call 12 shafts over 8 m.
            int many = legend.Rain.Shafts * StormTimes;
            if (!Rainfall(player, legend, at, many, legend.Rain.Radius * StormWide))
            {
                return false;
            }

            // LegendRainfall.Planned is read after Call, for the log only.
            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " called the storm at " + at.ToString("F0") + ", " + LegendRainfall.Planned + " shaft(s) of " + many + " over " + Mathf.RoundToInt(legend.Rain.Radius * StormWide) + " m at Legendary effects " + LegendFx.Level + ".");
            return true;
        }

        /// <summary>
        /// Strips the network pieces off a look hung on another prefab, so it follows its
        /// parent rather than being synced on its own.
        /// </summary>
        internal static void Unsynced(GameObject part)
        {
            // The components are removed immediately, so they are gone before the caller goes on
            // building the prefab; the sync pieces go before their views.
            foreach (ZSyncTransform sync in part.GetComponentsInChildren<ZSyncTransform>(true))
            {
                Object.DestroyImmediate(sync);
            }

            foreach (ZNetView view in part.GetComponentsInChildren<ZNetView>(true))
            {
                Object.DestroyImmediate(view);
            }
        }

        /// <summary>
        /// Spawns one storm object at the point and hands it the shaft count, spread, damage and
        /// size. Returns false when the rain is not built, the spawn fails, or the spawn has no
        /// LegendRainfall.
        /// </summary>
        internal static bool Rainfall(Player player, Legend legend, Vector3 at, int many, float wide)
        {
            if (legend == null || legend.Rain == null || legend.Rain.Made == null)
            {
                return false;
            }

            // ZNetView.m_forceDisableInit is set while instantiating, so the storm's network view
            // does not set itself up as a networked object. The finally block restores the earlier
            // value even if something throws.
            bool wasDisabled = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                // The rain prefab is kept inactive, so the instance starts inactive and is
                // switched on only after Call has its settings.
                GameObject storm = Object.Instantiate(legend.Rain.Made, at, Quaternion.identity);
                if (storm == null)
                {
                    return false;
                }

                LegendRainfall rainfall = storm.GetComponent<LegendRainfall>();
                if (rainfall == null)
                {
                    Object.Destroy(storm);
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " called the storm but the rainfall carried no LegendRainfall, so nothing fell.");
                    return false;
                }

                ItemDrop.ItemData item = player == null ? null : player.GetCurrentWeapon();
                int asked = Mathf.Max(1, many);
                // LegendFx.Many is handed the asked count and that count plus a quarter (at least
                // one more); the result is held to at least 1, as is the asked count.
                int falling = Mathf.Max(1, LegendFx.Many(asked, asked + Mathf.Max(1, asked / 4)));

                // Fewer shafts each bite harder, so the storm deals the same in all.
                HitData.DamageTypes bite = Bite(player, legend);
                // Example: with 12 shafts asked and 8 falling, each bite is scaled by 1.5, so the
                // storm's total matches that of 12 shafts.
                if (falling != asked)
                {
                    bite.Modify((float)asked / falling);
                }

                // A reference comparison: the item's own legend must be this very legend object.
                // Only then is the item passed on and the size kept at 1 instead of
                // LegendGrowth.Loud's value.
                bool own = item != null && (object)SupporterLegendaries.Of(item) == legend;
                float size = (own ? 1f : LegendGrowth.Loud(item)) * LegendFx.Big(0.9f, 1.1f);
                rainfall.Call(falling, wide, player, bite, size, own ? item : null);
                if (!storm.activeSelf)
                {
                    storm.SetActive(true);
                }

                return true;
            }
            finally
            {
                ZNetView.m_forceDisableInit = wasDisabled;
            }
        }

        /// <summary>
        /// Log text for a prefab's looks: each renderer's type, name, mesh and world scale
        /// separated by commas, then the particle system count. It reads "no renderer" when there
        /// are none.
        /// </summary>
        private static string Describe(GameObject thing)
        {
            if (thing == null)
            {
                return "nothing";
            }

            StringBuilder text = new StringBuilder();
            Renderer[] renderers = thing.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (text.Length > 0)
                {
                    text.Append(", ");
                }
                text.Append(renderers[i].GetType().Name).Append(' ').Append(renderers[i].name);
                MeshFilter filter = renderers[i].GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    text.Append(" mesh ").Append(filter.sharedMesh.name);
                }
                text.Append(" scale ").Append(renderers[i].transform.lossyScale.ToString("F2"));
            }

            int systems = thing.GetComponentsInChildren<ParticleSystem>(true).Length;
            if (text.Length == 0)
            {
                text.Append("no renderer");
            }
            text.Append("; ").Append(systems).Append(" particle system(s)");

            return text.ToString();
        }

        /// <summary>
        /// A bow's own shaft or beam, cloned from a game projectile with its trails hung on
        /// it and stained in the legend's colour.
        /// </summary>
        private static bool Quiver(Legend legend, LegendQuiver quiver, string tail)
        {
            Color tint = OwnTone(legend, quiver.Tint);
            // An unslotted legend with no tint of its own takes LegendEnergy's tone; a slotted
            // legend has already had its tone filled in by OwnTone.
            if (tint.a <= 0f && legend.Slot <= 0)
            {
                Color tone = LegendEnergy.Tone(legend);
                tint = new Color(tone.r, tone.g, tone.b, 1f);
            }

            // The recipe covers every value that changes the shaft's look, so each look gets its
            // own prefab name.
            string look = legend.Slot > 0 ? VaultShots.Recipe(tail, quiver.Source, quiver.Radius, quiver.Drop, quiver.Trails, quiver.Long, quiver.Thin, tint, quiver.Body, quiver.Glow) : "";
            bool fresh = Borrowed(legend, tail, look, out string prefab);
            GameObject made = PrefabManager.Instance.GetPrefab(prefab);
            if (made == null && fresh)
            {
                return false;
            }

            if (made == null)
            {
                GameObject parent = PrefabManager.Instance.GetPrefab(quiver.Source);
                if (parent == null || parent.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + quiver.Source + " to make " + legend.Prefab + "'s bolt from, so it still wants arrows. Everything else is unaffected.");
                    return false;
                }

                made = PrefabManager.Instance.CreateClonedPrefab(prefab, parent);
                if (made == null)
                {
                    return false;
                }

                Projectile projectile = made.GetComponent<Projectile>();
                projectile.m_damage = default;
                projectile.m_aoe = quiver.Radius;
                projectile.m_aoeSkipWearNTear = true;
                // Unlike the bolt, the shaft falls by the spec's Drop and hits mid-flight, and its
                // life is a fixed QuiverLife rather than range over speed.
                projectile.m_hitMidFlight = true;
                projectile.m_gravity = quiver.Drop;
                projectile.m_drag = 0f;
                projectile.m_rayRadius = QuiverRay;
                projectile.m_hitOwner = false;
                projectile.m_ttl = QuiverLife;
                projectile.m_canHitWater = false;
                projectile.m_respawnItemOnHit = false;
                projectile.m_spawnOnHit = null;
                projectile.m_hitEffects = Effects(QuiverHits);

                int pieces = 0;
                for (int i = 0; i < quiver.Trails.Length; i++)
                {
                    GameObject donor = PrefabManager.Instance.GetPrefab(quiver.Trails[i]);
                    if (donor == null)
                    {
                        Plugin.Log.LogWarning("Supporter legendaries: the game has no " + quiver.Trails[i] + " to hang on " + legend.Prefab + "'s bolt, so it flies without that piece.");
                        continue;
                    }

                    // Trails are copied in at the tip with their network pieces stripped, so they
                    // ride on the shaft rather than being synced apart from it.
                    GameObject trail = Object.Instantiate(donor, made.transform);
                    Unsynced(trail);
                    trail.name = quiver.Trails[i] + "_trail";
                    trail.transform.localPosition = Vector3.zero;
                    trail.transform.localRotation = Quaternion.identity;
                    pieces++;
                }

                Stain(made, quiver, tint);

                // A long shaft is its source mesh drawn out behind the tip into a beam.
                if (quiver.Long > 0f)
                {
                    MeshRenderer mesh = made.GetComponentInChildren<MeshRenderer>(true);
                    if (mesh != null)
                    {
                        // Only the first MeshRenderer found is stretched: Long along z, Thin
                        // across. It is moved back by half its length so a mesh centred on its
                        // pivot ends at the tip; Long 4 puts the mesh centre 2 m behind it.
                        mesh.transform.localScale = new Vector3(quiver.Thin, quiver.Thin, quiver.Long);
                        mesh.transform.localPosition = new Vector3(0f, 0f, -quiver.Long * 0.5f);
                        mesh.transform.localRotation = Quaternion.identity;
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Supporter legendaries: " + prefab + " has no mesh to draw out into a beam, so it flies as its source shape.");
                    }
                }

                Keep(legend, made);
                Plugin.Detail("Supporter legendaries: " + prefab + " flies with " + pieces + " piece(s) of its own.");
                // The log describes the source prefab, not the clone.
                Plugin.Detail("Supporter legendaries: " + prefab + " is built on " + quiver.Source + ", which looks like " + Describe(parent) + ".");
            }

            quiver.Made = made;
            return true;
        }

        /// <summary>
        /// Paints the whole shaft in the tint. A Body colour with alpha above zero then dyes solid
        /// meshes only, skipping particle and trail renderers, on their shared materials, so every
        /// renderer using one of those materials changes with it.
        /// </summary>
        private static void Stain(GameObject made, LegendQuiver quiver, Color tint)
        {
            if (made == null || tint.a <= 0f)
            {
                return;
            }

            LegendKit.Paint(made, tint, quiver.Glow, 0f);
            if (quiver.Body.a <= 0f)
            {
                return;
            }

            int dyed = 0;
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material != null)
                    {
                        LegendKit.Tint(material, quiver.Body, 1f);
                        dyed++;
                    }
                }
            }

            Plugin.Detail("Supporter legendaries: " + made.name + " is stained, " + dyed + " solid material(s) dyed to its body colour.");
        }

        /// <summary>
        /// Preset pairs for Paint: a red skin with a bright red core, or a night skin with a night
        /// core.
        /// </summary>
        private static void Redden(Renderer what)
        {
            Paint(what, EnergyRed, EnergyCore);
        }

        private static void Darken(Renderer what)
        {
            Paint(what, NightSkin, NightCore);
        }

        /// <summary>
        /// Writes the skin colour to each tint property a material has and the core colour to
        /// _EmissionColor. Reading Renderer.materials gives the renderer its own copies, and the
        /// array is assigned back at the end so the changes stay on it.
        /// </summary>
        private static void Paint(Renderer what, Color skin, Color core)
        {
            if (what == null)
            {
                return;
            }
            Material[] materials = what.materials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null)
                {
                    continue;
                }
                for (int p = 0; p < Tints.Length; p++)
                {
                    if (material.HasProperty(Tints[p]))
                    {
                        material.SetColor(Tints[p], Tints[p] == "_EmissionColor" ? core : skin);
                    }
                }
            }
            what.materials = materials;
        }

        /// <summary>
        /// A glowing material in one colour, on the first of the listed shaders this install
        /// has. The shader that was found is returned with it.
        /// </summary>
        private static Material Energy(Color tone, out string used)
        {
            Shader shader = null;
            used = "nothing";
            for (int i = 0; i < Shaders.Length && shader == null; i++)
            {
                shader = Shader.Find(Shaders[i]);
                if (shader != null)
                {
                    used = Shaders[i];
                }
            }

            if (shader == null)
            {
                shader = Shader.Find("Standard");
                used = "Standard";
            }

            // Every listed tint property the shader has is set to the one tone, and the emission
            // keyword is switched on for shaders that read it.
            Material material = new Material(shader);
            material.name = "MP_LegendEnergy";
            for (int i = 0; i < Tints.Length; i++)
            {
                if (material.HasProperty(Tints[i]))
                {
                    material.SetColor(Tints[i], tone);
                }
            }
            material.EnableKeyword("_EMISSION");
            material.renderQueue = 3100;
            return material;
        }

        /// <summary>
        /// Adds a crescent child under the parent. The 90-degree turn about x lays the mesh's plane
        /// flat in the parent's horizontal plane, with the middle of the arc toward the parent's
        /// forward; scale is 1.7 times grow on all axes.
        /// </summary>
        private static void Cut(Transform under, string called, float grow, Material skin)
        {
            GameObject cut = new GameObject(called);
            cut.transform.SetParent(under, false);
            cut.transform.localPosition = Vector3.zero;
            cut.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            cut.transform.localScale = new Vector3(1.7f * grow, 1.7f * grow, 1.7f * grow);
            cut.AddComponent<MeshFilter>().sharedMesh = Crescent();
            MeshRenderer renderer = cut.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = skin;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// A flat, double-sided crescent, thickest in the middle, made once and shared.
        /// </summary>
        private static Mesh Crescent()
        {
            if (_crescent != null)
            {
                return _crescent;
            }

            // 27 stations along the arc, each with an outer and an inner vertex: 54 in all, with
            // the outer at index 2i and the inner at 2i+1.
            Vector3[] vertices = new Vector3[54];
            Vector2[] uv = new Vector2[vertices.Length];
            for (int i = 0; i <= 26; i++)
            {
                float along = i / 26f;
                // The arc spans 2.35 radians centred on +y, from about −1.175 to +1.175.
                float angle = (along - 0.5f) * 2.35f;
                // Swell peaks at 1 in the middle, and the 0.04 to 0.96 window keeps it above zero
                // at the ends. The inner radius is 0.66 in the middle and about 0.96 at the tips,
                // so the band is 0.34 thick in the middle and about 0.04 at the ends.
                float swell = Mathf.Sin(Mathf.PI * Mathf.Clamp01(0.04f + along * 0.92f));
                float inner = 0.66f + (1f - 0.66f) * (1f - swell);
                vertices[i * 2] = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f);
                vertices[i * 2 + 1] = new Vector3(Mathf.Sin(angle) * inner, Mathf.Cos(angle) * inner, 0f);
                // u runs along the arc; v is 1 on the outer edge and 0 on the inner.
                uv[i * 2] = new Vector2(along, 1f);
                uv[i * 2 + 1] = new Vector2(along, 0f);
            }

            // 26 quads, each drawn as two triangles in both windings: 26 × 4 × 3 = 312 indices, so
            // the flat strip shows from both sides.
            int[] triangles = new int[312];
            int next = 0;
            for (int i = 0; i < 26; i++)
            {
                int outer = i * 2;
                int inner = i * 2 + 1;
                int outerNext = (i + 1) * 2;
                int innerNext = (i + 1) * 2 + 1;
                triangles[next++] = outer;
                triangles[next++] = outerNext;
                triangles[next++] = inner;
                triangles[next++] = inner;
                triangles[next++] = outerNext;
                triangles[next++] = innerNext;
                triangles[next++] = outer;
                triangles[next++] = inner;
                triangles[next++] = outerNext;
                triangles[next++] = inner;
                triangles[next++] = innerNext;
                triangles[next++] = outerNext;
            }

            Mesh mesh = new Mesh { name = "MP_LegendCrescent", vertices = vertices, uv = uv, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _crescent = mesh;
            return mesh;
        }

        /// <summary>
        /// A thrown crescent: a game projectile with its own looks destroyed and a dark scar
        /// and a glowing core cut in their place.
        /// </summary>
        internal static bool Slash(Legend legend, LegendSlash slash, string tail)
        {
            // The crescent has no spec tint: only a slotted legend's tone colours it, and
            // otherwise the fixed core colour is used.
            Color tint = OwnTone(legend, Color.clear);
            string look = legend.Slot > 0 ? VaultShots.Recipe(tail, slash.Source, slash.Radius, slash.Life, slash.Trails, slash.Boom, slash.Fracture, slash.Arm, slash.Odds, tint) : "";
            bool fresh = Borrowed(legend, tail, look, out string prefab);
            GameObject made = PrefabManager.Instance.GetPrefab(prefab);
            if (made == null && fresh)
            {
                return false;
            }

            if (made == null)
            {
                GameObject parent = PrefabManager.Instance.GetPrefab(slash.Source);
                if (parent == null || parent.GetComponent<Projectile>() == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + slash.Source + " to cut " + legend.Prefab + "'s crescent from, so it throws nothing.");
                    return false;
                }

                made = PrefabManager.Instance.CreateClonedPrefab(prefab, parent);
                if (made == null)
                {
                    return false;
                }

                Projectile projectile = made.GetComponent<Projectile>();
                projectile.m_damage = default;
                projectile.m_aoe = slash.Radius;
                projectile.m_aoeSkipWearNTear = false;
                projectile.m_hitMidFlight = true;
                projectile.m_gravity = 0f;
                projectile.m_drag = 0f;
                projectile.m_rayRadius = 0.35f;

                // LegendReach carries the slash's arm, blast radius and odds on the prefab itself.
                LegendReach reach = made.AddComponent<LegendReach>();
                reach.Arm = slash.Arm;
                reach.Blast = slash.Radius;
                reach.Chance = slash.Odds;

                projectile.m_hitOwner = false;
                projectile.m_ttl = slash.Life;
                projectile.m_canHitWater = false;
                projectile.m_respawnItemOnHit = false;
                // A fracturing crescent keeps the source's own spawn-on-hit and spawns it on every
                // hit; any other crescent loses every spawn. Either way no item is spawned.
                projectile.m_spawnOnHit = slash.Fracture ? projectile.m_spawnOnHit : null;
                projectile.m_hitEffects = Effects(slash.Boom.Length != 0 ? slash.Boom : QuiverHits);
                // Water-hit and spawn effects start empty, so only m_hitEffects shows.
                projectile.m_hitWaterEffects = new EffectList();
                projectile.m_spawnOnHitEffects = new EffectList();
                if (!slash.Fracture)
                {
                    projectile.m_spawnOnHit = null;
                    projectile.m_spawnItem = null;
                    projectile.m_randomSpawnOnHit.Clear();
                }
                else
                {
                    projectile.m_spawnItem = null;
                    projectile.m_spawnOnHitChance = 1f;
                }

                // The source's looks are destroyed with their whole objects before anything is
                // added, so the crescents, trails and light added below are not caught by these
                // loops.
                foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null)
                    {
                        Object.DestroyImmediate(renderer.gameObject);
                    }
                }

                foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (system != null)
                    {
                        Object.DestroyImmediate(system.gameObject);
                    }
                }

                // With a tint, the core is the tint with all three channels scaled by EnergyCore's
                // red value of 1.75; without a tint it is EnergyCore itself.
                Material core = Energy(tint.a > 0f ? new Color(tint.r * EnergyCore.r, tint.g * EnergyCore.r, tint.b * EnergyCore.r, 1f) : EnergyCore, out string coreShader);
                Material night = Energy(NightSkin, out string nightShader);
                // The night crescent is cut at 1.3 times the core's size, so it shows as a dark
                // rim around the glow.
                Cut(made.transform, "MP_CrescentNight", 1.3f, night);
                Cut(made.transform, "MP_CrescentCore", 1f, core);
                Plugin.Detail("Supporter legendaries: " + prefab + " is drawn on " + coreShader + " and " + nightShader + ".");

                int pieces = 0;
                for (int i = 0; i < slash.Trails.Length; i++)
                {
                    GameObject donor = PrefabManager.Instance.GetPrefab(slash.Trails[i]);
                    if (donor == null)
                    {
                        Plugin.Log.LogWarning("Supporter legendaries: the game has no " + slash.Trails[i] + " to hang on " + legend.Prefab + "'s crescent, so it flies without that piece.");
                        continue;
                    }

                    GameObject trail = Object.Instantiate(donor, made.transform);
                    Unsynced(trail);
                    trail.name = slash.Trails[i] + "_trail";
                    trail.transform.localPosition = Vector3.zero;
                    trail.transform.localRotation = Quaternion.identity;
                    trail.transform.localScale = new Vector3(2.2f, 2.2f, 1.2f);
                    pieces++;
                }

                // The light is passed through FxCalm.Calm before it is set up. Range and intensity
                // grow with the blast: a radius of 3 gives a 6.6 m range and an intensity of 2.7.
                Light light = FxCalm.Calm(made.AddComponent<Light>());
                light.type = LightType.Point;
                light.color = tint.a > 0f ? tint : new Color(0.88f, 0.05f, 0.42f);
                light.range = slash.Radius * 2.2f;
                light.intensity = 1.8f + slash.Radius * 0.3f;
                light.shadows = LightShadows.None;

                Keep(legend, made);
                Plugin.Detail("Supporter legendaries: " + prefab + " is cut from " + slash.Source + " with " + pieces + " piece(s) of its own.");
            }

            slash.Made = made;
            return true;
        }

        private static bool Rain(Legend legend)
        {
            LegendRain spec = legend.Rain;
            // Every drop is a copy of the quiver's shaft, so there must be a built shaft.
            if (legend.Quiver.Made == null)
            {
                return false;
            }

            bool fresh = Borrowed(legend, RainTail, out string prefab);
            GameObject made = PrefabManager.Instance.GetPrefab(prefab);
            if (made == null && fresh)
            {
                return false;
            }

            if (made == null)
            {
                // The storm prefab is an empty holder: inactive, kept across scene loads, with a
                // non-persistent network view and the LegendRainfall that does the work.
                made = new GameObject(prefab);
                made.SetActive(false);
                Object.DontDestroyOnLoad(made);
                made.AddComponent<ZNetView>().m_persistent = false;
                made.AddComponent<LegendRainfall>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            }

            // These settings are static on LegendRainfall and are written on every arm, whether or
            // not the prefab was cached, so the most recently armed legend's values are the ones
            // held.
            LegendRainfall.Shaft = legend.Quiver.Made;
            LegendRainfall.Chance = spec.Chance;
            LegendRainfall.Shafts = spec.Shafts;
            LegendRainfall.Radius = spec.Radius;
            LegendRainfall.Height = spec.Height;
            spec.Made = made;

            Projectile shaft = legend.Quiver.Made.GetComponent<Projectile>();
            if (shaft != null)
            {
                // Clears spawn-on-hit on the shaft prefab itself, which every bow loosing that
                // shaft shares.
                shaft.m_spawnOnHit = null;
            }

            return true;
        }

        /// <summary>
        /// A weapon whose passive gives no speed and whose tier names none keeps no slowdown.
        /// </summary>
        private static void OneSpeed(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // Only a negative movement modifier is touched, and only when the passive gives no
            // speed and the tier's Movement is NaN; a modifier of −0.05 then becomes 0.
            if (NoSpeedPassive(legend) || !float.IsNaN(legend.Tier.Movement) || shared.m_movementModifier >= 0f)
            {
                return;
            }

            shared.m_movementModifier = 0f;
        }

        private static bool NoSpeedPassive(Legend legend)
        {
            return legend.Passive == null || legend.Passive.Speed <= 0f;
        }

        private static bool Passive(Legend legend)
        {
            LegendPassive spec = legend.Passive;
            // Once made, the cached effect is returned untouched, texts included.
            if (spec.Made != null)
            {
                return true;
            }

            string name = legend.Prefab + StormTail;
            // A null entry counts as unknown, so a fresh effect is created.
            bool known = Storms.TryGetValue(name, out SE_Stats stats) && stats != null;
            if (!known)
            {
                stats = ScriptableObject.CreateInstance<SE_Stats>();
                stats.name = name;
            }

            // Texts, icon, speed and the single damage modifier are rewritten on each call, so a
            // known effect picks up a changed spec.
            stats.m_name = Loc.Token("legend_" + legend.Id + "_se_name");
            stats.m_tooltip = Loc.Token("legend_" + legend.Id + "_se_tooltip");
            stats.m_icon = SupporterLegendaries.SpriteOf(legend.IconBundle, spec.Icon);
            stats.m_speedModifier = spec.Speed;
            stats.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = spec.Resist, m_modifier = spec.Modifier },
            };

            // A known effect was registered when it was first made, so it is not added again.
            if (known)
            {
                spec.Made = stats;
                return true;
            }

            // The effect is cached before registration, so even after a failed registration a
            // later call finds it as known and returns it as made.
            Storms[name] = stats;
            // Also placed straight into a live ObjectDB when there is one, at most once.
            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null && !ObjectDB.instance.m_StatusEffects.Contains(stats))
            {
                ObjectDB.instance.m_StatusEffects.Add(stats);
            }

            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(stats, false)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + stats.name + " could not be added, so " + legend.Prefab + " gives nothing while held. It still strikes the same.");
                return false;
            }

            spec.Made = stats;
            return true;
        }

        /// <summary>
        /// Builds an EffectList from the named prefabs the game has, in order, each enabled with
        /// variant −1; if none are found the list is empty.
        /// </summary>
        private static EffectList Effects(string[] names)
        {
            List<EffectList.EffectData> found = new List<EffectList.EffectData>();
            foreach (string name in names)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null)
                {
                    continue;
                }

                found.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 });
            }

            return new EffectList { m_effectPrefabs = found.ToArray() };
        }

        private static EffectList Flash()
        {
            // Built on first use from the bolt flash plus the first bolt sound prefab found; if no
            // sound is found, the flash goes alone.
            if (_flash == null)
            {
                GameObject bolt = null;
                foreach (string candidate in BoltSounds)
                {
                    bolt = PrefabManager.Instance.GetPrefab(candidate);
                    if (bolt != null)
                    {
                        break;
                    }
                }

                _flash = Effects(bolt != null ? new[] { BoltFlash, bolt.name } : new[] { BoltFlash });
            }

            return _flash;
        }

        /// <summary>
        /// The sum of the eight combat damage types in the item's current damage; the other fields
        /// of DamageTypes are left out.
        /// </summary>
        private static float Total(ItemDrop.ItemData item)
        {
            HitData.DamageTypes damage = item.GetDamage();
            return damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
        }

        private static HitData.DamageTypes Share(Character owner, ItemDrop.ItemData item, HitData.DamageType element, float share)
        {
            // The same damage roll the built-in attacks use, in the blade's own
            // skill, so the power scales with the weapon rather than flat.
            float amount = Total(item) * share * owner.GetRandomSkillFactor(item.m_shared.m_skillType);
            // All of the damage goes to one element: Fire, Frost, Poison and Spirit map to their
            // own fields, and anything else becomes lightning. A total of 100, share 0.4 and skill
            // factor 0.9 gives 36 fire.
            HitData.DamageTypes dealt = default;
            switch (element)
            {
                case HitData.DamageType.Fire: dealt.m_fire = amount; break;
                case HitData.DamageType.Frost: dealt.m_frost = amount; break;
                case HitData.DamageType.Poison: dealt.m_poison = amount; break;
                case HitData.DamageType.Spirit: dealt.m_spirit = amount; break;
                default: dealt.m_lightning = amount; break;
            }

            return dealt;
        }

        /// <summary>
        /// Whether a power of the owner's may strike the target: never a player, a tame or
        /// the owner, always an enemy, and an aggravatable mob only for a player's power.
        /// </summary>
        internal static bool Foe(Character owner, Character target)
        {
            // Players, tames, the owner itself and null never count, whoever the owner is.
            if (target == null || target == owner || target.IsPlayer() || target.IsTamed())
            {
                return false;
            }
            // With no owner known, any other character counts as a foe.
            if (owner == null)
            {
                return true;
            }
            if (BaseAI.IsEnemy(owner, target))
            {
                return true;
            }

            // A mob that is not hostile but can be angered is a valid target only for a player's
            // power, and not when Factions.Folk marks it.
            BaseAI ai = target.GetBaseAI();
            return ai != null && ai.IsAggravatable() && owner.IsPlayer() && !Factions.Folk(target);
        }

        /// <summary>
        /// The same text, without the gate count.
        /// </summary>
        internal static string Describe(ItemDrop.ItemData item, Legend legend)
        {
            return Describe(item, legend, out _);
        }

        internal static string Describe(ItemDrop.ItemData item, Legend legend, out int gates)
        {
            // gates stays 0 unless LegendLibrary returns a block.
            gates = 0;
            if (item == null || item.m_shared == null)
            {
                return string.Empty;
            }

            // Bite is the weapon's total damage, and each power line shows its share of it,
            // rounded: a total of 120 with share 0.25 reads 30.
            float bite = Total(item);
            StringBuilder built = new StringBuilder();

            // A power is described only when its prefab was made, so a power that failed to arm
            // shows no line.
            if (legend.Bolt != null && legend.Bolt.Made != null)
            {
                built.Append(LegendWaking.Mark(LegendNames.Relabel(legend, "bolt_on_swing", Loc.T("legend_power_bolt", Mathf.RoundToInt(bite * legend.Bolt.Share), Element(legend.Bolt.Element), Mathf.RoundToInt(legend.Bolt.Range))), item, 1));
            }

            if (legend.Wave != null && legend.Wave.Made != null)
            {
                if (built.Length > 0)
                {
                    built.Append('\n');
                }
                // The wave's text key goes through LegendCharge.Key, and the wave takes a
                // different LegendWaking role when the legend has a form.
                built.Append(LegendWaking.Mark(
                    LegendNames.Relabel(
                        legend,
                        "shockwave_secondary",
                        Loc.T(LegendCharge.Key(legend, "_power_wave", "legend_power_wave"), Mathf.RoundToInt(bite * legend.Wave.Share), Element(legend.Wave.Element), Mathf.RoundToInt(legend.Wave.Radius))),
                    item,
                    legend.Form != null ? 5 : 2));
            }

            if (legend.Form != null)
            {
                if (built.Length > 0)
                {
                    built.Append('\n');
                }

                built.Append(LegendNames.Relabel(legend, "form_switch", Loc.T("legend_power_form")));
            }

            LegendThrow.Describe(item, legend, built, bite);

            // A bow with no quiver of its own that still uses no ammo gets the energy-arrow line.
            if (legend.Quiver == null && LegendEnergy.IsBow(item.m_shared) && string.IsNullOrEmpty(item.m_shared.m_ammoType))
            {
                if (built.Length > 0)
                {
                    built.Append('\n');
                }

                built.Append(Loc.T("legend_power_energy_arrows"));
            }

            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (LegendCast cast in legend.Casts)
            {
                if (string.IsNullOrEmpty(cast.TextKey))
                {
                    continue;
                }

                // The same number the spell uses at the trigger, so this line and the
                // wielder's meter agree.
                float might = LegendCasts.Might(LegendCasts.Striker(Player.m_localPlayer, item));

                // A non-cast action shows its Amount, or else its Share as a percent (0.15 reads
                // 15); a cast shows its Flat damage when set, or else might times its Damage
                // factor.
                float figure = cast.Action != "cast"
                    ? (cast.Amount > 0f ? cast.Amount : cast.Share * 100f)
                    : cast.Flat > 0f ? cast.Flat : might * cast.Damage;

                // The bar's full value is passed when the legend has a bar, and 0 otherwise.
                string line = LegendNames.Relabel(cast, Loc.T(cast.TextKey, Mathf.RoundToInt(figure), Mathf.RoundToInt(cast.Radius), cast.Count, legend.Bar != null ? legend.Bar.Full : 0));
                string name = LegendUse.Name(line);

                // A repeat of a named line is dropped rather than repeated.
                if (name.Length > 0 && !seen.Add(name))
                {
                    continue;
                }
                if (built.Length > 0)
                {
                    built.Append('\n');
                }
                built.Append(LegendWaking.Mark(line, item, LegendWaking.RoleOfCast(cast.Trigger)));
            }

            // The library card follows the power lines; its block, when there is one, goes first
            // and is what gates counts.
            string card = LegendLibrary.Describe(item, legend, out string block);
            if (card.Length > 0)
            {
                if (built.Length > 0)
                {
                    built.Append('\n');
                }
                built.Append(card);
            }

            if (block.Length == 0)
            {
                return built.ToString();
            }

            gates = Counted(block);
            return built.Length > 0 ? block + "\n" + built.ToString() : block;
        }

        /// <summary>
        /// How many non-empty lines the combined overlay block is.
        /// </summary>
        private static int Counted(string block)
        {
            // A block of "a", an empty line, "b" and a trailing newline splits into four pieces,
            // two of them non-empty, so the count is 2.
            int count = 0;
            foreach (string line in block.Split(new[] { '\n' }))
            {
                if (line.Length > 0)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The element's name from the game's own $inventory_* labels, in lower case.
        /// </summary>
        private static string Element(HitData.DamageType element)
        {
            // Fire becomes "$inventory_fire"; without a live Localization the enum name is used
            // instead, lower-cased the same way.
            string key = "$inventory_" + element.ToString().ToLowerInvariant();
            return (Localization.instance != null ? Localization.instance.Localize(key) : element.ToString()).ToLowerInvariant();
        }

        /// <summary>
        /// Whether a spawned thing is one of the legend prefabs, by its prefab name.
        /// </summary>
        private static bool Ours(Component what)
        {
            return what != null && LegendFx.NameOf(what.gameObject).StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Writes a moved position into the view's own ZDO, on its owner, so the move is
        /// what the network sync carries.
        /// </summary>
        private static void Settle(Component what, Vector3 where)
        {
            // Only the owner of a valid view writes to the ZDO; on any other peer the transform
            // move stays local.
            ZNetView view = what.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().SetPosition(where);
            }
        }

        /// <summary>
        /// True only for a player's spawn that is either a legend prefab or comes from a legendary
        /// item, which lets SpareTheHand and SpareTheHolder also cover the game's own spells cast
        /// from a legendary.
        /// </summary>
        internal static bool Wielded(Component what, Character owner, ItemDrop.ItemData item)
        {
            if (what == null || !(owner is Player))
            {
                return false;
            }

            return Ours(what) || (item != null && SupporterLegendaries.Of(item) != null);
        }

        /// <summary>
        /// A postfix at last priority, so the owner is spared after Setup and any earlier postfix
        /// have set m_hitOwner.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        [HarmonyLib.HarmonyPatch(typeof(Projectile), "Setup")]
        private static void SpareTheHand(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (Wielded(__instance, owner, item))
            {
                __instance.m_hitOwner = false;
            }
        }

        /// <summary>
        /// The same rule for area effects.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        [HarmonyLib.HarmonyPatch(typeof(Aoe), "Setup")]
        private static void SpareTheHolder(Aoe __instance, Character owner, ItemDrop.ItemData item)
        {
            if (Wielded(__instance, owner, item))
            {
                __instance.m_hitOwner = false;
            }
        }

        /// <summary>
        /// A prefix on Projectile.Setup for legend projectiles fired with an item. The velocity is
        /// passed by ref, so the new value replaces the attack's own before Setup uses it.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Projectile), "Setup")]
        private static void Launch(Projectile __instance, Character owner, ref Vector3 velocity, ItemDrop.ItemData item)
        {
            if (owner == null || item == null || !Ours(__instance))
            {
                return;
            }

            // The bolt spec comes from the item's legend; a legend projectile fired from an item
            // whose legend has no built bolt is left alone.
            LegendBolt spec = SupporterLegendaries.Of(item)?.Bolt;
            if (spec == null || spec.Made == null)
            {
                return;
            }

            Vector3 root = owner.GetCenterPoint() + Vector3.up * BoltLift;
            // The aim comes from the humanoid's aim direction from the launch root. A near-zero
            // direction (squared length below 0.01) falls back to the body's forward.
            Vector3 direction = owner is Humanoid humanoid ? humanoid.GetAimDir(root) : owner.transform.forward;
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = owner.transform.forward;
            }
            direction.Normalize();

            // The shot starts 0.9 m out along the aim from a point 0.25 m above the centre, and
            // Settle writes that start into the network copy.
            Vector3 origin = root + direction * BoltAhead;
            Quaternion pose = Quaternion.LookRotation(direction);
            __instance.transform.SetPositionAndRotation(origin, pose);
            Settle(__instance, origin);

            velocity = direction * spec.Speed;
            // Life, radius and damage are rewritten for each shot from the current spec, and the
            // skill raised is the weapon's own.
            __instance.m_ttl = spec.Range / spec.Speed;
            __instance.m_aoe = spec.Radius;
            __instance.m_damage = Share(owner, item, spec.Element, spec.Share);
            __instance.m_skill = item.m_shared.m_skillType;
            __instance.m_raiseSkillAmount = BoltRaise;

            // The flash is shown only when LegendFx allows it, created at the start point and
            // facing along the aim.
            if (LegendFx.Allow())
            {
                GameObject[] flashes = Flash().Create(origin, pose, null, 1f, -1, default);
                LegendSound.Tune(flashes);
                FxCalm.Hits(flashes);
            }
        }

        /// <summary>
        /// A legend projectile only counts a character as a target when it is a foe of the
        /// one who fired it.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Projectile), "IsValidTarget")]
        private static void Spare(Projectile __instance, IDestructible destr, ref bool __result)
        {
            // This only narrows: a target already refused stays refused, and non-characters and
            // other projectiles are untouched.
            if (!__result || !(destr is Character target) || !Ours(__instance))
            {
                return;
            }

            // The owner is read from the private field; with no field reference the owner is null,
            // and Foe then lets any non-player, non-tame character through.
            __result = Foe(BoltOwner != null ? BoltOwner(__instance) : null, target);
        }

        /// <summary>
        /// The shockwave lands at its wielder's feet with their weapon's share of damage,
        /// grown with the weapon's reach.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Aoe), "Setup")]
        private static void Quake(Aoe __instance, Character owner, ItemDrop.ItemData item)
        {
            if (owner == null || item == null || !Ours(__instance))
            {
                return;
            }

            LegendWave spec = SupporterLegendaries.Of(item)?.Wave;
            if (spec == null || spec.Made == null)
            {
                return;
            }

            // The wave is placed at the owner's feet wherever the attack spawned it, and the ZDO
            // is told as well.
            Vector3 where = owner.transform.position;
            __instance.transform.position = where;
            Settle(__instance, where);

            __instance.m_damage = Share(owner, item, spec.Element, spec.Share);
            float reach = LegendGrowth.Reach(item);
            // The radius grows with LegendGrowth.Reach, so a 5 m wave at a reach of 1.2 covers 6
            // m. Scale takes Loud and LegendFx.Big given WaveLook and 1, and LegendFx.Dim then
            // runs on the wave.
            __instance.m_radius = spec.Radius * reach;
            __instance.transform.localScale = __instance.transform.localScale * LegendGrowth.Loud(item) * LegendFx.Big(WaveLook, 1f);
            LegendFx.Dim(__instance.gameObject);
        }
    }
}
