/*
 * Two linked ice-and-fire effects built from cloned game prefabs. TwinEcho leaves a burning patch
 * and a timed fall of ice lances where it is struck. TwinCast fires a fire cluster bomb and a
 * volley of ice shards, then lands a blast at the aim point. Each Forge clones and registers its
 * prefabs once per legend prefab name and keeps the results in fields that the later calls read; a
 * null field turns that part off. Long effects run as coroutines through Supporters.Run, and each
 * one checks the player again between steps.
 */
using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Holds the tuning for the crossing effect and the two prefabs that Forge builds; Spike needs
/// Forge to have run first, and TwinCast reads Made, Falling, Height, Speed and Gap through its
/// Pair.
/// </summary>
internal sealed class TwinEcho
{
    /// <summary>
    /// Name of the game prefab that the burning ground is cloned from.
    /// </summary>
    internal string Ground = "DvergerStaffFire_fire_aoe";
    /// <summary>
    /// Name of the game projectile that each falling lance is cloned from.
    /// </summary>
    internal string Lance = "projectile_spikes_frozenking";
    /// <summary>
    /// Share of the item's rolled damage given to the burning ground; Frost is the share for each
    /// lance.
    /// </summary>
    internal float Fire = 0.35f;
    internal float Frost = 0.3f;
    internal float Radius = 6f;
    internal int Lances = 14;
    internal float Height = 22f;
    internal float Spread = 7f;
    internal float Gap = 0.07f;
    internal float Speed = 18f;
    internal float Push = 60f;

    internal GameObject Made;
    internal GameObject Falling;

    /// <summary>
    /// The returned text is empty only when both clones are missing; if either one exists, the full
    /// phrase is returned.
    /// </summary>
    internal string Forge(Legend legend)
    {
        Made = Circle(legend);
        Falling = Spear(legend);
        return Made == null && Falling == null
            ? ""
            : ", and where the axes cross the ground catches fire under a fall of ice";
    }

    private GameObject Circle(Legend legend)
    {
        // The clone's name comes from the legend, so a second Forge for the same legend finds the
        // one already registered and does not clone it again.
        string name = legend.Prefab + "_Echo";
        GameObject made = PrefabManager.Instance.GetPrefab(name);
        if (made != null) return made;

        GameObject source = PrefabManager.Instance.GetPrefab(Ground);
        // The inactive children are searched as well, because the effect only works if some Aoe
        // exists anywhere in the source.
        if (source == null || source.GetComponentInChildren<Aoe>(true) == null)
        {
            Plugin.Log.LogWarning($"Supporter legendaries: the game has no {Ground} for {legend.Prefab}'s ring of fire, so the crossing leaves no burning ground. Everything else is unaffected.");
            return null;
        }
        made = PrefabManager.Instance.CreateClonedPrefab(name, source);
        if (made == null) return null;

        // Every Aoe in the clone is tamed, not just the first one, so no child area keeps the
        // source's own behaviour.
        foreach (Aoe area in made.GetComponentsInChildren<Aoe>(true))
        {
            ZeroTwinAxes.Tame(area, name);
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        return made;
    }

    private GameObject Spear(Legend legend)
    {
        // Uses the same reuse-by-name pattern as Circle, with its own suffix, so the two clones
        // never share a name.
        string name = legend.Prefab + "_IceLance";
        GameObject made = PrefabManager.Instance.GetPrefab(name);
        if (made != null) return made;

        GameObject source = PrefabManager.Instance.GetPrefab(Lance);
        if (source == null || source.GetComponent<Projectile>() == null)
        {
            Plugin.Log.LogWarning($"Supporter legendaries: the game has no {Lance} for {legend.Prefab}'s fall of ice, so nothing comes down at the crossing. Everything else is unaffected.");
            return null;
        }
        made = PrefabManager.Instance.CreateClonedPrefab(name, source);
        if (made == null) return null;

        ZeroTwinAxes.Tame(made.GetComponent<Projectile>());
        PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        return made;
    }

    internal void Spike(Player player, ItemDrop.ItemData item, Vector3 at)
    {
        // Anchors the crossing effect at the point it was given; without a player and an item
        // there is no damage to roll, so nothing happens.
        if (player == null || item == null) return;

        // A graze of a hill: drop the circle flat so an axe that clipped the side still wets the ground.
        if (ZoneSystem.instance != null)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(at);
            // Any point less than 6 above the ground, including one below it, is set to ground
            // height. For example, with ground at 31 a point at 35 drops to 31, while a point at
            // 40 stays in the air.
            if (at.y - ground < 6f) at.y = ground;
        }

        // Growth multiplier for the item; it scales the radius, the lance count and the lance
        // spread.
        float reach = LegendGrowth.Reach(item);
        if (Made != null)
        {
            // The fire damage is rolled once for the whole patch, before Area is called.
            HitData.DamageTypes heat = new();
            heat.m_fire = ZeroTwinAxes.Roll(player, item, Fire);
            ZeroTwinAxes.Area(Made, player, item, at, area =>
            {
                area.m_damage = heat;
                area.m_attackForce = Push;
                // The prefab's own radius wins if it is larger than Radius. For example, a radius
                // of 4 with Radius 6 and reach 1.5 gives max(4, 6) × 1.5 = 9.
                area.m_radius = Mathf.Max(area.m_radius, Radius) * reach;
            });
        }

        // The lances need the cloned prefab and a positive count; they fall over time in a
        // coroutine, so Spike returns right away.
        if (Falling != null && Lances > 0) Supporters.Run(Fall(player, item, at, reach));

        Plugin.Detail($"Supporter legendaries: the axes crossed at {at.ToString("F1")} and set the ground alight under {Lances} lance(s) of ice.");
    }

    private IEnumerator Fall(Player player, ItemDrop.ItemData item, Vector3 at, float reach)
    {
        // At least one lance always falls. For example, 14 lances at reach 1.2 gives
        // RoundToInt(16.8) = 17.
        int many = Mathf.Max(1, Mathf.RoundToInt(Lances * reach));
        float wide = Spread * reach;
        for (int i = 0; i < many; i++)
        {
            // Checked before every lance, so the fall stops if the player dies or is destroyed
            // partway through.
            if (player == null || player.IsDead()) yield break;

            float angle = Random.Range(0f, Mathf.PI * 2f);
            // Taking the square root of the random value spreads start points evenly over the
            // disc's area, instead of bunching them at the centre.
            float distance = wide * Mathf.Sqrt(Random.value);
            Vector3 start = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            start.y = at.y + Height;

            HitData.DamageTypes cold = new();
            // Unlike the ground's fire, each lance rolls its own frost damage.
            cold.m_frost = ZeroTwinAxes.Roll(player, item, Frost);
            ZeroTwinAxes.Shoot(Falling, player, item, start, Vector3.down, Speed, cold, Push, 8f);

            yield return new WaitForSeconds(Gap);
        }
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        float might = ZeroTwinAxes.Might(item);
        // Uses the same count formula as Fall, so the tooltip matches the number of lances that
        // actually drop.
        int lances = Mathf.Max(1, Mathf.RoundToInt(Lances * LegendGrowth.Reach(item)));
        return Loc.T("legend_power_zero_echo",
            Mathf.RoundToInt(might * Fire).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
            lances.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(might * Frost).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// Drives the full-bar twin cast. Forge clones the cluster bomb, its shards and the hail
/// projectile. Loose then starts the bomb, the volley and the delayed landing, which borrows the
/// ground and lance prefabs from Pair's TwinEcho.
/// </summary>
internal sealed class TwinCast
{
    /// <summary>
    /// Only used as a number in the Describe text.
    /// </summary>
    internal int Parry = 3;

    internal string Cluster = "staff_clusterbombstaff_projectile";
    internal int Shards = 12;
    internal float ShardShare = 0.12f;
    internal float ClusterSpeed = 20f;
    // The launch is the aim pitched this many degrees further up.
    internal float ClusterLift = 12f;

    internal string Hail = "dragon_ice_projectile";
    internal string HailItem = "dragon_spit_shotgun";
    internal int Bursts = 16;
    internal float Gap = 0.05f;
    internal float Spread = 13f;
    internal float HailSpeed = 25f;
    internal float HailShare = 0.1f;
    /// <summary>
    /// Distance the hail can travel; it sets the hail's lifetime and the ray length in Mark.
    /// </summary>
    internal float HailRange = 60f;

    // The mark is put at least this far out from the player.
    internal float Arm = 6f;

    // The fall at the aim point.
    internal float StormRadius = 9f;
    internal float StormShare = 0.7f;
    internal int StormLances = 22;
    internal float StormPush = 90f;
    internal bool Storm = true;

    /// <summary>
    /// When this is false, the hail clone has its spawn-on-hit effects removed.
    /// </summary>
    internal bool IceWalls;
    /// <summary>
    /// When this is false, Forge replaces the volley settings with values read from the game's own
    /// HailItem attack.
    /// </summary>
    internal bool Own;

    internal GameObject ClusterMade;
    internal GameObject HailMade;

    internal LegendTwin Pair;

    internal string Forge(Legend legend)
    {
        // Runs before anything is cloned, so the values read from the game are already in place
        // when the count goes into the returned text.
        if (!Own) ReadHail();
        string clusterName = legend.Prefab + "_Shard";
        GameObject chip = PrefabManager.Instance.GetPrefab(clusterName);
        GameObject made = PrefabManager.Instance.GetPrefab(legend.Prefab + "_Cluster");
        if (made == null)
        {
            GameObject clusterPrefab = PrefabManager.Instance.GetPrefab(Cluster);
            Projectile clusterAmmo = clusterPrefab != null ? clusterPrefab.GetComponent<Projectile>() : null;
            if (clusterAmmo == null)
            {
                Plugin.Log.LogWarning($"Supporter legendaries: the game has no {Cluster} for Ember's half of the twin cast. Everything else is unaffected.");
            }
            else
            {
                // The shard is cloned from whatever the source bomb spawns on hit, and only if
                // that thing is itself a projectile; an existing shard with this name is reused.
                if (chip == null && clusterAmmo.m_spawnOnHit != null && clusterAmmo.m_spawnOnHit.GetComponent<Projectile>() != null)
                {
                    chip = PrefabManager.Instance.CreateClonedPrefab(clusterName, clusterAmmo.m_spawnOnHit);
                    if (chip != null)
                    {
                        Projectile bit = chip.GetComponent<Projectile>();
                        ZeroTwinAxes.Tame(bit);
                        bit.m_aoeSkipWearNTear = true;
                        // Clearing both spawn lists stops each shard from spawning anything
                        // further when it hits.
                        bit.m_spawnOnHit = null;
                        bit.m_randomSpawnOnHit = new();
                        PrefabManager.Instance.AddPrefab(new CustomPrefab(chip, false));
                    }
                }
                made = PrefabManager.Instance.CreateClonedPrefab(legend.Prefab + "_Cluster", clusterPrefab);
                if (made != null)
                {
                    Projectile ball = made.GetComponent<Projectile>();
                    ZeroTwinAxes.Tame(ball);
                    ball.m_aoeSkipWearNTear = true;
                    // If no shard could be made, this stays null, and the bomb spawns nothing.
                    ball.m_spawnOnHit = chip;
                    // The spawn count is clamped, so a Shards value of 0 still gives 1 and a value
                    // of 50 gives 30.
                    ball.m_spawnCount = Mathf.Clamp(Shards, 1, 30);
                    ball.m_projectilesInheritHitData = true;
                    ball.m_divideDamageBetweenProjectiles = false;
                    // Together with the two flags above, this means each shard carries the full
                    // hit data, the damage is not split between shards, and the bomb itself deals
                    // none.
                    ball.m_onlySpawnedProjectilesDealDamage = true;
                    ball.m_randomSpawnOnHit = new();
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
                }
            }
        }
        ClusterMade = made;

        made = PrefabManager.Instance.GetPrefab(legend.Prefab + "_Hail");
        if (made == null)
        {
            GameObject hailPrefab = PrefabManager.Instance.GetPrefab(Hail);
            if (hailPrefab == null || hailPrefab.GetComponent<Projectile>() == null)
            {
                Plugin.Log.LogWarning($"Supporter legendaries: the game has no {Hail} for Rime's half of the twin cast. Everything else is unaffected.");
            }
            else
            {
                made = PrefabManager.Instance.CreateClonedPrefab(legend.Prefab + "_Hail", hailPrefab);
                if (made != null)
                {
                    Projectile drop = made.GetComponent<Projectile>();
                    ZeroTwinAxes.Tame(drop);
                    if (!IceWalls)
                    {
                        drop.m_spawnOnHit = null;
                        drop.m_spawnOnHitChance = 0f;
                        drop.m_randomSpawnOnHit = new();
                    }
                    // Lifetime is the range divided by the speed, with the speed held at 1 or
                    // more. For example, 60 / 25 = 2.4 seconds.
                    drop.m_ttl = HailRange / Mathf.Max(1f, HailSpeed);
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
                }
            }
        }
        HailMade = made;
        return ", the twin cast on a full bar ("
            + Shards.ToString(System.Globalization.CultureInfo.InvariantCulture) + " shards and "
            + Bursts.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ice shards"
            + (IceWalls ? ", with ice walls" : ", no ice walls")
            + ")";
    }

    // Takes the volley's bursts, interval, speed and spread from the game's own item attack.
    private void ReadHail()
    {
        GameObject source = string.IsNullOrEmpty(HailItem) ? null : PrefabManager.Instance.GetPrefab(HailItem);
        ItemDrop drop = source != null ? source.GetComponent<ItemDrop>() : null;
        Attack flurry = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_attack : null;
        if (flurry == null) return;
        // Each value is only taken when the game's value is usable: more than one burst, or a
        // positive interval, speed or accuracy. Otherwise the field keeps its own default.
        if (flurry.m_projectileBursts > 1) Bursts = flurry.m_projectileBursts;
        if (flurry.m_burstInterval > 0f) Gap = flurry.m_burstInterval;
        if (flurry.m_projectileVel > 0f) HailSpeed = flurry.m_projectileVel;
        if (flurry.m_projectileAccuracy > 0f) Spread = flurry.m_projectileAccuracy;
    }

    internal void Loose(Player player, ItemDrop.ItemData item)
    {
        if (player == null || item == null) return;

        VisEquipment visual = player.GetVisEquipment();
        if (ClusterMade != null)
        {
            // The bomb leaves from the left hand when the visual has one, and from just above the
            // body centre otherwise.
            Vector3 start = visual != null && visual.m_leftHand != null
                ? visual.m_leftHand.position
                : player.GetCenterPoint() + Vector3.up * 0.4f;
            Vector3 toss = player.GetAimDir(start);
            if (toss.sqrMagnitude < 0.01f) toss = player.transform.forward;
            toss.Normalize();
            // Up crossed with the aim gives the player's right. Turning by a negative angle about
            // that axis pitches the aim upward. When the aim points straight up or down the axis
            // is nearly zero, and no lift is added.
            Vector3 side = Vector3.Cross(Vector3.up, toss);
            if (side.sqrMagnitude > 0.001f) toss = Quaternion.AngleAxis(-ClusterLift, side.normalized) * toss;

            HitData.DamageTypes heat = new();
            heat.m_fire = ZeroTwinAxes.Roll(player, item, ShardShare);
            // Starts 0.6 ahead along the throw so the bomb does not appear inside the player.
            ZeroTwinAxes.Shoot(ClusterMade, player, item, start + toss * 0.6f, toss,
                ClusterSpeed, heat, 60f, -1f, Arm);
        }

        // The volley and the landing run as separate coroutines, so all three parts of the cast
        // overlap in time.
        if (HailMade != null) Supporters.Run(Volley(player, item));

        if (Storm) Supporters.Run(Land(player, item));
    }

    // The aim point: where the eye's line meets something within range, kept near the ground
    // and at least Arm away from the player.
    private Vector3 Mark(Player player)
    {
        Transform eye = player.m_eye != null ? player.m_eye : player.transform;
        Vector3 at = eye.position + eye.forward * HailRange;
        if (Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, HailRange, ZeroTwinAxes.Mask)) at = hit.point;
        // The point is lowered by up to 4, but never below the ground. For example, a hit at 50
        // over ground at 40 becomes 46, and a hit at 42 becomes 40.
        if (ZoneSystem.instance != null) at.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(at), at.y - 4f);

        Vector3 flat = at - player.transform.position;
        flat.y = 0f;
        if (flat.magnitude < Arm)
        {
            // If the player is standing on the point, the flat direction is undefined, so the
            // player's forward is used instead.
            Vector3 way = flat.sqrMagnitude < 0.01f ? player.transform.forward : flat.normalized;
            at = player.transform.position + way * Arm;
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
        }
        return at;
    }

    private IEnumerator Land(Player player, ItemDrop.ItemData item)
    {
        Vector3 at = Mark(player);
        // This is a distance in world units and only sets the delay below; reach2 is the item's
        // growth multiplier.
        float reach = Vector3.Distance(player.transform.position, at);

        // The wait roughly matches the bomb's flight time, held between 0.15 and 2.5 seconds. For
        // example, 30 / 20 = 1.5 seconds.
        yield return new WaitForSeconds(Mathf.Clamp(reach / Mathf.Max(1f, ClusterSpeed), 0.15f, 2.5f));
        if (player == null || player.IsDead()) yield break;

        float reach2 = LegendGrowth.Reach(item);
        Flashbang.Landed(at);
        LegendFlourish.Land(at, StormRadius * reach2, new Color(1f, 0.5f, 0.25f, 1f), 1.5f);

        // The burning ground and the lances are only added when the paired TwinEcho has built its
        // prefabs.
        TwinEcho echo = Pair != null ? Pair.Echo : null;
        if (echo != null && echo.Made != null)
        {
            HitData.DamageTypes heat = new();
            heat.m_fire = ZeroTwinAxes.Roll(player, item, StormShare * 0.5f);
            ZeroTwinAxes.Area(echo.Made, player, item, at, area =>
            {
                area.m_damage = heat;
                area.m_attackForce = StormPush;
                area.m_radius = Mathf.Max(area.m_radius, StormRadius) * reach2;
            });
        }

        HitData.DamageTypes cold = new();
        // Both the fire and the frost take half of StormShare and are rolled separately, and these
        // are separate from the half given to the burning ground above.
        cold.m_fire = ZeroTwinAxes.Roll(player, item, StormShare * 0.5f);
        cold.m_frost = ZeroTwinAxes.Roll(player, item, StormShare * 0.5f);
        // The number of targets hit is only used in the log line at the end.
        int struck = ZeroTwinAxes.Sphere(player, item, cold, at, StormRadius * reach2, StormPush);

        // This count is logged even when no lances fall because the echo's lance prefab is
        // missing.
        int many = Mathf.Max(1, Mathf.RoundToInt(StormLances * reach2));
        if (echo != null && echo.Falling != null)
        {
            for (int i = 0; i < many; i++)
            {
                if (player == null || player.IsDead()) yield break;

                float angle = Random.Range(0f, Mathf.PI * 2f);
                float distance = StormRadius * reach2 * Mathf.Sqrt(Random.value);
                Vector3 start = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                start.y = at.y + echo.Height;

                HitData.DamageTypes frost = new();
                // Each storm lance rolls its own frost at a quarter of StormShare, using the
                // echo's height, speed and gap between lances.
                frost.m_frost = ZeroTwinAxes.Roll(player, item, StormShare * 0.25f);
                ZeroTwinAxes.Shoot(echo.Falling, player, item, start, Vector3.down, echo.Speed,
                    frost, StormPush, 8f);

                yield return new WaitForSeconds(echo.Gap);
            }
        }
        Plugin.Detail($"Supporter legendaries: the twin cast landed at {at.ToString("F1")}, {struck} struck and {many} lance(s) after it.");
    }

    private IEnumerator Volley(Player player, ItemDrop.ItemData item)
    {
        HitData.DamageTypes cold = new();
        // One damage roll is shared by every burst in the volley.
        cold.m_frost = ZeroTwinAxes.Roll(player, item, HailShare);

        for (int i = 0; i < Bursts; i++)
        {
            // The volley stops once the player is no longer the local player, as well as on death.
            if (player == null || player.IsDead() || player != Player.m_localPlayer) yield break;

            VisEquipment visual = player.GetVisEquipment();
            Vector3 start = visual != null && visual.m_rightHand != null
                ? visual.m_rightHand.position
                : player.GetCenterPoint() + Vector3.up * 0.4f;
            Vector3 aim = player.GetAimDir(start);
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();

            // Aim crossed with up gives a sideways axis. When the aim is vertical this axis is
            // unusable, so the player's right is used instead.
            Vector3 side = Vector3.Cross(aim, Vector3.up);
            if (side.sqrMagnitude < 0.001f) side = player.transform.right;
            // The shot is tilted by up to Spread degrees up or down, then turned by up to Spread
            // degrees left or right.
            Vector3 direction = Quaternion.AngleAxis(Random.Range(-Spread, Spread), side.normalized) * aim;
            direction = Quaternion.AngleAxis(Random.Range(-Spread, Spread), Vector3.up) * direction;

            ZeroTwinAxes.Shoot(HailMade, player, item, start + aim * 0.8f, direction.normalized,
                HailSpeed, cold, 30f, HailRange / Mathf.Max(1f, HailSpeed));

            yield return new WaitForSeconds(Gap);
        }
    }

    internal string Describe(ItemDrop.ItemData item, Legend legend)
    {
        float might = ZeroTwinAxes.Might(item);
        // Falls back to a full bar of 12 when the legend has no bar.
        int full = legend.Bar != null ? legend.Bar.Full : 12;
        return Loc.T("legend_power_zero_cast",
            full.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Parry.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Shards.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(might * ShardShare).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Bursts.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(might * HailShare).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
