using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Log = Jotunn.Logger;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CysaRa.Content;

/// <summary>
///     Marker put on the projectile prefabs cloned for the frost bow.
/// </summary>
internal sealed class ZeroBowQuiet : MonoBehaviour
{
}

/// <summary>
///     How many times a foe has been hit and until when that count still holds.
/// </summary>
internal sealed class RimeFoe
{
    internal int Hits;
    internal float Until;
}

/// <summary>
///     Arrows of ice. The ice shard projectile is cloned under the legend's own id; on impact
///     after a long enough draw it bursts into shards in a cone in front of the struck foe,
///     each carrying the burst's share of the bow's might as frost.
/// </summary>
internal sealed class FrostArrows
{
    /// <summary>
    /// Shards at a full draw; Share is the fraction of the bow's might each shard carries as frost;
    /// Cone is the half angle of the fan in degrees.
    /// </summary>
    internal int Shards = 5;
    internal float Share = 0.15f;
    internal float Cone = 28f;
    // Faster than the wolves.
    internal float Speed = 30f;
    internal float Life = 1.05f;
    /// <summary>
    /// Draw is the least draw fraction that shatters; weaker shots land as plain arrows.
    /// </summary>
    internal float Draw = 0.5f;
    internal float Push = 10f;
    internal string Source = "staff_iceshard_projectile";
    internal string Hit = "fx_iceshard_hit";

    internal GameObject Made;

    internal string Forge(Legend legend)
    {
        // Made stays null when the clone fails, and every later use checks for that before
        // shooting.
        Made = LegendKit.Clone(legend.Prefab + "_Shard", Source, legend.HaloColour, 2.4f, 0f);
        if (Made != null && Made.GetComponent<ZeroBowQuiet>() == null) Made.AddComponent<ZeroBowQuiet>();
        // An empty string leaves this power out of the legend's description when the prefab could
        // not be made.
        return Made == null
            ? ""
            : ", arrows of ice that shatter into " + Shards.ToString(System.Globalization.CultureInfo.InvariantCulture) + " shards";
    }

    internal void Shatter(Player player, ItemDrop.ItemData item, Character struck, Vector3 at, Vector3 dir, float draw)
    {
        if (Made == null || player == null || item == null || draw < Draw) return;
        // Keep the shards off the ground: a tip heading steeply down or up is flattened
        // to read as a shower in front of the foe rather than a sweep along the ground.
        dir.y = Mathf.Clamp(dir.y, -0.2f, 0.25f);
        // A direction that is nearly straight up or down shrinks almost to nothing after clamping
        // y, so the player's facing is used instead.
        if (dir.sqrMagnitude < 0.01f) dir = player.transform.forward;
        dir.Normalize();
        // The fan starts past the struck foe's body so the shards don't hit it again at once; 0.4
        // when nothing was struck.
        float snug = struck != null ? struck.GetRadius() * 2f + 0.45f : 0.4f;
        Vector3 mid = at + dir * snug + Vector3.up * 0.25f;
        HitData.DamageTypes none = new HitData.DamageTypes();
        none.m_frost = LegendKit.Roll(player, item, Share);
        // Shard count scales with the draw. At 0.6 draw, 5 × 0.6 = 3 shards; the floor of one
        // covers a draw that rounds to zero.
        int count = Mathf.Max(1, Mathf.RoundToInt(Shards * Mathf.Clamp01(draw)));
        Vector3 sideways = Vector3.Cross(Vector3.up, dir);
        for (int i = 0; i < count; i++)
        {
            // Spreads the shards evenly from -Cone to +Cone; a single shard flies straight along
            // the middle.
            float across = count == 1 ? 0.5f : i / (float)(count - 1);
            Quaternion flat = Quaternion.AngleAxis(Mathf.Lerp(-Cone, Cone, across) + Random.Range(-4f, 4f), Vector3.up);
            // The negative angle about the sideways axis mostly tips shards up, by up to 8
            // degrees, and at most 3 degrees down.
            Quaternion lift = Quaternion.AngleAxis(-Random.Range(-3f, 8f), sideways);
            Vector3 tip = flat * lift * dir;
            LegendKit.Shoot(Made, player, item, mid, tip, Speed, none, Push, Life);
        }
        OdinsTwinBlades.Show(Hit, at);
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_zero_frost_arrows",
            Shards.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Draw * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>
///     The wolf call. One tap of the secondary attack looses frost wolves at the nearest foes
///     within the bow's reach (the legend grows it); a wolf with no foe in range is sent off
///     along the line of aim. Each wolf deals the bow's frost share, and where it bites a burst
///     of cold slows whatever stands near.
/// </summary>
internal sealed class FrostWolves
{
    internal int Wolves = 3;
    internal int GrownWolves = 4;
    internal float Range = 45f;
    internal float Share = 0.45f;
    internal float Speed = 18f;
    internal float Turn = 4f;
    internal float Burst = 3f;
    internal float BurstShare = 0.2f;
    internal float Stamina = 20f;
    internal float Cooldown = 7f;
    internal string Source = "hatchling_cold_projectile";
    // The howl when the wolves are loosed, the effect where one bites, and the cold it leaves.
    internal string Howl = "sfx_fenring_howl";
    internal string Bite = "vfx_frostarrow_hit";
    internal string Slow = "Frost";

    internal GameObject Made;
    internal float ReadyAt;

    internal string Forge(Legend legend)
    {
        // Forging clears the cooldown, so a freshly made bow can call wolves at once.
        ReadyAt = 0f;
        Made = LegendKit.Clone(legend.Prefab + "_FrostWolf", Source, legend.HaloColour, 2f, 3f);
        if (Made == null) return "";
        // It runs flat instead of the launch arc.
        Projectile pack = Made.GetComponent<Projectile>();
        pack.m_gravity = 0f;
        pack.m_aoe = 0f;
        pack.m_doOwnerRaytest = false;
        pack.m_rayRadius = 0.45f;
        if (Made.GetComponent<ZeroBowQuiet>() == null) Made.AddComponent<ZeroBowQuiet>();
        return ", the frost wolves on a tap of the secondary attack";
    }

    /// <summary>Frost wolves loosed by one tap: more of them once the bow has grown.</summary>
    private int Pack(ItemDrop.ItemData item)
    {
        // Below 0.999 the bow counts as not fully grown, which leaves room for float rounding at
        // full growth.
        return LegendGrowth.Grown(item) < 0.999f ? Wolves : GrownWolves;
    }

    internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (Made == null) return;
        if (Time.time < ReadyAt)
        {
            // The rest time is rounded up so the message never says zero seconds while the call is
            // still cooling down.
            LegendKit.Say(player, "legend_zero_wolves_rest", Mathf.CeilToInt(ReadyAt - Time.time));
            return;
        }
        if (!player.HaveStamina(Stamina))
        {
            LegendKit.Say(player, "legend_zero_wolves_tired");
            return;
        }
        // Stamina is spent and the cooldown starts before anything is spawned, so a failed shot
        // still costs the tap.
        player.UseStamina(Stamina);
        ReadyAt = Time.time + Cooldown;
        // The bow's own reach, grown by the bow: wider both for the scan and for a wolf's
        // life, so a wolf always has the length to run its range once it is at full size.
        float reach = Range * LegendGrowth.Reach(item);
        List<Character> near = new List<Character>(16);
        OdinsTwinBlades.Around(player, player.transform.position, reach, near);
        Vector3 home = player.transform.position;
        // Closest foes come first, so each wolf's pick favours the nearest.
        near.Sort((a, b) => (a.transform.position - home).sqrMagnitude.CompareTo((b.transform.position - home).sqrMagnitude));
        Vector3 aim = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
        Vector3 fan = Vector3.Cross(Vector3.up, aim).normalized;
        int pack = Pack(item);
        HitData.DamageTypes none = new HitData.DamageTypes();
        none.m_frost = LegendKit.Roll(player, item, Share);
        for (int i = 0; i < pack; i++)
        {
            // With fewer foes than wolves, the targets wrap around. Four wolves and two foes give
            // the order A, B, A, B.
            Character p = near.Count > 0 ? near[i % near.Count] : null;
            // Each wolf comes from a spot a little to either side of the player, and those
            // spots alternate left and right as they are loosed.
            float to = (i % 2 == 0 ? 1f : -1f) * (0.8f + 0.5f * (i / 2));
            Vector3 start = home + fan * to + aim * 0.8f + Vector3.up * 0.7f;
            // A wolf with no foe veers off the aim by eight degrees for every unit of its offset,
            // fanning away from the player.
            Vector3 toward = p != null ? (p.GetCenterPoint() - start) : Quaternion.AngleAxis(to * 8f, Vector3.up) * aim;
            toward.y = Mathf.Clamp(toward.normalized.y, -0.1f, 0.2f);
            // Lifetime is the time to run the whole reach plus a 1.5 second margin; at 45 reach
            // and speed 18 that is 4 seconds.
            Projectile shot = LegendKit.Shoot(Made, player, item, start, toward, Speed, none, 20f, reach / Speed + 1.5f);
            if (shot == null) continue;
            // A wolf with a foe to run at steers after it.
            if (p != null)
            {
                LegendSeeker seek = shot.gameObject.AddComponent<LegendSeeker>();
                seek.Prey = p;
                seek.Speed = Speed;
                seek.Turn = Turn;
                seek.Hug = 0.7f;
            }
            // The hit closure keeps player and item, which is why Bitten checks them for null.
            shot.m_onHit = (hit, point, water) => Bitten(player, item, hit, point);
        }
        OdinsTwinBlades.Show(Howl, home);
        LegendKit.Say(player, "legend_zero_wolves_loosed");
        Plugin.Detail("Supporter legendaries: the Winter Yew loosed " + pack + " frost wolf(s) at " + near.Count + " foe(s).");
    }

    /// <summary>A wolf touched something: it slows whatever it bit and chills around it.</summary>
    private void Bitten(Player player, ItemDrop.ItemData item, Collider hit, Vector3 point)
    {
        if (player == null || item == null) return;
        OdinsTwinBlades.Show(Bite, point);
        Character bit = LegendKit.Struck(hit);
        if (bit != null && !bit.IsDead()) OdinsTwinBlades.Ail(bit, Slow);
        HitData.DamageTypes none = new HitData.DamageTypes();
        none.m_frost = LegendKit.Roll(player, item, BurstShare);
        // Only the wolf's own share of the bow's might, and the burst grows with the bow
        // too, so a grown wolf freezes the ground under it as wide as it runs now.
        List<Character> near = new List<Character>(8);
        OdinsTwinBlades.Around(player, point, Burst * LegendGrowth.Reach(item), near);
        foreach (Character p in near)
        {
            // The bitten foe only gets the slow; the burst damage is for those around it.
            if (p == bit) continue;
            ZeroBow.Hush(player, item, p, none, 10f, p.transform.position - point);
            OdinsTwinBlades.Ail(p, Slow);
        }
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_zero_frost_wolves",
            Pack(item).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Stamina).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Cooldown).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>
///     Hoarfrost. A foe hit enough times within the window is bound in place (bosses are not)
///     and bursts into a ring of shards.
/// </summary>
internal sealed class Hoarfrost
{
    internal int Hits = 3;
    internal float Window = 4f;
    internal int Shards = 8;
    internal float Share = 0.2f;
    internal float Speed = 26f;
    internal float Life = 1.35f;
    internal float Hold = 1.5f;
    // Rooted, not stunned.
    internal string Freeze = "Immobilized";
    internal string Look = "fx_fenring_icenova";
    internal string Sound = "sfx_ice_destroyed";

    /// <summary>
    /// Hit counts per foe. Entries linger after death until the next clear.
    /// </summary>
    private readonly Dictionary<Character, RimeFoe> _rimed = new Dictionary<Character, RimeFoe>();

    internal string Forge(Legend legend)
    {
        _rimed.Clear();
        return ", and " + Hits.ToString(System.Globalization.CultureInfo.InvariantCulture) + " arrows in one foe freeze it through and burst it into " + Shards.ToString(System.Globalization.CultureInfo.InvariantCulture) + " shards";
    }

    /// <summary>Drops every hit count.</summary>
    internal void Forget()
    {
        _rimed.Clear();
    }

    /// <summary>Seen by the clones' hit; draws the ring once enough arrows land in the window.</summary>
    internal void Land(Player player, ItemDrop.ItemData item, Character who, FrostArrows arrows)
    {
        if (player == null || item == null || who == null || who.IsDead()) return;
        // Dead foes linger in the table until the next sweep; drop them once it grows
        // instead of on every call, which would hash the whole table per arrow.
        if (_rimed.Count > 32) _rimed.Clear();
        RimeFoe note;
        // A count past its window starts over, so the hits must fall within Window of one another.
        if (!_rimed.TryGetValue(who, out note) || Time.time > note.Until)
        {
            note = new RimeFoe();
            _rimed[who] = note;
        }
        note.Hits++;
        // Each hit pushes the window forward, so steady fire keeps the count alive.
        note.Until = Time.time + Window;
        // At least two hits are always needed, even if Hits is set lower.
        if (note.Hits < Mathf.Max(2, Hits)) return;
        // Fires once per window however many arrows insist after it.
        _rimed.Remove(who);
        Vector3 belly = who.GetCenterPoint();
        OdinsTwinBlades.Show(Look, who.transform.position, LegendFx.Big(0.6f, 1f));
        OdinsTwinBlades.Show(Sound, belly);
        // Bosses are not bound; they only get the burst.
        if (!who.IsBoss()) OdinsTwinBlades.Ail(who, Freeze);
        // The ring reuses the frost arrow clone; with no arrows a null prefab goes to Radial.
        GameObject ring = arrows != null ? arrows.Made : null;
        int burst = LegendKit.Radial(ring, player, item, belly + Vector3.up * 0.2f, Shards, Speed, new HitData.DamageTypes { m_frost = LegendKit.Roll(player, item, Share) }, 20f, Life, 0.08f, Random.Range(0f, 45f));
        LegendKit.Say(player, "legend_zero_hoarfrost");
        Plugin.Detail("Supporter legendaries: hoarfrost burst " + who.m_name + " into " + burst + " shard(s).");
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_zero_hoarfrost",
            Hits.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Window).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Shards.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>
///     Blizzard volley on a full draw. A targeted patch: hailstones rain down across it over a
///     few seconds, each dealing a share of the bow's might as frost, and everything standing
///     in it is chilled.
/// </summary>
internal sealed class BlizzardVolley
{
    internal float Hold = 0.9f;
    internal float Cooldown = 8f;
    internal int Shards = 30;
    internal float Radius = 11f;
    internal float Range = 70f;
    internal float Share = 0.14f;
    internal float Blast = 1.6f;
    internal float Lasts = 2.5f;
    internal float Height = 18f;
    internal float Speed = 40f;
    // The blizzard leaves the same creeping cold the wolves do.
    internal string Slow = "Frost";
    internal string Source = "staff_iceshard_projectile";
    // The ring on the ground where the patch opens and the breath sound at the player.
    internal string Ring = "fx_fenring_frost_hand_aoestart";
    internal string Sound = "sfx_dragon_coldbreath_start";

    internal GameObject Made;
    internal float ReadyAt;

    internal bool Ready => Time.time >= ReadyAt;

    internal string Forge(Legend legend)
    {
        ReadyAt = 0f;
        Made = LegendKit.Clone(legend.Prefab + "_Hail", Source, legend.HaloColour, 2.2f, 0f);
        if (Made == null) return "";
        // Hail rains down: a hard fall and a small blast where each stone lands.
        Projectile spin = Made.GetComponent<Projectile>();
        spin.m_gravity = 6f;
        spin.m_aoe = Blast;
        if (Made.GetComponent<ZeroBowQuiet>() == null) Made.AddComponent<ZeroBowQuiet>();
        return ", a blizzard volley of " + Shards.ToString(System.Globalization.CultureInfo.InvariantCulture) + " hailstones on a long full draw";
    }

    internal void Loose(Player player, ItemDrop.ItemData item)
    {
        if (Made == null || player == null || item == null) return;
        ReadyAt = Time.time + Cooldown;
        // Where the player is looking, out to the bow's own reach; the patch opens on whatever
        // stands there, which is the point of holding the draw long enough to aim it.
        Character target;
        Vector3 at = LegendKit.Ground(LegendKit.Aimed(player, Range * LegendGrowth.Reach(item), out target));
        LegendFx.Show(Ring, at, Quaternion.identity, LegendFx.Big(1.2f, 2f), Lasts + 1f, FxNear.Ground);
        OdinsTwinBlades.Show(Sound, player.transform.position);
        Supporters.Run(Fall(player, item, at));
        LegendKit.Shout(player, "legend_zero_blizzard_loosed");
    }

    private IEnumerator Fall(Player player, ItemDrop.ItemData item, Vector3 at)
    {
        // The patch grows with the bow's reach. Hail falls out of the sky anywhere within
        // the patch's radius, not down one line.
        float wide = Radius * LegendGrowth.Reach(item);
        int many = Mathf.Max(1, Shards);
        // Hail spreads evenly over Lasts, with at least 0.02 s between stones. At 30 stones over
        // 2.5 s, one falls every 0.083 s.
        float gap = Mathf.Max(0.02f, Lasts / many);
        HitData.DamageTypes bite = new HitData.DamageTypes(); bite.m_frost = LegendKit.Roll(player, item, Share);
        List<Character> near = new List<Character>(16);
        float chill = 0f;
        for (int i = 0; i < many; i++)
        {
            // Checked on each stone, since the player may die or the bow may change during the
            // coroutine.
            if (player == null || player.IsDead() || item == null) yield break;
            float b = Random.Range(0f, Mathf.PI * 2f);
            // The square root keeps the landing spots even across the disc instead of crowding its
            // centre.
            float d = wide * Mathf.Sqrt(Random.value);
            Vector3 spot = at + new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)) * d;
            Vector3 up = spot + Vector3.up * Height + new Vector3(Random.Range(-2f, 2f), 0f, Random.Range(-2f, 2f));
            // Aimed from the point above straight down to its spot; lifetime is the fall time at
            // Speed plus one second.
            LegendKit.Shoot(Made, player, item, up, (spot - up).normalized, Speed, bite, 8f, Height / Speed + 1f);
            chill += gap;
            // The chill runs about every half second of falling hail, not with every stone.
            if (chill >= 0.5f)
            {
                chill = 0f;
                OdinsTwinBlades.Around(player, at, wide, near);
                foreach (Character p in near) OdinsTwinBlades.Ail(p, Slow);
            }
            yield return new WaitForSeconds(gap);
        }
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_zero_blizzard",
            Hold.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
            Shards.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Cooldown).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
