/*
 * Three shield powers: a forward rush that pins and crushes, a four-quarter ward that learns the
 * kinds of blow taken, and a summoned dome that burns and pushes nearby foes. In each class, Forge
 * resets its state and returns a text fragment, Forget ends what is running, and Describe builds a
 * localized tooltip line. ShieldRush and HallOfTheSlain check stamina and a cooldown, then start a
 * coroutine through Supporters.Run that deals damage with JarlPowers.Strike, timed against Unity
 * game time. WatchRotation keeps a four-bit mask: Kind classifies a hit, Brace scales it by the
 * mask, Answer updates the mask, and Tick clears it after a calm spell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>A shield rush: the bearer charges forward, pinning the first foe met and shoving the others aside. A pinned foe driven against a wall or rising ground is crushed, a boss is only shoved and ends the rush, and a foe still pinned at the end is thrown ahead.</summary>
    internal sealed class ShieldRush
    {
        /// <summary>
        /// Go refuses to start while this holds, and Forget ends it by zeroing _until.
        /// </summary>
        internal bool Rushing => UnityEngine.Time.time < _until;

        /// <summary>
        /// The rush is cut into steps of this many metres, each checked for walls and foes.
        /// </summary>
        private const float Step = 0.25f;

        /// <summary>
        /// Time is the rush length in seconds. Share, Carry and Crush scale Biflindi.Might for side
        /// shoves, the final throw or boss hit, and the crush. Lane sets the width searched for
        /// foes.
        /// </summary>
        internal float Distance = 8f, Time = 0.5f, Lane = 1.8f, Share = 0.35f, Crush = 1.9f, Carry = 0.7f, Guard = 0.25f;
        internal float Push = 80f, Stagger = 6f, Stamina = 26f, Cooldown = 5f;
        internal string Start = "vfx_HitSparks", Sound = "sfx_fader_spin", Hit = "fx_Cinder_hit", Smash = "fx_goblinking_groundpunch", Crack = "sfx_stonegolem_attack_hit";
        /// <summary>
        /// _readyAt is when the cooldown ends; _until is when the rush stops counting as running.
        /// </summary>
        private float _readyAt, _until;

        internal string Forge(Legend legend)
        {
            // Zeroing both drops any cooldown or rush left from before the item was set up.
            _readyAt = 0f;
            _until = 0f;
            return ", block with attack for a " + Mathf.RoundToInt(Distance).ToString(CultureInfo.InvariantCulture) + " m shield rush that pins and crushes";
        }

        internal void Forget() { _until = 0f; }

        internal void Go(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // A rush already running is refused here, so at most one Drive runs per instance.
            if (player == null || item == null || player.IsDead() || Rushing) return;
            if (player.IsStaggering() || player.InDodge() || player.IsAttached() || player.IsTeleporting() || player.IsSwimming() || player.IsEncumbered() || player.InAttack()) return;
            // The remaining cooldown is rounded up, so 1.2 s left is reported as 2.
            if (UnityEngine.Time.time < _readyAt) { LegendKit.Say(player, "legend_biflindi_rush_cooling", Mathf.CeilToInt(_readyAt - UnityEngine.Time.time)); return; }
            if (!player.HaveStamina(Stamina)) { LegendKit.Say(player, "legend_biflindi_rush_tired"); return; }
            player.UseStamina(Stamina);
            // Clamping to at least 0.2 s means a zero or negative Cooldown still spaces rushes
            // apart.
            _readyAt = UnityEngine.Time.time + Mathf.Max(0.2f, Cooldown);
            // With Time 0.5 the rush is flagged for 0.85 s, a margin past the motion itself; Drive
            // shortens this to 0.1 s once it finishes.
            _until = UnityEngine.Time.time + Mathf.Max(0.1f, Time) + 0.35f;
            Supporters.Run(Drive(player, item, legend));
        }

        /// <summary>
        /// Sphere-casts ahead and reports a wall only when the solid thing hit is not part of a
        /// Character, so foes in the path never count as walls; a hit with no collider counts as a
        /// wall.
        /// </summary>
        private static bool Walled(Vector3 from, Vector3 dir, float far, float radius)
        {
            RaycastHit hit;
            if (!Physics.SphereCast(from, radius, dir, out hit, far, OdinsRavens.Solid, QueryTriggerInteraction.Ignore)) return false;
            return hit.collider == null || hit.collider.GetComponentInParent<Character>() == null;
        }

        /// <summary>
        /// True when solid ground at the destination is more than 1.1 m above the start height;
        /// false if there is no zone system or no height is found.
        /// </summary>
        private static bool Rises(Vector3 from, Vector3 to)
        {
            ZoneSystem zones = ZoneSystem.instance;
            float ground;
            if (zones == null || !zones.GetSolidHeight(to, out ground, 2)) return false;
            return ground - from.y > 1.1f;
        }

        private IEnumerator Drive(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // The facing is flattened so the rush stays level and the bearer keeps this rotation
            // throughout.
            Vector3 dir = OdinsRavens.Flat(player.transform.forward);
            Quaternion face = Quaternion.LookRotation(dir, Vector3.up);
            Vector3 at = player.transform.position;
            // With Distance 8, reach 1 and Step 0.25 this gives 32 steps; with Time 0.5 each step
            // waits 0.5 / 32 ≈ 0.016 s.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Distance * LegendGrowth.Reach(item) / Step));
            float each = Mathf.Max(0.01f, Time) / steps;
            float might = Biflindi.Might(item);
            Biflindi.Show(Start, Biflindi.Boss(player), 1f);
            Biflindi.Show(Sound, at, 1f);
            HashSet<Character> shoved = new HashSet<Character>();
            List<Character> near = new List<Character>(16);
            Character pinned = null;
            bool crushed = false;
            for (int i = 1; i <= steps; i++)
            {
                if (player == null || player.IsDead()) yield break;
                Vector3 ground = LegendKit.Ground(at + dir * Step);
                // The bearer is blocked by a wall within 0.6 m at chest height, or by ground
                // rising more than 1.1 m at the next step.
                bool blocked = Walled(at + Vector3.up * 1f, dir, 0.6f, 0.4f) || Rises(at, ground);
                if (pinned != null && !pinned.IsDead())
                {
                    // The pinned foe is held 0.9 m plus its own radius ahead of the bearer, so
                    // larger foes sit further out.
                    float keep = 0.9f + pinned.GetRadius();
                    Vector3 held = LegendKit.Ground(ground + dir * keep);
                    // The pinned foe is crushed if the bearer is blocked, if a wall lies just
                    // ahead of the foe, or if the ground at its held spot rises too high; the
                    // crush ends the stepping.
                    if (blocked || Walled(pinned.GetCenterPoint(), dir, Step + pinned.GetRadius() * 0.6f, Mathf.Clamp(pinned.GetRadius() * 0.6f, 0.2f, 0.8f)) || Rises(pinned.transform.position, held))
                    {
                        Smashed(player, item, legend, pinned, dir, might);
                        crushed = true;
                        break;
                    }
                    // The bearer moves first and the pinned foe is then placed ahead of that new
                    // spot, so the pair advance together.
                    CreatureMover.Move(player, ground, face);
                    Biflindi.Grounded(player, ground.y);
                    CreatureMover.Move(pinned, held, pinned.transform.rotation);
                    at = ground;
                }
                else
                {
                    // With nothing pinned, a wall simply ends the rush with no crush.
                    if (blocked) break;
                    CreatureMover.Move(player, ground, face);
                    Biflindi.Grounded(player, ground.y);
                    at = ground;
                    // Foes are gathered in a sphere 0.9 m ahead and 1 m up, of radius Lane / 2 +
                    // 0.4 (1.3 m by default). Once a foe is pinned, later steps take the branch
                    // above and do not search again.
                    OdinsTwinBlades.Around(player, at + Vector3.up + dir * 0.9f, Lane * 0.5f + 0.4f, near);
                    foreach (Character target in near)
                    {
                        // The shoved set keeps any foe from being hit twice in one rush.
                        if (target == null || target.IsDead() || shoved.Contains(target)) continue;
                        // A pinned foe that dies stays in pinned, so later foes are shoved aside
                        // rather than pinned.
                        if (pinned == null)
                        {
                            if (target.IsBoss())
                            {
                                // A boss is never pinned: it takes the Carry hit with half stagger
                                // and the rush ends at once.
                                JarlPowers.Strike(player, item, target, LegendKit.Bite(HitData.DamageType.Blunt, Mathf.Round(might * Carry)), Push, Stagger * 0.5f, dir);
                                Biflindi.Show(Hit, target.GetCenterPoint());
                                shoved.Add(target);
                                // Zeroing _until clears Rushing at once, because yield break skips
                                // the closing line that would otherwise set it.
                                _until = 0f;
                                yield break;
                            }
                            // The first non-boss foe met becomes the pinned one; any others found
                            // in the same search are shoved sideways.
                            pinned = target;
                            shoved.Add(target);
                            Biflindi.Show(Hit, target.GetCenterPoint());
                        }
                        else
                        {
                            shoved.Add(target);
                            // The sideways axis is flipped to whichever side the target stands on,
                            // so each foe is pushed away from the lane.
                            Vector3 left = Vector3.Cross(Vector3.up, dir);
                            if (Vector3.Dot(target.transform.position - at, left) < 0f) left = -left;
                            JarlPowers.Strike(player, item, target, LegendKit.Bite(HitData.DamageType.Blunt, Mathf.Round(might * Share)), Push, 1.5f, left);
                        }
                    }
                }
                yield return new WaitForSeconds(each);
            }
            // A foe still held when the steps run out is thrown forward with 1.6 times the push,
            // unless it was already crushed.
            if (!crushed && pinned != null && !pinned.IsDead() && player != null && !player.IsDead())
            {
                JarlPowers.Strike(player, item, pinned, LegendKit.Bite(HitData.DamageType.Blunt, Mathf.Round(might * Carry)), Push * 1.6f, 2f, dir);
                Biflindi.Show(Hit, pinned.GetCenterPoint(), 1.2f);
            }
            // Rushing stays true for 0.1 s more, then Go may start again once the cooldown allows.
            _until = UnityEngine.Time.time + 0.1f;
        }

        private void Smashed(Player player, ItemDrop.ItemData item, Legend legend, Character pinned, Vector3 dir, float might)
        {
            // Damage is Might × Crush scaled by the Blocking skill roll; with Might 50 and Crush
            // 1.9 that is 95 before the roll.
            float hit = Mathf.Round(might * Crush * player.GetRandomSkillFactor(Skills.SkillType.Blocking));
            JarlPowers.Strike(player, item, pinned, LegendKit.Bite(HitData.DamageType.Blunt, hit), Push * 0.3f, Stagger, dir);
            // The extra stagger is only applied if the crush did not kill the foe.
            if (!pinned.IsDead()) pinned.Stagger(dir);
            Biflindi.Show(Smash, pinned.GetCenterPoint() + dir * 0.4f, LegendFx.Big(0.8f, 1.1f));
            Biflindi.Show(Crack, pinned.GetCenterPoint());
            LegendKit.Say(player, "legend_biflindi_rush_crush");
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The tooltip shows the reach-scaled distance and the crush damage before the skill
            // roll.
            return Loc.T("legend_power_biflindi_rush", Mathf.RoundToInt(Distance * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Biflindi.Might(item) * Crush).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Four quarters that each light up when a blow of their kind (melee, missile, blast, spell) is taken. A lit quarter cuts blows of that kind; with all four lit the next blow is negated and the quarters go dark. They also go dark after a calm spell.</summary>
    internal sealed class WatchRotation
    {
        /// <summary>
        /// The four kinds are bit positions in Lit; All is 15, the mask with all four bits set.
        /// </summary>
        internal const int Melee = 0, Missile = 1, Blast = 2, Spell = 3, All = 15;

        /// <summary>
        /// Bit mask of lit quarters, from 0 (none) to 15 (all).
        /// </summary>
        internal int Lit;
        internal float Cut = 0.22f, Calm = 60f, Glow = 4f;
        internal string Look = "vfx_perfectblock", Sound = "sfx_perfectblock", Full = "fx_DvergerMage_Nova_ring", Void = "fx_GP_Activation";
        /// <summary>
        /// Game time of the last Answer; Tick measures the calm spell from here.
        /// </summary>
        private float _last;

        internal static readonly string[] KindKeys = { "legend_biflindi_kind_melee", "legend_biflindi_kind_missile", "legend_biflindi_kind_blast", "legend_biflindi_kind_spell" };

        internal string Forge(Legend legend)
        {
            Lit = 0;
            return ", and four painted quarters that learn the kinds of blow it has taken";
        }

        internal void Forget() { Lit = 0; }

        internal static int Kind(HitData hit)
        {
            // Any hit with an area radius counts as a blast, whatever its damage types.
            if (hit.m_radius > 0.01f) return Blast;
            HitData.DamageTypes types = hit.m_damage;
            float magic = types.m_fire + types.m_frost + types.m_lightning + types.m_poison + types.m_spirit;
            float flesh = types.m_blunt + types.m_slash + types.m_pierce + types.m_chop + types.m_pickaxe;
            // Elemental damage beating physical damage makes it a spell; for example 30 fire
            // against 20 slash is a spell, and a tie counts as physical.
            if (magic > flesh) return Spell;
            return hit.m_ranged ? Missile : Melee;
        }

        internal static int Count(int lit)
        {
            int count = 0;
            // Counts only the low four bits, one per quarter.
            for (int i = 0; i < 4; i++) if ((lit & (1 << i)) != 0) count++;
            return count;
        }

        internal bool Brace(HitData hit, int kind)
        {
            // With all four lit the hit is fully negated: no damage, push, stagger or status
            // effect, and true tells Answer to clear the quarters.
            if (Lit == All)
            {
                hit.ApplyModifier(0f);
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_statusEffectHash = 0;
                return true;
            }
            // A lit quarter scales the hit by 1 − Cut, so Cut 0.22 leaves 78% of the damage.
            if ((Lit & (1 << kind)) != 0 && Cut > 0f) hit.ApplyModifier(Mathf.Clamp01(1f - Cut));
            return false;
        }

        internal void Answer(Player player, int kind, bool negated)
        {
            // Any answered hit, negated or not, restarts the calm timer.
            _last = Time.time;
            if (negated)
            {
                Lit = 0;
                Biflindi.Show(Void, Biflindi.Boss(player), LegendFx.Big(0.8f, 1.1f));
                LegendKit.Shout(player, "legend_biflindi_watch_negate");
                return;
            }
            // The kind is clamped to 0–3 so a bad value still maps to a quarter; a quarter already
            // lit changes nothing and gives no message.
            int bit = 1 << Mathf.Clamp(kind, 0, 3);
            if ((Lit & bit) != 0) return;
            Lit |= bit;
            Biflindi.Show(Look, Biflindi.Boss(player), 0.8f);
            Biflindi.Show(Sound, Biflindi.Boss(player));
            if (Lit == All)
            {
                Biflindi.Show(Full, player.transform.position + Vector3.up * 0.2f, LegendFx.Big(0.7f, 1f));
                LegendKit.Shout(player, "legend_biflindi_watch_full");
            }
            else LegendKit.Say(player, "legend_biflindi_watch_lit", Loc.T(KindKeys[Mathf.Clamp(kind, 0, 3)]), Count(Lit));
        }

        internal void Tick()
        {
            // Lights go dark once no hit has been answered for Calm seconds, never sooner than 5
            // s.
            if (Lit != 0 && Time.time > _last + Mathf.Max(5f, Calm)) Lit = 0;
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Reports how many quarters are lit now and the cut as a percentage, 22 by default.
            return Loc.T("legend_power_biflindi_watch", Count(Lit).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Cut * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>A dome of painted shields raised about the bearer. While it stands, foes near its wall take fire damage and are pushed outward, harder when they are well inside.</summary>
    internal sealed class HallOfTheSlain
    {
        /// <summary>
        /// The hall prefab built by Forge; Loose refuses to run while it is null.
        /// </summary>
        internal GameObject Made;

        /// <summary>
        /// Hold is not read by the shown code. Share scales Might for the fire damage each pulse,
        /// Every is seconds between pulses, and Rest is the per-foe gap between hits.
        /// </summary>
        internal float Hold = 1.1f, Radius = 6f, Lasts = 8f, Cut = 0.55f, Share = 0.45f, Push = 150f, Every = 0.25f, Rest = 0.9f;
        internal float Stamina = 30f, Cooldown = 45f;
        /// <summary>
        /// Number of shield boards in the dome, clamped to 4–60 when it is built.
        /// </summary>
        internal int Boards = 30;
        internal string Charge = "fx_GP_Activation", Raise = "vfx_lox_groundslam", Sound = "sfx_stonegolem_attack_hit", Burn = "fx_CinderFire_Burn", Fall = "fx_goblinking_groundpunch";
        /// <summary>
        /// _hummed is the time of the last charge effect; Hum uses it to limit how often the effect
        /// plays.
        /// </summary>
        private float _readyAt, _until, _hummed;

        internal bool Ready => Time.time >= _readyAt;
        internal bool Running => Time.time < _until;

        internal string Forge(Legend legend, GameObject prefab)
        {
            _readyAt = 0f;
            _until = 0f;
            // The prefab is looked up by name first, so it is built only once and later calls
            // reuse it.
            string name = legend.Prefab + "_Hall";
            GameObject hall = PrefabManager.Instance.GetPrefab(name);
            if (hall == null)
            {
                hall = PrefabManager.Instance.CreateEmptyPrefab(name, true);
                // If creation fails, an empty fragment is returned and Made is left as it was.
                if (hall == null) return "";
                PaintedWard.Strip(hall);
                // Not persistent, so placed halls are not kept in saved world data.
                hall.GetComponent<ZNetView>().m_persistent = false;
                Transform marker = prefab != null ? prefab.transform.Find("attach") : null;
                // The board texture comes from the item's "attach" child if one exists, otherwise
                // from the whole item prefab.
                Texture source = BiflindiLooks.Paint(BiflindiLooks.Board(marker != null ? marker.gameObject : prefab));
                GameObject dome = new GameObject("MP_BiflindiDome");
                dome.transform.SetParent(hall.transform, false);
                Material mat = BiflindiLooks.Painted(source, new Color(legend.HaloColour.r, Mathf.Min(1f, legend.HaloColour.g + 0.12f), legend.HaloColour.b, 0.5f));
                // Each row is a latitude in degrees and the share of boards in that ring; the
                // shares add up to 1.
                float[,] band = { { 8f, 0.45f }, { 34f, 0.32f }, { 60f, 0.18f }, { 84f, 0.05f } };
                int total = Mathf.Clamp(Boards, 4, 60);
                for (int b = 0; b < band.GetLength(0); b++)
                {
                    float lat = band[b, 0] * Mathf.Deg2Rad;
                    // With 30 boards the rings get 14, 10, 5 and 2 boards (RoundToInt rounds
                    // halves to even).
                    int around = Mathf.Max(1, Mathf.RoundToInt(total * band[b, 1]));
                    // Board size is the ring circumference over the boards' width, grown 8% for
                    // overlap and clamped to 1.2–3.2; the lowest ring at radius 6 gets about 3.17.
                    float fit = Mathf.Clamp(Mathf.PI * 2f * Radius * Mathf.Cos(lat) / (around * 0.455f * 2f) * 1.08f, 1.2f, 3.2f);
                    for (int i = 0; i < around; i++)
                    {
                        // Shifting each ring by half a board per ring index staggers the joints
                        // between rings.
                        float lon = Mathf.PI * 2f * (i + 0.5f * b) / around;
                        Vector3 outward = new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Cos(lon));
                        // across is the tangent pointing up toward the dome's top, so each board
                        // faces inward and stands upright along the curve.
                        Vector3 across = new Vector3(-Mathf.Sin(lat) * Mathf.Sin(lon), Mathf.Cos(lat), -Mathf.Sin(lat) * Mathf.Cos(lon));
                        BiflindiLooks.Ghost(dome.transform, mat, outward * Radius, Quaternion.LookRotation(-outward, across), fit);
                    }
                }
                GameObject bulb = new GameObject("lamp");
                bulb.transform.SetParent(hall.transform, false);
                bulb.transform.localPosition = new Vector3(0f, 2.4f, 0f);
                // The lamp reaches 1.7 times the radius, 10.2 m by default, and casts no shadows.
                Light lamp = FxCalm.Calm(bulb.AddComponent<Light>());
                lamp.type = LightType.Point;
                lamp.color = legend.HaloColour;
                lamp.range = Radius * 1.7f;
                lamp.intensity = 2.4f;
                lamp.shadows = LightShadows.None;
                // The dome's radius, life, cut and effect names are copied onto the component when
                // the prefab is built, so later changes to these fields do not reach an existing
                // prefab.
                BiflindiHall keeper = hall.AddComponent<BiflindiHall>();
                keeper.Radius = Radius;
                keeper.Life = Lasts;
                keeper.Cut = Cut;
                keeper.Raise = Raise;
                keeper.Burn = Burn;
                keeper.Fall = Fall;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(hall, false));
            }
            Made = hall;
            return ", and held it raises a hall of painted shields " + Mathf.RoundToInt(Radius * 2f).ToString(CultureInfo.InvariantCulture) + " m across";
        }

        internal void Forget() { _until = 0f; }

        internal void Hum(Player player, float held)
        {
            // The charge effect plays only after 0.2 s of holding, and at most once every 0.35 s.
            if (player == null || held < 0.2f || Time.time - _hummed < 0.35f) return;
            _hummed = Time.time;
            Biflindi.Hand(Charge, Biflindi.Boss(player));
        }

        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Fails while on cooldown or while a hall is still running, so only one Guard loop
            // runs at a time.
            if (Made == null || player == null || item == null || player.IsDead() || Ready == false || Running) return false;
            if (!player.HaveStamina(Stamina)) { LegendKit.Say(player, "legend_biflindi_hall_tired"); return false; }
            player.UseStamina(Stamina);
            // Cooldown is counted from the cast, not from the hall's end, and is never under 1 s.
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);
            _until = Time.time + Lasts;
            // The hall is spawned on the ground under the bearer, and it stays there if the bearer
            // moves away.
            Vector3 at = LegendKit.Ground(player.transform.position);
            GameObject hall = UnityEngine.Object.Instantiate(Made, at, Quaternion.identity);
            if (hall == null) return false;
            Biflindi.Show(Sound, at);
            LegendFlourish.Boom(at, Radius, new Color(1f, 0.5f, 0.18f, 1f));
            LegendKit.Shout(player, "legend_biflindi_hall");
            Supporters.Run(Guard(player, item, at));
            return true;
        }

        private IEnumerator Guard(Player player, ItemDrop.ItemData item, Vector3 middle)
        {
            Dictionary<Character, float> rested = new Dictionary<Character, float>();
            List<Character> near = new List<Character>(24);
            // Damage is fixed when the hall is raised, e.g. Might 60 × Share 0.45 gives 27 fire
            // per hit.
            float amount = Mathf.Round(Biflindi.Might(item) * Share);
            while (Running)
            {
                if (player == null || player.IsDead()) yield break;
                // The search reaches 1.2 m past the wall, and the horizontal check below then
                // trims it to 0.9 m past.
                OdinsTwinBlades.Around(player, middle + Vector3.up, Radius + 1.2f, near);
                foreach (Character target in near)
                {
                    Vector3 offset = target.transform.position - middle;
                    offset.y = 0f;
                    float across = offset.magnitude;
                    if (across > Radius + 0.9f) continue;
                    float cooled;
                    // Each foe is hit at most once every Rest seconds, however often the loop
                    // pulses.
                    if (rested.TryGetValue(target, out cooled) && Time.time < cooled) continue;
                    // Foes more than 1.4 m inside the wall (under 4.6 m from the middle by
                    // default) are pushed 1.4 times harder.
                    bool holed = across < Radius - 1.4f;
                    rested[target] = Time.time + Mathf.Max(0.1f, Rest);
                    // Foes are pushed straight out from the middle; one standing almost at the
                    // centre is pushed the way the bearer faces.
                    Vector3 from = across < 0.1f ? OdinsRavens.Flat(player.transform.forward) : offset / across;
                    JarlPowers.Strike(player, item, target, LegendKit.Bite(HitData.DamageType.Fire, amount), holed ? Push * 1.4f : Push, 1.5f, from);
                    // The burn effect sits where the foe's direction meets the wall, or at the foe
                    // itself when it is inside the dome.
                    Biflindi.Show(Burn, middle + from * Mathf.Min(across, Radius) + Vector3.up * 0.8f, 0.8f);
                }
                yield return new WaitForSeconds(Mathf.Max(0.05f, Every));
            }
            // The closing message is skipped if the bearer died while the hall stood.
            if (player != null && !player.IsDead()) LegendKit.Say(player, "legend_biflindi_hall_done");
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_biflindi_hall", Mathf.RoundToInt(Radius * 2f).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Cut * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }
}
