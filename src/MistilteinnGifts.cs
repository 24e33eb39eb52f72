/*
 * Holds four per-legend powers of the staff: a thrown sprig, a grove, a borrowed sword swing and a
 * stack of grafted shoots. Each has a Forge that configures it and returns a fragment of
 * description text, and a Describe that fills a localized tooltip. The sprig's landing and the
 * swing's first hit both feed Mistilteinn.Grafted. Greenwood and Grafting look up each other's or
 * the sprig's state through LegendLibrary.StateOf to widen the grove or to borrow the unsworn
 * duration. Cooldowns are kept as Time.time deadlines that Forge resets to zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The sprig: the staff's primary cast becomes a thrown projectile that leaves what it strikes unsworn.
    internal sealed class UnswornSprig
    {
        /// <summary>
        /// The cloned projectile prefab. Ours recognises spawned shots by its name.
        /// </summary>
        internal GameObject Made;

        internal string Forge(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // If the clone fails or the item has no primary attack, Forge returns empty text and
            // leaves the shared item data unchanged.
            Made = LegendKit.Clone(legend.Prefab + "_Sprig", Source, Mistilteinn.Sap(legend), 3f, 2.2f);
            if (Made == null || shared == null || shared.m_attack == null)
            {
                return "";
            }

            // No splash, no sticking on impact and no water hits, so each sprig resolves as a
            // single strike within its 4 s life.
            Projectile twig = Made.GetComponent<Projectile>();
            twig.m_gravity = Gravity;
            twig.m_drag = 0f;
            twig.m_aoe = 0f;
            twig.m_rayRadius = 0.14f;
            twig.m_stayAfterHitStatic = false;
            twig.m_stayAfterHitDynamic = false;
            twig.m_canHitWater = false;
            twig.m_ttl = 4f;
            Made.transform.localScale = Vector3.one * Scale;

            // Blunt and slash fold into pierce and poison is dropped. For example, 10 blunt, 20
            // slash and 5 pierce become 35 pierce. The edited value is then assigned back.
            HitData.DamageTypes damage = shared.m_damages;
            damage.m_pierce += damage.m_blunt + damage.m_slash;
            damage.m_blunt = 0f;
            damage.m_slash = 0f;
            damage.m_poison = 0f;
            shared.m_damages = damage;

            // The edits go on a clone, which then replaces the item's primary attack. Equal min
            // and max velocity give a fixed launch speed, and the damage multiplier of Share
            // halves each cast by default.
            Attack attack = shared.m_attack.Clone();
            attack.m_attackProjectile = Made;
            attack.m_projectileVel = Speed;
            attack.m_projectileVelMin = Speed;
            attack.m_projectileAccuracy = 0.6f;
            attack.m_projectileAccuracyMin = 0f;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_attackEitr = Eitr;
            attack.m_damageMultiplier = Share;
            attack.m_spawnOnTrigger = null;
            shared.m_attack = attack;

            // Publishes the mark effect and the legend's pearl tint through Mistilteinn's static
            // fields for the unsworn mark to use.
            Mistilteinn.MarkLook = Mark;
            Mistilteinn.MarkTone = Mistilteinn.Pearl(legend);
            return ", a green sprig on every cast that leaves what it strikes unsworn for "
                + Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture) + " s";
        }

        internal bool Ours(Projectile shot)
        {
            // Matched by prefix because Unity names instances after the prefab with a "(Clone)"
            // suffix.
            return Made != null && shot != null
                && shot.gameObject.name.StartsWith(Made.name, StringComparison.Ordinal);
        }

        internal void Loosed(Player player, Legend legend)
        {
            if (player == null)
            {
                return;
            }

            Vector3 head = OdinsTwinBlades.HandOf(player, false);
            Mistilteinn.Hand(legend, Cast, head);
        }

        internal void Landed(Player player, ItemDrop.ItemData item, Legend legend, Collider met, Vector3 point, bool water)
        {
            // Water landings show nothing. Other landings always play the impact effects, but only
            // a living foe is made unsworn for Life seconds and counts as a graft.
            if (player == null || item == null || water)
            {
                return;
            }

            Mistilteinn.Show(legend, Hit, point, 0.8f);
            Mistilteinn.Show(legend, Sound, point, 1f);
            Character met2 = LegendKit.Struck(met);
            if (met2 == null || met2.IsDead() || !LegendPowers.Foe(player, met2))
            {
                return;
            }

            Mistilteinn.Unswear(met2, Life);
            Mistilteinn.Grafted(player, item, legend, met2);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Shown damage is the item's might times Share, for example 80 × 0.5 = 40.
            return Loc.T("legend_power_mistilteinn_sprig",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture));
        }

        internal float Share = 0.5f;
        internal float Speed = 52f;
        internal float Gravity = 0.8f;
        internal float Eitr = 7f;
        internal float Life = 6f;
        internal float Scale = 0.9f;
        internal string Source = "bow_projectile_needle";
        internal string Cast = "vfx_crossbow_nature_fire";
        internal string Hit = "fx_natureweapon_hit";
        internal string Mark = "fx_vines_hit";
        internal string Sound = "sfx_weapons_nature_impact";
    }

    // The greenwood: a held secondary plants the staff and raises a grove that roots and thorns foes
    // while it blesses and heals players and tamed creatures inside it.
    internal sealed class Greenwood
    {
        /// <summary>
        /// The grove status effect built by Mistilteinn.Grove. It is re-added to each kin inside
        /// the grove on every pulse.
        /// </summary>
        internal SE_Stats Made;
        /// <summary>
        /// Time.time at which the next grove may rise. Forge sets it to 0, so the first press is
        /// always allowed.
        /// </summary>
        private float _readyAt;

        internal bool Ready
        {
            get { return Time.time >= _readyAt; }
        }

        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            Made = Mistilteinn.Grove(legend, this);
            return ", and a held secondary plants the staff and raises a "
                + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture)
                + " m greenwood for " + Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture) + " s";
        }

        internal float Wide(ItemDrop.ItemData item, Legend legend)
        {
            // A grafting widens the grove this is about to raise.
            Grafting grafting = LegendLibrary.StateOf<Grafting>(legend, "grafting");
            // For example, with a 15 m radius, a reach of 1.1 and five shoots at 0.02 each (Wider
            // 1.1), the grove spans 15 × 1.1 × 1.1 ≈ 18.2 m.
            return Radius * LegendGrowth.Reach(item) * (grafting != null ? grafting.Wider : 1f);
        }

        // The answer to a secondary press while the staff is held. Returns whether the grove came up.
        internal bool Plant(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead())
            {
                return false;
            }

            if (Time.time < _readyAt)
            {
                // The remaining time is rounded up, so 3.2 s left reads as 4.
                LegendKit.Say(player, "legend_mistilteinn_grove_rest",
                    Mathf.CeilToInt(_readyAt - Time.time));
                return false;
            }

            // Both costs are checked before either is spent, so a failed press costs nothing. An
            // Eitr of 0 skips the eitr check entirely.
            if (!player.HaveStamina(Stamina) || (Eitr > 0f && !player.HaveEitr(Eitr)))
            {
                LegendKit.Say(player, "legend_mistilteinn_grove_tired",
                    Mathf.RoundToInt(Stamina), Mathf.RoundToInt(Eitr));
                return false;
            }

            player.UseStamina(Stamina);
            if (Eitr > 0f)
            {
                player.UseEitr(Eitr);
            }

            // The cooldown is at least 1 s and starts as soon as the costs are paid.
            _readyAt = Time.time + Mathf.Max(1f, Cooldown);
            Vector3 at = LegendKit.Ground(player.transform.position);
            float wide = Wide(item, legend);
            // Duration is kept within 2–30 s, whatever Lasts is set to.
            float lasts = Mathf.Clamp(Lasts, 2f, 30f);
            MistilGrove.Raise(at, wide, lasts, Mistilteinn.Sap(legend), Mistilteinn.Pearl(legend));
            LegendFx.Show(Mistilteinn.Tinted(legend, Rise), at, Quaternion.identity,
                LegendFx.Big(1.1f, 1.6f), 5f, FxNear.Ground);
            Mistilteinn.Show(legend, Sound, at, 1f);
            Mistilteinn.Show(legend, Creak, at, 1f);
            // The grove's effects live only in this coroutine. It ends early if the player dies or
            // the item goes away.
            Supporters.Run(Growing(player, item, legend, at, wide, lasts));
            LegendKit.Shout(player, "legend_mistilteinn_grove");
            Plugin.Detail("Supporter legendaries: the greenwood rose "
                + Mathf.RoundToInt(wide) + " m wide for " + Mathf.RoundToInt(lasts) + " s.");
            return true;
        }

        private IEnumerator Growing(Player player, ItemDrop.ItemData item, Legend legend,
            Vector3 at, float wide, float lasts)
        {
            float until = Time.time + lasts;
            int pulse = 0;
            List<Character> near = new List<Character>(16);
            List<Character> friends = new List<Character>(16);
            Color tone = Mistilteinn.Sap(legend);
            while (Time.time < until)
            {
                if (player == null || item == null || player.IsDead())
                {
                    yield break;
                }

                // Every character Around gathers takes thorn damage rolled from Share. Only the
                // living non-bosses among them are then rooted.
                OdinsTwinBlades.Around(player, at + Vector3.up * 0.5f, wide, near);
                int man = 0;
                foreach (Character who in near)
                {
                    float share = LegendKit.Roll(player, item, Share);
                    Mistilteinn.Quietly(player, item, who, Mistilteinn.Thorn(share), 4f, 0.4f);
                    if (who.IsBoss() || who.IsDead())
                    {
                        continue;
                    }

                    Mistilteinn.Afflict(who, Root);
                    // At most LegendFx.Many(5, 10) characters per pulse get the root chain and
                    // sprouts. Sprouts appear only on every third pulse.
                    if (man < LegendFx.Many(5, 10))
                    {
                        man++;
                        Vector3 feet = LegendKit.Ground(who.transform.position);
                        LegendChain.Link(null, feet + Vector3.up * 0.05f, who, who.GetCenterPoint(),
                            Every + 0.25f, tone, 0.045f);
                        if (pulse == 0 || pulse % 3 == 0)
                        {
                            LegendFx.Show(Mistilteinn.Tinted(legend, Sprout), feet, Quaternion.identity,
                                LegendFx.Big(0.55f, 0.8f), 3f, FxNear.Ground);
                        }
                    }
                }

                // Cleared first so the previous pulse's characters don't carry over. Only players
                // and tamed creatures among everyone in range are blessed.
                friends.Clear();
                Character.GetCharactersInRange(at, wide, friends);
                foreach (Character friend in friends)
                {
                    if (friend == null || friend.IsDead() || (!friend.IsPlayer() && !friend.IsTamed()))
                    {
                        continue; // kin only
                    }

                    SEMan sem = friend.GetSEMan();
                    if (sem != null && Made != null)
                    {
                        sem.AddStatusEffect(Made.NameHash(), true);
                    }

                    if (Heal > 0f)
                    {
                        // Heals a fraction of max health, at least 1. For example, 2% of 250 gives
                        // 5 per pulse. The flag is passed as true on even pulses only.
                        friend.Heal(Mathf.Max(1f, friend.GetMaxHealth() * Heal), pulse % 2 == 0);
                    }

                    if (pulse % 3 == 0)
                    {
                        LegendFx.Show(Mistilteinn.Tinted(legend, Bless), friend.transform.position,
                            Quaternion.identity, LegendFx.Big(0.6f, 0.9f), 2f, FxNear.Ground);
                    }
                }

                // A few leaves scattered across the grove.
                for (int i = 0; i < LegendFx.Many(2, 4); i++)
                {
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    // Taking the square root of the random fraction spreads the leaves evenly over
                    // the disc instead of bunching them near the centre. The 0.05 floor keeps them
                    // off the exact middle.
                    float range = wide * Mathf.Sqrt(UnityEngine.Random.Range(0.05f, 1f));
                    Vector3 spot = LegendKit.Ground(at
                        + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * range);
                    LegendFx.Show(Mistilteinn.Tinted(legend, Leaf), spot + Vector3.up * 0.3f,
                        Quaternion.identity, LegendFx.Big(0.8f, 1.2f), 3f, FxNear.Ground);
                }

                pulse++;
                // Pulse spacing is kept within 0.25–5 s.
                yield return new WaitForSeconds(Mathf.Clamp(Every, 0.25f, 5f));
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The third value is the total heal in percent: Heal × 100 × pulses, with pulses at
            // least 1. For example, 0.02 × 100 × (10 / 1) = 20%.
            return Loc.T("legend_power_mistilteinn_grove",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Heal * 100f * Mathf.Max(1f, Lasts / Mathf.Max(0.25f, Every)))
                    .ToString(CultureInfo.InvariantCulture));
        }

        internal float Hold = 0.6f;
        /// <summary>
        /// Radius is in metres before growth, Lasts and Every are in seconds, Share is a thorn
        /// damage multiplier per pulse, and Heal is a fraction of max health.
        /// </summary>
        internal float Radius = 15f;
        internal float Lasts = 10f;
        internal float Every = 1f;
        internal float Share = 0.16f;
        internal float Heal = 0.02f;
        internal float Breath = 2.2f;
        internal float Mend = 2f;
        internal float Stamina = 20f;
        internal float Eitr = 45f;
        internal float Cooldown = 22f;
        internal string Root = "Immobilized";
        internal string Rise = "fx_gdking_rootspawn";
        internal string Sprout = "fx_RootAshlands";
        internal string Leaf = "vfx_bush_leaf_puff";
        internal string Bless = "vfx_greydwarf_shaman_pray";
        internal string Sound = "sfx_staff_elder_root_hit";
        internal string Creak = "sfx_greydwarf_shaman_heal";
    }

    // The barrow bough: a tapped secondary becomes a draugr blade swing that heals its wielder
    // by a share of the damage dealt.
    internal sealed class BarrowBough
    {
        /// <summary>
        /// Prefab whose secondary attack is borrowed as the swing.
        /// </summary>
        internal string From = "SwordIron";
        internal float Share = 2.2f;
        internal float Leech = 0.25f;
        internal float Most = 60f;
        internal float Reach = 3f;
        internal float Angle = 60f;
        internal float Push = 60f;
        internal float Stagger = 2.5f;
        internal float Stamina = 16f;
        internal float Cooldown = 1.1f;
        internal string Look = "vfx_draugr_death";
        internal string Sound = "sfx_sword_swing";
        internal string Hit = "fx_vines_hit";
        internal string Mend = "vfx_Potion_health_medium";

        /// <summary>
        /// True only when the borrowed swing was installed as the item's secondary attack.
        /// </summary>
        internal bool Armed;
        private float _readyAt;
        /// <summary>
        /// Health already healed during the current swing. Begun resets it, and Most caps it.
        /// </summary>
        private float _drunk;

        internal bool Ready
        {
            get { return Time.time >= _readyAt; }
        }

        internal float Wait
        {
            // Floored at 0.1 so the rounded-up wait message always shows at least 1 s.
            get { return Mathf.Max(0.1f, _readyAt - Time.time); }
        }

        internal string Forge(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            _readyAt = 0f;
            _drunk = 0f;
            Armed = false;

            // Borrows the source sword's secondary swing.
            GameObject source = PrefabManager.Instance.GetPrefab(From);
            ItemDrop drop = source != null ? source.GetComponent<ItemDrop>() : null;
            // Any missing link in the prefab, item drop or shared data leaves tray null. A swing
            // with no animation is not used.
            Attack tray = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_secondaryAttack
                : null;
            if (shared != null && tray != null && !string.IsNullOrEmpty(tray.m_attackAnimation))
            {
                // The cloned swing costs only stamina, deals Share times damage and carries no
                // projectile or spawned objects.
                Attack atk = tray.Clone();
                atk.m_attackStamina = Stamina;
                atk.m_attackEitr = 0f;
                atk.m_attackHealth = 0f;
                atk.m_attackHealthPercentage = 0f;
                atk.m_damageMultiplier = Share;
                atk.m_spawnOnTrigger = null;
                atk.m_attackProjectile = null;
                shared.m_secondaryAttack = atk;
                Armed = true;
            }
            else
            {
                // On this path the item's secondary attack is left as it was.
                Plugin.Log.LogWarning(
                    "Supporter legendaries: " + legend.Prefab + " found no " + From
                    + " swing to borrow, so the barrow bough strikes without one. Everything else is unaffected.");
            }

            return ", and a tapped secondary hardens it into the draugr's blade for one swing that drinks "
                + Mathf.RoundToInt(Leech * 100f).ToString(CultureInfo.InvariantCulture) + "% back";
        }

        internal void Begun()
        {
            // Starts a cooldown of at least 0.2 s and opens a fresh pool for healing.
            _readyAt = Time.time + Mathf.Max(0.2f, Cooldown);
            _drunk = 0f;
        }

        internal void Swung(Player player, Legend legend)
        {
            if (player == null)
            {
                return;
            }

            Vector3 flat = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            // Effects play 1.2 m ahead of the chest, along the player's facing flattened to the
            // ground. Vector3.forward is passed to Flat as a second direction.
            Vector3 at = player.GetCenterPoint() + flat * 1.2f;
            Mistilteinn.Show(legend, Look, at, 0.7f);
            Mistilteinn.Show(legend, Sound, at, 1f);
        }

        internal void Drink(Player player, Legend legend, Character who, float dealt)
        {
            if (player == null || player.IsDead() || dealt <= 0f || Leech <= 0f)
            {
                return;
            }

            // Healing is the smaller of the pool left and dealt × Leech. With Most 60, 50 already
            // drunk and 80 dealt, that is min(10, 20) = 10. Amounts under 0.5 are skipped.
            float mend = Mathf.Min(Mathf.Max(0f, Most - _drunk), dealt * Leech);
            if (mend < 0.5f)
            {
                return;
            }

            _drunk += mend;
            player.Heal(mend, true);
            if (who != null)
            {
                Mistilteinn.Show(legend, Hit, who.GetCenterPoint(), 0.7f);
            }
            LegendFx.Show(Mistilteinn.Tinted(legend, Mend), player.transform.position,
                Quaternion.identity, 0.6f, 1.5f, FxNear.Ground);
        }

        internal void Swing(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead())
            {
                return;
            }

            // Order matters: check the cooldown, check and spend stamina, start the cooldown, then
            // show the swing and cut.
            if (!Ready)
            {
                LegendKit.Say(player, "legend_mistilteinn_bough_rest", Mathf.CeilToInt(Wait));
                return;
            }

            if (!player.HaveStamina(Stamina))
            {
                LegendKit.Say(player, "legend_mistilteinn_bough_tired");
                return;
            }

            player.UseStamina(Stamina);
            Begun();
            Swung(player, legend);
            Cut(player, item, legend);
        }

        internal void Cut(Player player, ItemDrop.ItemData item, Legend legend)
        {
            Vector3 flat = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            // The hit sphere sits 0.55 × Reach ahead at 0.9 m height, with a radius of 0.7 ×
            // Reach. With Reach 3 it is 1.65 m ahead and 2.1 m wide.
            Vector3 at = player.transform.position + flat * Reach * 0.55f + Vector3.up * 0.9f;
            List<Character> near = new List<Character>(8);
            OdinsTwinBlades.Around(player, at, Reach * 0.7f, near);
            bool met = false;
            foreach (Character one in near)
            {
                Vector3 flung = JarlPowers.Flat(one.transform.position - player.transform.position, flat);
                // Targets more than Angle degrees off the facing are skipped. Angle is kept within
                // 10–180, so 180 accepts everyone in the sphere.
                if (Vector3.Angle(flat, flung) > Mathf.Clamp(Angle, 10f, 180f))
                {
                    continue;
                }

                float share = LegendKit.Roll(player, item, Share);
                float healed = one.GetHealth();
                JarlPowers.Strike(player, item, one, Mistilteinn.Thorn(share), Push, Stagger, flung);
                // The amount drunk is the rolled damage capped at the target's health before the
                // strike. For example, 40 rolled against a foe with 12 health counts as 12.
                Drink(player, legend, one, Mathf.Min(share, healed));
                // Only the first target struck in a swing counts as a graft.
                if (!met)
                {
                    met = true;
                    Mistilteinn.Grafted(player, item, legend, one);
                }
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_mistilteinn_bough",
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Leech * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }

    // The grafting: every hit grows a shoot on the staff, raising its harm and reach and
    // sometimes spreading the unsworn mark to foes nearby; idle shoots are pruned away.
    internal sealed class Grafting
    {
        internal int Count
        {
            get { return _count; }
        }

        internal float Harm
        {
            // With 12 shoots, Harm is 1 + 0.03 × 12 = 1.36 and Wider is 1 + 0.02 × 12 = 1.24.
            get { return 1f + Per * _count; }
        }

        internal float Wider
        {
            get { return 1f + Reach * _count; }
        }

        private int _count;
        /// <summary>
        /// _lastAt marks the last hit and starts the idle wait. _prunedAt spaces out successive
        /// prunes.
        /// </summary>
        private float _lastAt;
        private float _prunedAt;

        internal int Most = 12;
        internal float Per = 0.03f;
        internal float Reach = 0.02f;
        internal float Spread = 0.04f;
        internal float Radius = 5f;
        internal float Idle = 7f;
        internal float Prune = 1.5f;
        internal float Grow = 0.012f;
        internal string Shoot = "vfx_bush_leaf_puff";
        internal string Sound = "sfx_weapons_nature_root";
        internal string Seed = "fx_vines_hit";
        internal string Forge(Legend legend)
        {
            // Clears any shoots left from before and publishes Grow to Mistilteinn.Taller.
            Forget();
            Mistilteinn.Taller = Grow;
            return ", and every hit grafts a living shoot onto the staff, up to " + Most.ToString(CultureInfo.InvariantCulture);
        }

        internal void Forget()
        {
            _count = 0;
            _lastAt = 0f;
            _prunedAt = 0f;
        }

        internal void Took(Player player, ItemDrop.ItemData item, Legend legend, Character who)
        {
            if (player == null || item == null)
            {
                return;
            }

            _lastAt = Time.time;
            _prunedAt = Time.time;
            // The cap is kept within 1–16. The full-leaf message plays only on the hit that
            // reaches the cap, but every hit refreshes both timers and echoes at the current Harm.
            int cap = Mathf.Clamp(Most, 1, 16);
            if (_count < cap)
            {
                _count++;
                Mistilteinn.Shown(player, _count);
                Mistilteinn.Hand(legend, Shoot, Mistilteinn.Head(player));
                if (_count == cap)
                {
                    LegendKit.Say(player, "legend_mistilteinn_full_leaf");
                    Mistilteinn.Show(legend, Sound, player.GetCenterPoint(), 1f);
                }
            }

            LegendEcho.Stacked(player, item, legend, who, Harm);
            // The chance to spread is Spread × count, so five shoots give 20%. Foes within Radius
            // × Wider of the struck one, except that one, become unsworn for the sprig's Life, or
            // 6 s if there is no sprig.
            if (who == null || UnityEngine.Random.value >= Spread * _count)
            {
                return;
            }

            UnswornSprig sprig = LegendLibrary.StateOf<UnswornSprig>(legend, "unsworn_sprig");
            float life = sprig != null ? sprig.Life : 6f;
            List<Character> near = new List<Character>(12);
            OdinsTwinBlades.Around(player, who.GetCenterPoint(), Radius * Wider, near);
            foreach (Character one in near)
            {
                if (one == who)
                {
                    continue;
                }

                Mistilteinn.Unswear(one, life);
                Mistilteinn.Show(legend, Seed, one.GetCenterPoint(), 0.6f);
            }
        }

        internal void Tick(Player player)
        {
            // Once Idle seconds pass without a hit, one shoot is shed every Prune seconds. From 12
            // shoots, the stack empties about 7 + 11 × 1.5 = 23.5 s after the last hit, if ticked
            // often enough.
            if (_count <= 0 || Time.time - _lastAt < Idle || Time.time - _prunedAt < Prune)
            {
                return;
            }

            _count--;
            _prunedAt = Time.time;
            Mistilteinn.Shown(player, _count);
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The cap shown uses the same 1–16 clamp as Took. The last value is the live shoot
            // count.
            return Loc.T("legend_power_mistilteinn_graft",
                Mathf.Clamp(Most, 1, 16).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Per * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Spread * 100f).ToString(CultureInfo.InvariantCulture),
                _count.ToString(CultureInfo.InvariantCulture));
        }
    }
}
