/*
 * fits a pair of legendary blades to a weapon prefab and runs their combat rules through Harmony
 * patches. SwiftBlades rewrites the shared item data and swaps the grip skin's meshes onto the
 * prefab's skinned renderer. Untouched keeps a step count that landed melee hits and dodges raise,
 * that any damaging blow clears, and that lapses when no step comes within its window.
 * OdinsSwiftBlades patches attack start, attack trigger, damage, dodge, movement and spawn, acting
 * only for the local player holding the blades or a legend with a ghost pass or Shade Dance power.
 * Its statics pair a secondary attack with its trigger, alternate the two blades across a chain,
 * and count each swing once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content {
    /// <summary>
    /// prepares one legend's blades: Forge edits the shared data and the prefab and returns a text
    /// fragment for the caller to append, and Wear does the mesh swap.
    /// </summary>
    internal sealed class SwiftBlades {
        internal string Skin = "MP_LegendModel_OdinsSwiftBladesSkin";
        internal UnityEngine.Color RimeHalo = new UnityEngine.Color(0.55f, 0.84f, 1f, 1f);
        internal UnityEngine.Color AuroraHalo = new UnityEngine.Color(0.42f, 1f, 0.72f, 1f);
        /// <summary>
        /// child names are matched exactly by List.Contains; the list starts empty, so nothing is
        /// stripped unless something fills it.
        /// </summary>
        internal readonly List<string> Strip = new List<string>();

        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // the damages are edited in a local and written back, and only the five elemental
            // kinds are cleared, so physical damage is kept.
            HitData.DamageTypes spent = shared.m_damages;
            spent.m_fire = 0f;
            spent.m_frost = 0f;
            spent.m_lightning = 0f;
            spent.m_poison = 0f;
            spent.m_spirit = 0f;
            // the legend's element goes back in at the tier's element amount, floored at 0, so a
            // negative tier value adds nothing.
            LootRarity.AddKind(ref spent, LootRarity.KindIndex(legend.Element), Mathf.Max(0f, legend.Tier.Element));
            shared.m_damages = spent;
            // per-level elemental growth is zeroed with no element put back, so upgrades cannot
            // raise elemental damage.
            HitData.DamageTypes seed = shared.m_damagesPerLevel;
            seed.m_fire = 0f;
            seed.m_frost = 0f;
            seed.m_lightning = 0f;
            seed.m_poison = 0f;
            seed.m_spirit = 0f;
            shared.m_damagesPerLevel = seed;

            // the base weapon's status effect and spawn-on-hit must not ride the blades.
            shared.m_attackStatusEffect = null;
            if (shared.m_attack != null)
            {
                // the attack is replaced with its Clone() result before the spawn fields are
                // cleared.
                shared.m_attack = shared.m_attack.Clone();
                shared.m_attack.m_spawnOnHit = null;
                shared.m_attack.m_spawnOnHitChance = 0f;
            }
            if (shared.m_secondaryAttack != null)
            {
                shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
                shared.m_secondaryAttack.m_spawnOnHit = null;
                shared.m_secondaryAttack.m_spawnOnHitChance = 0f;
            }
            int removed = 0;
            // the child array is taken before anything is destroyed; a stripped child under a
            // stripped parent goes with its parent and then tests null, so removed counts only the
            // parent.
            foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && child != prefab.transform && Strip.Contains(child.name))
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                    removed++;
                }
            }

            int shells;
            int worn = Wear(prefab, legend, out shells);

            // the fragment starts with a comma for the caller to append; with Tier.Element 12.6 it
            // reads "(13)".
            return ", frost on one blade and the aurora on the other ("
                + Mathf.RoundToInt(legend.Tier.Element).ToString(CultureInfo.InvariantCulture)
                + "), " + removed + " base effect(s) taken off, "
                + (worn > 0
                    ? worn + " blade(s) in the Berserkir grip with " + shells + " halo shell(s)"
                    : "the Berserkir axes kept in the hands");
        }

        // the grip skin's meshes are put onto copies of the prefab's own skinned renderer,
        // so they ride the same bones.
        private int Wear(GameObject prefab, Legend legend, out int shells)
        {
            shells = 0;
            UnityEngine.Transform attach = prefab.transform.Find("attach_skin");
            // no attach_skin or an empty Skin leaves the prefab alone and reports no blades worn.
            if (attach == null || string.IsNullOrEmpty(Skin)) return 0;
            SkinnedMeshRenderer axes = null;
            // only the first renderer not named with "MP_" is used; if it is already named Rime or
            // Aurora, Wear has run on this prefab before and returns 0 rather than wear the grip
            // twice.
            foreach (SkinnedMeshRenderer old in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (old == null || old.gameObject.name.StartsWith("MP_", StringComparison.Ordinal)) continue;
                // the blades are already worn on this prefab.
                if (old.gameObject.name == OdinsSwiftBlades.RimePart || old.gameObject.name == OdinsSwiftBlades.AuroraPart) return 0;
                axes = old;
                break;
            }
            GameObject grip = SupporterLegendaries.ModelOf(legend.ModelBundle, Skin);
            SkinnedMeshRenderer[] gripParts = grip != null
                ? grip.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            // either lack falls back to the base axes with a warning; Forge then reports that the
            // axes were kept.
            if (axes == null || gripParts.Length == 0)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find "
                    + Skin + " or the Berserkir grip, so the hands hold the base axes. Everything else is unaffected.");
                return 0;
            }

            Bounds bounds = axes.localBounds;
            // Bounds.Expand grows the size by the amount given, so a 1x1x1 box, whose diagonal is
            // about 1.73, grows by about 0.43 to about 1.43 on each axis.
            bounds.Expand(bounds.size.magnitude * 0.25f);
            // a Lit colour with zero alpha counts as unset, and the halo colour lights the blades
            // instead.
            Color lit = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
            List<SkinnedMeshRenderer> wornParts = new List<SkinnedMeshRenderer>();
            for (int part = 0; part < gripParts.Length; part++)
            {
                // part 0 takes over the axes renderer itself, and each further part is a copy
                // instantiated under the same parent, so every blade keeps the axes' bone set.
                SkinnedMeshRenderer blade = part == 0 ? axes
                    : UnityEngine.Object.Instantiate(axes.gameObject, axes.transform.parent, false)
                        .GetComponent<SkinnedMeshRenderer>();
                if (blade == null) continue;
                blade.gameObject.name = gripParts[part].gameObject.name;
                blade.sharedMesh = gripParts[part].sharedMesh;
                blade.sharedMaterials = Glowing(gripParts[part].sharedMaterials, lit);
                blade.localBounds = bounds;
                blade.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                blade.receiveShadows = false;
                wornParts.Add(blade);
            }

            // attach_skin is switched on for the wraps and put back afterwards to its earlier
            // activeSelf, so an inactive skin stays inactive.
            bool wasActive = attach.gameObject.activeSelf;
            attach.gameObject.SetActive(true);
            List<GameObject> shellParts = new List<GameObject>();
            foreach (SkinnedMeshRenderer blade in wornParts)
            {
                // the blade named Aurora gets AuroraHalo, Rime gets RimeHalo, and any other grip
                // part gets the legend's halo colour.
                Color halo = blade.gameObject.name == OdinsSwiftBlades.AuroraPart ? AuroraHalo
                    : (blade.gameObject.name == OdinsSwiftBlades.RimePart ? RimeHalo : legend.HaloColour);
                RarityShell.Wrap(blade.gameObject, legend.Step, halo, shellParts);
            }
            attach.gameObject.SetActive(wasActive);
            shells = shellParts.Count;
            return wornParts.Count;
        }

        /// <summary>
        /// returns new material instances built from the given ones, so the grip model's own
        /// materials are not changed.
        /// </summary>
        private static Material[] Glowing(Material[] from, Color lit)
        {
            Material[] materials = new Material[from.Length];
            for (int i = 0; i < from.Length; i++)
            {
                // a null slot stays null in the result, which keeps the array the same length and
                // order as the source.
                if (from[i] == null) continue;
                Material part = new Material(from[i]);
                part.name = from[i].name + "_Worn";
                if (part.HasProperty("_EmissionColor"))
                {
                    part.EnableKeyword("_EMISSION");
                    part.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // the emission is the lit colour times 4, alpha included; (0.5, 0.8, 1, 1)
                    // becomes (2, 3.2, 4, 4).
                    part.SetColor("_EmissionColor", lit * 4f);
                }
                materials[i] = part;
            }
            return materials;
        }
    }

    // the untouched count, raised by landed hits and dodges. It lapses when no new step
    // arrives within the window.
    internal sealed class Untouched
    {
        private int _held;
        private Single _until;

        /// <summary>
        /// the lapse happens on read: once Time.time passes _until, the next read zeroes the count,
        /// so no update loop is needed.
        /// </summary>
        internal int Held { get { if (_held > 0 && Time.time > _until) _held = 0; return _held; } }
        /// <summary>
        /// with Steps 10 and 4 held this gives 0.4; Steps 0 gives 0 instead of a division by zero.
        /// </summary>
        internal float Full { get { return Steps > 0 ? (float)Held / Steps : 0f; } }
        /// <summary>
        /// with 4 held and PerStep 0.06 this gives 1.24.
        /// </summary>
        internal float Bonus { get { return 1f + Held * PerStep; } }

        internal int Steps = 10;
        internal float PerStep = 0.06f;
        internal float Speed = 0.012f;
        internal Single Window = 9f;
        internal int DodgeSteps = 3;
        internal string Look = "fx_shield_start_frost";
        internal string Sound = "sfx_stafffrostorbs_cast";

        /// <summary>
        /// resets the tally and returns a fragment for the caller to append; with the defaults it
        /// reads "10 step(s) ... each worth 6 per cent".
        /// </summary>
        internal string Forge(Legend legend)
        {
            _held = 0;
            _until = 0f;
            return ", and " + Steps.ToString(CultureInfo.InvariantCulture) + " step(s) of untouched dance, each worth "
                + Mathf.RoundToInt(PerStep * 100f).ToString(CultureInfo.InvariantCulture) + " per cent";
        }

        internal void Clear() { _held = 0; _until = 0f; }

        internal int Add(Player player, int many)
        {
            // a non-positive add leaves the count and its window untouched.
            if (many <= 0 || Steps <= 0) return Held;
            // the read goes through Held, so a lapsed count starts again from 0 and not from its
            // old value.
            int was = Held;
            _held = Mathf.Min(Steps, was + many);
            // every add restarts the full window, even when the count is already capped.
            _until = Time.time + Window;
            // the full effects play only on the add that reaches the cap; 8 plus 3 caps at 10 and
            // plays them, while 10 plus 1 stays at 10 and plays nothing.
            if (_held > was && _held == Steps && was < Steps)
            {
                OdinsSwiftBlades.Show(Look, OdinsSwiftBlades.Middle(player));
                OdinsSwiftBlades.Show(Sound, OdinsSwiftBlades.Middle(player));
                LegendKit.Say(player, "legend_odins_swiftblades_full", Steps);
            }
            return _held;
        }

        internal void Lost(Player player)
        {
            // a count that is empty or has lapsed breaks silently.
            if (Held <= 0) return;
            // the count is saved before Clear so the message can report how many steps were lost.
            int was = _held;
            Clear();
            LegendKit.Say(player, "legend_odins_swiftblades_broken", was);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // the text takes the step cap, the per-step percentage and the steps a dodge gives,
            // all formatted with the invariant culture.
            return Loc.T("legend_power_swift_untouched", Steps.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(PerStep * 100f).ToString(CultureInfo.InvariantCulture),
                DodgeSteps.ToString(CultureInfo.InvariantCulture));
        }
    }

    [HarmonyPatch]
    internal static class OdinsSwiftBlades
    {
        internal const string Prefab = "MP_Legend_OdinsSwiftBlades";
        internal const string RimePart = "Rime";
        internal const string AuroraPart = "Aurora";
        internal const string CrescentTail = "_Crescent";

        /// <summary>
        /// private game fields reached by name; the patches check each reference for null before
        /// they call it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel = SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Player, bool> DodgedAlready = SafeAccess.FieldRef<Player, bool>("m_beenHitWhileDodging");

        // the first trigger of each chain starts on the configured blade, and the blades
        // alternate from there.
        private static Attack _lastTrigger;
        /// <summary>
        /// the blade the next trigger uses; a chain at level 0 resets it to RimeFirst.
        /// </summary>
        private static bool _rimeNext = true;
        internal static bool RimeFirst = true;
        internal static bool RimeOnLeft = true;

        /// <summary>
        /// the attack whose hit last raised the count, so more bodies hit by the same swing add
        /// nothing.
        /// </summary>
        private static Attack _lastLanded;

        // the secondary attack started with the blades, held until its trigger arrives.
        private static Attack _secondary;

        // the worn blade meshes and their bones, looked up once per player.
        private static Player _gripOf;
        /// <summary>
        /// cached per player; a different player clears the cache in BladeHand, and a spawn clears
        /// it in Woke.
        /// </summary>
        private static SkinnedMeshRenderer _rimeSkin;
        private static SkinnedMeshRenderer _auroraSkin;
        private static Transform _rimeBone;
        private static Transform _auroraBone;

        internal static SwiftBlades BladesOf(ItemDrop.ItemData item, out Legend legend)
        {
            legend = SupporterLegendaries.Of(item);
            if (legend == null) return null;
            // null when the item has no supporter legend or that legend has no swift_blades state.
            return LegendLibrary.StateOf<SwiftBlades>(legend, "swift_blades");
        }

        internal static bool Passes(Legend legend)
        {
            // true when the legend has a ghost pass or Shade Dance power; a null legend gives
            // false.
            return legend != null && (legend.Classes.ContainsKey("ghost_pass") || legend.Classes.ContainsKey("shade_dance"));
        }

        internal static Untouched TallyOf(Legend legend)
        {
            return Power<Untouched>(legend, "untouched");
        }

        /// <summary>
        /// 1 when the legend has no untouched tally, so multiplying by it changes nothing.
        /// </summary>
        internal static float BonusOf(Legend legend)
        {
            Untouched tally = TallyOf(legend);
            return tally != null ? tally.Bonus : 1f;
        }

        /// <summary>
        /// the player's centre point raised by 0.2; a null player gives the world origin.
        /// </summary>
        internal static Vector3 Middle(Player player)
        {
            if (player == null) return Vector3.zero;
            return player.GetCenterPoint() + Vector3.up * 0.2f;
        }

        internal static void Show(string look, Vector3 at)
        {
            Show(look, at, 1f);
        }

        internal static void Show(string look, Vector3 at, float scale)
        {
            // an empty effect name shows nothing, so an effect can be turned off by blanking its
            // name.
            if (string.IsNullOrEmpty(look)) return;
            LegendFx.Show(look, at, Quaternion.identity, scale, 8f, FxNear.Push);
        }

        internal static void Hand(string look, Vector3 at)
        {
            if (string.IsNullOrEmpty(look)) return;
            LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
        }

        // the position of a worn blade, read off the bone its first vertex is weighted to;
        // without one, the hand itself.
        internal static Vector3 BladeHand(Player player, bool rime)
        {
            if (player != null)
            {
                // a new player drops all four cached references, so one player's meshes are never
                // used for another.
                if (player != _gripOf)
                {
                    _gripOf = player;
                    _rimeSkin = null;
                    _auroraSkin = null;
                    _rimeBone = null;
                    _auroraBone = null;
                }
                SkinnedMeshRenderer skin = rime ? _rimeSkin : _auroraSkin;
                Transform bone = rime ? _rimeBone : _auroraBone;
                // the cached bone is used only while its renderer is active in the hierarchy;
                // otherwise the renderers are searched again.
                if (skin != null && bone != null && skin.gameObject.activeInHierarchy) return bone.position;
                string part = rime ? RimePart : AuroraPart;
                foreach (SkinnedMeshRenderer found in player.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // a renderer counts only when its name matches the blade, it has a mesh, and
                    // that mesh is readable, since the bone weights are read from it.
                    if (found == null || found.gameObject.name != part || found.sharedMesh == null || !found.sharedMesh.isReadable) continue;
                    Transform[] bones = found.bones;
                    BoneWeight[] weights = found.sharedMesh.boneWeights;
                    if (bones == null || weights == null || weights.Length == 0) continue;
                    // the bone that carries the most weight on vertex 0 stands for the whole
                    // blade.
                    int index = weights[0].boneIndex0;
                    if (index < 0 || index >= bones.Length || bones[index] == null) continue;
                    Transform first = bones[index];
                    if (rime)
                    {
                        _rimeSkin = found;
                        _rimeBone = first;
                    }
                    else
                    {
                        _auroraSkin = found;
                        _auroraBone = first;
                    }
                    return first.position;
                }
            }
            // with no usable blade mesh, or no player, the hand is asked for instead; the flag is
            // rime == RimeOnLeft, so flipping RimeOnLeft swaps which hand each blade falls back
            // to.
            return OdinsTwinBlades.HandOf(player, rime == RimeOnLeft);
        }

        // whether a body fits standing at the wanted point, on dry ground near its height and in
        // line of sight of where it comes from.
        internal static bool Room(Vector3 from, Vector3 want, float clear, out Vector3 at)
        {
            // at holds want until the ground is found, so a false result still gives the caller a
            // point.
            at = want;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !zones.IsZoneLoaded(want)) return false;
            float ground;
            // when GetSolidHeight finds nothing, the terrain height is used instead.
            if (!zones.GetSolidHeight(want, out ground, 2)) ground = zones.GetGroundHeight(want);
            // rejects a height that was not found (below -9000) and ground less than 0.4 above
            // water level.
            if (ground < -9000f || ground < zones.m_waterLevel + 0.4f) return false;
            // the point may sit up to 4 above the ground or 2 below it; a want.y of 10 passes over
            // ground at 7 and fails over ground at 5.
            if (want.y - ground > 4f || ground - want.y > 2f) return false;
            at = new Vector3(want.x, ground, want.z);
            Vector3 low = at + Vector3.up * (clear + 0.05f);
            // the capsule's radius is clear, and its lower centre sits clear + 0.05 above the
            // ground, so its bottom clears the ground by 0.05; with clear 0.5 it spans 0.05 to
            // 2.1.
            Vector3 high = at + Vector3.up * Mathf.Max(clear + 0.06f, 1.6f);
            if (Physics.CheckCapsule(low, high, clear, OdinsRavens.Solid, QueryTriggerInteraction.Ignore)) return false;
            // the sight line runs at 0.9 above both ends, so low rises in the ground do not block
            // it.
            return !Physics.Linecast(from + Vector3.up * 0.9f, at + Vector3.up * 0.9f, OdinsRavens.Solid, QueryTriggerInteraction.Ignore);
        }

        // an amount of the legend's own element, frost when it has none.
        internal static HitData.DamageTypes Bite(Legend legend, float amount)
        {
            HitData.DamageTypes bite = default(HitData.DamageTypes);
            // the element is cast straight to the game's damage type, so only the four listed
            // kinds pick their own field; Frost and every other value land in frost.
            HitData.DamageType kind = legend != null ? (HitData.DamageType)legend.Element : HitData.DamageType.Frost;
            switch (kind)
            {
                case HitData.DamageType.Fire:
                    bite.m_fire = amount;
                    break;
                case HitData.DamageType.Lightning:
                    bite.m_lightning = amount;
                    break;
                case HitData.DamageType.Poison:
                    bite.m_poison = amount;
                    break;
                case HitData.DamageType.Spirit:
                    bite.m_spirit = amount;
                    break;
                default:
                    bite.m_frost = amount;
                    break;
            }
            return bite;
        }

        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out SwiftBlades blades, out Legend legend)
        {
            held = null;
            blades = null;
            legend = null;
            // only the local player counts; legend stays null unless a weapon is held, and is set
            // even when it has no swift_blades state.
            if (who == null || who != Player.m_localPlayer) return false;
            held = who.GetCurrentWeapon();
            blades = held != null ? BladesOf(held, out legend) : null;
            return blades != null;
        }

        internal static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            Legend legend; ItemDrop.ItemData held; SwiftBlades blades;
            // Mine sets legend whenever the local player holds a legendary, so a legend without
            // swift_blades state still passes when it has a ghost pass or Shade Dance power.
            if (!__result || !secondaryAttack || CurrentAttack == null || (!Mine(__instance, out held, out blades, out legend)
                && !Passes(legend))) return;
            _secondary = CurrentAttack(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static void Trigger(Attack __instance)
        {
            // the prefix runs before the game's trigger; anything missing means the attack is not
            // ours and is left alone.
            if (__instance == null || AttackOwner == null || AttackWeapon == null) return;
            Humanoid who = AttackOwner(__instance);
            if (who == null || who != Player.m_localPlayer) return;
            ItemDrop.ItemData held = AttackWeapon(__instance);
            Legend legend = null;
            // goes on when the weapon carries swift_blades state, or when this is the recorded
            // secondary attack of a legend that passes.
            if ((held != null ? BladesOf(held, out legend) : null) == null && (__instance != _secondary || !Passes(legend))) return;
            Player player = who as Player;
            try
            {
                // the recorded secondary is consumed on its first trigger and then decides the
                // power; it raises no crescent and does not advance the blade alternation.
                if (__instance == _secondary)
                {
                    _secondary = null;
                    Chosen(player, held, legend);
                    return;
                }
                // projectile attacks raise no crescent.
                if (__instance.m_attackType == Attack.AttackType.Projectile) return;
                // a fresh chain is told by its level being 0.
                if (__instance != _lastTrigger)
                {
                    _lastTrigger = __instance;
                    if (ChainLevel == null || ChainLevel(__instance) == 0) _rimeNext = RimeFirst;
                }
                // blades alternate within a chain; with RimeFirst, levels 0, 1 and 2 use rime,
                // aurora and rime, and a new chain at level 0 starts on rime again.
                bool rime = _rimeNext; _rimeNext = !_rimeNext;
                Power<AuroraCrescent>(legend, "aurora_crescent")?.Loose(player, held, legend, rime);
                Power<QuickCadence>(legend, "quick_cadence")?.Swung(player, held, legend, ChainLevel != null ? ChainLevel(__instance) : 0, rime);
            }
            catch (Exception exception)
            {
                LegendKit.Warn("the swift blades slipped", exception);
            }
        }

        // the secondary attack spends a ready charge on the Shade Dance, and otherwise makes a ghost pass.
        private static void Chosen(Player player, ItemDrop.ItemData weapon, Legend legend)
        {
            // the log line and the branch below test the same condition, so the log matches the
            // path taken.
            if (player == null || legend == null) return;
            ShadeDance dance = Power<ShadeDance>(legend, "shade_dance");
            Plugin.Detail("Supporter legendaries: Glapsvidr and Svipall landed the secondary attack on "
                + LegendHold.Bar() + (dance != null && LegendCharge.Ready
                    ? ", so the Shade Dance goes." : ", so it passes as a ghost instead of the Shade Dance."));
            if (dance != null && LegendCharge.Ready)
            {
                // the charge is spent before the dance is loosed.
                LegendCharge.Spend();
                dance.Loose(player, weapon, legend);
                LegendFlourish.Fired(legend);
                LegendHold.Loosed(legend.Prefab, true);
                LegendKit.Shout(player, "legend_odins_swiftblades_dance");
                return;
            }
            // with no ready charge or no Shade Dance power, a ghost pass is made if the legend has
            // one; if not, nothing happens.
            Power<GhostPass>(legend, "ghost_pass")?.Pass(player, weapon, legend);
        }

        // only a hit by the local player wielding the blades on a live, non-player target counts.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // the prefix judges the target before the damage applies, so a blow that kills still
            // counts; __state carries the verdict to Landed.
            __state = false;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead()) return;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held; SwiftBlades blades; Legend legend;
            __state = player != null && GameAccess.ByLocal(hit, player) && __instance.GetHealth() > 0f && Mine(player, out held, out blades, out legend);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, HitData hit, bool __state)
        {
            // ranged hits are skipped even when the prefix let them through.
            if (!__state || __instance == null || hit == null || hit.m_ranged) return;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held; Legend legend; SwiftBlades blades;
            if (!Mine(player, out held, out blades, out legend)) return;
            try
            {
                // the same swing strikes two bodies a frame apart, and the count takes the swing once
                Attack attack = CurrentAttack != null ? CurrentAttack(player) : null;
                // a null attack is never matched, so hits outside a tracked swing each add a step;
                // one swing hitting three foes adds one.
                if (attack != null && attack == _lastLanded) return;
                _lastLanded = attack;
                TallyOf(legend)?.Add(player, 1);
                Power<AuroraWhirl>(legend, "aurora_whirl")?.Landed(player, held, legend, __instance);
            }
            catch (Exception exception)
            {
                LegendKit.Warn("the dance lost a step", exception);
            }
        }

        // any blow that deals damage breaks the untouched count.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDamaged", new[] { typeof(HitData) })]
        private static void Hurt(Player __instance, HitData hit)
        {
            Legend legend; ItemDrop.ItemData held; SwiftBlades blades;
            if (__instance == null || hit == null || !Mine(__instance, out held, out blades, out legend)) return;
            // only damage above zero breaks the count; a blow with no damage leaves it standing.
            try { if (hit.GetTotalDamage() > 0f) TallyOf(legend)?.Lost(__instance); }
            catch (Exception exception)
            {
                LegendKit.Warn("the dance would not break", exception);
            }
        }

        // only the first hit of a dodge counts.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging", new[] { typeof(long) })]
        private static void Slipping(Player __instance, out bool __state)
        {
            // the flag is read before the game's handler runs, so it is true only for the first
            // hit of a dodge and only for the local player.
            __state = __instance != null && DodgedAlready != null && !DodgedAlready(__instance) && __instance == Player.m_localPlayer;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging", new[] { typeof(long) })]
        private static void Slipped(Player __instance, bool __state)
        {
            if (!__state) return;
            ItemDrop.ItemData held; Legend legend; SwiftBlades blades;
            if (!Mine(__instance, out held, out blades, out legend)) return;
            try
            {
                Untouched tally = TallyOf(legend);
                // a dodge adds DodgeSteps, at least 1; with 8 held and the default of 3 the count
                // caps at 10 and plays the full effects.
                tally?.Add(__instance, Mathf.Max(1, tally.DodgeSteps));
                Power<AuroraWhirl>(legend, "aurora_whirl")?.Slipped(__instance, held, legend);
            }
            catch (Exception exception)
            {
                LegendKit.Warn("the dodge went unanswered", exception);
            }
        }

        // movement speed grows with each held step while the blades are in hand.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
        private static void Quicker(Player __instance, ref float __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            ItemDrop.ItemData held = __instance.GetCurrentWeapon();
            Legend legend = null;
            if (held == null || BladesOf(held, out legend) == null) return;
            Untouched tally = TallyOf(legend);
            // the bonus is added to the game's modifier; 10 held steps at 0.012 add 0.12.
            if (tally != null) __result += tally.Held * tally.Speed;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Woke()
        {
            _lastTrigger = null;
            _lastLanded = null;
            _secondary = null;
            _gripOf = null;
            _rimeSkin = null;
            _auroraSkin = null;
            _rimeBone = null;
            _auroraBone = null;
            foreach (Legend legend in SupporterLegendaries.All) Power<Untouched>(legend, "untouched")?.Clear();
        }
    }

    internal abstract class SwiftClass : LegendPowerClass
    {
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            // a legend with slot 0 or less passes; any slot above 0 records a problem and fails.
            if (legend.Slot <= 0) return true;
            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        // a colour as the file writes it; any alpha is ignored.
        protected static Color Tone(Dictionary<string, object> p, string key, Color fallback)
        {
            List<object> value = LegendDefinitions.Obj(p, key) as List<object>;
            // needs at least three numbers; a shorter list or a value that is not a list gives the
            // fallback, and [0.2, 0.5, 1, 0.3] gives (0.2, 0.5, 1, 1).
            return value == null || value.Count < 3 ? fallback
                : new Color(LegendDefinitions.F(value[0]), LegendDefinitions.F(value[1]), LegendDefinitions.F(value[2]), 1f);
        }
    }

}
