using System;
using System.Collections.Generic;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class LegendFlourish
    {
        // The full-bar finisher on the form key: the player holds the key while it gathers, is told once
        // when it has gathered, and looses it by letting go.
        private const string HoldName = "the full bar casts";
        private const float HoldFor = 0.8f;
        private const float Twice = 1f;
        private static float _held;
        private static bool _gathered;

        internal static void Fired(Legend legend)
        {
            // Read by Loosed to stop the same legendary being fired twice within Twice seconds.
            _firedAt = Time.time;
            _firedBy = legend;
        }

        // The big moment after a charged special: the weapon's own full-bar cast, fired through
        // LegendCasts at most once a second for the same legendary.
        internal static void Loosed()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead()) return;
                ItemDrop.ItemData weapon = LegendCharge.Charged(player) ?? player.GetCurrentWeapon();
                Legend owned = SupporterLegendaries.Of(weapon);
                // Only non-gear legendaries with a full_bar cast have a finisher.
                if (owned == null || owned.Gear || !LegendCasts.Has(owned, "full_bar")) return;
                // The same press can reach here by more than one path: a legendary that has just fired
                // is not played again.
                if (ReferenceEquals(_firedBy, owned) && Time.time - _firedAt < Twice) return;
                Fired(owned);
                LegendCasts.FireOwn(player, weapon, owned, "full_bar", null, Vector3.zero);
            }
            catch (Exception error)
            {
                Plugin.Detail($"Supporter legendaries: the big moment after a charged special could not play: {error.Message}");
            }
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                _held = 0;
                _gathered = false;
                return;
            }
            try
            {
                ItemDrop.ItemData weapon = LegendCharge.Charged(player);
                Legend owned = SupporterLegendaries.Of(weapon);
                if (owned == null || owned.Bar == null || !owned.Bar.KeyCasts || owned.Bar.Release != "hold_key" || !LegendWaking.Opens(weapon, LegendWaking.Special))
                {
                    _held = 0;
                    _gathered = false;
                    return;
                }
                // The finisher only builds while the player is free to stand and channel it.
                bool fit = !player.InAttack() && !player.IsSwimming() && !player.IsTeleporting() && !player.IsStaggering();
                if (!LegendHold.Gate(player, HoldName, fit, true))
                {
                    // The finisher looses only on the frame the gate closes after it has gathered
                    // and the key is already up.
                    if (!_gathered || LegendHold.Key())
                    {
                        // Let go before it gathered, or the key is still down: nothing is loosed.
                        _held = 0;
                        _gathered = false;
                        return;
                    }
                    _held = 0;
                    _gathered = false;
                    // Stamped before firing, so a Loosed call from the same release is turned away
                    // by the once-a-second check.
                    Fired(owned);
                    LegendCasts.Fire(player, weapon, owned, "full_bar", null, Vector3.zero);
                    if (MidgardApi.Active) PowerApi.RaiseTriggered(player, weapon, "full_bar", null, Vector3.zero);
                    // The charge is spent only after the cast and the API event have gone out.
                    LegendCharge.Spend();
                    LegendHold.Loosed(owned.Prefab, true);
                    player.Message(MessageHud.MessageType.Center, Loc.T(LegendCharge.Key(owned, "_finisher_loosed", "legend_finisher_loosed")));
                    return;
                }
                // Time held builds only while the gate stays open, and is reset each time it
                // closes.
                _held += Time.deltaTime;
                // Once held long enough, the player is told the finisher has gathered.
                if (!_gathered && _held >= HoldFor)
                {
                    _gathered = true;
                    player.Message(MessageHud.MessageType.Center, Loc.T(LegendCharge.Key(owned, "_finisher_gathering", "legend_finisher_gathering")));
                }
            }
            catch (Exception error)
            {
                // A failure drops any gathering, so a broken frame can never loose a finisher
                // later.
                _held = 0;
                _gathered = false;
                Plugin.Detail($"Supporter legendaries: a full bar held on the form key could not be loosed: {error.Message}");
            }
        }

        // A receipt on the ground for a cast that has none otherwise: wide enough to read that the
        // keystone landed, quiet enough not to be a second special. Its size follows the radius, so a
        // lone bolt's impact is not as big as a broad blast's.
        internal static void Land(Vector3 at, float radius, Color tone, float shake)
        {
            Vector3 ground = at;
            // The ground point is dropped by at most 1.5 below the hit, but never under the
            // terrain, so a hit on a roof does not fall to the ground far below.
            if (ZoneSystem.instance != null) ground.y = Mathf.Max(ground.y - 1.5f, ZoneSystem.instance.GetGroundHeight(ground));
            float wide = Mathf.Max(2f, radius);
            // Ring scale follows the width over 5, held between 0.6 and 3; a radius of 10 gives a
            // factor of 2.
            GameObject made = LegendFx.Show(Ring, ground, Quaternion.identity, LegendFx.Big(0.8f, 1f) * Mathf.Clamp(wide / 5f, 0.6f, 3f), 8f, FxNear.Ground);
            if (made != null && tone.a > 0) LegendKit.Drench(made, tone, LookMost);
            LanternLooks.Scorch(ground, (tone.a > 0 ? tone : new Color(0.55f, 0.42f, 0.3f, 1)) * 0.45f, wide * 0.6f, 6f);
            float steady = ZalrerexJardvordr.ShakeShare();
            // Shake is scaled by the player's shake share and skipped entirely when that share is
            // zero.
            if (shake > 0 && steady > 0) LanternLooks.Shake(ground, wide * 2.5f + 10f, shake * steady);
        }

        /// <summary>
        /// Starts well in the past so the first cast is never taken for a repeat.
        /// </summary>
        private static float _firedAt = -10f;
        private static Legend _firedBy;
        internal const string Ring = "fx_DvergerMage_Nova_ring";
        internal const float LookMost = 1.6f;
        internal const float LookBright = 0.7f;
        internal const float RingAhead = 1.1f;
        internal const string Stomp = "fx_eikthyr_stomp";

        // The same cast can be felt through more than one path, and two moments on the same patch of
        // ground is not what "landing" reads as: a landing that repeats nearly on top of one that just
        // played is turned away.
        private const float BoomLeast = 3f;
        private const float KillBoomLeast = 6f;
        private const float KillBoomCooldown = 3f;
        private const float BoomGap = 0.4f;
        private const float BoomNear = 3f;
        private static float _boomAt = -10f;
        private static Vector3 _boomWhere;

        // The shockwave parts of the stomp, and the most each may grow to.
        private const string Dome = "shockwave";
        private const string Plane = "shockwave_plane";
        private const float DomeMost = 14f;
        private const float PlaneMost = 26f;
        private const string Flash = "fx_fireball_staff_explosion";
        private const string Burst = "fx_goblinking_nova";
        private const float WornRingLeast = 3f;

        // Where it lands, where the player did not say: on the ground, never at the roof.
        internal static Vector3 Floor(Vector3 at)
        {
            if (ZoneSystem.instance != null) at.y = Mathf.Max(at.y - 1.5f, ZoneSystem.instance.GetGroundHeight(at));
            return at;
        }

        // The smoke a landing drops, and a list reused while walking a landing's particle systems.
        private static readonly string[] Haze = { "poff_ring" };
        private static readonly List<ParticleSystem> Puffs = new List<ParticleSystem>(8);
        private static readonly Color Ember = new Color(1f, 0.42f, 0.12f, 1);

        private static void Fit(GameObject made, float wide)
        {
            // Loud effects keep full alpha; otherwise colours are faded by the quiet share Big
            // gives, a value below one.
            float soft = LegendFx.Loud ? 1f : LegendFx.Big(0.5f, 0.6f);
            // Puffs is one shared list, filled here and cleared at the end, so these walkers must
            // not call one another while it is filled.
            made.GetComponentsInChildren(true, Puffs);
            foreach (ParticleSystem puff in Puffs)
            {
                if (puff == null) continue;
                string part = puff.gameObject.name;
                if (part == Dome) Hold(puff, Mathf.Min(wide * LegendFx.Big(0.9f, 1.25f), DomeMost), soft);
                else if (part == Plane) Hold(puff, Mathf.Min(wide * LegendFx.Big(1.4f, 2f), PlaneMost), soft);
            }
            // Cleared so the list holds no references to the effect's systems once the walk is
            // done.
            Puffs.Clear();
        }

        // A source's start size is the most it can put up in any one moment: it is cut down here to the
        // size its caster asked for, and where asked, its start colours are made softer.
        private static void Hold(ParticleSystem puff, float most, float soft)
        {
            ParticleSystem.MainModule main = puff.main;
            ParticleSystem.MinMaxCurve grow = main.startSize;
            // The cap is read from the largest size the source can start at: the higher of two
            // constants, the constant itself, or a curve's multiplier. For example, a 2-to-5 start
            // size capped at 2 gets its multiplier scaled by 2/5.
            float full = grow.mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Max(grow.constantMin, grow.constantMax) :
                grow.mode == ParticleSystemCurveMode.Constant ? grow.constant : grow.curveMultiplier;
            // A source that scales with its hierarchy is drawn at its parents' scale as well.
            if (main.scalingMode == ParticleSystemScalingMode.Hierarchy) full *= Mathf.Abs(puff.transform.lossyScale.x);
            // A mesh source is sized in whole meshes: its start size multiplies the mesh's own extent,
            // so that extent counts toward the cap too.
            ParticleSystemRenderer renderer = puff.GetComponent<ParticleSystemRenderer>();
            if (renderer != null && renderer.renderMode == ParticleSystemRenderMode.Mesh && renderer.mesh != null)
            {
                Vector3 extent = renderer.mesh.bounds.size;
                float reach = Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z));
                if (reach > 0.01f) full *= reach;
            }
            // Sizes are only ever cut, never grown, and a start size near zero is left alone so
            // the ratio cannot blow up.
            if (full > most && full > 0.01f) main.startSizeMultiplier *= most / full;
            if (soft >= 0.999f) return;
            // Only two-colour start gradients are softened; any other colour mode keeps its
            // authored alpha.
            if (main.startColor.mode != ParticleSystemGradientMode.TwoColors) return;
            ParticleSystem.MinMaxGradient colour = main.startColor;
            Color min = colour.colorMin;
            Color max = colour.colorMax;
            min.a *= soft;
            max.a *= soft;
            main.startColor = new ParticleSystem.MinMaxGradient(min, max);
        }

        // The little smoke drift a source leaves as it finishes: stopped and cleared, so it does not
        // linger over the landing.
        private static void Trim(GameObject made)
        {
            made.GetComponentsInChildren(true, Puffs);
            foreach (ParticleSystem puff in Puffs)
            {
                if (puff == null || Array.IndexOf(Haze, puff.gameObject.name) < 0) continue;
                ParticleSystem.EmissionModule emission = puff.emission;
                emission.enabled = false;
                puff.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            Puffs.Clear();
        }

        // A fan of rings from one point, `reach` out along `way`, spread across `angle` degrees: each
        // its own burst.
        internal static void Fan(Vector3 from, Vector3 way, float reach, float angle, Color tone, int many)
        {
            way.y = 0;
            // A flat or zero direction has nothing to normalise, so no rings are thrown.
            if (way.sqrMagnitude < 0.001f || many <= 0) return;
            way.Normalize();
            float size = LegendFx.Big(0.8f, 1.25f);
            for (int i = 0; i < many; i++)
            {
                // Rings are spread evenly from -angle/2 to +angle/2; for example, three rings over
                // 60 degrees turn by -30, 0 and 30. A single ring points straight along the way.
                float turn = many == 1 ? 0f : Mathf.Lerp(-angle * 0.5f, angle * 0.5f, (float)i / (many - 1));
                Vector3 dir = Quaternion.Euler(0, turn, 0) * way;
                GameObject made = LegendFx.Worn(Ring, LegendKit.Ground(from + dir * reach), Quaternion.LookRotation(dir), size, 3f, FxNear.Ground);
                if (made == null) continue;
                if (tone.a > 0) LegendKit.Drench(made, tone, LookMost);
                FxBurst.Calm(made, 2.5f);
            }
        }

        internal static Color Tone(string element)
        {
            switch (element)
            {
                case "fire": return new Color(1f, 0.45f, 0.12f, 1);
                case "frost": return new Color(0.55f, 0.82f, 1f, 1);
                case "lightning": return new Color(0.55f, 0.75f, 1f, 1);
                case "spirit": return new Color(0.62f, 0.35f, 0.95f, 1);
                case "poison": return new Color(0.45f, 0.9f, 0.3f, 1);
                default: return new Color(0.95f, 0.78f, 0.5f, 1);
            }
        }

        // The landing of a big cast: the stomp that throws both rings, the core over it and a scorch on
        // the ground, all sized to what was cast.
        internal static void Boom(Vector3 at, float wide, Color tone)
        {
            if (LegendFx.Blind) return;
            Vector3 ground = Floor(at);
            float now = Time.time;
            // A landing within BoomGap seconds and BoomNear metres of the last one is dropped, so
            // two paths reporting the same cast play one stomp. The now >= _boomAt test keeps a
            // clock that has gone backwards from suppressing every later landing.
            if (now - _boomAt < BoomGap && now >= _boomAt && (ground - _boomWhere).sqrMagnitude < BoomNear * BoomNear) return;
            _boomAt = now;
            _boomWhere = ground;
            wide = Mathf.Max(2f, wide);
            tone = Warm(tone);
            float grown = LegendFx.Big(0.6f, 1f) * Mathf.Clamp(wide / 6f, 0.8f, 2.4f);
            GameObject made = LegendFx.Worn(Stomp, ground, Quaternion.identity, grown, 3f, FxNear.Ground);
            if (made != null)
            {
                // Only the dust puff is the shockwave: the stomp also carries a camera shake component,
                // which is switched off here.
                foreach (CamShaker shaker in made.GetComponentsInChildren<CamShaker>(true))
                {
                    shaker.m_strength = 0;
                    shaker.enabled = false;
                }
                // The haze is trimmed before tinting and sizing, so the smoke ring never shows
                // over the landing.
                Trim(made);
                if (tone.a > 0) LegendKit.Drench(made, tone, 1.4f);
                // Sized after tinting: the caps in Fit are read off the source's actual start size.
                Fit(made, wide);
                Chips(made);
            }

            Core(ground, wide, tone);

            Color read = tone.a > 0 ? LegendKit.Lift(tone) : new Color(0.55f, 0.42f, 0.3f, 1);
            LanternLooks.Scorch(ground, read * 0.5f, wide * LegendFx.Big(0.4f, 0.6f), LegendFx.Big(3.5f, 5f));
        }

        // A component's chippings at the size they were authored to are far larger than the landing
        // they now sit on. Mesh particles drawn before the cutout queue are capped the way Fit caps a
        // source's puffs, so the shower stays a chip rather than a second burst.
        private static void Chips(GameObject made)
        {
            made.GetComponentsInChildren(true, Puffs);
            foreach (ParticleSystem puff in Puffs)
            {
                ParticleSystemRenderer renderer = puff != null ? puff.GetComponent<ParticleSystemRenderer>() : null;
                if (renderer == null || renderer.renderMode != ParticleSystemRenderMode.Mesh) continue;
                if (renderer.sharedMaterial == null) continue;
                // Only materials drawn before the alpha-test queue are treated as chippings;
                // cutout and transparent meshes keep their size.
                if (renderer.sharedMaterial.renderQueue >= (int)UnityEngine.Rendering.RenderQueue.AlphaTest) continue;
                Hold(puff, ChipMost, 1f);
            }
            Puffs.Clear();
        }
        private const float ChipMost = 0.3f;

        // The element's own hue pulled pale toward white. A tone with no alpha is left as it is.
        internal static Color Warm(Color tone)
        {
            if (tone.a <= 0) return tone;
            Color lifted = LegendKit.Lift(tone);
            // A hue with nothing but red has no room to go any paler without leaving itself: it keeps
            // the warm ember instead.
            return lifted.r > 0.6f && lifted.g < 0.3f && lifted.b < 0.3f ? new Color(Ember.r, Ember.g, Ember.b, tone.a) : lifted;
        }

        // A tone that reads as hot: strongly red, with little blue in it.
        private static bool Hot(Color tone) =>
            tone.a > 0 && tone.r >= 0.8f && tone.r >= tone.g && tone.r >= tone.b && tone.b < 0.5f;

        // The core says where a special landed and how big it was: a ring on the ground, then a nova
        // burst for most tones, or a raised fire flash for a hot one.
        private static void Core(Vector3 ground, float wide, Color tone)
        {
            float size = LegendFx.Big(0.9f, 1.5f) * Mathf.Clamp(wide / 6f, 0.8f, 1.6f);
            GameObject ring = LegendFx.Worn(Ring, ground + Vector3.up * 0.1f, Quaternion.identity, size, 3f, FxNear.Ground);
            if (ring != null)
            {
                if (tone.a > 0) LegendKit.Drench(ring, tone, LookMost);
                FxBurst.Calm(ring, 2.5f);
            }

            if (!Hot(tone))
            {
                GameObject nova = LegendFx.Worn(Burst, ground, Quaternion.identity, LegendFx.Big(0.7f, 1.1f) * Mathf.Clamp(wide / 6f, 0.9f, 1.5f), 3f, FxNear.Ground);
                if (nova != null)
                {
                    if (tone.a > 0) LegendKit.Drench(nova, tone, 1.4f);
                    FxBurst.Calm(nova, wide);
                    Chips(nova);
                }
                return;
            }

            GameObject firework = LegendFx.Worn(Flash, ground + Vector3.up * 0.8f, Quaternion.identity, LegendFx.Big(0.7f, 1.2f) * Mathf.Clamp(wide / 6f, 0.9f, 1.5f), 3f, FxNear.Ground);
            if (firework != null)
            {
                LegendKit.Drench(firework, tone, 1.4f);
                FxBurst.Calm(firework, wide);
            }
        }

        // `many` of one look set in a circle `reach` out from `centre`, each facing outward. A ring is
        // set back by its own width, so it reaches the circle rather than past it.
        internal static void Circle(string look, Vector3 centre, float reach, float size, Color tone, float glow, float wide, int many)
        {
            bool vertical = look == Ring;
            for (int i = 0; i < many; i++)
            {
                // Even spacing around the full circle; `many` must be above zero or the division
                // gives no usable angle.
                float angle = Mathf.PI * 2 * i / many;
                Vector3 way = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                // A ring is pulled in by RingAhead times its size and never past the centre: a
                // reach of 3 at size 1 places it 1.9 out.
                float placed = vertical ? Mathf.Max(0, reach - RingAhead * size) : reach;
                GameObject made = LegendFx.Worn(look, LegendKit.Ground(centre + way * placed), Quaternion.LookRotation(way), size, 8f, FxNear.Ground);
                if (made == null) continue;
                if (tone.a > 0) LegendKit.Drench(made, tone, glow);
                FxBurst.Calm(made, wide, LookBright);
            }
        }

        // Rings read back down to the ground around a landing: one, or two when effects are loud - the
        // first close in, a second out past it, the way a wave does when it comes back.
        private static void Rings(Vector3 centre, float wide, float size, Color tone)
        {
            int beats = LegendFx.Loud ? 2 : 1;
            for (int beat = 0; beat < beats; beat++)
            {
                // With one beat the ring sits at 0.6 of the width; with two, at 0.35 and 0.75.
                float reach = wide * (beats == 1 ? 0.6f : beat == 0 ? 0.35f : 0.75f);
                // About 1.2 rings per metre of reach, never fewer than four and never more than
                // Many allows; a reach of 6 gives 7 rings where the cap allows.
                int many = Mathf.Clamp(Mathf.RoundToInt(reach * 1.2f), 4, LegendFx.Many(6, 10));
                Circle(Ring, centre, reach, size, tone, LookMost, wide, many);
            }
        }

        // A cast's landing: `grown` scales the cast's looks, `reach` its radius, and `toward` is the
        // direction its looks face.
        internal static void Dress(LegendCast cast, Vector3 at, Vector3 toward, float grown, float reach)
        {
            if (cast == null) return;
            bool armed = LegendFx.Wearing != null;
            // A worn effect on a wide enough self-centred strike with no ring of its own gets rings
            // around it.
            bool spread = armed && cast.Aim == "self" && cast.Radius >= 3f && Array.IndexOf(cast.Looks, Ring) < 0;
            // A stomp needs a worn effect, a full-bar trigger, or a kill trigger that is both wide
            // and slow enough; in every case only for a self-landing cast of radius at least 3
            // that is not aimed or from the sky.
            bool boom = (armed || cast.Trigger == "full_bar" || cast.Trigger == "kill" && cast.Radius >= KillBoomLeast && cast.Cooldown >= KillBoomCooldown) &&
                cast.Action == "cast" && cast.Aim != "sky" && cast.Aim != "aim" && cast.Radius >= 3f;
            // A cast with nothing to show, shake, mark, ring or stomp returns before any ground
            // lookup.
            if (cast.Looks.Length == 0 && cast.Shake <= 0 && cast.Mark <= 0 && !spread && !boom) return;

            Vector3 ground = at;
            if (ZoneSystem.instance != null) ground.y = Mathf.Max(ground.y - 1.5f, ZoneSystem.instance.GetGroundHeight(ground));
            toward.y = 0;
            Quaternion facing = toward.sqrMagnitude < 0.001f ? Quaternion.identity : Quaternion.LookRotation(toward.normalized);
            // Look size is capped at LookMost however much the cast is grown.
            float size = Mathf.Min(cast.LookScale * grown, LookMost);
            // Width is at least 2, so a tiny radius still leaves a visible landing.
            float wide = Mathf.Max(2f, cast.Radius * reach);
            if (spread)
            {
                Rings(ground, wide, Mathf.Max(size, 1f), cast.Tint);
            }

            // A big landing gets the stomp, in the cast's own tint or else its element's colour.
            if (boom)
            {
                Color warm = cast.Tint.a > 0 ? cast.Tint : Tone(cast.Element);
                LegendFlourish.Boom(ground, wide, warm);
            }

            foreach (string look in cast.Looks)
            {
                if (armed && look == Ring)
                {
                    // The ring is scattered around the landing rather than planted whole at the centre.
                    Rings(ground, wide, size, cast.Tint);
                    continue;
                }
                GameObject made = LegendFx.Show(look, ground, facing, size, life: 8f, near: FxNear.Ground);
                if (made != null && cast.Tint.a > 0) LegendKit.Drench(made, cast.Tint, LookMost);
                FxBurst.Calm(made, wide, LookBright);
            }
            if (cast.Mark > 0)
            {
                Color tone = cast.Tint.a > 0 ? cast.Tint : new Color(0.55f, 0.42f, 0.3f, 1);
                LanternLooks.Scorch(ground, tone * 0.45f, wide * 0.6f, cast.Mark);
            }
            if (cast.Shake > 0)
            {
                float steady = ZalrerexJardvordr.ShakeShare();
                if (steady > 0) LanternLooks.Shake(ground, wide * 2.5f + 10f, cast.Shake * steady);
            }
        }
    }
}
