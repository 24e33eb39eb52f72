using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Branetra's Mánabogi. Ranged hits on three foes inside five seconds link them (Constellation).
    /// A held full draw readies the Frost Moon star, and the next swing sends it at the looked-at
    /// spot or at the foe on that line. A full bar raises the moon for eight seconds (Moonrise).
    /// While it is up, one star falls each second on the nearest foe and every swing adds readied
    /// arrows.
    /// </summary>
    internal static class BranetraManabogi
    {
        internal const string Id = "branetra_manabogi";
        internal const string LinkTrigger = "link";
        internal const string HeldDraw = "held_draw";
        internal const string StarTrigger = "moonrise_star";
        internal const string ArrowsTrigger = "moonrise_arrow";

        internal const float LinkWindow = 5f;     // seconds a mark stays
        internal const float LinkRest = 6f;       // between links

        internal const float HoldMore = 1f;       // held-pull seconds before the star readies
        internal const float MoonLasts = 8f;      // seconds the moon is up
        const float StarEvery = 1f;               // seconds between moon stars
        internal const float StarReach = 20f;     // metres for the star's foe pick
        const float LandReach = 80f;              // metres for the star's landing pick
        const float ArrowSpeed = 60f;             // m/s the landing delay is judged over
        const float LetGo = 0.5f;                 // seconds a released pull waits for the swing
        static float _linkReady;
        internal static int Links;                // links resolved, for the self-test

        static float _held;                       // seconds the pull has been at full
        static bool _armed;                       // the star is drawn, waiting for release
        static float _moonUntil;                  // the moon-up window's end
        static float _nextStar;
        static bool _moonOver;

        internal const string SetId = "branetra_hrimstjarna";
        internal const float MoonOverMore = 3f;   // extra moon seconds at four pieces
        static float _dropAt = -1f;
        static GameObject _moon;
        static Light _lamp;
        static readonly Color Pink = new Color(1f, 0.45f, 0.92f, 1f);
        static readonly Color Pale = new Color(0.8f, 0.86f, 1f, 1f);

        static readonly Character[] Marked = new Character[3];
        static readonly float[] MarkedAt = new float[3];
        static readonly Collider[] Near = new Collider[64];
        const float LineWidth = 2.5f;             // half-width of the landing line
        static int _mask = -1;
        static int Mask
        {
            get
            {
                if (_mask == -1) _mask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
                return _mask;
            }
        }

        internal static bool Armed { get { return _armed; } }
        internal static bool MoonUp { get { return _moonUntil > 0f && Time.time < _moonUntil; } }
        internal static float MoonLeft { get { return MoonUp ? _moonUntil - Time.time : 0f; } }

        internal static bool Is(Legend legend) { return legend != null && !legend.Gear && legend.Id == Id; }

        internal static LegendCast CastOf(Legend legend, string trigger)
        {
            if (legend == null) return null;
            foreach (var cast in legend.Casts) if (cast.Trigger == trigger) return cast;
            return null;
        }

        /// <summary>Add the four casts once, by behaviour.</summary>
        internal static void Dress(List<Legend> all)
        {
            if (all == null) return;
            foreach (var legend in all)
            {
                // Having the link cast already marks a legend as dressed, so a second call adds
                // nothing twice.
                if (!Is(legend) || LegendCasts.Has(legend, LinkTrigger)) continue;
                LegendCast volley = null, shards = null, moonrise = null, moonhunt = null;
                foreach (var cast in legend.Casts)
                {
                    // Only the first matching "cast" entry of each kind is taken; the two full-bar
                    // casts are told apart by their aim.
                    if (cast.Action != "cast") continue;
                    if (cast.Trigger == "block" && volley == null) volley = cast;
                    else if (cast.Trigger == "every_nth" && shards == null) shards = cast;
                    else if (cast.Trigger == "full_bar" && cast.Aim == "sky" && moonrise == null) moonrise = cast;
                    else if (cast.Trigger == "full_bar" && cast.Aim == "target" && moonhunt == null) moonhunt = cast;
                }
                if (volley != null) volley.TextKey = "legend_branetra_manabogi_volley";
                if (shards != null) shards.TextKey = "legend_branetra_manabogi_shards";
                if (moonrise != null) moonrise.TextKey = "legend_branetra_manabogi_moonrise";
                if (moonhunt != null) moonhunt.TextKey = "legend_branetra_manabogi_moonhunt";
                legend.Casts.Add(new LegendCast
                {   // Constellation: three marks burst as one
                    Trigger = LinkTrigger, Prefab = "vfx_frostarrow_hit", Element = "frost", Aim = "target",
                    Damage = 0.4f, Radius = 3f, Scale = 1.1f, Push = 10f, Stagger = 1.5f,
                    Delay = 0f, Tint = Pink, TextKey = "legend_branetra_manabogi_link"
                });
                // With no target full-bar cast the star falls back to the nova prefab and an empty
                // look list.
                legend.Casts.Add(new LegendCast
                {   // the held pull calls the star; its look comes from the target full-bar cast
                    Trigger = HeldDraw, Prefab = moonhunt != null && !string.IsNullOrEmpty(moonhunt.Prefab) ? moonhunt.Prefab : "fx_fenring_icenova",
                    Element = "frost", Aim = "target", Damage = 0.6f, Radius = 10f, Scale = 1.4f,
                    Push = 60f, Stagger = 2.5f, Cooldown = 20f,
                    Delay = 0f, Looks = moonhunt != null ? moonhunt.Looks : new string[0], LookScale = 1.8f,
                    Tint = Pink, TextKey = "legend_branetra_manabogi_frostmoon"
                });
                legend.Casts.Add(new LegendCast
                {   // the moon's stars: flung from the sky
                    Trigger = StarTrigger, Prefab = "dragon_ice_projectile", Element = "frost", Aim = "sky",
                    Damage = 0.45f, Radius = 4f, Scale = 1.1f, Height = 18f, Speed = 40f, Push = 20f,
                    Stagger = 1.5f, Delay = 0f, Tint = Pale
                });
                legend.Casts.Add(new LegendCast
                {   // the moon's arrows: readied arrows fly with each swing
                    Trigger = ArrowsTrigger, Prefab = "bow_projectile_frost", Element = "weapon", Aim = "aim",
                    Damage = 0.5f, Count = 2, Spread = 10f, Speed = 60f, Range = 60f,
                    Delay = 0f, Tint = Pink
                });
                Plugin.Detail("Supporter legendaries: " + legend.Prefab + " (Branetra's Mánabogi) takes up Constellation, the Frost Moon on a held draw and the eight seconds of Moonrise from the mod.");
            }
        }

        /// <summary>Called per resolved hit; only the local holder's ranged hits on others count.</summary>
        internal static void Struck(Player player, ItemDrop.ItemData item, Legend legend, Character victim, HitData hit)
        {
            // Only the local player's ranged hits on a living other character reach Mark; melee
            // and remote hits never mark.
            if (!Is(legend) || player == null || player != Player.m_localPlayer || hit == null || !hit.m_ranged
                || victim == null || victim.IsDead() || victim == player) return;
            Mark(player, item, legend, victim);
        }

        /// <summary>Record a mark; three live marks inside the window link. Returns
        /// the number linked (0 or 3), for the self-test.</summary>
        internal static int Mark(Player player, ItemDrop.ItemData item, Legend legend, Character victim)
        {
            // A victim already marked only has its time refreshed; otherwise the first stale slot
            // is reused, and with none stale the oldest live mark is overwritten, so three slots
            // never hold the same foe twice.
            var now = Time.time;
            var where = -1; var oldest = 0;
            for (int i = 0; i < Marked.Length; i++)
            {
                var mark = Marked[i];
                if (mark == victim) { where = i; break; }
                var stale = mark == null || mark.IsDead() || now - MarkedAt[i] > LinkWindow;
                if (stale) { Marked[i] = null; if (where < 0) where = i; continue; }
                // oldest starts at slot 0 even if that slot turned stale, but a stale slot always
                // sets where first, so oldest is only used when all three are live.
                if (MarkedAt[i] < MarkedAt[oldest]) oldest = i;
            }
            if (where < 0) where = oldest;
            Marked[where] = victim;
            MarkedAt[where] = now;
            int live = 0;
            for (int i = 0; i < Marked.Length; i++)
                if (Marked[i] != null && !Marked[i].IsDead() && now - MarkedAt[i] <= LinkWindow) live++;
            // The link needs all three slots live at once, the rest timer passed and the item open
            // at level 3; on any miss the marks stay for a later hit.
            if (live < Marked.Length || now < _linkReady || !LegendWaking.Opens(item, 3)) return 0;
            // LinkRest (6 s) exceeds LinkWindow (5 s), so the same three hits cannot link twice in
            // a row.
            _linkReady = now + LinkRest;
            Links++;
            // All three slots are live here, so a, b and c are not null.
            var a = Marked[0]; var b = Marked[1]; var c = Marked[2];
            LegendChain.Link(a, a.GetCenterPoint(), b, b.GetCenterPoint(), 0.9f, Pink, 0.04f);
            LegendChain.Link(b, b.GetCenterPoint(), c, c.GetCenterPoint(), 0.9f, Pink, 0.04f);
            LegendChain.Link(c, c.GetCenterPoint(), a, a.GetCenterPoint(), 0.9f, Pink, 0.04f);
            // Slots are cleared before each burst, so a burst that lands a new hit starts a fresh
            // set instead of counting these three again.
            for (int i = 0; i < Marked.Length; i++)
            {
                var mark = Marked[i];
                Marked[i] = null;
                if (mark != null && !mark.IsDead()) LegendCasts.FireOwn(player, item, legend, LinkTrigger, mark, mark.GetCenterPoint());
            }
            Plugin.Detail("Supporter legendaries: Mánabogi linked three foes with Constellation.");
            return 3;
        }

        /// <summary>Clear the marks, the held draw and the moon.</summary>
        internal static void Forget()
        {
            for (int i = 0; i < Marked.Length; i++) Marked[i] = null;
            _linkReady = 0f;
            _held = 0f;
            _armed = false;
            _dropAt = -1f;
            EndMoon();
        }

        /// <summary>A cast finished: a swing releases the star and the moon's arrows; a full bar raises the moon.</summary>
        internal static void Fired(Player player, ItemDrop.ItemData item, Legend legend, string trigger)
        {
            if (!Is(legend) || player == null || player != Player.m_localPlayer) return;
            if (trigger == "swing")
            {
                // Disarm before landing so a second swing in the same window cannot throw a second
                // star.
                if (_armed) { _armed = false; _dropAt = -1f; Land(player, item, legend); }
                if (MoonUp) LegendCasts.FireOwn(player, item, legend, ArrowsTrigger, null, Vector3.zero);
            }
            else if (trigger == "full_bar" && LegendWaking.Opens(item, 5)) Rise(player);
        }

        /// <summary>The star is drawn and waits for the release.</summary>
        internal static void Arm(Player player)
        {
            _armed = true;
            // A fresh arm drops any release time left from an earlier pull.
            _dropAt = -1f;
            if (player != null) ((Character)player).Message(MessageHud.MessageType.TopLeft, Loc.T("legend_branetra_manabogi_moon_waits"), 0, null);
        }

        /// <summary>Release: the star flies at the looked-at ground (or a foe on that line)
        /// and lands after the projectile's flight time.</summary>
        internal static Vector3 Land(Player player, ItemDrop.ItemData item, Legend legend)
        {
            var eye = player.m_eye != null ? player.m_eye.position : ((Character)player).GetCenterPoint();
            var dir = ((Humanoid)player).GetAimDir(eye);
            // A near-zero aim falls back to facing so Normalize never acts on a zero vector.
            if (dir.sqrMagnitude < 0.01f) dir = player.transform.forward;
            dir.Normalize();
            var at = LegendCasts.Aimed(player, eye, dir, LandReach);
            // The line is searched 2 m past the aimed point, so a foe standing just on it still
            // counts.
            var along = OnLine(player, eye, dir, Vector3.Distance(eye, at) + 2f);
            if (along != null) at = along.transform.position;   // the line takes a foe in the way first
            // Flight speed is the bow's projectile speed but never below StarReach (20); with no
            // attack data 60 is used.
            var fling = item != null && item.m_shared != null && item.m_shared.m_attack != null
                ? Mathf.Max(StarReach, item.m_shared.m_attack.m_projectileVel) : ArrowSpeed;
            // Delay is distance over speed held to 0.1 to 1.5 s; a spot 45 m off at 60 m/s waits
            // 0.75 s.
            Supporters.Run(Later(Mathf.Clamp(Vector3.Distance(eye, at) / fling, 0.1f, 1.5f), player, item, legend, along, at));
            return at;
        }

        /// <summary>The nearest living foe along the line, within its half-width.</summary>
        internal static Character OnLine(Player player, Vector3 from, Vector3 dir, float reach)
        {
            // One sphere centred mid-line with radius half the reach plus the half-width covers
            // the whole capsule; the exact test follows below.
            var hits = Physics.OverlapSphereNonAlloc(from + dir * (reach * 0.5f), reach * 0.5f + LineWidth, Near, Mask, QueryTriggerInteraction.Collide);
            Character best = null; var bestDist = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                // Each slot is cleared as read so the shared buffer keeps no stale colliders
                // between calls.
                var collider = Near[i]; Near[i] = null;
                var character = collider != null ? collider.GetComponentInParent<Character>() : null;
                // A character with several colliders is skipped once it is the current best.
                if (character == null || character == best || character == player || character.IsDead()) continue;
                if (!LegendPowers.Foe(player, character)) continue;
                var rel = character.GetCenterPoint() - from;
                var along = Vector3.Dot(rel, dir);
                // Foes behind the eye or past the reach are dropped; the next check keeps only
                // those within LineWidth of the line.
                if (along < 0f || along > reach) continue;
                if ((rel - dir * along).magnitude > LineWidth) continue;
                if (along < bestDist) { bestDist = along; best = character; }
            }
            return best;
        }

        static System.Collections.IEnumerator Later(float delay, Player player, ItemDrop.ItemData item, Legend legend, Character foe, Vector3 at)
        {
            yield return new WaitForSeconds(delay);
            if (player == null || player.IsDead() || player != Player.m_localPlayer) yield break;
            // A foe picked at release is followed to where it stands when the star lands.
            if (foe != null && !foe.IsDead()) at = foe.transform.position;
            LegendCasts.FireOwn(player, item, legend, HeldDraw, null, at);
        }

        /// <summary>A full bar: the moon is up for its span, the first star half a second in.</summary>
        static void Rise(Player player)
        {
            _moonOver = MoonOver(player);
            var span = MoonLasts + (_moonOver ? MoonOverMore : 0f);
            _moonUntil = Time.time + span;
            // The first star falls half a second after rising, then one each StarEvery.
            _nextStar = Time.time + StarEvery / 2f;
            ShowMoon(player, true);
            if (_moonOver && player != null) ((Character)player).Message(MessageHud.MessageType.TopLeft, Loc.T("legend_branetra_manabogi_moonover"), 0, null);
            Plugin.Detail("Supporter legendaries: Mánabogi's moon is up for " + span + " s.");
        }

        /// <summary>Four Branetra pieces worn at the set id: the moon over.</summary>
        internal static bool MoonOver(Player player)
        {
            if (player == null) return false;
            int wearing = 0;
            // Four worn pieces of this set add MoonOverMore, so the moon lasts 11 s instead of 8.
            foreach (var piece in LegendGrowth.WornCached(player))
            {
                var legend = SupporterLegendaries.Of(piece);
                if (legend != null && string.Equals(legend.Set, SetId, StringComparison.Ordinal)) wearing++;
            }
            return wearing >= 4;
        }

        /// <summary>The per-frame shape: hold the draw, release into the swing, time the moon.</summary>
        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // Death or no local player drops any armed star and the moon at once.
                if (_moonUntil > 0f || _armed) Forget();
                return;
            }
            var item = ((Humanoid)player).GetCurrentWeapon();
            var legend = item != null ? SupporterLegendaries.Of(item) : null;
            if (!Is(legend))
            {
                // Swapping away from the bow disarms and ends the moon but keeps the link marks.
                _held = 0f; _armed = false;
                if (_moonUntil > 0f) EndMoon();
                return;
            }
            var now = Time.time;
            var draw = ((Humanoid)player).GetAttackDrawPercentage();
            // Draw is judged full just under 1 to allow float rounding.
            if (draw >= 0.999f)
            {
                _held += Time.deltaTime;
                _dropAt = -1f;
                // The star arms only after HoldMore seconds of full draw, while the charge bar is
                // not ready, at item level 4 and with the held-draw cast off cooldown.
                if (!_armed && _held >= HoldMore && !LegendCharge.Ready && LegendWaking.Opens(item, 4))
                {   // ready the star for the release once the held-draw cast is off cooldown
                    var hold = CastOf(legend, HeldDraw);
                    if (hold != null && now >= hold.ReadyAt) Arm(player);
                }
            }
            else
            {
                _held = 0f;
                // An armed star survives a released pull for LetGo (0.5 s) waiting for the swing;
                // a partly drawn bow keeps it armed without limit.
                if (_armed && draw <= 0f)   // let go into the swing inside the window
                {
                    if (_dropAt < 0f) _dropAt = now;
                    else if (now - _dropAt > LetGo) { _armed = false; _dropAt = -1f; }
                }
            }
            if (_moonUntil <= 0f) return;
            if (now >= _moonUntil) { EndMoon(); return; }
            ShowMoon(player, false);
            if (now >= _nextStar)
            {   // one star a second at the nearest foe in reach
                _nextStar = now + StarEvery;
                var foe = Nearest(player, StarReach);
                if (foe != null)
                {
                    LegendCasts.FireOwn(player, item, legend, StarTrigger, foe, foe.transform.position);
                    // With the four-piece set each star also marks its foe, so moon stars alone
                    // can fill a link.
                    if (_moonOver && !foe.IsDead()) Mark(player, item, legend, foe);
                }
            }
        }

        /// <summary>The nearest living foe in radius.</summary>
        internal static Character Nearest(Player player, float reach)
        {
            var dom = player.transform.position;
            var hits = Physics.OverlapSphereNonAlloc(dom, reach, Near, Mask, QueryTriggerInteraction.Collide);
            Character best = null; var bestDist = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                var collider = Near[i]; Near[i] = null;
                var character = collider != null ? collider.GetComponentInParent<Character>() : null;
                if (character == null || character == best || character.IsDead()) continue;
                if (!LegendPowers.Foe(player, character)) continue;
                // Squared distance is enough to rank, and skips the square root.
                var dist = (character.transform.position - dom).sqrMagnitude;
                if (dist < bestDist) { bestDist = dist; best = character; }
            }
            return best;
        }

        /// <summary>The moon's light above the hand, for the duration (refreshed each tick).</summary>
        static void ShowMoon(Player player, bool rising)
        {
            // With effects off no light object is made, and EndMoon finds none to hide.
            if (player == null || LegendFx.Blind) return;
            var at = player.transform.position - player.transform.forward * 1.6f + Vector3.up * 3.4f;
            // One light object is made once and reused for every later moon.
            if (_moon == null)
            {
                _moon = new GameObject("MP_BranetraMoon");
                _lamp = _moon.AddComponent<Light>();
                _lamp.type = LightType.Point;
                _lamp.color = Color.Lerp(Pale, Pink, 0.25f);
                _lamp.range = 12f;
                _lamp.shadows = LightShadows.None;
            }
            _lamp.intensity = LegendFx.Soft ? 0.8f : 1.3f;
            _moon.transform.position = at;
            if (!_moon.activeSelf) _moon.SetActive(true);
            if (rising)
            {
                var ring = LegendFx.Show("fx_DvergerMage_Nova_ring", at, Quaternion.identity, 0.8f, 2f, FxNear.Push);
                if (ring != null) LegendKit.Drench(ring, Pale, 1.2f);
            }
        }

        static void EndMoon()
        {
            _moonUntil = 0f;
            _moonOver = false;
            if (_moon != null && _moon.activeSelf) _moon.SetActive(false);
        }
    }
}
