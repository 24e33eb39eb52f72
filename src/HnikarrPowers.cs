/*
 * Four crossbow powers, each holding its own tuning fields and per-wielder state. OverthrowBolt
 * swaps the bow's shot for one wide bolt. Its hit callback hauls each foe it meets toward the end
 * of the line, and a coroutine later slams the ones still alive there. On a counted shot, the
 * first foe met is passed to Sighting.Landed, which builds a per-mark count and adds damage.
 * FlatCalm fires a bolt on a cooldown that opens a quelling, slowing field. BraceAndCrank is a
 * stance switched by Hold and Let and driven each frame by Tick. Forge must run before any shot,
 * because the shots return early while Made is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The primary shot: one large bolt that drives through a line and carries
    // every foe it passes through to the end, where they are slammed together.
    internal sealed class OverthrowBolt
    {
        /// <summary>
        /// The projectile prefab cloned in Forge. While it is null, Loose and Fire return at once.
        /// </summary>
        internal GameObject Made;

        /// <summary>
        /// Builds the bolt prefab, lengthens the reload of the item's shared attack and returns a
        /// text fragment for the item description.
        /// </summary>
        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            Made = LegendKit.Clone(legend.Prefab + "_Overthrow", Source, legend.HaloColour, 3.4f, 5f);
            if (Made == null) { return ""; }
            var projectile = Made.GetComponent<Projectile>();
            projectile.m_gravity = 0f;
            projectile.m_drag = 0f;
            // No area damage: the bolt carries, it does not detonate.
            projectile.m_aoe = 0f;
            // The bolt sweeps a tube of this radius rather than a thin ray, so foes a little off
            // the line are still met.
            projectile.m_rayRadius = Width;
            // Together with the stay flags below, these settings keep the bolt in flight through
            // what it meets, so Bored can be called for several foes.
            projectile.m_onlyStopOnTerrain = true;
            projectile.m_stayAfterHitStatic = true;
            projectile.m_stayAfterHitDynamic = true;
            projectile.m_stayTTL = 0.05f;
            projectile.m_attachToClosestBone = false;
            projectile.m_attachToRigidBody = false;
            projectile.m_canHitWater = false;
            Made.transform.localScale = Vector3.one * Scale;
            // The reload is slower, which is the cost of the bolt.
            if (shared != null && shared.m_attack != null && shared.m_attack.m_requiresReload)
            {
                // The reload is multiplied in place, with the factor held to between 0.5 and 3.
                // With Reload 1.3, a 2 s reload becomes 2.6 s.
                shared.m_attack.m_reloadTime *= Mathf.Clamp(Reload, 0.5f, 3f);
            }
            HnikarrLook.Fit(prefab, legend);
            // Uses the bare Range. Describe instead scales the range by the item's growth.
            return ", one enormous bolt a wind that drives through a " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m line and carries everything in it to the end";
        }

        // The bow's own shot is taken away and replaced by this one.
        internal void Loose(Player player, ItemDrop.ItemData item, Legend legend, Projectile bolt, Vector3 velocity)
        {
            if (Made == null || player == null || item == null || bolt == null) { return; }
            // A near-zero velocity gives no usable direction, so the wielder's facing is used
            // instead.
            var dir = velocity.sqrMagnitude > 0.01f ? velocity.normalized : player.transform.forward;
            var from = bolt.transform.position;
            // The original projectile is removed before the replacement is fired, so only one bolt
            // deals damage.
            Hnikarr.Unmake(bolt.gameObject);
            // Passes more = 1 and counted = true, so a normal shot feeds the sighting count.
            Fire(player, item, legend, from, dir, 1f, true);
        }

        /// <summary>
        /// Other callers can pass more to scale damage and size, and counted = false to keep the
        /// shot out of the sighting count.
        /// </summary>
        internal void Fire(Player player, ItemDrop.ItemData item, Legend legend, Vector3 from, Vector3 dir, float more, bool counted)
        {
            if (Made == null || player == null || item == null) { return; }
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : player.transform.forward;
            // The reach scales with growth. Any solid surface within it shortens the line.
            var reach = Range * LegendGrowth.Reach(item);
            var end = from + dir * reach;
            if (Physics.Raycast(from, dir, out var ground, reach, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
            {
                // End stops 1.2 m short of the surface. A wall at 30 m gives an end at 28.8 m, so
                // hauled foes are not driven into it.
                end = ground.point - dir * 1.2f;
            }
            // The flight time is read from how far apart the ends are.
            var distance = Mathf.Max(1f, Vector3.Distance(from, end));
            var damage = item.GetDamage();
            // Damage is Share × more × the skill roll, and a negative more counts as zero. With
            // more 2, the item damage is multiplied by 3 times the skill factor.
            damage.Modify(Share * Mathf.Max(0f, more) * player.GetRandomSkillFactor(item.m_shared.m_skillType));
            var bolt = LegendKit.Shoot(Made, player, item, from, dir, Speed, damage, 0f, distance / Speed + 0.05f);
            if (bolt == null) { return; }
            if (more > 1.01f)
            {
                // The bolt grows by 35% per unit of more above 1, capped at 1.8×. For example,
                // more 2 gives 1.35×, and the cap is reached once more is about 3.29.
                bolt.transform.localScale = bolt.transform.localScale * Mathf.Min(1.8f, 1f + (more - 1f) * 0.35f);
            }
            // Each shot gets its own lists, captured by the hit callback. Ending later reads
            // carried to see who arrived.
            var carried = new List<Character>();
            var through = new HashSet<Character>();
            // Only counted shots consult the sighting. The stand position is taken at firing and
            // used as that shot's anchor.
            var sight = counted ? Hnikarr.SightOf(legend) : null;
            var stand = player.transform.position;
            bolt.m_onHit = (collider, point, water) => Bored(player, item, collider, point, end, through, carried, sight, stand);
            Hnikarr.Hand(Flash, from);
            Hnikarr.Show(Report, from);
            Hnikarr.Discharged();
            // Recoil against the wielder; 0 keeps the wielder still.
            if (Recoil > 0f && !Hnikarr.Braced(legend))
            {
                // Pushes the wielder backwards along the shot, unless the legend reports the
                // wielder as braced.
                player.ApplyPushback(-dir, Recoil);
            }
            // The slam is scheduled 0.08 s past the flight time, after the bolt has gone.
            Supporters.Run(Ending(player, item, end, distance / Speed + 0.08f, carried));
        }

        // Each foe the bolt passes through is hauled to the end of the line.
        private void Bored(Player player, ItemDrop.ItemData item, Collider met, Vector3 point, Vector3 end,
            HashSet<Character> through, List<Character> carried, Sighting sight, Vector3 stand)
        {
            if (player == null || item == null) { return; }
            var hit = LegendKit.Struck(met);
            // through.Add fails for a foe already met, so a foe touched over several frames counts
            // once.
            if (hit == null || !LegendPowers.Foe(player, hit) || !through.Add(hit)) { return; }
            Hnikarr.Show(Hit, hit.GetCenterPoint());
            // Only the first new foe of the shot goes to the sighting. This happens before the
            // death check, so a foe killed by the sighting's bonus is met but not carried.
            if (through.Count == 1 && sight != null) { sight.Landed(player, item, hit, stand); }
            if (hit.IsDead()) { return; }
            carried.Add(hit);
            // Dead foes stop here. Only living ones are pulled toward the end, with force Haul.
            OdinsTwinBlades.Haul(player, item, hit, end, Haul, default);
        }

        // When the bolt has gone: the carried foes are slammed where they landed.
        private IEnumerator Ending(Player player, ItemDrop.ItemData item, Vector3 end, float after, List<Character> carried)
        {
            // The lifetime wait is held to between 0.05 and 3 s. The extra quarter second that
            // follows lets the hauled foes come to rest before they are counted.
            yield return new WaitForSeconds(Mathf.Clamp(after, 0.05f, 3f));
            yield return new WaitForSeconds(0.25f);
            if (player == null || item == null) { yield break; }
            var at = LegendKit.Ground(end);
            var piled = 0;
            foreach (var got in carried)
            {
                // Only carried foes still alive count toward the pile. Destroyed ones read as null
                // and are skipped.
                if (got != null && !got.IsDead()) { piled++; }
            }
            // The crack plays even when nobody was carried. Everything after it needs at least one
            // foe.
            Hnikarr.Show(Crack, at);
            if (piled == 0) { yield break; }
            var wide = Pile * LegendGrowth.Reach(item);
            // The slam effect scales with the pile: 0.5 + 0.18 per foe, held to 0.6–1.6. One foe
            // gives 0.68, and seven or more hit the 1.6 cap.
            Hnikarr.Show(Slam, at + Vector3.up * 0.2f, LegendFx.Big(0.6f, 1f) * Mathf.Clamp(0.5f + 0.18f * piled, 0.6f, 1.6f));
            var heaped = new List<Character>(16);
            // Strikes whatever Around gathers within Pile × growth of the point, which may include
            // foes that were never carried.
            OdinsTwinBlades.Around(player, at + Vector3.up * 0.6f, wide, heaped);
            // The slam is dealt as blunt damage.
            var damage = LegendKit.Roll(player, item, PileShare * (1f + 0.15f * Mathf.Min(piled - 1, 6)));
            var push = default(HitData.DamageTypes);
            push.m_blunt = damage;
            foreach (var got in heaped)
            {
                // Push force is 40, and the direction runs from the slam point out to each foe.
                JarlPowers.Strike(player, item, got, push, 40f, Stagger, got.transform.position - at);
                Hnikarr.Show(Hit, got.GetCenterPoint());
            }
            // The pile count is announced only when two or more foes were slammed together.
            if (piled >= 2) { LegendKit.Say(player, "legend_hnikarr_piled", piled); }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Shows damage as the item's might times Share, and the range scaled by growth, both
            // rounded.
            return Loc.T("legend_power_hnikarr_bolt",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Damage multiplier for the bolt, applied on top of the skill roll.
        /// </summary>
        internal float Share = 1.5f;
        internal float Speed = 85f;
        internal float Range = 40f;     // clamped by the ground ahead
        internal float Width = 0.7f;    // ray radius in metres
        /// <summary>
        /// Force passed to the haul that drags each foe toward the end of the line.
        /// </summary>
        internal float Haul = 420f;
        internal float Pile = 4.5f;     // the field around where they stopped
        /// <summary>
        /// Base share of a damage roll for the slam, before the per-foe bonus.
        /// </summary>
        internal float PileShare = 0.35f;
        internal float Stagger = 3f;
        internal float Reload = 1.3f;

        internal float Recoil = 12f;    // the push against the wielder; 0 keeps the wielder still
        internal float Scale = 2.4f;
        internal string Source = "arbalest_projectile_blackmetal";
        internal string Flash = "vfx_crossbow_lightning_fire";
        internal string Report = "sfx_arbalest_fire";
        internal string Hit = "fx_lightningweapon_hit";
        internal string Slam = "vfx_seekerbrute_groundslam";
        internal string Crack = "sfx_weapons_lightning_impact";
    }

    // The secondary: a bolt that opens a field where it lands, quelling fire,
    // dousing and slowing everyone in it for a while, on a cooldown.
    internal sealed class FlatCalm
    {
        /// <summary>
        /// Radius in metres, scaled by the item's growth when the field opens.
        /// </summary>
        internal float Radius = 13f;
        /// <summary>
        /// Seconds the field holds. Open clamps this to between 1 and 20.
        /// </summary>
        internal float Lasts = 6f;
        /// <summary>
        /// Fraction of speed taken away. It is clamped to 0–0.9 and negated when the status is
        /// built.
        /// </summary>
        internal float Slow = 0.45f;
        internal float Share = 0.08f;
        internal float Speed = 60f;
        internal float Range = 45f;
        /// <summary>
        /// Seconds between shots. Loose never uses less than 1.
        /// </summary>
        internal float Cooldown = 22f;
        internal float Scale = 1.6f;
        internal string Source = "arbalest_projectile_iron";
        internal string Launch = "vfx_arbalest_fire";
        internal string Sound = "sfx_arbalest_fire";
        internal string Land = "fx_shield_start";
        internal string Hush = "sfx_shieldgenerator_startup";
        internal string Fizzle = "vfx_HitSparks";
        internal string Steam = "fx_FoodSteam";
        // The status effect whose icon and effects the slow borrows.
        internal string Look = "Wet";

        internal GameObject Made;

        // The slow applied to everyone standing in the field.
        internal SE_Stats Becalmed;

        /// <summary>
        /// Time.time at which the next shot is allowed. Zero means ready at once.
        /// </summary>
        private float _readyAt;
        /// <summary>
        /// Set only after the icon and effects have been borrowed, so Dress does that once.
        /// </summary>
        private bool _dressed;

        internal bool Ready => Time.time >= _readyAt;
        /// <summary>
        /// Seconds still to wait, never negative.
        /// </summary>
        internal float Left => Mathf.Max(0f, _readyAt - Time.time);

        internal string Forge(Legend legend)
        {
            // Forging clears any running cooldown.
            _readyAt = 0f;
            Made = LegendKit.Clone(legend.Prefab + "_Calm", Source, Hnikarr.Sea, 2.2f, 3f);
            if (Made == null) { return ""; }
            var projectile = Made.GetComponent<Projectile>();
            projectile.m_gravity = 0f;
            projectile.m_drag = 0f;
            projectile.m_aoe = 0f;
            projectile.m_rayRadius = 0.2f;
            // Unlike the overthrow bolt, this one stops at its first hit, and it can hit water so
            // the field can open on the surface.
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            projectile.m_attachToClosestBone = false;
            projectile.m_attachToRigidBody = false;
            projectile.m_canHitWater = true;
            Made.transform.localScale = Vector3.one * Scale;
            // Creates or finds the slow status now, so it exists before any field opens.
            Status(legend);
            return ", and the secondary sends a bolt that lays " + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m of the fight flat";
        }

        internal void Forget()
        {
            _readyAt = 0f;
        }

        // The status is created once, added to ObjectDB and looked up by name
        // hash afterwards.
        private void Status(Legend legend)
        {
            var name = legend.Prefab + "_Becalmed";
            if (Becalmed == null && ObjectDB.instance != null)
            {
                // A status with this name already in ObjectDB is reused, so forging again does not
                // create a second one.
                Becalmed = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) as SE_Stats;
            }
            if (Becalmed != null) { Dress(); return; }
            var status = ScriptableObject.CreateInstance<SE_Stats>();
            status.name = name;
            status.m_name = Loc.Token("legend_hnikarr_calm_name");
            status.m_tooltip = Loc.Token("legend_hnikarr_calm_tooltip");
            // The status lasts 1.6 s, while Holding refreshes it every 0.5 s. It therefore stays
            // on inside the field and wears off within about 1.6 s after someone leaves or the
            // field ends.
            status.m_ttl = 1.6f;
            status.m_speedModifier = -Mathf.Clamp(Slow, 0f, 0.9f);
            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null
                && !ObjectDB.instance.m_StatusEffects.Contains(status))
            {
                // Adding it to ObjectDB directly means the hash lookup above finds it on later
                // forges.
                ObjectDB.instance.m_StatusEffects.Add(status);
            }
            // Becalmed is set only if Jotunn accepts the status. Otherwise it stays null, and
            // Holding skips the slow while quelling and dousing still run.
            if (ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(status, false)))
            {
                Becalmed = status;
                Dress();
            }
            else { Plugin.Log.LogWarning("Supporter legendaries: " + name + " could not be added, so the flat calm slows nothing. Everything else is unaffected."); }
        }

        // Borrows the icon and start/stop effects of the looked-up status, once.
        private void Dress()
        {
            if (_dressed || Becalmed == null || string.IsNullOrEmpty(Look)) { return; }
            var prefab = PrefabManager.Cache.GetPrefab<StatusEffect>(Look);
            // _dressed is set only after the prefab is found, so a later call tries again if Look
            // could not be found yet.
            if (prefab == null) { return; }
            _dressed = true;
            // A variant icon is used when IconVariants gives one for this name. Otherwise the
            // borrowed icon is used.
            Becalmed.m_icon = IconVariants.For(Becalmed.name, prefab.m_icon) ?? prefab.m_icon;
            Becalmed.m_startEffects = prefab.m_startEffects;
            Becalmed.m_stopEffects = prefab.m_stopEffects;
        }

        /// <summary>
        /// Returns true only when a bolt was actually fired.
        /// </summary>
        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (Made == null || player == null || item == null || player.IsDead()) { return false; }
            if (!Ready)
            {
                // The remaining wait is rounded up, so 3.2 s shows as 4.
                LegendKit.Say(player, "legend_hnikarr_calm_cooling", Mathf.CeilToInt(Left));
                return false;
            }
            Dress();
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);

            // Fired along where the wielder is looking.
            var look = player.m_eye != null ? player.m_eye : player.transform;
            var dir = look.forward;
            // Starts 0.9 m ahead of the eye, along the line of sight.
            var from = look.position + dir * 0.9f;
            var reach = Range * LegendGrowth.Reach(item);
            var damage = item.GetDamage();
            damage.Modify(Share * player.GetRandomSkillFactor(item.m_shared.m_skillType));
            // The lifetime is the reach over the speed. At 45 m and 60 m/s that is 0.75 s.
            var bolt = LegendKit.Shoot(Made, player, item, from, dir, Speed, damage, 0f, reach / Speed);
            if (bolt == null) { return false; }
            // The loaded weapon is reset, so the secondary spends the current load.
            player.ResetLoadedWeapon();
            // A one-element array is shared by the hit callback and Falling. Whichever comes first
            // opens the field, and the other then does nothing. An iterator cannot take a ref
            // parameter, which is why an array is used.
            var opened = new bool[1];
            bolt.m_onHit = (collider, point, water) =>
            {
                if (opened[0]) { return; }
                opened[0] = true;
                Open(player, item, point);
            };
            Hnikarr.Hand(Launch, from);
            Hnikarr.Show(Sound, from);
            Hnikarr.Discharged();
            Supporters.Run(Falling(player, item, from, dir, reach, opened));
            return true;
        }

        // A shot that hits nothing opens the field at the end of its range.
        private IEnumerator Falling(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 dir, float reach, bool[] opened)
        {
            // Waits for the bolt's lifetime plus 0.05 s, with Speed held to at least 1 so the
            // division stays finite.
            yield return new WaitForSeconds(reach / Mathf.Max(1f, Speed) + 0.05f);
            if (opened[0] || player == null || item == null) { yield break; }
            opened[0] = true;
            // If no hit has opened the field by then, it opens at the full reach along the line.
            Open(player, item, from + dir * reach);
        }

        // The field sits on the ground under the point, or on the water's
        // surface where there is water.
        private void Open(Player player, ItemDrop.ItemData item, Vector3 point)
        {
            if (player == null || item == null) { return; }
            var at = LegendKit.Ground(point);
            var water = Floating.GetLiquidLevel(point, 1f, LiquidType.All);
            // Water is used only if it lies above the ground and less than 4 m above the point.
            // With the point at y 10, ground at 7 and water at 9, the field sits at 9.
            if (water > at.y && water < point.y + 4f) { at.y = water; }
            var wide = Radius * LegendGrowth.Reach(item);
            // The end time is absolute, shared by the ring and the Holding loop.
            var until = Time.time + Mathf.Clamp(Lasts, 1f, 20f);
            // The effect scales with the radius over 8, so a 13 m field plays at about 1.6 times
            // the base size.
            Hnikarr.Show(Land, at + Vector3.up * 0.3f, LegendFx.Big(0.8f, 1.2f) * wide / 8f);
            Hnikarr.Show(Hush, at);
            HnikarrRing.Lay(at, wide, until, Hnikarr.Sea);
            LegendKit.Shout(player, "legend_hnikarr_calm");
            Supporters.Run(Holding(player, at, wide, until));
        }

        // Quells and douses every tick, and refreshes the slow on everyone in
        // the field twice a second.
        private IEnumerator Holding(Player player, Vector3 at, float wide, float until)
        {
            var quelled = 0;
            var slowed = 0f;
            var near = new List<Character>(24);
            // Ticks every 0.1 s until the end time. Quelling and dousing keep going even if the
            // player is gone. Only the slow needs the player.
            while (Time.time < until)
            {
                quelled += Hnikarr.Quell(at, wide, Fizzle);
                Hnikarr.Douse(at, wide, Steam);
                if (Time.time >= slowed && player != null)
                {
                    // The next slow refresh is half a second away. slowed starts at 0, so the
                    // first tick slows at once.
                    slowed = Time.time + 0.5f;
                    OdinsTwinBlades.Around(player, at + Vector3.up * 0.6f, wide, near);
                    foreach (var got in near)
                    {
                        if (Becalmed != null && got.GetSEMan() != null)
                        {
                            // Re-adding with resetTime true restarts the 1.6 s timer for anyone
                            // already slowed.
                            got.GetSEMan().AddStatusEffect(Becalmed.NameHash(), true, 0, 0f, -1);
                        }
                    }
                }
                yield return new WaitForSeconds(0.1f);
            }
            // The quelled total summed over all ticks is reported only to the local player, and
            // only if it is above zero.
            if (player != null && player == Player.m_localPlayer && quelled > 0)
            {
                LegendKit.Say(player, "legend_hnikarr_calm_quelled", quelled);
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_hnikarr_calm",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }

    // A braced stance: while it is on, the wielder is rooted, the reload winds
    // Crank times as fast, incoming hits are reduced by Guard and stamina drains.
    internal sealed class BraceAndCrank
    {
        internal float Guard = 0.5f;
        internal float Crank = 3f;
        internal float Stamina = 5f;    // stamina per second for as long as the stance holds
        internal float Drift = 0.6f;    // how far the wielder may move before the stance breaks
        internal string Plant = "vfx_clubhit";
        internal string Sound = "sfx_reload_dverger_start";
        internal string Seated = "sfx_reload_dverger_done";
        internal string Hum = "fx_lightningstaff_charge";

        internal bool On { get; private set; }
        /// <summary>
        /// Ramps from 0 to 1 over 1.4 s after bracing, so 0.7 s in gives 0.5. It is 0 while the
        /// stance is off.
        /// </summary>
        internal float Charge { get { return On ? Mathf.Clamp01((Time.time - _since) / 1.4f) : 0f; } }

        /// <summary>
        /// Where the stance was planted. Drift is measured horizontally from here.
        /// </summary>
        private Vector3 _at;
        private float _since;
        /// <summary>
        /// Last time the hum effect played, so it repeats every 0.45 s at most.
        /// </summary>
        private float _hummed;

        // The reload action seen last tick, so a new one can be told apart.
        private Player.MinorActionData _wind;

        internal string Forge(Legend legend)
        {
            On = false;
            // "0.#" prints 3 as "3" and 2.5 as "2.5".
            return ", a secondary stance with a foot in the stirrup that roots you and winds " + Crank.ToString("0.#", CultureInfo.InvariantCulture) + " times as fast";
        }

        internal void Forget()
        {
            On = false;
            _wind = null;
        }

        internal void Hold(Player player)
        {
            if (On || player == null || player.IsDead()) { return; }
            // Starting the stance needs half a second's stamina: 2.5 when Stamina is 5.
            if (Stamina > 0f && !player.HaveStamina(Stamina * 0.5f))
            {
                LegendKit.Say(player, "legend_hnikarr_brace_tired");
                return;
            }
            On = true;
            _since = Time.time;
            _at = player.transform.position;
            _wind = null;
            LegendFx.Show(Plant, player.transform.position + player.transform.forward * 0.35f, Quaternion.identity, 0.6f, 1f, FxNear.Ground);
            Hnikarr.Show(Sound, player.transform.position);
            LegendKit.Say(player, "legend_hnikarr_braced");
        }

        internal void Let(Player player, string why)
        {
            if (!On) { return; }
            On = false;
            _wind = null;
            // A null or empty reason ends the stance without a message, as Tick does for death,
            // swimming, teleporting or leaving the ground.
            if (!string.IsNullOrEmpty(why) && player != null) { LegendKit.Say(player, why); }
        }

        // Called every frame while the stance holds; the reload action is
        // advanced by the extra winding rate.
        internal void Tick(Player player, Player.MinorActionData wind)
        {
            if (!On || player == null) { return; }
            if (player.IsDead() || player.IsSwimming() || player.IsTeleporting() || !player.IsOnGround())
            {
                Let(player, null);
                return;
            }
            var stood = player.transform.position - _at;
            stood.y = 0f;
            // Only horizontal movement counts, and the limit is never below 0.1 m.
            if (stood.magnitude > Mathf.Max(0.1f, Drift))
            {
                Let(player, "legend_hnikarr_brace_broken");
                return;
            }
            if (Stamina > 0f)
            {
                // The cost is charged per frame. At 60 fps and Stamina 5 that is about 0.083 a
                // frame.
                var cost = Stamina * Time.deltaTime;
                if (!player.HaveStamina(cost)) { Let(player, "legend_hnikarr_brace_tired"); return; }
                player.UseStamina(cost);
            }
            if (Time.time - _hummed > 0.45f)
            {
                _hummed = Time.time;
                Hnikarr.Hand(Hum, player.GetCenterPoint() + player.transform.forward * 0.6f);
            }
            // A finished reload is announced as seated.
            if (_wind != null && wind != _wind && player.IsWeaponLoaded())
            {
                Hnikarr.Show(Seated, player.transform.position);
                LegendKit.Say(player, "legend_hnikarr_seated");
            }
            _wind = wind;
            if (wind != null && wind.m_duration > 0f && Crank > 1f)
            {
                // Adds Crank − 1 extra seconds of progress per second. With Crank 3, a 3 s reload
                // finishes in 1 s. The cap at the duration plus 0.01 lets it complete without
                // running far past.
                wind.m_time = Mathf.Min(wind.m_duration + 0.01f, wind.m_time + Time.deltaTime * (Crank - 1f));
            }
        }

        // Reduces an incoming hit and removes its stagger and push.
        internal void Guarded(HitData hit)
        {
            if (!On || hit == null) { return; }
            // Guard 0.5 halves the hit. A Guard of 1 or more scales it to zero, and a negative
            // Guard leaves it whole.
            hit.ApplyModifier(Mathf.Clamp01(1f - Guard));
            hit.m_staggerMultiplier = 0f;
            hit.m_pushForce = 0f;
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Guard is shown as a rounded percentage.
            return Loc.T("legend_power_hnikarr_brace",
                Mathf.RoundToInt(Guard * 100f).ToString(CultureInfo.InvariantCulture),
                Crank.ToString("0.#", CultureInfo.InvariantCulture));
        }
    }

    // Every hit on the same mark from the same spot sights the next one in, up
    // to Steps times, and the next hit lands harder and faster for it.
    internal sealed class Sighting
    {
        internal int Steps = 5;
        internal float Each = 0.12f;       // extra damage per sighting
        internal float Quicker = 0.12f;    // shorter arming time per sighting
        internal float Floor = 0.4f;       // and never quicker than this
        internal float Drift = 2.5f;       // how far the wielder may move and keep the sighting
        internal float Window = 15f;
        internal string Look = "fx_chainlightning_hit";
        internal string Sound = "sfx_weapons_lightning_enable";

        /// <summary>
        /// The mark being sighted, the spot the count was started from, the held count and when it
        /// last grew.
        /// </summary>
        private Character _target;
        private Vector3 _anchor;
        private int _steps;
        private float _last;

        internal int Held { get { return _steps; } }
        /// <summary>
        /// The fraction of the full count held, so 3 of 5 gives 0.6.
        /// </summary>
        internal float Share { get { return Mathf.Clamp01((float)_steps / Mathf.Max(1, Steps)); } }

        internal string Forge(Legend legend)
        {
            Forget();
            return ", and every hit on the same mark from the same spot sights the next one in";
        }

        internal void Forget()
        {
            _target = null;
            _steps = 0;
            _last = 0f;
        }

        // The factor on the arming time for the held sightings.
        internal float Quickening { get { return Mathf.Max(Mathf.Clamp(Floor, 0.1f, 1f), 1f - Quicker * _steps); } }

        // Called once per shot, for the first foe the bolt passes through.
        internal void Landed(Player player, ItemDrop.ItemData item, Character who, Vector3 stand)
        {
            if (player == null || item == null || who == null) { return; }
            var walked = stand - _anchor;
            walked.y = 0f;
            // A hit keeps the count only on the same mark, after an earlier hit, within Drift of
            // the anchor horizontally and within Window seconds of the last hit.
            var sighted = _target != null && who == _target && _steps > 0 && walked.magnitude <= Drift && Time.time - _last <= Window;
            if (sighted && !who.IsDead())
            {
                // The bonus uses the count held before this hit. The first repeat adds a roll of
                // 0.12, and three held add 0.36.
                var added = LegendKit.Roll(player, item, Each * _steps);
                if (added > 0f)
                {
                    var damage = item.GetDamage();
                    var baseOf = Mathf.Max(1f, LegendKit.Might(item));
                    // The rolled amount is divided by the item's might, so the item's damage types
                    // scale to about that total. Might is held to at least 1.
                    damage.Modify(added / baseOf);
                    // The bonus hit carries no push and no stagger.
                    JarlPowers.Strike(player, item, who, damage, 0f, 0f, who.transform.position - player.transform.position);
                }
            }
            if (!sighted)
            {
                // A new mark, or a broken sighting, restarts the count from where the wielder
                // stood for this shot.
                _target = who;
                _anchor = stand;
                _steps = 0;
            }
            _last = Time.time;
            // The count rises by one per hit and stops at Steps. The Max guards against a Steps of
            // zero or less.
            if (_steps < Mathf.Max(1, Steps)) { _steps++; }
            Hnikarr.Show(Look, who.GetCenterPoint(), 0.5f);
            Hnikarr.Show(Sound, who.GetCenterPoint());
            var held = LegendChain.Link(player, player.GetCenterPoint(), who, who.GetCenterPoint(), 0.45f, Hnikarr.Copper, 0.018f);
            if (held != null) { held.Sag = 0f; held.Jitter = 0.01f; }
            LegendKit.Say(player, "legend_hnikarr_sighted", _steps, Mathf.Max(1, Steps));
            // The count stays at its cap, so every further sighted hit while it is full fires the
            // echo again.
            if (_steps >= Mathf.Max(1, Steps))
            {
                // A full count fires the echo.
                LegendEcho.Stacked(player, item, SupporterLegendaries.Of(item), who, 1f);
            }
        }

        // Called every frame: moving too far, waiting too long or losing the
        // mark clears the count.
        internal void Tick(Player player)
        {
            if (_steps <= 0 || player == null) { return; }
            var moved = player.transform.position - _anchor;
            moved.y = 0f;
            // Any one of these clears the count. Only moving too far says so to the wielder.
            if (moved.magnitude > Drift || Time.time - _last > Window || _target == null || _target.IsDead())
            {
                var drifted = moved.magnitude > Drift;
                Forget();
                if (drifted) { LegendKit.Say(player, "legend_hnikarr_sight_lost"); }
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Each is shown as a rounded percentage, alongside the full count.
            return Loc.T("legend_power_hnikarr_sight",
                Mathf.RoundToInt(Each * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.Max(1, Steps).ToString(CultureInfo.InvariantCulture));
        }
    }
}
