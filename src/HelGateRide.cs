using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>The secondary that travels. A full bar rides to the point the
/// player is aiming at, striking everything in the lane along the way and
/// landing in a burst. Riding stays set for the trip and a short grace after
/// it, so other powers can stand aside.</summary>
internal sealed class HelGateRide
{
    /// <summary>
    /// Static, so PoleVault can check it without holding an instance. It stays true for the ride
    /// plus the grace time.
    /// </summary>
    internal static bool Riding => Time.time < _ridingUntil;

    internal float Hold = 1.1f, Range = 40f, Speed = 70f, Lane = 2.2f;
    internal float Share = 0.8f, Radius = 10f, Burst = 1.8f;
    internal float BurstBrightness = 1f;
    internal float BurstScale = 1f;
    internal float Push = 120f, Stagger = 5f, Stamina = 25f, Cooldown = 26f;
    internal float Grace = 0.4f;
    internal string Charge = "fx_DvergerMage_Support_start";
    internal string Gate = "vfx_DraugrSpawn";
    internal string Sound = "sfx_staffthunderblood_cast";
    internal string Hit = "fx_chainlightning_hit";
    internal string Arrive = "fx_eikthyr_stomp";
    internal string Thunder = "sfx_seeker_brute_groundslam_impact";

    private static float _ridingUntil;
    private float _readyAt, _hummed;

    // Shortest ride worth starting, and how far past an aimed target the ride
    // goes when stopping short of it would leave too little road.
    private const float ThroughClose = 4f, ThroughPast = 4f;

    internal bool Ready => Time.time >= _readyAt;

    internal string Forge(Legend legend)
    {
        _readyAt = 0f;
        _hummed = 0f;
        _ridingUntil = 0f;
        return
            $", and a full bar rides down the road to Hel, untouchable across " +
            $"{Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture)} m, " +
            $"arriving in a " +
            $"{Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture)} m burst";
    }

    internal void Forget() => _ridingUntil = 0f;

    internal void Hum(Player player, float held)
    {
        if (player == null || held < 0.2f || Time.time - _hummed < 0.35f) return;
        _hummed = Time.time;
        VegtamrLooks.Tone(LegendFx.Show(Charge, Vegtamr.Middle(player), Quaternion.identity, 1f, 1f, FxNear.Hand),
            VegtamrLooks.Storm);
    }

    /// <summary>Where the ride would land along the aim, walked over real
    /// ground so it does not end in the air; false when the road is too short
    /// to be worth starting.</summary>
    ///
    /// <para>When the aim is on a creature the ride stops just short of it,
    /// and if that leaves too little road it goes past the creature
    /// instead.</para>
    internal bool Aim(Player player, ItemDrop.ItemData item, out Vector3 landing)
    {
        landing = player.transform.position;
        // Range after growth is clamped to between 6 and 80 m.
        float far = Mathf.Clamp(Range * LegendGrowth.Reach(item), 6f, 80f);
        Vector3 aimed = LegendKit.Aimed(player, far, out var target);
        Vector3 from = player.transform.position;
        Vector3 way = OdinsRavens.Flat(aimed - from);
        // A flat aim of almost zero length (aiming straight up or down) falls back to the facing,
        // so Normalize never works on a near-zero vector.
        if (way.sqrMagnitude < 0.01f) way = OdinsRavens.Flat(player.transform.forward);
        way.Normalize();
        // Stops 1.6 m short of an aimed creature so the ride does not end inside it.
        float stop = Mathf.Min(far, Utils.DistanceXZ(aimed, from) - (target != null ? 1.6f : 0f));
        // If stopping short leaves under 4 m, it rides 4 m past the creature instead. For a
        // creature 3 m away, the ride is 7 m.
        if (target != null && stop < ThroughClose) stop = Mathf.Min(far, Utils.DistanceXZ(target.transform.position, from) + ThroughPast);
        float reached = Vegtamr.Path(from, way, stop, out landing);
        // The real ground walk may end the road early, so the check is on what was reached, not
        // what was asked for.
        return reached >= ThroughClose;
    }

    internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend, Vector3 landing)
    {
        // Refused while a vault is in the air or a ride is still running, including its grace
        // time.
        if (player == null || item == null || player.IsDead() || !Ready || Riding || PoleVault.Flying) return false;
        if (!player.HaveStamina(Stamina))
        {
            LegendKit.Say(player, "legend_vegtamr_ride_tired");
            return false;
        }
        player.UseStamina(Stamina);
        _readyAt = Time.time + Mathf.Max(1f, Cooldown);

        // Riding lasts for the trip and a short grace after it.
        Vector3 from = player.transform.position;
        // Travel time is the distance over a speed of at least 10, clamped to 0.2 to 1.5 seconds.
        // A 40 m ride at 70 m/s takes about 0.57 s.
        float path = Mathf.Clamp(Vector3.Distance(from, landing) / Mathf.Max(10f, Speed), 0.2f, 1.5f);
        // The grace adds up to two more seconds, so other powers wait until the landing has
        // settled.
        _ridingUntil = Time.time + path + Mathf.Clamp(Grace, 0f, 2f);

        LegendKit.Shout(player, "legend_vegtamr_ride");
        // A gate where the ride starts.
        var first = LegendFx.Show(Gate, from + Vector3.up * 0.2f, Quaternion.identity,
            LegendFx.Big(0.7f, 1f), 3f, FxNear.Ground);
        VegtamrLooks.Tone(first, VegtamrLooks.HelGrey);
        FxBurst.Dump(first, "gate");

        Vegtamr.Show(Sound, from);

        // the line it travels along rather than the thing doing the travelling
        VegtamrStreak.Lay(from + Vector3.up * 0.9f, landing + Vector3.up * 0.9f, path + 0.9f,
            player.transform);
        Supporters.Run(Ride(player, item, from, landing, path));
        return true;
    }

    /// <summary>Across, then down where it lands. The hits inside the lane
    /// happen on the way; the burst is the arrival.</summary>
    private IEnumerator Ride(Player player, ItemDrop.ItemData item, Vector3 from,
                             Vector3 to, float took)
    {
        float began = Time.time;
        Vector3 ahead = OdinsRavens.Flat(to - from);
        Quaternion heading = Quaternion.LookRotation(
            ahead.sqrMagnitude > 0.01f ? OdinsRavens.Flat(to - from) : player.transform.forward);
        HashSet<Character> struck = new();
        List<Character> hit = new(12);
        float reach = LegendGrowth.Reach(item);
        float lane = Mathf.Clamp(Lane, 0.5f, 6f) * reach;
        float sparkAt = 0f;
        Vector3 way = OdinsRavens.Flat(to - from);
        float groundY = from.y; // walked up the way as it goes, from where it stood

        // Hits land as the caster passes, each creature once, which makes it a
        // line and not a detonation.
        while (true)
        {
            // Clears Riding at once when the caster dies, so the grace does not hold other powers
            // off a dead player.
            if (player == null || player.IsDead()) { _ridingUntil = 0f; yield break; }
            float t = Mathf.Clamp01((Time.time - began) / took);
            Vector3 at = Vector3.Lerp(from, to, t);
            groundY = VegtamrLooks.Floor(at, groundY);
            // The height never drops below the straight line between the endpoints, and climbs
            // over ground found along the way.
            at.y = Mathf.Max(groundY, Mathf.Lerp(from.y, to.y, t));

            CreatureMover.Move(player, at, heading);
            Vegtamr.Settle(player, at.y);
            OdinsTwinBlades.Around(player, at + Vector3.up * 0.9f, lane, hit);
            foreach (Character who in hit)
            {
                if (!struck.Add(who)) continue;
                float taken = LegendKit.Roll(player, item, Share);
                JarlPowers.Strike(player, item, who, Vegtamr.Road(taken),
                    Push * 0.5f, Stagger * 0.5f, way);
                var spark = LegendFx.Show(Hit, who.GetCenterPoint(), Quaternion.identity, 1f, 2f, FxNear.Push);
                VegtamrLooks.Tone(spark, VegtamrLooks.Storm);
                FxBurst.Calm(spark, 1.5f, BurstBrightness, 1f);
            }
            // Lane rings fire at most every 0.06 s, not every frame.
            if (Time.time >= sparkAt)
            {
                sparkAt = Time.time + 0.06f;
                VegtamrRing.Burst(at, 0.2f, lane, 0.3f, VegtamrLooks.Storm, 0.06f, 0.35f);
            }
            if (t >= 1f) break;
            yield return null;
        }

        // The burst is centred on where the player ended up, not on the planned landing point.
        Vector3 arrive = player.transform.position;
        float blast = Radius * reach;
        var gate = LegendFx.Show(Arrive, arrive + Vector3.up * 0.3f, Quaternion.identity,
            Mathf.Min(1.2f, LegendFx.Big(0.7f, 1.1f) * blast / 8f), 3f, FxNear.Ground);
        VegtamrLooks.Tone(gate, VegtamrLooks.Storm);
        FxBurst.Dump(gate, "landing before");
        FxBurst.Calm(gate, blast, BurstBrightness, BurstScale);
        FxBurst.Dump(gate, "landing after");
        Vegtamr.Show(Thunder, arrive);
        VegtamrRing.Burst(arrive, 0.5f, blast, 0.4f, VegtamrLooks.Storm, 0.24f, 0.14f);
        VegtamrRing.Burst(arrive, 0.3f, blast * 0.85f, 0.6f, VegtamrLooks.HelGrey, 0.6f, 0.02f);

        // The hit list is refilled, and the struck set is not checked here, so creatures hit in
        // the lane are hit again by the burst.
        OdinsTwinBlades.Around(player, arrive + Vector3.up * 0.9f, blast, hit);
        foreach (Character who in hit)
        {
            float taken = LegendKit.Roll(player, item, Burst);
            // Pushed away from the landing, where the caster now stands.
            JarlPowers.Strike(player, item, who, Vegtamr.Road(taken), Push, Stagger,
                who.transform.position - arrive);
            var spark = LegendFx.Show(Hit, who.GetCenterPoint(), Quaternion.identity, 1f, 2f, FxNear.Push);
            VegtamrLooks.Tone(spark, VegtamrLooks.Storm);
            FxBurst.Dump(spark, "spark before");
            FxBurst.Calm(spark, 1.5f, BurstBrightness, 1f);
            FxBurst.Dump(spark, "spark after");
        }
    }

    internal string Describe(ItemDrop.ItemData item) => Loc.T(
        "legend_power_vegtamr_ride",
        Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(LegendKit.Might(item) * Burst).ToString(CultureInfo.InvariantCulture));
}
