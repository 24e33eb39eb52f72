/*
 * Runs the Dalretor legend's sky wyrm and draws the sky dragon's attacks for every nearby player.
 * SkyWyrm.Loose starts a flight: it sends the dive look through DalretorSky.Spread, and after the
 * dive delay Strike hits everything near the aimed point and opens the breathing phase. From then
 * each Tick circles the shown model, while Hunt or Struck trigger breaths that share one cooldown,
 * with Scorch landing their damage a moment later; Forget clears all of it. DalretorSky.Spread
 * draws a look locally and sends kind, owner, two vectors, size and scythe in one package, which
 * Heard reads back in that order on other players and hands to the same Draw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The form key becomes a wyrm you fly
    internal sealed class SkyWyrm
    {
        internal float Hold = 0.8f;
        /// <summary>
        /// Lasts and GrownLasts bound the flight after the dive; LastsOf picks between them by the
        /// item's growth.
        /// </summary>
        internal float Lasts = 12f;
        internal float GrownLasts = 18f;
        internal float Breath = 1.2f;
        internal float Radius = 3f;
        /// <summary>
        /// Shares of the rolled hit: Share for each breath and DiveShare for the dive, each raised
        /// toward its Grown value by growth.
        /// </summary>
        internal float Share = 0.3f;
        internal float GrownShare = 0.6f;
        /// <summary>
        /// Ahead is both how far in front the dive is aimed and how far from the player Hunt looks
        /// for a foe.
        /// </summary>
        internal float Ahead = 14f;
        // The dive is the blow the wyrm opens with. It comes down on where the player was looking, striking everything near
        internal float Dive = 0.45f;
        internal float DiveRadius = 7f;
        internal float GrownDiveRadius = 9f;
        internal float DiveShare = 0.9f;
        internal float GrownDiveShare = 1.8f;
        internal float DivePush = 60f;
        internal float Orbit = 3.2f;
        /// <summary>
        /// Height is where the shown wyrm starts above the player, and where a breath starts when
        /// no model is shown.
        /// </summary>
        internal float Height = 4f;
        /// <summary>
        /// Scale of the ghost model; the dragon body in Swoop is made at twice this.
        /// </summary>
        internal float Size = 2.2f;
        internal float Push = 20f;
        internal float Pvp = 0.5f;
        /// <summary>
        /// Effect and sound names handed to Dalretor.Look and OdinsTwinBlades.Show when the wyrm is
        /// drawn.
        /// </summary>
        internal string Gather = "fx_DvergerMage_Support_start";
        internal string Look = "vfx_HitSparks";
        internal string Impact = "fx_eikthyr_stomp";
        internal string Sound = "sfx_dragon_alerted";
        internal string Crash = "sfx_weapons_lightning_impact";
        internal string Exhale = "sfx_dragon_coldbreath_start";
        internal Color Tint = new Color(0.45f, 0.72f, 1f, 1f);
        internal float Glow = 0.9f;
        /// <summary>
        /// Time.time at which the flight ends; Flying compares against it.
        /// </summary>
        private float _until;
        /// <summary>
        /// Time.time before which no breath may start, shared by Hunt and Struck.
        /// </summary>
        private float _breathAt;
        /// <summary>
        /// The circling model made by Show after the dive, destroyed in Forget.
        /// </summary>
        private GameObject _shown;
        // How many times the wyrm has breathed since its dive, and how many times it has dived
        internal int Breaths;
        internal int Dives;
        /// <summary>
        /// Passed by ref to LegendLit.Publish on each Tell, so Publish can update them.
        /// </summary>
        private float _told = -1f;
        private float _toldAt = -10f;
        // Set once the wyrm has dived. From then it breathes on what it can reach until its time runs out or its owner falls
        private bool _over;
        /// <summary>
        /// Kept from Loose so Hunt can breathe without being handed the item and legend.
        /// </summary>
        private ItemDrop.ItemData _item;
        private Legend _legend;

        // Only the caller's own HUD is touched
        private void Tell(Player player, float value)
        {
            if (player == null || player != Player.m_localPlayer) return;
            // _toldAt is set back before every publish. The value sent is 0 when cleared, 1 after
            // the dive and 1 plus the breath count after each breath.
            _toldAt = -10f;
            LegendLit.Publish(player, "MP_SkyWyrm", value, ref _told, ref _toldAt);
        }

        /// <summary>
        /// True from Loose until _until passes, covering the dive delay as well as the flight;
        /// setting _until to 0 ends it at once.
        /// </summary>
        internal bool Flying { get { return Time.time < _until; } }

        // The wyrm's time, breath and dive grow with the item
        internal float LastsOf(ItemDrop.ItemData item)
        {
            // Mathf.Lerp clamps its third argument to 0..1, so the time runs from Lasts at no
            // growth to GrownLasts at full; growth 0.5 gives 15 s.
            return Mathf.Lerp(Lasts, GrownLasts, Dalretor.Growth(item));
        }

        internal float ShareOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Share, GrownShare, Dalretor.Growth(item));
        }

        internal float DiveRadiusOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(DiveRadius, GrownDiveRadius, Dalretor.Growth(item));
        }

        internal float DiveShareOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(DiveShare, GrownDiveShare, Dalretor.Growth(item));
        }

        // Ends the flight and clears what it showed
        internal void Forget()
        {
            // Zeroing _until makes Flying false at once, and clearing _over stops Hunt and Struck
            // from breathing.
            _until = 0f;
            _breathAt = 0f;
            _over = false;
            _item = null;
            _legend = null;
            SkyWyrmLook.Own(Player.m_localPlayer, null);
            // The HUD is zeroed only when _told is above zero.
            if (_told > 0f) Tell(Player.m_localPlayer, 0f);
            if (_shown != null) UnityEngine.Object.Destroy(_shown);
            _shown = null;
        }

        internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Refused while already flying, so a second press cannot restart or stack a flight.
            if (player == null || item == null || player.IsDead() || Flying) return false;
            // way is the flattened direction from the player to the aimed point; when that point
            // is nearly straight above, below or on the player, the player's own facing is used
            // instead.
            Vector3 at = LegendKit.Aimed(player, Ahead, out Character aimed);
            Vector3 way = at - player.transform.position;
            way.y = 0f;
            way = way.sqrMagnitude < 0.01f ? player.transform.forward : way.normalized;
            // The flight time includes the dive delay: with Dive 0.45 and no growth, Flying stays
            // true for 12.45 s.
            _until = Time.time + Mathf.Max(0.1f, Dive) + LastsOf(item);
            _over = false;
            _item = item;
            _legend = legend;
            LegendKit.Shout(player, "legend_dalretor_sky_wyrm");
            OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
            Dalretor.Look(Gather, player.transform.position, 1f, Tint, Glow);
            Dives++;
            float radius = DiveRadiusOf(item);
            // Draws the dive here and on nearby players; the damage radius travels as the size, so
            // others ring the impact at the same width.
            DalretorSky.Spread(player, DalretorSky.Dive, at, way, radius, Dalretor.Scythe(legend));
            // Damage waits in Strike for the same max(0.1, Dive) delay that Swoop takes to bring
            // the wyrm down, so blow and landing coincide.
            Supporters.Run(Strike(player, item, legend, at, radius));
            return true;
        }

        private IEnumerator Strike(Player player, ItemDrop.ItemData item, Legend legend, Vector3 at, float radius)
        {
            yield return new WaitForSeconds(Mathf.Max(0.1f, Dive));
            // If the owner is gone or dead by then, the flight ends without a dive and no damage
            // is dealt.
            if (player == null || player.IsDead()) { _until = 0f; yield break; }
            try
            {
                bool scythe = Dalretor.Scythe(legend);
                // One roll serves every foe in the radius, each pushed away from the impact point.
                float amount = LegendKit.Roll(player, item, DiveShareOf(item));
                foreach (Character foe in Dalretor.Near(player, at, radius))
                    Dalretor.Hit(player, item, foe, amount, scythe, DivePush, 1.5f,
                        foe.transform.position - at, Pvp);
                // The breaths are counted from the dive
                Breaths = 0;
                // Opens the breathing phase for Hunt and Struck; Show runs after it.
                _over = true;
                Tell(player, 1f);
                Show(player, legend);
            }
            catch (Exception ex) { LegendKit.Warn("the sky wyrm missed its dive", ex); }
        }

        private void Show(Player player, Legend legend)
        {
            // No model is made when looks are off or the legend has no form; the flight and
            // breaths carry on without one.
            if (LegendFx.Blind || legend == null || legend.Form == null) return;
            try
            {
                _shown = SkyWyrmLook.Make(legend, this);
                if (_shown != null)
                {
                    // The model starts Height above the player; Tick then hands it to
                    // SkyWyrmLook.Circle on every call.
                    _shown.transform.position = player.transform.position + Vector3.up * Height;
                    SkyWyrmLook.Own(player, _shown);
                }
            }
            catch (Exception ex) { LegendKit.Warn("the sky wyrm would not show", ex); }
        }

        /// <summary>
        /// Each call either clears a finished flight or moves the shown wyrm and lets it hunt.
        /// </summary>
        internal void Tick(Player player)
        {
            if (!Flying || player == null || player.IsDead())
            {
                // Forget runs only while a model or the breathing phase is left over, so later
                // calls do nothing.
                if (_shown != null || _over) Forget();
                return;
            }
            if (_shown != null) SkyWyrmLook.Circle(_shown, player, this);
            Hunt(player);
        }

        // Once it has dived, the wyrm breathes on the nearest untamed creature within reach
        private void Hunt(Player player)
        {
            // Sharing _breathAt with Struck means the two together breathe at most once per
            // cooldown.
            if (!_over || _item == null || Time.time < _breathAt) return;
            Character foe = null;
            // Compared as squared distances: with Ahead 14 a foe must be under 196, each closer
            // one lowers that bar, and on a tie the first one found stays.
            float reach = Ahead * Ahead;
            Vector3 around = player.transform.position;
            foreach (Character c in Dalretor.Near(player, around, Ahead))
            {
                // Players and tamed creatures are never chosen here.
                if (c.IsPlayer() || c.IsTamed()) continue;
                float far = (c.transform.position - around).sqrMagnitude;
                if (far >= reach) continue;
                reach = far;
                foe = c;
            }
            if (foe != null) Breathe(player, _item, foe, Dalretor.Scythe(_legend));
        }

        internal void Struck(Player player, ItemDrop.ItemData item, Character foe, bool scythe)
        {
            // Lets a hit by the owner call a breath onto that foe, only in the breathing phase and
            // off cooldown; unlike Hunt, it does no filtering of its own on players or tamed
            // creatures.
            if (!Flying || !_over || foe == null || Time.time < _breathAt) return;
            Breathe(player, item, foe, scythe);
        }

        private void Breathe(Player player, ItemDrop.ItemData item, Character foe, bool scythe)
        {
            // The cooldown has a 0.3 s floor; with Breath 1.2 the next breath is 1.2 s away.
            _breathAt = Time.time + Mathf.Max(0.3f, Breath);
            Breaths++;
            Tell(player, 1f + Breaths);
            // Without a shown model the breath starts Height above the player. This start point
            // travels in the package's way slot, which Draw's Breath case reads back as a point
            // when it finds no head.
            Vector3 at = _shown != null ? _shown.transform.position : player.transform.position + Vector3.up * Height;
            // The breath is drawn from the wyrm to the foe, and its damage lands a moment later
            DalretorSky.Spread(player, DalretorSky.Breath, foe.GetCenterPoint(), at, Radius, scythe);
            Supporters.Run(Scorch(player, item, foe, scythe));
        }

        private IEnumerator Scorch(Player player, ItemDrop.ItemData item, Character foe, bool scythe)
        {
            // Matches the drawn breath, whose two waits in Exhaled add up to 0.25 s.
            yield return new WaitForSeconds(0.25f);
            // Stops if the owner died or the foe was destroyed in the meantime.
            if (player == null || player.IsDead() || item == null || foe == null) yield break;
            try
            {
                // The roll happens on landing; every creature within Radius of the foe takes it,
                // pushed away from the player rather than from the foe.
                float amount = LegendKit.Roll(player, item, ShareOf(item));
                foreach (Character hit in Dalretor.Near(player, foe.transform.position, Radius))
                    Dalretor.Hit(player, item, hit, amount, scythe, Push, 0.5f,
                        hit.transform.position - player.transform.position, Pvp);
            }
            catch (Exception ex) { LegendKit.Warn("the sky wyrm's breath went astray", ex); }
        }

        internal string Forge()
        {
            // Clears any live flight before returning the text; the time quoted is the full-growth
            // maximum, 18 s by default.
            Forget();
            return ", and a full bar held on the form key brings a sky wyrm diving down, then circling overhead for up to "
                + GrownLasts.ToString("0", CultureInfo.InvariantCulture) + " s to breathe on what you hit";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Fills the localized line with dive radius, dive damage, flight time, breath damage
            // and cooldown in that order; at growth 0 and might 100 that is 7, 90, 12, 30 and 1.2.
            float might = LegendKit.Might(item);
            return Loc.T("legend_power_dalretor_sky",
                Mathf.RoundToInt(DiveRadiusOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * DiveShareOf(item)).ToString(CultureInfo.InvariantCulture),
                LastsOf(item).ToString("0", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Breath.ToString("0.#", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Holds the kin power's tunables and builds its text.
    /// </summary>
    internal sealed class SkyKin
    {
        internal float Fall = 0.5f;
        internal float Undead = 0.08f;
        internal float GrownUndead = 0.16f;
        internal string Look = "vfx_HitSparks";
        internal Color Tint = new Color(0.45f, 0.72f, 1f, 1f);

        internal float UndeadOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Undead, GrownUndead, Dalretor.Growth(item));
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            float might = LegendKit.Might(item);
            // (1 - Fall) is given as a percent, 50 with Fall 0.5; the undead figure is might times
            // the growth-lerped share, from 8 to 16 at might 100.
            return Loc.T("legend_power_dalretor_kin",
                Mathf.RoundToInt((1f - Fall) * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * UndeadOf(item)).ToString(CultureInfo.InvariantCulture));
        }
    }

    // The sky dragon's attacks as others see them. The caster draws them and sends one small package on the
    // network, and every other player nearby draws what it was sent
    [HarmonyPatch]
    internal static class DalretorSky
    {
        /// <summary>
        /// Name the handler is registered under in Listen; the sender and receivers must use the
        /// same one.
        /// </summary>
        internal const string Call = "MP_Dalretor_Sky";
        /// <summary>
        /// Kinds picked in Draw's switch; a kind with no case draws nothing.
        /// </summary>
        internal const int Spear = 1, Shards = 2, Gale = 3, Cleave = 4, Rise = 5, Slam = 6, Thunder = 7;
        internal const int Dive = 8, Breath = 9;
        // How far along its line the breath is first drawn
        internal const float BreathLands = 0.25f;
        // Where the dive starts: this high and this far back along its line
        private const float DiveHigh = 18f;
        private const float DiveBack = 10f;
        private const float HearReach = 90f;
        /// <summary>
        /// Running counts of packages sent from here and of packages received and accepted here.
        /// </summary>
        internal static int Sent, Got;

        internal static void Spread(Player owner, int kind, Vector3 at, Vector3 way, float size, bool scythe)
        {
            if (owner == null) return;
            // Draws locally before sending, and a failed draw does not stop the send.
            try { Draw(owner, kind, at, way, size, scythe); }
            catch (Exception ex) { LegendKit.Warn("the sky dragon's look went wrong", ex); }
            // With no RPC or network instance, only the local look is made.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            try
            {
                // The write order is the wire format: kind, owner id, at, way, size, scythe. Heard
                // reads them back in exactly this order.
                ZPackage pkg = new ZPackage();
                pkg.Write(kind);
                pkg.Write(owner.GetZDOID());
                pkg.Write(at);
                pkg.Write(way);
                pkg.Write(size);
                pkg.Write(scythe);
                // Routed with target 0; receivers do their own filtering by owner and distance in
                // Heard.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Call, pkg);
                Sent++;
            }
            catch (Exception ex) { LegendKit.Warn("the sky dragon did not reach everyone", ex); }
        }

        private static void Heard(long sender, ZPackage pkg)
        {
            // Nothing is read when looks are off.
            if (pkg == null || LegendFx.Blind) return;
            try
            {
                int kind = pkg.ReadInt();
                ZDOID who = pkg.ReadZDOID();
                Vector3 at = pkg.ReadVector3();
                Vector3 way = pkg.ReadVector3();
                float size = pkg.ReadSingle();
                bool scythe = pkg.ReadBool();
                // The owner is looked up by its id; if its object is not loaded here, owner stays
                // null and the look is still drawn.
                GameObject made = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(who) : null;
                Player owner = made != null ? made.GetComponent<Player>() : null;
                Player local = Player.m_localPlayer;
                // The caster has already drawn this look in Spread.
                if (local == null || owner != null && owner == local) return;
                // Only calls within 90 m of the local player are drawn, compared as a squared
                // distance against 8100.
                if ((at - local.transform.position).sqrMagnitude > HearReach * HearReach) return;
                Got++;
                Draw(owner, kind, at, way, size, scythe);
            }
            catch (Exception ex) { LegendKit.Warn("the sky dragon's call came in broken", ex); }
        }

        // The Dalretor legend, whose stages hold the looks drawn here
        internal static Legend Ours()
        {
            // Linear search with an ordinal compare. It returns null when no such legend is
            // listed, and Draw passes that on to each StateOf lookup.
            foreach (Legend l in SupporterLegendaries.All)
            {
                if (l != null && string.Equals(l.Prefab, "MP_Legend_Dalretor", StringComparison.Ordinal))
                    return l;
            }
            return null;
        }

        private static void Ring(string look, Vector3 at, float radius, int many, float lift, float scale,
            Color tint, float glow)
        {
            // Spaces many looks evenly round a circle, one every 45 degrees when many is 8, each
            // dropped to the ground and then raised by lift.
            for (int i = 0; i < many; i++)
            {
                float angle = Mathf.PI * 2f * i / many;
                Dalretor.Look(look, LegendKit.Ground(at + new Vector3(
                    Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius) + Vector3.up * lift, scale, tint, glow);
            }
        }

        private static void Draw(Player owner, int kind, Vector3 at, Vector3 way, float size, bool scythe)
        {
            // Draw serves both the caster and receivers, so this check covers both.
            if (LegendFx.Blind) return;
            Legend look = Ours();
            // ahead is way flattened; if way is near vertical or zero it falls back to world
            // forward, not the owner's facing.
            Vector3 ahead = way;
            ahead.y = 0f;
            ahead = ahead.sqrMagnitude < 0.01f ? Vector3.forward : ahead.normalized;
            switch (kind)
            {
                case Spear:
                {
                    // Each kind reads its tunables from a named stage of the legend; a missing
                    // stage draws nothing for that kind.
                    SkySpear rule = LegendLibrary.StateOf<SkySpear>(look, "sky_spear");
                    if (rule != null)
                    {
                        OdinsTwinBlades.Show(rule.Cast, at);
                        // The caster flies its own spear; only the others need this copy
                        if (owner != Player.m_localPlayer)
                            Supporters.Run(DalretorSky.Fly(owner, null, look, at, way, rule));
                    }
                    break;
                }
                case Shards:
                {
                    SkySpear rule = LegendLibrary.StateOf<SkySpear>(look, "sky_spear");
                    if (rule != null)
                    {
                        OdinsTwinBlades.Show(rule.ShardCast, at);
                        // The shards burst one metre along the flattened direction.
                        Dalretor.Look(rule.Hit, at + ahead, 0.5f, rule.Tint, rule.Glow);
                    }
                    break;
                }
                case Gale:
                {
                    Wingsweep rule = LegendLibrary.StateOf<Wingsweep>(look, "wingsweep");
                    if (rule != null)
                    {
                        OdinsTwinBlades.Show(rule.Sound, at);
                        // Scale follows size, with size 4 giving 1, clamped to 0.8..1.8; eight
                        // embers ring at 85% of size and eight hits at the full size.
                        Dalretor.Look(rule.Look, at, Mathf.Clamp(size / 4f, 0.8f, 1.8f), rule.Tint, rule.Glow);
                        Ring(rule.Embers, at, size * 0.85f, 8, 0.1f, 0.4f, rule.Tint, rule.Glow);
                        Ring(rule.Hit, at, size, 8, 0.4f, 0.5f, rule.Tint, rule.Glow);
                    }
                    break;
                }
                case Cleave:
                {
                    Wingsweep rule = LegendLibrary.StateOf<Wingsweep>(look, "wingsweep");
                    if (rule != null)
                    {
                        OdinsTwinBlades.Show(rule.Sound, at);
                        Dalretor.Look(rule.Look, at + ahead * (size * 0.5f), 1.1f, rule.Tint, rule.Glow);
                        // Seven blows fan across Arc at 0.8 of size: with Arc 120 they sit at -60,
                        // -40 and so on to 60 degrees, and embers fall at the four even ones.
                        float half = rule.Arc * 0.5f;
                        for (int i = 0; i < 7; i++)
                        {
                            float turn = Mathf.Lerp(-half, half, i / 6f);
                            Vector3 blow = at + Quaternion.AngleAxis(turn, Vector3.up) * ahead * (size * 0.8f);
                            Dalretor.Look(rule.Hit, LegendKit.Ground(blow) + Vector3.up * 0.8f, 0.55f,
                                rule.Tint, rule.Glow);
                            if (i % 2 == 0)
                                Dalretor.Look(rule.Embers, LegendKit.Ground(blow) + Vector3.up * 0.1f, 0.4f,
                                    rule.Tint, rule.Glow);
                        }
                    }
                    break;
                }
                case Rise:
                {
                    Skyfall rule = LegendLibrary.StateOf<Skyfall>(look, "skyfall");
                    if (rule != null)
                    {
                        OdinsTwinBlades.Show(rule.Sound, at);
                        Dalretor.Look(rule.Rise, at, 0.8f, rule.Tint, rule.Glow);
                    }
                    break;
                }
                case Slam:
                {
                    Skyfall rule = LegendLibrary.StateOf<Skyfall>(look, "skyfall");
                    if (rule != null)
                    {
                        OdinsTwinBlades.Show(rule.Land, at);
                        // Size 6 gives scale 1, clamped to 0.7..1.4.
                        Dalretor.Look(rule.Look, at, Mathf.Clamp(size / 6f, 0.7f, 1.4f), rule.Tint, rule.Glow);
                        Ring(rule.Hit, at, size * 0.7f, 6, 0.3f, 0.5f, rule.Tint, rule.Glow);
                        if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 12f, 0.5f, false);
                    }
                    break;
                }
                case Thunder:
                {
                    WyrmThunder rule = LegendLibrary.StateOf<WyrmThunder>(look, "wyrm_thunder");
                    if (rule != null)
                    {
                        OdinsTwinBlades.Show(rule.Sound, at);
                        // The bolt comes down from above, then the strike where it lands
                        LegendChain.Link(null, at + Vector3.up * rule.Height - ahead * 1.5f, null,
                            at + Vector3.up * 0.8f, 0.28f, rule.Tint, 0.09f);
                        Dalretor.Look(rule.Look, at + Vector3.up * 0.8f, 0.8f, rule.Tint, rule.Glow);
                        Dalretor.Look(rule.Hit, at + Vector3.up * 0.3f, 0.7f, rule.Tint, rule.Glow);
                    }
                    break;
                }
                case Dive:
                {
                    SkyWyrm rule = LegendLibrary.StateOf<SkyWyrm>(look, "sky_wyrm");
                    // The size here is the damage radius sent by Loose; Swoop brings the model
                    // down and then rings the impact at that width.
                    if (rule != null) Supporters.Run(Swoop(look, rule, at, ahead, size));
                    break;
                }
                case Breath:
                {
                    SkyWyrm rule = LegendLibrary.StateOf<SkyWyrm>(look, "sky_wyrm");
                    if (rule != null)
                    {
                        // From the wyrm's head when it is shown, otherwise from the point that was sent
                        GameObject engine = SkyWyrmLook.HeadOf(owner);
                        Vector3 from = engine != null ? engine.transform.position : way;
                        if (engine != null) SkyWyrmLook.Lunge(engine, at);
                        OdinsTwinBlades.Show(rule.Exhale, from);
                        // Exhaled draws the line and the impact on a delay from this start point.
                        Supporters.Run(Exhaled(rule, from, at));
                    }
                    break;
                }
            }
        }

        // A tinted copy of a legend's model with its colliders removed, for show only
        internal static GameObject Ghost(Legend legend, string asset, Color tint, float glow, float size)
        {
            if (LegendFx.Blind || legend == null || string.IsNullOrEmpty(asset)) return null;
            GameObject source = SupporterLegendaries.ModelOf(legend.ModelBundle, asset);
            if (source == null) return null;
            // The caller owns the returned object and must destroy it, as Fly and Swoop do when
            // they finish.
            GameObject made = UnityEngine.Object.Instantiate(source, Vector3.zero, Quaternion.identity);
            made.name = "MP_DalretorGhost";
            // Passing true includes inactive children, so none of the copy's colliders stays in
            // the physics scene.
            foreach (Collider c in made.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            made.transform.localScale = Vector3.one * size;
            LegendKit.Drench(made, tint, glow);
            return made;
        }

        // The way through a shape. The longest side is the shaft on these models,
        // and the tip is the half the bounds say it leans toward
        internal static Vector3 Shaft(GameObject made)
        {
            if (made == null) return Vector3.up;
            Renderer[] shown = made.GetComponentsInChildren<Renderer>(true);
            if (shown.Length == 0) return Vector3.up;
            // Bounds are merged in world space, then turned into the model's local axes, so its
            // scale and rotation are undone.
            Bounds bounds = shown[0].bounds;
            for (int i = 1; i < shown.Length; i++) bounds.Encapsulate(shown[i].bounds);
            Vector3 size = made.transform.InverseTransformVector(bounds.size);
            Vector3 center = made.transform.InverseTransformPoint(bounds.center);
            // Abs because a rotated or mirrored transform can flip the signs of the size.
            size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            // Ties go to x, then z, then y. Local size (0.2, 3, 0.2) with centre y 0.4 gives
            // Vector3.up.
            if (size.x >= size.y && size.x >= size.z) return center.x < 0f ? Vector3.left : Vector3.right;
            if (size.z >= size.y) return center.z < 0f ? Vector3.back : Vector3.forward;
            return center.y < 0f ? Vector3.down : Vector3.up;
        }

        private static void Point(GameObject made, Vector3 shaft, Vector3 way)
        {
            // Turns the model so its shaft axis lies along way; a near-zero way leaves the
            // rotation unchanged.
            if (made != null && way.sqrMagnitude > 0.0001f)
                made.transform.rotation = Quaternion.FromToRotation(shaft, way.normalized);
        }

        internal static IEnumerator Fly(Player owner, ItemDrop.ItemData item, Legend legend, Vector3 from,
            Vector3 aim, SkySpear rule)
        {
            // Only the caster's own copy, which has an item, deals damage; copies started for
            // others in Draw pass no item and only fly.
            bool mine = owner != null && owner == Player.m_localPlayer && item != null;
            GameObject shown = Ghost(legend, legend != null ? legend.Model : null, rule.Tint, rule.Glow, rule.Size);
            Vector3 shaft = Shaft(shown);
            float range = rule.Range;
            // Cover cuts the throw short, but never below 2 m.
            if (Physics.Raycast(from, aim, out RaycastHit cover, rule.Range, OdinsRavens.Solid,
                QueryTriggerInteraction.Ignore))
                range = Mathf.Max(2f, cover.distance);
            // One roll serves the whole throw, used outward and, scaled by Back, homeward.
            float amount = mine ? LegendKit.Roll(owner, item, rule.ShareOf(item)) : 0f;
            // Separate sets let a foe be hit once going out and once coming back.
            HashSet<Character> outward = new HashSet<Character>();
            HashSet<Character> homeward = new HashSet<Character>();
            Vector3 at = from;
            float went = 0f;
            float speed = Mathf.Max(5f, rule.Speed);
            Point(shown, shaft, aim);
            while (went < range)
            {
                // The last step is clipped, so the spear stops exactly at range.
                float step = Mathf.Min(range - went, speed * Time.deltaTime);
                Vector3 was = at;
                at += aim * step;
                went += step;
                if (shown != null) shown.transform.position = at;
                if (mine) DalretorSky.Pierce(owner, item, rule, was, at, amount, outward, aim);
                yield return null;
            }
            // The return gives up after 3 s, or at once if the owner is gone or dead, and ends
            // within 1 m of the owner's centre.
            float until = Time.time + 3f;
            while (Time.time < until && owner != null && !owner.IsDead())
            {
                Vector3 home = owner.GetCenterPoint() - at;
                if (home.magnitude <= 1f) break;
                Vector3 toward = home.normalized;
                Vector3 was = at;
                // Homeward travel is 1.2 times as fast and never overshoots the owner.
                at += toward * Mathf.Min(home.magnitude, speed * 1.2f * Time.deltaTime);
                // The tip points away from the owner, so the spear comes back butt first.
                Point(shown, shaft, -toward);
                if (shown != null) shown.transform.position = at;
                if (mine) DalretorSky.Pierce(owner, item, rule, was, at, amount * rule.Back, homeward, toward);
                yield return null;
            }
            if (shown != null)
            {
                Dalretor.Look(rule.Hit, at, 0.4f, rule.Tint, rule.Glow);
                UnityEngine.Object.Destroy(shown);
            }
        }

        // Everything the line passes over this frame, once. A lane, not a point, so a fast spear does not skip a foe
        private static void Pierce(Player owner, ItemDrop.ItemData item, SkySpear rule, Vector3 was, Vector3 at,
            float amount, HashSet<Character> struck, Vector3 way)
        {
            try
            {
                Vector3 along = at - was;
                Vector3 mid = (was + at) * 0.5f;
                // The search sphere covers the whole step from its midpoint, plus the lane and 1.5
                // m more.
                float half = along.magnitude * 0.5f + rule.Lane + 1.5f;
                foreach (Character foe in Dalretor.Near(owner, mid, half))
                {
                    if (struck.Contains(foe)) continue;
                    Vector3 around = foe.GetCenterPoint();
                    // dealt is the 0..1 fraction along this frame's step that lies nearest the
                    // foe's centre; a zero-length step tests from was.
                    float dealt = along.sqrMagnitude < 0.0001f
                        ? 0f : Mathf.Clamp01(Vector3.Dot(around - was, along) / along.sqrMagnitude);
                    float stand = rule.Lane + foe.GetRadius();
                    // Step (0,0,0) to (0,0,4) with a foe centre at (1,0,1): dealt 0.25, nearest
                    // point (0,0,1), 1 m off, which counts as a hit with Lane 0.5 and radius 0.6.
                    if ((was + along * dealt - around).sqrMagnitude > stand * stand) continue;
                    struck.Add(foe);
                    Dalretor.Look(rule.Hit, around, 0.6f, rule.Tint, rule.Glow);
                    // Spear hits pass scythe as false whatever the legend.
                    Dalretor.Hit(owner, item, foe, amount, false, rule.Push, 0.6f, way, rule.Pvp);
                }
            }
            catch (Exception ex) { LegendKit.Warn("the skyspear lost its line", ex); }
        }

        private static IEnumerator Exhaled(SkyWyrm rule, Vector3 from, Vector3 at)
        {
            // The two waits add up to 0.25 s, the same delay Scorch waits before dealing damage.
            yield return new WaitForSeconds(0.15f);
            // The line starts BreathLands, a quarter of the way from the wyrm toward the target.
            LegendChain.Link(null, Vector3.Lerp(from, at, BreathLands), null,
                at, 0.35f, rule.Tint, 0.07f);
            yield return new WaitForSeconds(0.1f);
            Dalretor.Look(rule.Look, at, 1f, rule.Tint, rule.Glow);
            Dalretor.Look(rule.Gather, at, 0.6f, rule.Tint, rule.Glow);
        }

        private static IEnumerator Swoop(Legend legend, SkyWyrm rule, Vector3 at, Vector3 way, float radius)
        {
            // The dragon body is preferred, at twice Size; failing that, a ghost of the form
            // model; failing both, only the impact is shown.
            DragonLookBody body = DragonLook.Make("dalretor", SkyWyrmLook.Pearl, rule.Tint,
                rule.Glow * 0.6f, rule.Size * 2f);
            GameObject shown = body != null ? body.gameObject
                : legend != null && legend.Form != null
                    ? Ghost(legend, legend.Form.Model, rule.Tint, rule.Glow, rule.Size) : null;
            // The body is taken to face along its forward axis; the ghost's shaft is measured.
            Vector3 shaft = body != null ? Vector3.forward : Shaft(shown);
            // With DiveBack 10 and DiveHigh 18 the wyrm starts 18 m up and 10 m back along the
            // flattened aim, and ends 0.6 m above the point.
            Vector3 high = at - way * DiveBack + Vector3.up * DiveHigh;
            Vector3 low = at + Vector3.up * 0.6f;
            Point(shown, shaft, low - high);
            body?.Fly(2f, 0f);
            float span = Mathf.Max(0.1f, rule.Dive);
            float began = Time.time;
            while (Time.time - began < span)
            {
                // Quickening into it, which is what a stoop is
                float pull = (Time.time - began) / span;
                // Halfway through the time it has covered only a quarter of the drop.
                if (shown != null) shown.transform.position = Vector3.Lerp(high, low, pull * pull);
                yield return null;
            }
            if (shown != null) UnityEngine.Object.Destroy(shown);
            OdinsTwinBlades.Show(rule.Crash, at);
            // Impact scale is radius over 6, clamped: 7 gives about 1.17 and 9 gives 1.5.
            Dalretor.Look(rule.Impact, at, Mathf.Clamp(radius / 6f, 0.8f, 1.5f), rule.Tint, rule.Glow);
            Ring(rule.Look, at, radius * 0.75f, 8, 0.4f, 0.6f, rule.Tint, rule.Glow);
            if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 16f, 0.6f, false);
        }

        // After the game has started, so the call can be registered
        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            // With no RPC instance at this point, this call registers nothing and Heard receives
            // no packages.
            if (ZRoutedRpc.instance == null) return;
            // Any error from registering is logged at debug level only.
            try { ZRoutedRpc.instance.Register<ZPackage>(Call, Heard); }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Supporter legendaries: Dalretor could not listen for the sky: " + ex.Message);
            }
        }
    }
}
