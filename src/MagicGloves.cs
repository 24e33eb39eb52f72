using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Supporter legendary of the Galdr Gauntlets that breaks the ground: Ymir's Fall.
    /// </summary>
    internal sealed class YmirFall
    {
        internal float Radius = 13f, Share = 0.8f, Outer = 0.4f, Bonus = 0.25f, Cap = 1f, Push = 160f,
            Stagger = 3f, Stamina = 30f, Cooldown = 8f, Drop = 14f;
        internal int Rings = 3;
        internal float Gap = 0.12f;
        internal HitData.DamageType Element = HitData.DamageType.Frost;
        internal string Look = "fx_goblinking_groundpunch", Ring = "fx_DvergerMage_Nova_ring",
            Sound = "sfx_frozenking_punchaoe_punch_first", Hit = "vfx_ColdBall_Hit";

        private float _readyAt;
        private bool _falling;

        internal string Forge()
        {
            // Forging resets the cooldown and any fall in progress.
            _readyAt = 0f;
            _falling = false;
            return ", and a secondary attack in the air falls as Ymir's Fall, "
                + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m around";
        }

        /// <summary>
        /// The form key pressed in the air. It quickens the fall so the strike lands where the
        /// player comes down, then it breaks the ground at their feet.
        /// </summary>
        internal void Leap(Player player, ItemDrop.ItemData item)
        {
            // Only one fall runs at a time. A second press mid-air is ignored.
            if (_falling || player == null || item == null) return;
            if (Time.time < _readyAt)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("legend_ymir_fall_rest", Mathf.CeilToInt(_readyAt - Time.time)));
                return;
            }
            if (!player.HaveStamina(Stamina))
            {
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                return;
            }
            player.UseStamina(Stamina);
            // The cooldown runs from the press, not from landing, and the cost is paid even if the
            // fall is cut short.
            _readyAt = Time.time + Cooldown;
            _falling = true;
            Supporters.Run(Fall(player, item));
        }

        private IEnumerator Fall(Player player, ItemDrop.ItemData item)
        {
            // The bonus grows with the height fallen.
            Rigidbody body = player.GetComponent<Rigidbody>();
            float top = player.transform.position.y;
            // The fall gives up after 2.5 s even if ground is never found, so the coroutine always
            // ends.
            float until = Time.time + 2.5f;
            while (player != null && !player.IsDead() && !player.IsOnGround() && !player.IsSwimming()
                && Time.time < until)
            {
                // The player may still be rising when the key is pressed, so the peak is tracked
                // rather than the start height.
                top = Mathf.Max(top, player.transform.position.y);
                if (body != null)
                {
                    Vector3 fast = body.linearVelocity;
                    // Min keeps any fall already faster than Drop and only speeds up slower ones,
                    // including a rise, to 14 downward.
                    fast.y = Mathf.Min(fast.y, -Drop);
                    body.linearVelocity = fast;
                }
                yield return null;
            }
            // Cleared before the checks below, so a death or a lost player can never leave Leap
            // locked out.
            _falling = false;
            if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer) yield break;

            float height = Mathf.Max(0f, top - player.transform.position.y);
            // The bonus starts after the first metre and stops at Cap. A 3 m fall gives 1 + 0.25 ×
            // 2 = 1.5. From 5 m up, 0.25 × 4 reaches the cap of 1, so the most is 2.0.
            float more = 1f + Mathf.Min(Cap, Bonus * Mathf.Max(0f, height - 1f));
            Vector3 feet = player.transform.position;
            float reach = LegendGrowth.Reach(item);

            // The ground punch at the feet, then each ring strikes out to its own radius.
            MagicGloves.Look(Look, feet, Quaternion.identity, LegendFx.Big(1.6f, 1.6f), 4f);
            OdinsTwinBlades.Show(Sound, feet);

            HashSet<Character> done = new HashSet<Character>();
            List<Character> near = new List<Character>(32);
            // At least one ring, so the division below never uses zero.
            int rings = Mathf.Max(1, Rings);
            for (int r = 1; r <= rings; r++)
            {
                if (player == null || player.IsDead()) yield break;
                // Rings split the radius evenly. With 13 m, reach 1 and 3 rings they reach 4.33,
                // 8.67 and 13 m.
                float set = Radius * reach * r / rings;
                if (r == 1 || r == rings || LegendFx.Loud)
                    MagicGloves.Look(Ring, feet + Vector3.up * 0.2f, Quaternion.identity,
                        Mathf.Max(0.5f, set / 5f), 4f, FxNear.Ground);
                OdinsTwinBlades.Around(player, feet, set, near);
                foreach (Character target in near)
                {
                    // Each ring's search also finds everyone inside the smaller rings. The set
                    // lets a target take only the first ring that reaches it, so no one is struck
                    // twice.
                    if (!done.Add(target)) continue;
                    Vector3 away = target.transform.position - feet;
                    // Falloff is measured against the full outer radius, not this ring's own. With
                    // reach 1, a target 6.5 m out gets Lerp(0.8, 0.4, 0.5) = 0.6 of the roll,
                    // times the fall bonus.
                    float fraction = Mathf.Clamp01(away.magnitude / Mathf.Max(0.1f, Radius * reach));
                    HitData.DamageTypes kind = JarlPowers.Of(Element,
                        OdinsTwinBlades.Roll(player, item, Mathf.Lerp(Share, Outer, fraction) * more));
                    MagicGloves.Strike(player, item, target, kind, Push, Stagger, away);
                    OdinsTwinBlades.Show(Hit, target.GetCenterPoint());
                }
                // There is no wait after the last ring, so the closing message follows it at once.
                if (Gap > 0f && r < rings) yield return new WaitForSeconds(Gap);
            }
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("legend_ymir_fall"));
            Plugin.Detail("Supporter legendaries: Ymir's Fall broke the ground under " + done.Count
                + " from " + height.ToString("0.0", CultureInfo.InvariantCulture) + " m.");
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = OdinsTwinBlades.Might(item);
            return Loc.T("legend_power_ymir_fall",
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The Heart of Ginnungagap. With a full bar the form key gathers a sphere above the head,
    /// swelling as it charges, and letting go throws it. Where it comes down it bursts in two
    /// elements, fire and frost by default. Let go too soon, or struck hard while gathering,
    /// it falls away with no cost paid.
    /// </summary>
    internal sealed class Ginnungagap
    {
        internal float Grow = 3.5f, Least = 1f, Stamina = 60f, Eitr = 40f, Cooldown = 90f,
            Speed = 12f, Gravity = 0.8f, Range = 45f, Radius = 16f, Share = 4.5f, Floor = 0.35f,
            Push = 260f, Stagger = 6f, Height = 2.3f,
            Size = 3.2f, Hurt = 0.12f;
        internal HitData.DamageType First = HitData.DamageType.Fire, Second = HitData.DamageType.Frost;
        internal string Source = "staff_skeleton_projectile",
            Gather = "fx_JotunWitch_MagicBlast_Charge", Build = "sfx_jotunwitch_attackbuildup",
            Blast = "fx_JotunWitch_MagicBlast", Nova = "fx_goblinking_nova",
            Ring = "fx_DvergerMage_Nova_ring", Boom = "sfx_bombsiege_explosion",
            Launch = "sfx_jotunwitch_attackblast";

        /// <summary>
        /// Below zero means not gathering. Otherwise it holds the time the gathering began.
        /// </summary>
        private float _since = -1f;
        /// <summary>
        /// What is held above the player while the bar fills, a copy of the sphere, bigger as the
        /// charge builds, and the sphere that is thrown.
        /// </summary>
        internal GameObject Orb, Bomb;
        private GameObject _held;
        private Light[] _lamps;
        private float _readyAt;
        private float _toldAt;
        private bool _down;

        internal bool Gathering { get { return _since >= 0f; } }
        internal bool Ready { get { return Time.time >= _readyAt; } }

        internal string Forge(Legend legend)
        {
            _since = -1f;
            _readyAt = 0f;
            Orb = MagicGloves.Sphere(legend, "_Orb", Size);
            Bomb = MagicGloves.Clone(legend, "_Bomb", Source, legend.HaloColour, 1f, "", false);
            // A sphere made here is dressed, scaled over the network and drops its own hit burst;
            // the burst is added in Detonate.
            if (Bomb != null && Bomb.transform.Find("MP_GloveSphere") == null)
            {
                MagicGloves.Dress(Bomb, legend.HaloColour);
                ZNetView net = Bomb.GetComponent<ZNetView>();
                if (net != null) net.m_syncInitialScale = true;
                (Bomb.GetComponent<ZSyncTransform>() ?? Bomb.AddComponent<ZSyncTransform>())
                    .m_syncScale = true;
                Projectile shot = Bomb.GetComponent<Projectile>();
                shot.m_hitEffects = new EffectList();
                shot.m_hitNoise = 100f;
            }
            if (Orb == null || Bomb == null)
                return ", no Heart of Ginnungagap (the sphere could not be made)";
            return ", and a full bar held on the form key gathers the Heart of Ginnungagap";
        }

        /// <summary>
        /// The form key gathering the heart. Letting go throws it.
        /// </summary>
        internal void Tick(Player player, ItemDrop.ItemData item, Legend legend, bool down)
        {
            // Only a new press starts gathering. Keeping the key down after a throw or a collapse
            // does not begin another.
            bool fresh = down && !_down;
            _down = down;

            if (Gathering)
            {
                // These end the gathering quietly. A stagger below tells the player it was broken.
                if (player.IsDead() || player.IsSwimming() || player.IsAttached() || player.IsTeleporting())
                {
                    Collapse(player, null);
                    return;
                }
                if (player.IsStaggering())
                {
                    Collapse(player, "legend_ginnungagap_broken");
                    return;
                }
                float held = Time.time - _since;
                float t = Mathf.Clamp01(held / Mathf.Max(0.1f, Grow));
                player.FaceLookDirection();
                Hold(player, t);
                // While the key stays down the ball only grows. Release alone decides between
                // throw and collapse.
                if (down) return;
                // Let go before Least (1 s) and the heart falls away. The cost is only paid in
                // Throw, so nothing is spent.
                if (held < Least)
                {
                    Collapse(player, "legend_ginnungagap_early");
                    return;
                }
                Throw(player, item, t);
                return;
            }

            if (fresh) Plugin.Detail("Supporter legendaries: the Galdr Gauntlets felt the form key"
                + " go down, " + LegendHold.Bar() + (Time.time < _readyAt
                ? ", the Heart still resting." : LegendCharge.Ready ? "." : ", so the Heart waits for a full bar."));
            // Starting needs a full bar and both spheres made. Without them a press does nothing.
            if (fresh && LegendCharge.Ready && Orb != null && Bomb != null)
            {
                if (Time.time < _readyAt)
                {
                    Tell(player, Loc.T("legend_ginnungagap_rest", Mathf.CeilToInt(_readyAt - Time.time)));
                    return;
                }
                if (!player.HaveStamina(Stamina) || !player.HaveEitr(Eitr))
                {
                    Tell(player, Loc.T("legend_ginnungagap_tired",
                        Mathf.RoundToInt(Stamina), Mathf.RoundToInt(Eitr)));
                    return;
                }
                if (player.InAttack() || player.IsStaggering() || player.IsSwimming() || player.IsAttached())
                {
                    Plugin.Detail("Supporter legendaries: the Galdr Gauntlets held back the Heart because"
                        + " a swing, a stagger, a swim or a seat was under way. Press the form key again"
                        + " once it is over.");
                    return;
                }
                _since = Time.time;
                _lamps = null;
                // A copy of the sphere above the head, small at first and swelling as it goes.
                _held = UnityEngine.Object.Instantiate(Orb, Above(player, 0f),
                    Quaternion.identity) as GameObject;
                if (_held != null && !_held.activeSelf) _held.SetActive(true);
                Hold(player, 0f);
                player.StartEmote("cheer", true);
                OdinsTwinBlades.Show(Build, player.GetCenterPoint());
                MagicGloves.Look(Gather, MagicGloves.Palms(player), Quaternion.identity, 1.5f, 0f, FxNear.Camera);
                player.Message(MessageHud.MessageType.Center, Loc.T("legend_ginnungagap_gathering"));
            }
        }

        private Vector3 Above(Player player, float t)
        {
            // The ball climbs from 0.55 to 1 of Height above the head, 1.27 m to 2.3 m.
            return player.GetHeadPoint() + Vector3.up * (Height * (0.55f + 0.45f * t));
        }

        /// <summary>
        /// The size the gathering ball stands at this far through, an eased climb from the small
        /// start to the size picked, so the quick press at the first second is still small.
        /// </summary>
        private float Scale(float t)
        {
            // Ease-out curve: e = 1 − (1 − t)². At 1 s (t ≈ 0.29) e ≈ 0.49 and the ball is about
            // 1.7 across. At t = 0.5 it is about 2.46, and at full it is Size.
            float e = 1f - (1f - t) * (1f - t);
            return Mathf.Lerp(0.25f, Size, e);
        }

        private void Hold(Player player, float t)
        {
            if (_held == null) return;
            _held.transform.position = Above(player, t);
            // Eased, so it begins small and swells the way the orb grows, quick at the start.
            _held.transform.localScale = Vector3.one * Scale(t);
            // Lights are looked up once per held ball. Every place that replaces or drops _held
            // also clears this cache.
            if (_lamps == null) _lamps = _held.GetComponentsInChildren<Light>();
            foreach (Light lamp in _lamps)
            {
                if (lamp == null) continue;
                // Light grows from range 6 and intensity 1.5 up to 16 and 4.5 at full charge.
                lamp.range = 6f + 10f * t;
                lamp.intensity = 1.5f + 3f * t;
            }
        }

        /// <summary>
        /// Struck for at least the Hurt share of the player's maximum health while gathering,
        /// the heart breaks in the hand.
        /// </summary>
        internal void Shaken(Player player, HitData hit)
        {
            if (!Gathering || player == null || hit == null) return;
            // With 100 maximum health and Hurt 0.12, a single hit of 12 or more breaks the heart.
            if (hit.GetTotalDamage() >= player.GetMaxHealth() * Hurt)
                Collapse(player, "legend_ginnungagap_broken");
        }

        /// <summary>
        /// Drops a heart let go too soon or struck out of it, no cost paid, and the form kept
        /// out of the way a moment all the same.
        /// </summary>
        internal void Collapse(Player player, string said)
        {
            if (!Gathering) return;
            _since = -1f;
            Gone(_held);
            _held = null;
            _lamps = null;
            // Max keeps a longer cooldown already running. Otherwise a collapse blocks the form
            // for 2 s.
            _readyAt = Mathf.Max(_readyAt, Time.time + 2f);
            if (player != null && !string.IsNullOrEmpty(said))
                player.Message(MessageHud.MessageType.Center, Loc.T(said));
        }

        /// <summary>
        /// A networked copy is destroyed through the network by its owner, any other is taken
        /// down here.
        /// </summary>
        private static void Gone(GameObject made)
        {
            if (made == null) return;
            ZNetView net = made.GetComponent<ZNetView>();
            // A networked copy not owned here is left alone. Only the owner removes it through the
            // scene.
            if (net != null && net.IsValid() && ZNetScene.instance != null)
            {
                if (net.IsOwner()) ZNetScene.instance.Destroy(made);
            }
            else UnityEngine.Object.Destroy(made);
        }

        private void Throw(Player player, ItemDrop.ItemData item, float t)
        {
            // Charging costs nothing until here. It is the throw that spends the full bar, the
            // stamina and the eitr, and sets the cooldown running.
            Vector3 port = _held != null ? _held.transform.position : Above(player, t);
            float scale = Scale(t);
            // Gathering ends before anything else, so a later Tick cannot throw or collapse this
            // heart again.
            _since = -1f;
            // The hand sphere is spent with the throw, the real one rides out from the port.
            Gone(_held);
            _held = null;
            _lamps = null;
            player.UseStamina(Stamina);
            player.UseEitr(Eitr);
            LegendCharge.Spend();
            LegendHold.Loosed("MagicGloves", done: true);
            _readyAt = Time.time + Cooldown;
            // How long it was gathered sets the burst. A full charge gives 1. At the shortest
            // throw, t = 1/3.5 ≈ 0.29, it gives about 0.54.
            float wander = Mathf.Lerp(Floor, 1f, t);
            Vector3 aim = player.GetAimDir(port);
            // An almost zero aim falls back to facing, so Normalize never works on nothing.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            float power = LegendGrowth.Reach(item);
            Projectile made = JarlPowers.Shoot(Bomb, player, item, port, aim, Speed, new HitData.DamageTypes(),
                0f, Range * power / Mathf.Max(1f, Speed));
            OdinsTwinBlades.Show(Launch, port);
            // No projectile to loose: the burst where the hand is.
            if (made == null) { Detonate(player, item, port, wander); return; }
            // Gravity carries it in an arc, and it is sized the way it was in the hand.
            made.m_gravity = Gravity;
            made.m_rayRadius = Mathf.Max(0.3f, scale * 0.3f);
            ZNetView given = made.GetComponent<ZNetView>();
            // When valid, scale goes through the network view so other clients see the same size.
            if (given != null && given.IsValid()) { given.SetLocalScale(Vector3.one * scale); }
            else made.transform.localScale = Vector3.one * scale;
            GameObject ball = made.gameObject;
            // Follow is given one second past the projectile's own life. It bursts where the ball
            // was last seen, whether it hit something or timed out.
            Supporters.Run(Follow(player, item, ball, wander, Range * power / Mathf.Max(1f, Speed) + 1f));
            player.Message(MessageHud.MessageType.Center, Loc.T("legend_ginnungagap_thrown"));
        }

        /// <summary>
        /// The real heart flying on its own, held to the seconds its range allows and broken where
        /// it was last seen.
        /// </summary>
        private IEnumerator Follow(Player player, ItemDrop.ItemData item, GameObject made, float power, float most)
        {
            Vector3 last = made.transform.position;
            float until = Time.time + most;
            while (made != null && Time.time < until)
            {
                last = made.transform.position;
                yield return null;
            }
            Gone(made);
            // Only the local player's client applies the burst, so it is dealt once.
            if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer) yield break;
            Detonate(player, item, last, power);
        }

        /// <summary>
        /// The heart breaking: every enemy within the burst takes both elements together, a shove
        /// and a stagger. How wide and how hard it hits grows with how long it was gathered.
        /// </summary>
        private void Detonate(Player player, ItemDrop.ItemData item, Vector3 at, float power)
        {
            // The burst width scales from 0.6 to 1 of the radius. A full charge with reach 1
            // covers 16 m, about 0.54 power covers about 11.6 m.
            float reach = Radius * LegendGrowth.Reach(item) * Mathf.Lerp(0.6f, 1f, power);
            // Each element gets this roll, so together they deal Share × power of the might. That
            // is why the log doubles it.
            float blow = OdinsTwinBlades.Roll(player, item, Share * power * 0.5f);
            HitData.DamageTypes kind = JarlPowers.Of(First, blow);
            HitData.DamageTypes other = JarlPowers.Of(Second, blow);
            kind.Add(other, 1);
            // The nova, the magic blast and the ring, each put to the radius the burst carries.
            MagicGloves.Look(Nova, at, Quaternion.identity, Mathf.Max(1f, reach / 8f), 0f, FxNear.Camera);
            MagicGloves.Look(Blast, at, Quaternion.identity, Mathf.Max(1f, reach / 5f), 0f, FxNear.Camera);
            MagicGloves.Look(Ring, at, Quaternion.identity, Mathf.Max(1f, reach / 5f), 0f, FxNear.Camera);
            OdinsTwinBlades.Show(Boom, at);
            List<Character> near = new List<Character>(64);
            OdinsTwinBlades.Around(player, at, reach, near);
            foreach (Character target in near)
                MagicGloves.Strike(player, item, target, kind, Push * power, Stagger,
                    target.transform.position - at);
            Plugin.Detail("Supporter legendaries: the Heart of Ginnungagap burst "
                + reach.ToString("0.0", CultureInfo.InvariantCulture) + " m wide over " + near.Count
                + " for " + Mathf.RoundToInt(blow * 2f) + ".");
        }

        private void Tell(Player player, string text)
        {
            if (Time.time < _toldAt) return;
            // Messages repeat at most once every 1.5 s while the key is pressed again and again.
            _toldAt = Time.time + 1.5f;
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // The bar the legend actually pays out of is shown, so what is taken and what is
            // written can never drift apart.
            int bar = legend != null && legend.Bar != null ? legend.Bar.Full : 12;
            float might = OdinsTwinBlades.Might(item);
            return Loc.T("legend_power_ginnungagap",
                bar.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Eitr).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }
}
