using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Heart of Ginnungagap: a charged heart-spell of the Galdr Gauntlets. Hold the form key
    /// with a full Legend bar and the power gathers into a sphere held above your head, swelling
    /// and brightening as the hold goes on. On release it becomes a ball of force that flies along
    /// your aim and detonates with a force wave: damage, knockback and stagger on every enemy in
    /// its blast. The longer the hold, the stronger the burst.
    /// </summary>
    internal sealed class Ginnungagap
    {
        /// <summary>
        /// The sphere copied for every cast and held over the head while the heart gathers.
        /// </summary>
        internal GameObject Orb;

        /// <summary>
        /// The ball it becomes on release: a copy of 'staff_skeleton_projectile' recoloured to
        /// this legend.
        /// </summary>
        internal GameObject Bomb;

        /// <summary>
        /// The heart being gathered: a copy of 'Orb' held over the head while the bar fills.
        /// </summary>
        private GameObject _held;
        private Light[] _lamps;
        private float _since = -1f;
        private float _readyAt;
        private float _toldAt;
        private bool _down;

        internal bool Gathering { get { return _since >= 0f; } }
        internal bool Ready { get { return Time.time >= _readyAt; } }

        /// <summary>
        /// Made while the gauntlets are. Returns the part of the forge message that tells whether
        /// the Heart is available.
        /// </summary>
        internal string Forge(Legend legend)
        {
            _since = -1f;
            _readyAt = 0f;
            Orb = MagicGloves.Sphere(legend, "_Orb", Size);
            Bomb = MagicGloves.Clone(legend, "_Bomb", Source, legend.HaloColour, 1f, "", false);
            // Dressed once: a copy already carrying the sphere is left as it is.
            if (Bomb != null && Bomb.transform.Find("MP_GloveSphere") == null)
            {
                MagicGloves.Dress(Bomb, legend.HaloColour);
                // Scale is synced so the size reached in the hold shows on every client.
                ZNetView view = Bomb.GetComponent<ZNetView>();
                if (view != null) view.m_syncInitialScale = true;
                (Bomb.GetComponent<ZSyncTransform>() ?? Bomb.AddComponent<ZSyncTransform>()).m_syncScale = true;
                // No hit effects of its own: the burst is made by the detonation.
                Projectile projectile = Bomb.GetComponent<Projectile>();
                projectile.m_hitEffects = new EffectList();
                projectile.m_hitNoise = 100f;
            }
            return Orb != null && Bomb != null
                ? ", and a full bar held on the form key gathers the Heart of Ginnungagap"
                : ", no Heart of Ginnungagap (the sphere could not be made)";
        }

        /// <summary>
        /// Run from the gauntlet's own tick: starts the heart when the key goes down with a full
        /// bar, grows it while the key is held, and throws or collapses it when the key is let go
        /// or the cast breaks.
        /// </summary>
        internal void Tick(Player player, ItemDrop.ItemData item, Legend legend, bool down)
        {
            // Only the tick where the key goes from up to down counts as a press, so holding the
            // key after a cooldown or a refusal never starts a cast by itself.
            bool pressed = down && !_down;
            _down = down;

            if (Gathering)
            {
                if (player.IsDead() || player.IsSwimming() || player.IsAttached() || player.IsTeleporting())
                {
                    // Death, swimming, a seat or teleporting ends the cast silently, with no
                    // message, but the short rest still applies.
                    Collapse(player, null);
                    return;
                }
                if (player.IsStaggering())
                {
                    Collapse(player, "legend_ginnungagap_broken");
                    return;
                }

                float held = Time.time - _since;
                // The hold fraction runs from 0 to 1 over Grow seconds (3.5 by default), and after
                // that it stays at 1. The 0.1 floor keeps a Grow of zero or less from dividing by
                // zero.
                float t = Mathf.Clamp01(held / Mathf.Max(0.1f, Grow));
                player.FaceLookDirection();
                Hold(player, t);

                // Releasing the key is what triggers a throw, so this return keeps the heart
                // growing on every tick the key stays down.
                if (down) return; // still holding: it goes on growing
                if (held < Least) // let go too soon: the magic scatters
                {
                    Collapse(player, "legend_ginnungagap_early");
                    return;
                }
                Throw(player, item, t);
                return;
            }

            if (pressed)
            {
                Plugin.Detail("Supporter legendaries: the Galdr Gauntlets felt the form key go down, " + LegendHold.Bar() + (Time.time < _readyAt
                    ? ", the Heart still resting."
                    : LegendCharge.Ready ? "." : ", so the Heart waits for a full bar."));
            }
            if (!pressed || !LegendCharge.Ready || Orb == null || Bomb == null) return;
            if (Time.time < _readyAt) { Tell(player, Loc.T("legend_ginnungagap_rest", Mathf.CeilToInt(_readyAt - Time.time))); return; }
            if (!player.HaveStamina(Stamina) || !player.HaveEitr(Eitr)) { Tell(player, Loc.T("legend_ginnungagap_tired", Mathf.RoundToInt(Stamina), Mathf.RoundToInt(Eitr))); return; }
            if (player.InAttack() || player.IsStaggering() || player.IsSwimming() || player.IsAttached())
            {
                Plugin.Detail("Supporter legendaries: the Galdr Gauntlets held back the Heart because a swing, a stagger, a swim or a seat was under way. Press the form key again once it is over.");
                return;
            }

            // Stamina, eitr and the bar are paid only on release.
            _since = Time.time;
            _lamps = null;
            _held = UnityEngine.Object.Instantiate(Orb, Above(player, 0f), Quaternion.identity);
            if (_held != null && !_held.activeSelf) _held.SetActive(true);
            Hold(player, 0f);
            player.StartEmote("cheer", true);
            OdinsTwinBlades.Show(Build, player.GetCenterPoint());
            MagicGloves.Look(Gather, MagicGloves.Palms(player), Quaternion.identity, 1.5f, 0f, FxNear.Camera);
            player.Message(MessageHud.MessageType.Center, Loc.T("legend_ginnungagap_gathering"), 0, null);
        }

        private Vector3 Above(Player player, float t)
        {
            // The heart rises as it grows. With Height 2.3 it sits 1.27 m above the head at the
            // start and 2.3 m at a full hold.
            return player.GetHeadPoint() + Vector3.up * (Height * (0.55f + 0.45f * t));
        }

        /// <summary>
        /// The size of the heart at a point of the hold. Ease-out, so most of the swell is in the
        /// first half of the hold.
        /// </summary>
        private float Scale(float t)
        {
            // Ease-out curve: at t = 0.5 it gives 0.75, so the sphere is already about three
            // quarters of the way from 0.25 to Size.
            float eased = 1f - (1f - t) * (1f - t);
            return Mathf.Lerp(0.25f, Size, eased);
        }

        private void Hold(Player player, float t)
        {
            if (_held == null) return;
            _held.transform.position = Above(player, t);
            _held.transform.localScale = Vector3.one * Scale(t);
            // The lights are fetched once per cast and cached. Collapse and Throw reset the cache
            // to null so the next held copy is searched afresh.
            if (_lamps == null) _lamps = _held.GetComponentsInChildren<Light>();
            foreach (Light lamp in _lamps)
            {
                if (lamp == null) continue;
                // The light scales with the hold: range goes from 6 to 16 and intensity from 1.5
                // to 4.5 as t runs from 0 to 1.
                lamp.range = 6f + 10f * t;
                lamp.intensity = 1.5f + 3f * t;
            }
        }

        /// <summary>
        /// A hit that finds the caster while the heart gathers costs them the magic when it takes
        /// at least 'Hurt' of their maximum health. A scratch is not one.
        /// </summary>
        internal void Shaken(Player player, HitData hit)
        {
            if (!Gathering || player == null || hit == null) return;
            // With Hurt at 0.12, a caster with 200 max health loses the heart to any single hit of
            // 24 or more.
            if (hit.GetTotalDamage() >= player.GetMaxHealth() * Hurt) Collapse(player, "legend_ginnungagap_broken");
        }

        /// <summary>
        /// Puts the heart away: the held sphere is removed, the lamps dropped, and a short rest
        /// starts before the next cast.
        /// </summary>
        internal void Collapse(Player player, string said)
        {
            if (!Gathering) return;
            _since = -1f;
            Gone(_held);
            _held = null;
            _lamps = null;

            // Max keeps a longer rest already running, so a collapse never shortens the cooldown
            // set by an earlier throw.
            _readyAt = Mathf.Max(_readyAt, Time.time + 2f);
            if (player != null && !string.IsNullOrEmpty(said))
                player.Message(MessageHud.MessageType.Center, Loc.T(said), 0, null);
        }

        /// <summary>
        /// Removes a made object: through 'ZNetScene.Destroy' by its owner when it is networked,
        /// with 'Destroy' otherwise.
        /// </summary>
        private static void Gone(GameObject made)
        {
            if (made == null) return;
            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null)
            {
                // Only the owner may remove a networked object. On other clients the copy is left
                // for the owner to remove.
                if (view.IsOwner()) ZNetScene.instance.Destroy(made);
            }
            else
            {
                UnityEngine.Object.Destroy(made);
            }
        }

        private void Throw(Player player, ItemDrop.ItemData item, float t)
        {
            // The heart's last held position is read before it is removed, so the ball starts
            // exactly where the sphere was shown.
            Vector3 release = _held != null ? _held.transform.position : Above(player, t);
            float radius = Scale(t);
            // Gathering is cleared before costs are paid and the ball is spawned, so a hit
            // arriving during the throw cannot collapse a heart that has already been released.
            _since = -1f;
            Gone(_held);
            _held = null;
            _lamps = null;

            player.UseStamina(Stamina);
            player.UseEitr(Eitr);
            LegendCharge.Spend();
            LegendHold.Loosed("MagicGloves", true);
            // The full cooldown replaces the short rest that Collapse would set.
            _readyAt = Time.time + Cooldown;

            // A heart let go of almost at once is a weaker burst, not a free one.
            float power = Mathf.Lerp(Floor, 1f, t);
            Vector3 dir = player.GetAimDir(release);
            // An aim direction of near zero length would not normalise, so the player's facing is
            // used instead.
            if (dir.sqrMagnitude < 0.01f) dir = player.transform.forward;
            dir.Normalize();
            // Dividing by velocity below 1 would stretch the lifetime without bound, so the
            // divisor never drops under 1 even when Speed is 0.
            float velocity = Mathf.Max(1f, Speed);
            float far = LegendGrowth.Reach(item);

            // The lifetime is distance over speed. At 45 m reach with a Reach factor of 1 and
            // speed 12, the ball flies for 3.75 s.
            Projectile bomb = JarlPowers.Shoot(Bomb, player, item, release, dir, Speed, default(HitData.DamageTypes), 0f, Range * far / velocity);
            OdinsTwinBlades.Show(Launch, release);
            if (bomb == null)
            {
                // If the projectile could not be spawned, the caster still pays the cost and still
                // gets the burst, at the release point.
                Detonate(player, item, release, power); // could not be made: the heart bursts where it was held
                return;
            }
            bomb.m_gravity = Gravity;
            // The ray radius follows the size the hold reached.
            bomb.m_rayRadius = Mathf.Max(0.3f, radius * 0.3f);
            // Flies at the size it was released at.
            ZNetView net = bomb.GetComponent<ZNetView>();
            if (net != null && net.IsValid()) net.SetLocalScale(Vector3.one * radius);
            else bomb.transform.localScale = Vector3.one * radius;

            // Follow waits one second longer than the projectile's lifetime, so the projectile's
            // own end comes first and the burst lands at the last position read.
            Supporters.Run(Follow(player, item, bomb.gameObject, power, Range * far / velocity + 1f));
            player.Message(MessageHud.MessageType.Center, Loc.T("legend_ginnungagap_thrown"), 0, null);
        }

        /// <summary>
        /// Detonates it where it stopped, or where its flight ran out, whichever comes first.
        /// Reads the copy's own position before removing it, and only the local caster sets off
        /// the detonation.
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
            // Every client runs the follow and removes the copy, but only the local caster, if
            // still alive, applies the damage, so the burst is dealt once.
            if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer) yield break;
            Detonate(player, item, last, power);
        }

        /// <summary>
        /// The force wave. Two damage types share the damage over every enemy standing in it,
        /// with its own push and stagger.
        /// </summary>
        private void Detonate(Player player, ItemDrop.ItemData item, Vector3 at, float power)
        {
            // The blast shrinks with a weaker hold. With Radius 16, Reach 1 and power 0.35, lerp
            // gives 0.795, so r is about 12.7 m; at full power it is 16 m.
            float r = Radius * LegendGrowth.Reach(item) * Mathf.Lerp(0.6f, 1f, power);

            // Each type gets half of the rolled share, so the total matches Share times power. The
            // log line below doubles this amount back to the full figure.
            float amount = OdinsTwinBlades.Roll(player, item, Share * power * 0.5f);
            // Half the share in each of the two types.
            HitData.DamageTypes damage = JarlPowers.Of(First, amount);
            HitData.DamageTypes second = JarlPowers.Of(Second, amount);
            // Adding the second type into the first gives one hit that carries both fire and
            // frost.
            damage.Add(second, 1);

            MagicGloves.Look(Nova, at, Quaternion.identity, Mathf.Max(1f, r / 8f), 0f, FxNear.Camera);
            MagicGloves.Look(Blast, at, Quaternion.identity, Mathf.Max(1f, r / 5f), 0f, FxNear.Camera);
            MagicGloves.Look(Ring, at, Quaternion.identity, Mathf.Max(1f, r / 5f), 0f, FxNear.Camera);
            OdinsTwinBlades.Show(Boom, at);

            List<Character> struck = new List<Character>(64);
            OdinsTwinBlades.Around(player, at, r, struck);
            foreach (Character c in struck)
            {
                MagicGloves.Strike(player, item, c, damage, Push * power, Stagger, c.transform.position - at);
            }

            Plugin.Detail("Supporter legendaries: the Heart of Ginnungagap burst " + r.ToString("0.0", CultureInfo.InvariantCulture) + " m wide over " + struck.Count
                + " for " + Mathf.RoundToInt(amount * 2f) + ".");
        }

        private void Tell(Player player, string text)
        {
            // Refusal messages are limited to one every 1.5 s, so holding a key or pressing it
            // repeatedly does not flood the corner of the screen.
            if (Time.time < _toldAt) return;
            _toldAt = Time.time + 1.5f;
            player.Message(MessageHud.MessageType.TopLeft, text, 0, null);
        }

        /// <summary>
        /// The translated tooltip line: bar, damage, radius, stamina, eitr and cooldown.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // The tooltip falls back to a 12-point bar when the legend or its bar is absent.
            int bar = legend?.Bar != null ? legend.Bar.Full : 12;
            return Loc.T("legend_power_ginnungagap",
                bar.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Eitr).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }

        internal float Grow = 3.5f, Least = 1f;
        internal float Stamina = 60f, Eitr = 40f;
        internal float Cooldown = 90f;
        internal float Speed = 12f, Gravity = 0.8f, Range = 45f;
        internal float Radius = 16f, Share = 4.5f;
        internal float Push = 260f, Stagger = 6f;
        internal float Floor = 0.35f, Hurt = 0.12f;
        internal float Height = 2.3f, Size = 3.2f;
        internal HitData.DamageType First = HitData.DamageType.Fire, Second = HitData.DamageType.Frost;
        internal string Source = "staff_skeleton_projectile";
        internal string Gather = "fx_JotunWitch_MagicBlast_Charge", Build = "sfx_jotunwitch_attackbuildup", Blast = "fx_JotunWitch_MagicBlast", Nova = "fx_goblinking_nova", Ring = "fx_DvergerMage_Nova_ring", Boom = "sfx_bombsiege_explosion", Launch = "sfx_jotunwitch_attackblast";
    }
}
