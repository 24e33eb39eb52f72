/*
 * Provides the shared base for the cliff crossbow powers and two powers built on it. The base
 * refuses to attach to a slotted legend and clamps numeric parameters into fixed ranges.
 * OverthrowBoltClass fills an OverthrowBolt from a parameter dictionary, then hands forging and
 * describing to it. CliffHail clones a straight-flying projectile and, once loosed, fires a cone
 * of bolts from a coroutine that narrows from wide to tight, ending with one stronger overthrow
 * bolt. Forge must run before Loose, because Loose does nothing while Made is null; cooldown and
 * running state are kept as Time.time deadlines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  internal abstract class CliffClass : LegendPowerClass
  {
    /// <summary>
    /// Slot zero or below counts as shipped and passes; any positive slot records a problem and
    /// returns false, so the caller attaches nothing.
    /// </summary>
    protected static bool Shipped(Legend legend, string name, List<string> problems)
    {
      if (legend.Slot <= 0) return true;
      problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
      return false;
    }

    protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
    {
      // The current value is the fallback when the key is absent, and the result is then clamped,
      // so a speed of 300 becomes 250 and a missing key keeps the default inside the range.
      return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
    }

    protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
    {
      return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
    }
  }

  internal sealed class OverthrowBoltClass : CliffClass
  {
    internal const string Key = "overthrow_bolt";

    internal override string Name
    {
      get { return Key; }
    }

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
      // Returning null leaves no state, so Forge and Describe below fall through to an empty
      // string.
      if (!Shipped(legend, Key, problems)) return null;
      OverthrowBolt made = new OverthrowBolt();
      made.Share = Num(p, "share", made.Share, 0f, 6f);
      made.Speed = Num(p, "speed", made.Speed, 20f, 250f);
      made.Range = Num(p, "range", made.Range, 8f, 120f);
      made.Width = Num(p, "width", made.Width, 0.1f, 2f);
      made.Haul = Num(p, "haul", made.Haul, 0f, 1200f);
      made.Pile = Num(p, "pile", made.Pile, 1f, 12f);
      made.PileShare = Num(p, "pile_share", made.PileShare, 0f, 3f);
      made.Stagger = Num(p, "stagger", made.Stagger, 0f, 20f);
      made.Reload = Num(p, "reload", made.Reload, 0.5f, 3f);
      made.Recoil = Num(p, "recoil", made.Recoil, 0f, 60f);
      made.Scale = Num(p, "scale", made.Scale, 0.5f, 5f);
      // String settings pass through unclamped; only the numbers are bounded.
      made.Source = LegendDefinitions.Str(p, "source", made.Source);
      made.Flash = LegendDefinitions.Str(p, "flash", made.Flash);
      made.Report = LegendDefinitions.Str(p, "report", made.Report);
      made.Hit = LegendDefinitions.Str(p, "hit", made.Hit);
      made.Slam = LegendDefinitions.Str(p, "slam", made.Slam);
      made.Crack = LegendDefinitions.Str(p, "crack", made.Crack);
      return made;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
      OverthrowBolt bolt = state as OverthrowBolt;
      if (bolt == null) return "";
      return bolt.Forge(prefab, shared, legend);
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
      OverthrowBolt bolt = state as OverthrowBolt;
      // Made is checked as well, so nothing is described until Forge has built the bolt.
      if (bolt == null || bolt.Made == null) return "";
      return bolt.Describe(item);
    }
  }

  internal sealed class CliffHail
  {
    internal float Hold = 1.2f;
    internal int Bolts = 30;
    internal float Lasts = 3.2f;
    internal float Wide = 16f;
    internal float Tight = 2.5f;
    internal float Range = 45f;
    internal float Speed = 75f;
    internal float Share = 0.28f;
    internal float Final = 2.6f;
    internal float Stamina = 30f;
    internal float Cooldown = 26f;
    internal float Scale = 1.2f;
    internal string Env = "ThunderStorm";
    internal string Source = "arbalest_projectile_carapace";
    internal string Charge = "fx_lightningstaff_charge";
    internal string Launch = "vfx_crossbow_lightning_fire";
    internal string Sound = "sfx_arbalest_fire";
    internal string Thunder = "sfx_thunder";
    internal GameObject Made;

    /// <summary>
    /// Deadlines in Time.time seconds: _readyAt ends the cooldown, _until ends the running volley,
    /// and _hummed is when the charge effect last played.
    /// </summary>
    private float _readyAt;
    private float _hummed;
    private float _until;

    internal bool Ready
    {
      get { return Time.time >= _readyAt; }
    }

    internal bool Running
    {
      get { return Time.time < _until; }
    }

    internal string Forge(Legend legend)
    {
      // Clearing both deadlines leaves a freshly forged hail ready and idle.
      _readyAt = 0f;
      _until = 0f;
      // If the clone fails, the power forges to an empty string and stays inert, because Loose
      // refuses while Made is null.
      Made = LegendKit.Clone(legend.Prefab + Hnikarr.HailTail, Source, legend.HaloColour, 2.6f, 0f);
      if (Made == null) return "";
      Projectile shot = Made.GetComponent<Projectile>();
      // No gravity, drag or area damage, and nothing that sticks after a hit, so each bolt flies
      // straight and disappears on impact.
      shot.m_gravity = 0f;
      shot.m_drag = 0f;
      shot.m_aoe = 0f;
      shot.m_rayRadius = 0.15f;
      shot.m_stayAfterHitStatic = false;
      shot.m_stayAfterHitDynamic = false;
      shot.m_attachToClosestBone = false;
      shot.m_attachToRigidBody = false;
      shot.m_canHitWater = false;
      Made.transform.localScale = Vector3.one * Scale;
      return ", and a full bar held on the form key sends " + Bolts.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bolts off the cliff";
    }

    internal string Describe(ItemDrop.ItemData item, Legend legend)
    {
      // The shown range is scaled by LegendGrowth.Reach, the same factor Volley uses for bolt
      // lifetime.
      return Loc.T("legend_power_hnikarr_hail", new object[]
      {
        Bolts.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Final.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
      });
    }

    internal void Forget()
    {
      _until = 0f;
    }

    internal void Hum(Player player, float held)
    {
      // The charge effect starts only after 0.15 s of holding and repeats at most every 0.35 s.
      if (player == null || held < 0.15f || Time.time - _hummed < 0.35f) return;
      _hummed = Time.time;
      Hnikarr.Hand(Charge, player.GetCenterPoint() + player.transform.forward * 0.7f);
    }

    internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
    {
      if (Made == null || player == null || item == null || player.IsDead() || !Ready || Running) return false;
      if (!player.HaveStamina(Stamina))
      {
        LegendKit.Say(player, "legend_hnikarr_hail_tired");
        return false;
      }
      player.UseStamina(Stamina);
      // The cooldown is at least 1 s; Running covers the clamped duration plus 0.6 s, so with
      // Lasts 3.2 a second hail is blocked for 3.8 s unless Volley clears _until first.
      _readyAt = Time.time + Mathf.Max(1f, Cooldown);
      _until = Time.time + Mathf.Clamp(Lasts, 0.5f, 10f) + 0.6f;
      LegendKit.Shout(player, "legend_hnikarr_hail");
      LegendKit.Darken(player, Env, Lasts + 2.5f);
      Hnikarr.Show(Thunder, player.transform.position + Vector3.up * 6f);
      Supporters.Run(Volley(player, item, legend));
      return true;
    }

    /// <summary>
    /// Shots start one unit ahead of the eye, or of the player's transform when there is no eye.
    /// </summary>
    private static Vector3 Aim(Player player, out Vector3 from)
    {
      Transform eye = player.m_eye != null ? player.m_eye : player.transform;
      from = eye.position + eye.forward * 1f;
      return eye.forward;
    }

    private IEnumerator Volley(Player player, ItemDrop.ItemData item, Legend legend)
    {
      // Bolts are clamped to 1..60 and spread evenly over the clamped duration: 30 bolts over 3.2
      // s gives a gap of about 0.107 s.
      int count = Mathf.Clamp(Bolts, 1, 60);
      float gap = Mathf.Clamp(Lasts, 0.5f, 10f) / count;
      float reach = Range * LegendGrowth.Reach(item);
      for (int i = 0; i < count; i++)
      {
        // Clearing _until on an early stop makes Running false at once.
        if (player == null || player.IsDead() || item == null) { _until = 0f; yield break; }
        // part runs 0..1 over the volley; smoothstep eases the cone from Wide to Tight, so at part
        // 0.5 it is halfway, 9.25 degrees with 16 and 2.5.
        float part = count == 1 ? 1f : (float)i / (count - 1);
        float cone = Mathf.Lerp(Wide, Tight, part * part * (3f - 2f * part));
        Vector3 from;
        Vector3 fore = Aim(player, out from);
        // beside and up form a frame around the aim; looking straight up makes the cross product
        // near zero, so the player's right is used instead.
        Vector3 beside = Vector3.Cross(Vector3.up, fore);
        if (beside.sqrMagnitude < 0.01f) beside = player.transform.right;
        beside.Normalize();
        Vector3 aside = Vector3.Cross(fore, beside);
        Vector3 up = aside.normalized;
        float turn = UnityEngine.Random.Range(0f, 6.2831855f);
        // A random turn and a square-rooted random tilt spread the hits evenly over the cone's
        // disc rather than bunching them at its centre.
        float tilt = Mathf.Sqrt(UnityEngine.Random.value) * cone;
        Vector3 aim = Quaternion.AngleAxis(tilt * Mathf.Cos(turn), up) * (Quaternion.AngleAxis(tilt * Mathf.Sin(turn), beside) * fore);
        HitData.DamageTypes hit = item.GetDamage();
        // Each bolt deals Share of the weapon damage times a skill roll; at 0.28, thirty bolts
        // total about 8.4 times one shot before the roll.
        hit.Modify(Share * player.GetRandomSkillFactor(item.m_shared.m_skillType));
        // Lifetime is reach / Speed, so 45 / 75 gives 0.6 s at a growth factor of 1.
        LegendKit.Shoot(Made, player, item, from + beside * UnityEngine.Random.Range(-0.12f, 0.12f), aim, Speed, hit, 20f, reach / Speed);
        if (i % 2 == 0) Hnikarr.Hand(Launch, from);
        if ((i % 3) == 0) Hnikarr.Show(Sound, from);
        Hnikarr.Discharged();
        yield return new WaitForSeconds(gap);
      }
      // After a short pause, one overthrow bolt is fired with a multiplier of at least 1; if the
      // legend has no overthrow bolt power, only the thunder plays.
      yield return new WaitForSeconds(0.35f);
      if (player != null && !player.IsDead() && item != null)
      {
        OverthrowBolt bolt = Hnikarr.BoltOf(legend);
        Vector3 muzzle;
        Vector3 ahead = Aim(player, out muzzle);
        Hnikarr.Show(Thunder, muzzle);
        if (bolt != null) bolt.Fire(player, item, legend, muzzle, ahead, Mathf.Max(1f, Final), false);
      }
      _until = 0f;
    }
  }
}
