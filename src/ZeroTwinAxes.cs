/*
 * Builds a twin-axe legendary weapon out of a base axe and drives its on-swing powers. TwinBlades
 * rewrites the item's damage and attacks, strips named child effects and swaps the held mesh for
 * the forged axes. TwinThrow replaces the secondary attack with two linked returning throws
 * carried on a cloned spear projectile. TwinBolt, TwinBeam and TwinBurst look up or clone their
 * prefabs once in Forge; in play, Loose, Swung with Tick, and Land use them. TwinBeam and
 * TwinBurst keep counters across calls, so each swing or landed blow must reach the same instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The twin axes themselves. Their damage turns to fire at the tier's element value, and
    /// lightning, poison and the base spawn-on-hit effects are taken off. The base lightning
    /// and cloud effects are stripped, and the forged axes are worn in the Berserkir grip with
    /// their halo shells.
    /// </summary>
    internal sealed class TwinBlades
    {
        /// <summary>
        /// Turns the weapon's damage into pure fire at the tier's element value and clears every
        /// spawn-on-hit effect on both attacks. It returns a tooltip fragment.
        /// </summary>
        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // The damage set is edited as a local and then assigned back, so the write-back a few
            // lines down is what commits the changes.
            var damage = shared.m_damages;
            damage.m_lightning = 0f;
            damage.m_poison = 0f;
            // Negative element values clamp to zero: an Element of -3 gives 0 fire, while 12.4
            // gives 12.4.
            damage.m_fire = Mathf.Max(0f, legend.Tier.Element);
            damage.m_frost = 0f;
            shared.m_damages = damage;
            // Only lightning and poison growth per level is cleared, so any fire or frost growth
            // the base item had is kept.
            var per = shared.m_damagesPerLevel;
            per.m_lightning = 0f;
            per.m_poison = 0f;
            shared.m_damagesPerLevel = per;
            // Removing the status effect and spawn-on-hit entries also removes the base item's
            // on-hit extras.
            shared.m_attackStatusEffect = null;
            if (shared.m_attack != null)
            {
                // Cloning first means the edits land on this item's own Attack object rather than
                // on the one it was holding before.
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
            // The element is rounded for display, so 12.6 shows as 13.
            return ", fire on Ember and frost on Rime (" +
                Mathf.RoundToInt(legend.Tier.Element).ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Takes the base effects named in <see cref="Strip"/> off the prefab, then dresses the grip.
        /// </summary>
        internal string Look(GameObject prefab, Legend legend)
        {
            // Counts the removed children for the returned text.
            int carried = 0;
            // The true argument includes inactive children, so hidden effects are found too.
            foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
            {
                // The null check covers children destroyed earlier in this loop, as when a
                // stripped parent's descendants come up later. The root is skipped even if its
                // name matches.
                if (child == null || child == prefab.transform) continue;
                // Names must match an entry in Strip exactly and case-sensitively.
                if (Array.IndexOf(Strip, child.name) < 0) continue;
                UnityEngine.Object.DestroyImmediate(child.gameObject);
                carried++;
            }
            int glowing = Wear(prefab, legend, out int shells);
            return ", " + carried + " base effect(s) taken off, " + (glowing > 0
                ? glowing + " axe(s) in the Berserkir grip with " + shells + " halo shell(s)"
                : "the Berserkir axes kept in the hands");
        }

        /// <summary>
        /// The forged axes off their own bundle, laid across the Berserkir grip with glowing
        /// materials and a rune shell each, Ember in orange and Rime in blue.
        /// </summary>
        internal string Skin = "MP_LegendModel_ZeroTwinAxesSkin";
        /// <summary>
        /// Halo colour for a worn piece named "Ember".
        /// </summary>
        internal Color EmberHalo = new Color(1f, 0.42f, 0.12f, 1f);
        /// <summary>
        /// Halo colour for a worn piece named "Rime".
        /// </summary>
        internal Color RimeHalo = new Color(0.35f, 0.72f, 1f, 1f);
        /// <summary>
        /// Child names that Look destroys on the prefab.
        /// </summary>
        internal string[] Strip = new string[] { "Lightning", "Clouds" };

        /// <summary>
        /// Returns the number of worn axe pieces and, through shells, the number of halo objects
        /// RarityShell added. It returns 0 with no change when it cannot dress the grip.
        /// </summary>
        private int Wear(GameObject prefab, Legend legend, out int shells)
        {
            shells = 0;
            // Only a direct child named attach_skin is searched.
            var attach = prefab.transform.Find("attach_skin");
            if (attach == null || string.IsNullOrEmpty(Skin)) return 0;
            SkinnedMeshRenderer grip = null;
            foreach (var renderer in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers whose object name starts with "MP_" are passed over. The first other
                // renderer becomes the grip.
                if (renderer == null || renderer.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
                    continue;
                // An Ember or Rime renderer means the prefab was already dressed, so a second call
                // leaves it alone.
                if (renderer.gameObject.name == "Ember" || renderer.gameObject.name == "Rime") return 0;
                grip = renderer;
                break;
            }
            var model = SupporterLegendaries.ModelOf(legend.ModelBundle, Skin);
            // An empty array stands in for a missing model so that the single check below covers
            // both failures.
            var mesh = model != null ? model.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            if (grip == null || mesh.Length == 0)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find " + Skin +
                    " or the Berserkir grip, so the hands hold the base axes. Everything else is unaffected.");
                return 0;
            }
            var bounds = grip.localBounds;
            // Expand grows the size by the given amount on every axis. A grip of size (1, 2, 2)
            // has magnitude 3, so each axis grows by 0.75.
            bounds.Expand(bounds.size.magnitude * 0.25f);
            // A Lit colour with zero alpha counts as unset, and HaloColour is used instead.
            Color ember = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
            var pieces = new List<SkinnedMeshRenderer>();
            for (int i = 0; i < mesh.Length; i++)
            {
                // The first skin mesh reuses the grip itself. Each further mesh gets a copy placed
                // under the same parent with its local transform kept, so two meshes give the grip
                // plus one copy.
                var worn = i == 0 ? grip : UnityEngine.Object.Instantiate(grip.gameObject, grip.transform.parent, false).GetComponent<SkinnedMeshRenderer>();
                if (worn == null) continue;
                // Taking the mesh's name is what lets the halo step below pick the Ember or Rime
                // colour.
                worn.gameObject.name = mesh[i].gameObject.name;
                worn.sharedMesh = mesh[i].sharedMesh;
                worn.sharedMaterials = Glowing(mesh[i].sharedMaterials, ember);
                // Every piece shares the enlarged grip bounds.
                worn.localBounds = bounds;
                worn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                worn.receiveShadows = false;
                pieces.Add(worn);
            }
            bool wasActive = attach.gameObject.activeSelf;
            // RarityShell.Wrap runs with attach_skin switched on. The earlier active state is put
            // back right after.
            attach.gameObject.SetActive(true);
            var dressed = new List<GameObject>();
            foreach (var worn in pieces)
            {
                // Pieces named neither Rime nor Ember fall back to the legend's halo colour.
                Color halo = worn.gameObject.name == "Rime" ? RimeHalo : worn.gameObject.name == "Ember" ? EmberHalo : legend.HaloColour;
                RarityShell.Wrap(worn.gameObject, legend.Step, halo, dressed);
            }
            attach.gameObject.SetActive(wasActive);
            shells = dressed.Count;
            return pieces.Count;
        }

        /// <summary>
        /// Copies each material so the originals are not edited, and turns on emission wherever the
        /// shader has _EmissionColor. Null slots stay null at the same index, so material slots
        /// still line up with submeshes.
        /// </summary>
        private static Material[] Glowing(Material[] from, Color ember)
        {
            var worn = new Material[from.Length];
            for (int m = 0; m < from.Length; m++)
            {
                if (from[m] == null) continue;
                var material = new Material(from[m]);
                material.name = from[m].name + "_Worn";
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // The colour is scaled into HDR: (1, 0.42, 0.12, 1) becomes (4, 1.68, 0.48,
                    // 4).
                    material.SetColor("_EmissionColor", ember * 4f);
                }
                worn[m] = material;
            }
            return worn;
        }
    }

    /// <summary>
    /// The secondary attack: both axes thrown in an open V on a clone of the Carapace spear's
    /// thrown projectile, out to their range and home again, with a short melee hit kept
    /// alongside. If the game has no such throw, the secondary attack stays the Berserkir cleave.
    /// </summary>
    internal sealed class TwinThrow
    {
        /// <summary>
        /// Rule for the left-hand fire axe. Forge links it to RimeRule as its twin.
        /// </summary>
        internal ThrowRule EmberRule;
        internal ThrowRule RimeRule;
        /// <summary>
        /// Copy of the base secondary attack, taken before it is replaced.
        /// </summary>
        internal Attack Melee;
        internal string Carrier = "SpearCarapace";
        internal string EmberLook = "MP_LegendModel_ZeroEmber";
        internal string RimeLook = "MP_LegendModel_ZeroRime";
        internal Color EmberGlow = new Color(1f, 0.45f, 0.15f, 1f);
        internal Color RimeGlow = new Color(0.4f, 0.75f, 1f, 1f);
        /// <summary>
        /// Range is in metres before LegendGrowth.Reach scales it. BackShare scales the damage of
        /// the return flight.
        /// </summary>
        internal float Range = 46f, Speed = 30f, BackSpeed = 34f, BackShare = 0.6f, Radius = 0.5f, Stamina = 20f;
        /// <summary>
        /// Angle is half the V: Describe prints Angle * 2, which is 12 degrees. Share is the melee
        /// damage multiplier and the throw's damage share.
        /// </summary>
        internal float Angle = 6f, Share = 0.8f, Spin = 1100f, Meet = 0.5f;

        /// <summary>
        /// Replaces the secondary attack with the paired throw. It returns "" whenever a step
        /// fails, and then the base cleave is left in place.
        /// </summary>
        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            if (shared.m_secondaryAttack == null) return "";
            Melee = shared.m_secondaryAttack.Clone();
            Melee.m_spawnOnHit = null;
            Melee.m_spawnOnHitChance = 0f;
            var weapon = PrefabManager.Instance.GetPrefab(Carrier);
            var carrier = weapon != null ? weapon.GetComponent<ItemDrop>() : null;
            // The projectile is read from the carrier spear's secondary attack. Any missing link
            // in that chain gives null.
            var outward = carrier != null && carrier.m_itemData != null && carrier.m_itemData.m_shared != null && carrier.m_itemData.m_shared.m_secondaryAttack != null
                ? carrier.m_itemData.m_shared.m_secondaryAttack.m_attackProjectile
                : null;
            if (outward == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Carrier +
                    " throw to carry " + legend.Prefab + "'s axes, so its secondary attack stays the Berserkir cleave. Everything else is unaffected.");
                return "";
            }
            // When ArtLater is set, no look is loaded now. The throws are recorded as LaterThrow
            // entries with their asset names instead.
            var emberLook = legend.ArtLater ? null : SupporterLegendaries.ModelOf(legend.ModelBundle, EmberLook);
            var rimeLook = legend.ArtLater ? null : SupporterLegendaries.ModelOf(legend.ModelBundle, RimeLook);
            // Rime flies from the right hand and chills. Ember flies from the left and burns.
            RimeRule = Rule(legend, RimeGlow, false, false);
            EmberRule = Rule(legend, EmberGlow, true, true);
            // Rime is made first because its rule must exist before Ember's rule points to it as
            // Twin.
            var rime = ReturningThrow.Make(legend.Prefab + "_Rime", outward, rimeLook, RimeRule, false);
            if (rime == null) return "";
            EmberRule.Twin = RimeRule;
            EmberRule.TwinAngle = Angle;
            EmberRule.MeetAt = Meet;
            // Only Ember's rule carries the crossing callback, the twin link and the MeetAt share.
            EmberRule.Crossed = (owner, item, at) => ZeroTwinAxes.Crossed(owner, item, at);
            var ember = ReturningThrow.Make(legend.Prefab + "_Ember", outward, emberLook, EmberRule, false);
            if (ember == null) return "";
            if (legend.ArtLater)
            {
                legend.Throws.Add(new LaterThrow { Made = rime, Rule = RimeRule, Asset = RimeLook });
                legend.Throws.Add(new LaterThrow { Made = ember, Rule = EmberRule, Asset = EmberLook });
            }
            // The kept melee hit is a short, low cleave scaled by Share.
            var melee = Melee.Clone();
            melee.m_attackRange = 0.6f;
            melee.m_attackHeight = 1.35f;
            melee.m_attackOffset = 0f;
            melee.m_damageMultiplier = Share;
            melee.m_spawnOnHit = null;
            melee.m_spawnOnHitChance = 0f;
            // Only the Ember throw is passed to Arm. Rime reaches the attack through
            // EmberRule.Twin.
            if (!ReturningThrow.Arm(shared, ember, EmberRule, melee)) return "";
            return ", both axes thrown in a " + Mathf.RoundToInt(Angle * 2f).ToString(CultureInfo.InvariantCulture) +
                " degree V out to " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m and home again";
        }

        /// <summary>
        /// Builds one throw's rule from the shared flight settings. Only the glow, hand and
        /// burn-or-chill shaping differ between the two axes.
        /// </summary>
        private ThrowRule Rule(Legend legend, Color glow, bool left, bool fire)
        {
            return new ThrowRule
            {
                Range = Range,
                Speed = Speed,
                BackSpeed = BackSpeed,
                BackShare = BackShare,
                Radius = Radius,
                Stamina = Stamina,
                Fan = 1,
                LookOffset = new Vector3(0f, -0.45f, -0.05f),
                LookTurn = new Vector3(0f, -90f, 0f),
                Glow = glow,
                LeftHand = left,
                Hold = true,
                Spin = Spin,
                FlyingKey = "legend_zero_twinaxes_flying",
                Shape = fire ? (Action<HitData>)ZeroTwinAxes.Burn : ZeroTwinAxes.Chill,
                Reach = (owner, item) => LegendGrowth.Reach(item),
                Struck = ZeroTwinAxes.Struck
            };
        }

        /// <summary>
        /// With a Might of 100 and a reach multiplier of 1.5, this reads 69 m, 80 going out and 48
        /// on the way back.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            float might = ZeroTwinAxes.Might(item) * Share;
            int reach = Mathf.RoundToInt(Range * LegendGrowth.Reach(item));
            return Loc.T("legend_power_zero_throw",
                reach.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * BackShare).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The round off every swing: a small projectile of fire or frost. A prefab of the made
    /// name already held is reused; otherwise one is cloned from the game's projectile and tamed.
    /// </summary>
    internal sealed class TwinBolt
    {
        /// <summary>
        /// Game projectiles that are cloned for the fire and frost rounds.
        /// </summary>
        internal string Fire = "Imp_fireball_projectile";
        internal string Frost = "hatchling_cold_projectile";
        /// <summary>
        /// Share is the fraction of Might a round deals. Lift is the upward tilt in degrees.
        /// </summary>
        internal float Share = 0.16f, Speed = 26f, Push = 15f, Life = 5.5f, Lift = 2f, Arm = 5f;
        internal GameObject Ember, Rime;

        /// <summary>
        /// Either round can exist without the other. "" comes back only when both fail.
        /// </summary>
        internal string Forge(Legend legend)
        {
            Ember = Round(legend, Fire, "_Fireball", "fire");
            Rime = Round(legend, Frost, "_Iceball", "frost");
            if (Ember == null && Rime == null) return "";
            return ", a round of fire or frost off every swing";
        }

        private GameObject Round(Legend legend, string source, string tail, string what)
        {
            // A prefab already registered under the made name is returned, so calling Forge again
            // does not clone twice.
            var made = legend.Prefab + tail;
            var carried = PrefabManager.Instance.GetPrefab(made);
            if (carried != null) return carried;
            var prefab = PrefabManager.Instance.GetPrefab(source);
            if (prefab == null || prefab.GetComponent<Projectile>() == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + source + " for " +
                    legend.Prefab + "'s " + what + " round, so that side swings without one. Everything else is unaffected.");
                return null;
            }
            // The clone is tamed and registered with Jotunn before it is returned.
            var tame = PrefabManager.Instance.CreateClonedPrefab(made, prefab);
            if (tame == null) return null;
            ZeroTwinAxes.Tame(tame.GetComponent<Projectile>());
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(tame, false));
            return tame;
        }

        /// <summary>
        /// Out of the swinging hand, or above the centre when there is none, along the aim
        /// tilted by <see cref="Lift"/> degrees.
        /// </summary>
        internal void Loose(Player player, ItemDrop.ItemData item, bool ember)
        {
            // The ember flag picks both the prefab and the hand, and later whether the damage is
            // fire or frost.
            var prefab = ember ? Ember : Rime;
            if (prefab == null || player == null || item == null) return;
            var hand = ZeroTwinAxes.HandOf(player, ember);
            // With no hand found, the round starts 0.4 m above the player's centre.
            var start = hand != null ? hand.position : player.GetCenterPoint() + Vector3.up * 0.4f;
            var aim = player.GetAimDir(start);
            // A near-zero aim falls back to the player's facing.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            // The cross product gives the horizontal side axis. It is near zero when aiming
            // straight up or down, and then no tilt is applied.
            var side = Vector3.Cross(Vector3.up, aim);
            // A negative angle about that side axis raises the aim by Lift degrees.
            if (Lift > 0f && side.sqrMagnitude > 0.001f) aim = Quaternion.AngleAxis(-Lift, side.normalized) * aim;
            var kind = new HitData.DamageTypes();
            float might = ZeroTwinAxes.Roll(player, item, Share);
            if (ember) kind.m_fire = might; else kind.m_frost = might;
            // Spawning 0.5 m along the aim keeps the round from starting inside the hand.
            ZeroTwinAxes.Shoot(prefab, player, item, start + aim * 0.5f, aim, Speed, kind, Push, Life, Arm);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // A Might of 100 shows 16.
            float might = ZeroTwinAxes.Might(item) * Share;
            return Loc.T("legend_power_zero_bolt",
                Mathf.RoundToInt(might).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The beam of fire and frost. It wakes after a random count of swings between
    /// <see cref="Low"/> and <see cref="High"/> when its cool-down is spent, and pours when
    /// attack is held for <see cref="Hold"/> seconds within the warm window.
    /// </summary>
    internal sealed class TwinBeam
    {
        /// <summary>
        /// Swings counts swings since the last roll. Wants is the rolled count needed to wake the
        /// beam.
        /// </summary>
        internal int Low = 7, High = 10, Swings, Wants;
        /// <summary>
        /// Warm holds the Time.time deadline of the warm window, with 0 meaning not warm. Pressed
        /// is the number of seconds attack has been held.
        /// </summary>
        internal float Hold = 0.35f, Warm, Pressed, Window = 6f;
        /// <summary>
        /// Tried blocks another start until the attack button is released.
        /// </summary>
        internal bool Tried;
        internal BeamRule Rule = new BeamRule
        {
            Item = "",
            Projectile = "projectile_beam",
            Other = "hatchling_cold_projectile",
            FirstKind = 0x3,
            SecondKind = 0x4,
            Bolts = 22,
            Gap = 0.08f,
            Speed = 44f,
            Spread = 1.4f,
            Share = 0.12f,
            Cooldown = 14f,
            Life = 2f,
            Ahead = 1.4f,
            Lift = 0.4f,
            Hit = "fx_goblinking_beam_hit"
        };

        /// <summary>
        /// If the beam prefab cannot be made, this returns "". Swung and Tick then do nothing,
        /// because they check Rule.Made.
        /// </summary>
        internal string Forge(Legend legend)
        {
            if (ChannelBeam.Make(legend.Prefab + "_TwinBeam", Rule) == null) return "";
            Roll();
            return ", and a beam of fire and frost that wakes every " + Low.ToString(CultureInfo.InvariantCulture) +
                " to " + High.ToString(CultureInfo.InvariantCulture) + " swings";
        }

        private void Roll()
        {
            Swings = 0;
            // Random.Range excludes its integer upper bound, so the +1 makes High reachable: 7 to
            // 10 gives 7, 8, 9 or 10. Min and Max tolerate swapped bounds.
            Wants = UnityEngine.Random.Range(Mathf.Min(Low, High), Mathf.Max(Low, High) + 1);
        }

        internal void Swung(Player player)
        {
            if (Rule.Made == null || player == null) return;
            Swings++;
            // At least two swings are needed whatever the roll.
            if (Swings < Mathf.Max(2, Wants)) return;
            // The count is rerolled even while the beam is cooling down, so swings made during the
            // cool-down do not carry over.
            Roll();
            if (ChannelBeam.CoolLeft(Rule) > 0f) return;
            Warm = Time.time + Window;
            Pressed = 0f;
            // Setting Tried here means a button still held from the swing must be released before
            // a fresh hold counts.
            Tried = true;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("legend_zero_twinaxes_beam_warm"));
            Plugin.Detail("Supporter legendaries: Ember and Rime are ready to pour their beam.");
        }

        internal void Tick(Player player, ItemDrop.ItemData item)
        {
            // Idle unless a warm window is open.
            if (Warm <= 0f || Rule.Made == null) return;
            // Death or the end of the window closes it.
            if (player == null || player.IsDead() || Time.time > Warm)
            {
                Warm = 0f;
                return;
            }
            // Open menus, the console or chat reset the hold but keep the window open.
            if (item == null || Ui.Busy() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                Pressed = 0f;
                return;
            }
            if (!(Keys.Button("Attack") || Keys.Button("JoyAttack")))
            {
                Pressed = 0f;
                Tried = false;
                return;
            }
            // After one attempt, success or not, the button must be released before the next.
            if (Tried) return;
            Pressed += Time.deltaTime;
            // At 60 frames a second, the 0.35 s hold takes about 21 frames.
            if (Pressed < Hold) return;
            Tried = true;
            // A failed start leaves Warm set, so the player can release and try again until the
            // window ends.
            if (ChannelBeam.Start(player, item, Rule))
            {
                Warm = 0f;
                player.Message(MessageHud.MessageType.Center, Loc.T("legend_zero_twinaxes_beam"));
                Plugin.Detail("Supporter legendaries: Ember and Rime poured the beam of fire and frost.");
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_zero_beam",
                Low.ToString(CultureInfo.InvariantCulture),
                High.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ChannelBeam.PerBolt(item, Rule) * Rule.Bolts).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Every fifth landed blow: in turn a burst of fire around the target or a wide frost nova
    /// cloned from <c>FenringIceNova_aoe</c>, each with shards scattered around the struck. If
    /// the nova cannot be made, every such blow bursts in fire.
    /// </summary>
    internal sealed class TwinBurst
    {
        /// <summary>
        /// Frost nova prefab. It stays null when FrenringIceNova_aoe is missing, and every burst is
        /// then fire.
        /// </summary>
        internal GameObject Nova;
        /// <summary>
        /// Every is the number of landed blows per burst. Landed counts toward it.
        /// </summary>
        internal int Every = 5, Landed;
        internal bool FrostNext;
        internal string FireLook = "fx_fireball_staff_explosion";
        internal string FrostArea = "FenringIceNova_aoe";
        internal float FireRadius = 3f, FireShare = 0.45f, FrostRadius = 5f, FrostShare = 0.35f, ShardShare = 0.12f, ShardSpeed = 24f, Push = 40f;
        internal int Shards = 6;
        internal string FireShard = "Imp_fireball_projectile", FrostShard = "hatchling_cold_projectile";
        /// <summary>
        /// Base flight distance of the shards in metres before reach scaling.
        /// </summary>
        private const float ShardReach = 21f;

        /// <summary>
        /// Reuses a nova already registered under the made name, or clones and tames the area. It
        /// returns the text even when the nova is missing.
        /// </summary>
        internal string Forge(Legend legend)
        {
            string made = legend.Prefab + "_FrostNova";
            var prefab = PrefabManager.Instance.GetPrefab(made);
            if (prefab == null)
            {
                var area = PrefabManager.Instance.GetPrefab(FrostArea);
                if (area == null || area.GetComponent<Aoe>() == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + FrostArea +
                        " for " + legend.Prefab + "'s frost nova, so every fifth blow only bursts in fire. Everything else is unaffected.");
                }
                else
                {
                    prefab = PrefabManager.Instance.CreateClonedPrefab(made, area);
                    if (prefab != null)
                    {
                        ZeroTwinAxes.Tame(prefab.GetComponent<Aoe>(), made);
                        PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
                    }
                }
            }
            Nova = prefab;
            return ", every " + Every.ToString(CultureInfo.InvariantCulture) + "th blow a fire burst and a frost nova in turn";
        }

        internal void Land(Player player, ItemDrop.ItemData item, Character target)
        {
            Landed++;
            // The floor of two keeps bursts from firing on every blow. With Every at 5, blows one
            // to four return and the fifth bursts and resets.
            if (Landed < Mathf.Max(2, Every)) return;
            Landed = 0;
            var at = target.transform.position;
            float mult = LegendGrowth.Reach(item);
            // FrostNext flips on every burst, but frost needs a nova too. With a nova the first
            // burst is fire and then they alternate.
            bool frost = FrostNext && Nova != null;
            FrostNext = !FrostNext;
            // Shards go out first, using the same fire or frost choice as the area.
            Scatter(player, item, target, frost);
            if (frost)
            {
                var kind = new HitData.DamageTypes();
                kind.m_frost = ZeroTwinAxes.Roll(player, item, FrostShare);
                // The callback overrides the cloned area's damage, its radius scaled by reach, and
                // its push.
                ZeroTwinAxes.Area(Nova, player, item, at, area =>
                {
                    area.m_damage = kind;
                    area.m_radius = FrostRadius * mult;
                    area.m_attackForce = Push;
                });
            }
            else
            {
                LegendFx.Show(FireLook, target.GetCenterPoint(), Quaternion.identity, LegendFx.Big(0.6f, 1f), 4f, FxNear.Push);
                var kind = new HitData.DamageTypes();
                kind.m_fire = ZeroTwinAxes.Roll(player, item, FireShare);
                // The fire sphere is centred 0.8 m above the target's position.
                ZeroTwinAxes.Sphere(player, item, kind, at + Vector3.up * 0.8f, FireRadius * mult, Push);
            }
        }

        /// <summary>
        /// Shards of fire or frost sent out in a full circle from the struck body through
        /// <see cref="LegendKit.Radial"/>.
        /// </summary>
        private void Scatter(Player player, ItemDrop.ItemData item, Character target, bool frost)
        {
            // Nothing is scattered for a zero or negative shard count.
            if (Shards <= 0 || player == null || item == null || target == null) return;
            var prefab = LegendKit.Prefab(frost ? FrostShard : FireShard);
            if (prefab == null || prefab.GetComponent<Projectile>() == null) return;
            var kind = new HitData.DamageTypes();
            float might = ZeroTwinAxes.Roll(player, item, ShardShare);
            if (frost) kind.m_frost = might; else kind.m_fire = might;
            var origin = target.GetCenterPoint() + Vector3.up * 0.3f;
            // Flight long enough to cover the reach, grown with the forge.
            float life = ShardReach * LegendGrowth.Reach(item) / ShardSpeed;
            // A fresh random value from 0 to 60 is drawn for the ring on each burst.
            LegendKit.Radial(prefab, player, item, origin, Shards, ShardSpeed, kind, 15f, life, 0.05f, UnityEngine.Random.Range(0f, 60f));
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // With a Might of 100 and a reach of 1, this reads a 3 m fire burst for 45 and a 5 m
            // frost nova for 35.
            float might = ZeroTwinAxes.Might(item);
            float mult = LegendGrowth.Reach(item);
            return Loc.T("legend_power_zero_burst",
                Every.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(FireRadius * mult).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * FireShare).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(FrostRadius * mult).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * FrostShare).ToString(CultureInfo.InvariantCulture),
                Shards.ToString(CultureInfo.InvariantCulture));
        }
    }
}
